namespace GspTools.Core.Models.Round;

/// <summary>
/// A discrete thing that happened inside a round, in GSP-verbatim
/// form: display strings exactly as GSP wrote them, indices alongside.
/// </summary>
public sealed class RoundEvent
{
    public RoundEventType Type { get; init; }

    public string? Player { get; init; }

    public int? PlayerIndex { get; init; }
    public int? Hole { get; init; }
    public int? Score { get; init; }
    public int? Par { get; init; }
    public int? VsPar { get; init; }

    /// <remarks>GSP's verbatim result string.</remarks>
    public string? Result { get; init; }

    /// <remarks>GSP's verbatim special string.</remarks>
    public string? Special { get; init; }

    public int? Strokes { get; init; }

    public int? FromHole { get; init; }
    public int? ToHole { get; init; }
}
