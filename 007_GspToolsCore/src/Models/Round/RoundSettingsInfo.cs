namespace GspTools.Core.Models.Round;

/// <summary>
/// The settings of the active round, with display strings translated
/// from GSP's indices.
/// </summary>
public sealed class RoundSettingsInfo
{
    public int GameModeIndex { get; init; }

    public string GameMode { get; init; } = "";

    public string? TeesLabel { get; init; } = "";

    /// <summary>Null when the active course has no tee data.</summary>
    public int? TeeYardage { get; set; }

    public string Wind { get; init; } = "";
    public string Stimp { get; init; } = "";
    public string Putting { get; init; } = "";
    public string Pins { get; init; } = "";
    public int PinsIndex { get; init; }
    public string TeeName { get; init; } = "";
    public string Elevation { get; init; } = "";
    public string FairwayFirmness { get; init; } = "";
    public string GreenFirmness { get; init; } = "";
    public int GimmiesIndex { get; init; }
    public string Gimmies { get; init; } = "";

    /// <remarks>Gimmie indices 10-13 are the AutoPutt / Pick Your Putt modes.</remarks>
    public bool IsComputerPutting => GimmiesIndex is 10 or 11 or 12 or 13;

    public int Mulligans { get; init; }

    public string Concede { get; init; } = "";
    public bool Bli { get; init; }

    public bool HcpScoring { get; init; }
    public bool PuttHla { get; init; }
    public bool PuttAutoAim { get; init; }
    public bool AutoConcede { get; init; }
}
