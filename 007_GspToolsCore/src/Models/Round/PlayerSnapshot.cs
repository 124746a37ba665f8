namespace GspTools.Core.Models.Round;

/// <summary>
/// One golfer's row in a round.
/// </summary>
public sealed class PlayerSnapshot
{
    public int Index { get; init; }

    public string Name { get; init; } = "";

    public int State { get; init; } // 1=Start, 2=OnTee, 3=InPlay, 7=HoledOut
    public string StateLabel { get; init; } = "";

    public bool IsActive { get; init; }
    public bool ShotInProgress { get; init; }

    // Tee / position
    public int TeeIndex { get; init; }
    public string TeeName { get; init; } = "";
    public bool IsPar3Tee { get; init; }
    public int Surface { get; init; }
    public string SurfaceLabel { get; init; } = "";
    public string SurfaceText { get; init; } = "";
    public bool IsOnTee { get; init; }
    public double DistanceToPin { get; init; }
    public double ElevationToPin { get; init; }

    // Score
    public int CurrentHoleStrokes { get; init; }
    public bool CurrentHoleComplete { get; init; }
    public int ShotsFired { get; init; }

    /// <summary>GSP's scoreboard total through <see cref="Thru"/> holes.</summary>
    public int Total { get; init; }

    /// <summary>Score to par through thru; null before any hole is played.</summary>
    public int? VsPar { get; init; }

    public int Thru { get; init; }

    public string VsParStr { get; init; } = "-";
    public IReadOnlyList<HoleScoreEntry> HoleScores { get; init; } = Array.Empty<HoleScoreEntry>();

    public IReadOnlyList<int> ScoresRaw { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Gross score per hole for the player.
    /// </summary>
    public IReadOnlyList<int> GrossScores { get; init; } = Array.Empty<int>();

    public PlayerCumulativeStats Stats { get; init; }
}
