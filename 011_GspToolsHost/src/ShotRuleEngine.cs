using GspTools.Core.Models.Round;
using GspTools.Core.Services;

namespace GspTools.Host;

/// <summary>
/// Evaluates <see cref="ShotRule"/>s against the player's shots on the trigger's hole.
///
/// Returns a batch of <see cref="RuleMatch"/>s rather than at most one — a single
/// trigger can satisfy more than one rule at once, and each needs its own output line.
/// </summary>
internal sealed class ShotRuleEngine
{
    internal readonly record struct RuleMatch(string EmitAs, NormalizedShot Shot);

    /// <summary>Wait 500 ms before reading the rows of a holed event.</summary>
    public bool HoledDelay { get; set; } = true;

    public async Task<IReadOnlyList<RuleMatch>> EvaluateAsync(
        RoundEvent trigger,
        IReadOnlyList<ShotRule> rules,
        IRoundReader reader,
        int? roundId = null,
        RoundSnapshot? snapshot = null)
    {
        if (trigger.Player is null || trigger.Hole is null)
        {
            return Array.Empty<RuleMatch>();
        }

        // Only use the snapshot when it belongs to the same round as the event.
        if (snapshot is not null && roundId is { } expectedRoundId && snapshot.RoundId != expectedRoundId)
        {
            snapshot = null;
        }

        List<ShotRule> triggerRules = [];
        foreach (ShotRule candidate in rules)
        {
            if (candidate.Trigger == trigger.Type
                || candidate.Trigger == RoundEventType.HoleUpdate && trigger.Type is RoundEventType.ShotTaken or RoundEventType.HoleComplete)
            {
                triggerRules.Add(candidate);
            }
        }
        if (triggerRules.Count == 0)
        {
            return Array.Empty<RuleMatch>();
        }

        List<RuleMatch> results = [];
        string player = trigger.Player;
        int hole = trigger.Hole!.Value;

        // Rules sharing one includeMulligans/includeGimmes pair share one reader call.
        Dictionary<(bool IncludeMulligans, bool IncludeGimmes), List<ShotRule>> filterGroups = [];
        foreach (ShotRule rule in triggerRules)
        {
            (bool IncludeMulligans, bool IncludeGimmes) key = (rule.IncludeMulligans, rule.IncludeGimmes);
            if (!filterGroups.TryGetValue(key, out List<ShotRule>? group))
            {
                group = [];
                filterGroups[key] = group;
            }
            group.Add(rule);
        }

        foreach (KeyValuePair<(bool IncludeMulligans, bool IncludeGimmes), List<ShotRule>> entry in filterGroups)
        {
            (bool IncludeMulligans, bool IncludeGimmes) filter = entry.Key;
            List<ShotRule> group = entry.Value;

            IReadOnlyList<NormalizedShot> shots;
            try
            {
                if (HoledDelay && trigger.Type == RoundEventType.HoleComplete)
                {
                    await Task.Delay(500);
                }
                shots = await reader.GetShotsAsync(player, filter.IncludeMulligans, filter.IncludeGimmes);
            }
            catch
            {
                // One filter group's read failing shouldn't discard whatever other
                // groups already matched — skip just this group.
                continue;
            }
            // GetShotsAsync is per-player, not per-round — scope to just this event's
            // RoundId so one player's earlier rounds can't distort the result.
            if (roundId is { } scopedRoundId)
            {
                shots = shots.Where(s => s.RoundId == scopedRoundId).ToList();
            }

            // Real strokes only.
            shots = StructuralSiblingClassifier.FilterReal(shots);

            // The hole's shots, built on demand once a rule needs them.
            List<NormalizedShot>? holeShots = null;

            foreach (ShotRule rule in group)
            {
                if (rule.LastShotOnly)
                {
                    NormalizedShot? lastShot = LastShotForHole(shots, hole);
                    if (lastShot is not null
                        && Matches(rule, lastShot, shots, hole, snapshot, ref holeShots))
                    {
                        NormalizedShot matched =
                            SelectTagged(rule, lastShot, shots, hole, ref holeShots);
                        results.Add(new RuleMatch(rule.EmitAs, matched));
                    }
                    continue;
                }

                holeShots ??= CollectHoleShots(shots, hole);
                foreach (NormalizedShot shot in holeShots)
                {
                    if (Matches(rule, shot, shots, hole, snapshot, ref holeShots))
                    {
                        NormalizedShot matched =
                            SelectTagged(rule, shot, shots, hole, ref holeShots);
                        results.Add(new RuleMatch(rule.EmitAs, matched));
                    }
                }
            }
        }

        return results;
    }

    private static bool Matches(
        ShotRule rule,
        NormalizedShot shot,
        IReadOnlyList<NormalizedShot> allShots,
        int hole,
        RoundSnapshot? snapshot,
        ref List<NormalizedShot>? holeShots)
    {
        if (rule.RoundCondition is not null)
        {
            holeShots ??= CollectHoleShots(allShots, hole);
            return rule.RoundCondition(shot, holeShots, snapshot);
        }
        if (rule.ContextCondition is not null)
        {
            holeShots ??= CollectHoleShots(allShots, hole);
            return rule.ContextCondition(shot, holeShots);
        }
        return rule.Condition is not null && rule.Condition(shot);
    }

    private static NormalizedShot SelectTagged(
        ShotRule rule,
        NormalizedShot matched,
        IReadOnlyList<NormalizedShot> allShots,
        int hole,
        ref List<NormalizedShot>? holeShots)
    {
        if (rule.TagSelector is null)
        {
            return matched;
        }
        holeShots ??= CollectHoleShots(allShots, hole);
        return rule.TagSelector(matched, holeShots) ?? matched;
    }

    private static List<NormalizedShot> CollectHoleShots(IReadOnlyList<NormalizedShot> shots, int hole)
    {
        List<NormalizedShot> holeShots = [];
        foreach (NormalizedShot shot in shots)
        {
            if (shot.Hole == hole)
            {
                holeShots.Add(shot);
            }
        }
        return holeShots;
    }

    private static NormalizedShot? LastShotForHole(IReadOnlyList<NormalizedShot> shots, int hole)
    {
        for (int index = shots.Count - 1; index >= 0; index--)
        {
            if (shots[index].Hole == hole)
            {
                return shots[index];
            }
        }
        return null;
    }
}
