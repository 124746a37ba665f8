using GspTools.Core.Models.Round;

namespace GspTools.Host;

/// <summary>
/// Payload for <see cref="IRoundSession.EventOccurred"/>. Carries a detector-reported
/// round boundary (<see cref="Event"/>), optionally with a custom-rule firing
/// (<see cref="CustomEventType"/>) or a round ending's reason (<see cref="EndReason"/>).
/// </summary>
public sealed class RoundSessionEventArgs : EventArgs
{
    public required RoundEvent Event { get; init; }

    /// <summary>Snapshot captured at the moment the event was observed.</summary>
    public RoundSnapshot? Snapshot { get; init; }

    /// <summary>Non-null when this event came from a custom rule rather than a detector boundary event.</summary>
    public string? CustomEventType { get; init; }

    /// <summary>
    /// Non-null when this is a round-ending event enriched with the game's own
    /// end reason.
    /// </summary>
    public RoundEndReason? EndReason { get; init; }

    /// <summary>
    /// The resolved shot of <see cref="Event"/>, carrying its <c>PlayerName</c>.
    /// Non-null means this is a shot event.
    /// </summary>
    public NormalizedShot? Shot { get; init; }

    /// <summary>
    /// The <see cref="NormalizedShot.Id"/>s of earlier shots in the round that share
    /// <see cref="Shot"/>'s <c>PlayerName</c>. Null when not set.
    /// </summary>
    public IReadOnlySet<string>? SharedNameShotIdsSeenBefore { get; init; }

    /// <summary>True when <see cref="SharedNameShotIdsSeenBefore"/> is set.</summary>
    public bool PlayerNameShared => SharedNameShotIdsSeenBefore != null;
    /// <summary>Non-empty when one or more custom rules matched this event; each entry is a rule name.</summary>
    public IReadOnlyList<string> MatchedRules { get; init; } = Array.Empty<string>();

    public bool IsCustom => CustomEventType is not null;
}
