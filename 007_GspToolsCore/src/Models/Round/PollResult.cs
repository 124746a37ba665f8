using System.Text.Json;

namespace GspTools.Core.Models.Round;

/// <summary>
/// Outcome of one poll of GSP's round data.
/// </summary>
public sealed class PollResult
{
    public RoundSnapshot? Snapshot { get; init; }
    public int? RoundId { get; init; }

    /// <summary>
    /// False when no usable round data was available.
    /// </summary>
    public bool HasData { get; init; }

    /// <summary>
    /// Raw parsed round object, for callers that re-serialize it. Null
    /// when there is no usable data.
    /// </summary>
    public JsonElement? RawData { get; init; }

    public int RoundExitCount { get; init; }

    public int LogBindCount { get; init; }
}
