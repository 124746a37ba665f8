using GspTools.Core.Models.Round;

namespace GspTools.Host;

/// <summary>
/// One outcome rule, evaluated whenever a <see cref="Trigger"/> event arrives.
/// </summary>
public sealed class ShotRule
{
    /// <summary>
    /// When true, only the last shot of the hole is evaluated; otherwise every shot
    /// of the hole is.
    /// </summary>
    public bool LastShotOnly { get; init; } = true;

    /// <summary>The rule's name.</summary>
    public required string Name { get; init; }

    /// <summary>The event type whose arrival runs this rule.</summary>
    public required RoundEventType Trigger { get; init; }

    /// <summary>The event name written for each match.</summary>
    public required string EmitAs { get; init; }
    public bool IncludeMulligans { get; init; }

    /// <summary>Whether conceded shots are read along with the player's strokes.</summary>
    public bool IncludeGimmes { get; init; } = true;

    /// <summary>Plain per-shot condition.</summary>
    public Func<NormalizedShot, bool>? Condition { get; init; }

    /// <summary>Per-shot condition that also receives the player's shots on the same hole.</summary>
    public Func<NormalizedShot, IReadOnlyList<NormalizedShot>, bool>? ContextCondition { get; init; }

    /// <summary>Per-shot condition that receives the hole's shots and the round snapshot (null when unavailable).</summary>
    public Func<NormalizedShot, IReadOnlyList<NormalizedShot>, RoundSnapshot?, bool>? RoundCondition { get; init; }

    /// <summary>
    /// Picks the shot a match is reported with from the hole's shots; returning null
    /// keeps the matched shot.
    /// </summary>
    public Func<NormalizedShot, IReadOnlyList<NormalizedShot>, NormalizedShot?>? TagSelector { get; init; }
}
