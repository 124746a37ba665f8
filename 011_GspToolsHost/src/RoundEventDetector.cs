using System.Text.Json;
using GspTools.Core.Models.Round;
using GspTools.Core.Serialization;
using GspTools.Core.Services;

namespace GspTools.Host;

/// <summary>
/// Compares successive round JSON states and emits semantic <see cref="RoundEvent"/>s:
/// score changes, hole completions, hole transitions, player joins and leaves.
/// </summary>
internal static class RoundEventDetector
{
    /// <summary>Holds pending "hole being saved" markers from a prior frame.</summary>
    public sealed class PendingCompletions
    {
        private readonly Dictionary<int, int> _pending = new();

        public void Add(int slot, int hole) => _pending[slot] = hole;

        public bool Remove(int slot, out int hole) => _pending.Remove(slot, out hole);

        public bool Contains(int slot) => _pending.ContainsKey(slot);

        public bool HasAny => _pending.Count > 0;

        public int Count => _pending.Count;

        public void Clear() => _pending.Clear();
    }

    /// <summary>Returns (vs-par, scoring name, special) for a score taken in a stroke-scored round.</summary>
    private static (int? VsPar, string? Result, string? Special) JudgeScore(int score, int par, bool strokeScored)
    {
        if (!strokeScored)
        {
            return (null, null, null);
        }
        int diff = score - par;
        string name = RoundLabels.ScoreName(diff);
        string? special = (score, diff) switch
        {
            (1, _) when par >= 3 => "HOLE-IN-ONE",
            (_, <= -2) => name.ToUpperInvariant(),
            (_, -1) => "BIRDIE",
            _ => null,
        };
        return (diff, name, special);
    }

    /// <summary>Diffs previous round JSON against current; returns detected events.</summary>
    /// <param name="prevDataNullable">Previous JSON (null on the first frame).</param>
    /// <param name="currData">Current JSON.</param>
    /// <param name="getPlayerPars">Per-hole pars for a player's deck.</param>
    /// <param name="emittedCompletions">Holes already announced — skipped so a replay never duplicates.</param>
    /// <param name="pendingCompletions">Holes awaiting a deduct (the saving-race carry-over).</param>
    /// <param name="siblingAdjustments">Shared per-hole deduct tally across sibling scorecards; optional.</param>
    /// <param name="settingsGameType">The player's Settings game-type pref; null ⇒ fall back per round.</param>
    public static List<RoundEvent> DetectChanges(
        JsonElement? prevDataNullable,
        JsonElement currData,
        Func<JsonElement, int[], int[]> getPlayerPars,
        HashSet<(int Slot, int Hole)> emittedCompletions,
        PendingCompletions pendingCompletions,
        IDictionary<(int Slot, int Hole), int>? siblingAdjustments = null,
        int? settingsGameType = null)
    {
        var events = new List<RoundEvent>();

        // First frame: seed emittedCompletions from holes already past, then return no events,
        // so connecting doesn't announce the whole round.
        if (prevDataNullable is not JsonElement prevData)
        {
            SeedCompletions(currData, emittedCompletions);
            return events;
        }

        List<JsonElement?> prevPlayers = GetPlayersBySlot(prevData);
        List<JsonElement?> currPlayers = GetPlayersBySlot(currData);

        HashSet<int> prevCompleted = RoundReader.GetCompletedHoles(prevData);
        var currCompleted = new HashSet<int>(RoundReader.GetCompletedHoles(currData));
        currCompleted.ExceptWith(prevCompleted);

        int[] pars = RoundReader.GetHolePars(currData);
        bool strokeScored = RoundKinds.IsStrokeScored(currData.GetInt("ActiveGameType", 0), settingsGameType);

        int playerCount = Math.Max(prevPlayers.Count, currPlayers.Count);
        for (int slot = 0; slot < playerCount; slot++)
        {
            JsonElement? prevP = slot < prevPlayers.Count ? prevPlayers[slot] : null;
            JsonElement? currP = slot < currPlayers.Count ? currPlayers[slot] : null;

            if (prevP is null && currP is not null)
            {
                events.Add(new RoundEvent { Type = RoundEventType.PlayerJoined, Player = currP.Value.GetStr("Name", ""), PlayerIndex = slot });
            }
            else if (prevP is not null && currP is null)
            {
                events.Add(new RoundEvent { Type = RoundEventType.PlayerLeft, Player = prevP.Value.GetStr("Name", ""), PlayerIndex = slot });
            }
        }

        for (int slot = 0; slot < playerCount; slot++)
        {
            JsonElement? prevP = slot < prevPlayers.Count ? prevPlayers[slot] : null;
            JsonElement? currP = slot < currPlayers.Count ? currPlayers[slot] : null;

            if (prevP is not JsonElement prev || currP is not JsonElement curr)
            {
                continue;
            }

            string name = curr.GetStr("Name", "");
            int prevState = prev.GetInt("state", 0);
            int currState = curr.GetInt("state", 0);
            int[] playerPars = getPlayerPars(curr, pars);
            int[] prevScores = RoundReader.GetIntArray(prev, "score");
            int[] currScores = RoundReader.GetIntArray(curr, "score");
            List<JsonElement> prevScoreTime = prev.GetArrayOrEmpty("scoreTime").ToList();
            List<JsonElement> currScoreTime = curr.GetArrayOrEmpty("scoreTime").ToList();

            // Saved hole (previous frame's pending slot wins).
            bool hadPending = pendingCompletions.Remove(slot, out int pendingHole);
            if (hadPending && currScores[pendingHole] <= 0 && !emittedCompletions.Contains((slot, pendingHole)))
            {
                pendingCompletions.Add(slot, pendingHole);
            }
            else if (hadPending
                && currScores[pendingHole] > 0
                && !emittedCompletions.Contains((slot, pendingHole)))
            {
                int par = playerPars[pendingHole];
                var (vs, resultName, special) = JudgeScore(currScores[pendingHole], par, strokeScored);
                events.Add(new RoundEvent
                {
                    Type = RoundEventType.HoleComplete,
                    Player = name,
                    PlayerIndex = slot,
                    Hole = pendingHole + 1,
                    Score = currScores[pendingHole],
                    Par = par,
                    VsPar = vs,
                    Result = resultName,
                    Special = special,
                });
                emittedCompletions.Add((slot, pendingHole));
            }

            // Track new pending hole: transition into state 7 names the hole in progress.
            if (prevState != 7 && currState == 7)
            {
                int currentHole = currData.GetInt("CurrentHole", 0);
                pendingCompletions.Add(slot, currentHole);
            }

            // Auto-complete holes via state transitions (skip pending slots).
            if (prevState != 7 && prevState != 2 && currState == 2 && !pendingCompletions.Contains(slot))
            {
                for (int hi = 0; hi < 18; hi++)
                {
                    // Only score increases announce a hole.
                    if (currScores[hi] - prevScores[hi] > 0 && currScores[hi] > 0 && !emittedCompletions.Contains((slot, hi)))
                    {
                        int par = playerPars[hi];
                        var (vs, resultName, special) = JudgeScore(currScores[hi], par, strokeScored);
                        events.Add(new RoundEvent
                        {
                            Type = RoundEventType.HoleComplete,
                            Player = name,
                            PlayerIndex = slot,
                            Hole = hi + 1,
                            Score = currScores[hi],
                            Par = par,
                            VsPar = vs,
                            Result = resultName,
                            Special = special,
                        });
                        emittedCompletions.Add((slot, hi));
                    }
                }
            }

            // Per-hole stroke and deduct events, only in stroke-scored rounds. Shots counted
            // beyond the score rise are emitted as stroke/deduct pairs unless the hole
            // completed in this frame.
            if (!strokeScored)
            {
                continue;
            }

            for (int hi = 0; hi < 18; hi++)
            {
                int scoreDelta = currScores[hi] - prevScores[hi];
                int prevShotCount = hi < prevScoreTime.Count ? prevScoreTime[hi].GetInt("shots", 0) : 0;
                int currShotCount = hi < currScoreTime.Count ? currScoreTime[hi].GetInt("shots", 0) : 0;
                int intermediateDeducts = currShotCount - prevShotCount;
                // Cap at what a sibling already reported so one deduct can't double-emit.
                int siblingCredit = siblingAdjustments is not null && siblingAdjustments.TryGetValue((slot, hi), out int sc) ? sc : 0;
                int clampedSiblingCredit = Math.Max(0, Math.Min(siblingCredit, intermediateDeducts));
                if (siblingAdjustments is not null && siblingCredit > 0)
                {
                    int remaining = siblingCredit - clampedSiblingCredit;
                    if (remaining > 0)
                    {
                        siblingAdjustments[(slot, hi)] = remaining;
                    }
                    else
                    {
                        siblingAdjustments.Remove((slot, hi));
                    }
                }
                int remainingDeducts = intermediateDeducts - clampedSiblingCredit;

                if (scoreDelta == 0 && remainingDeducts == 0)
                {
                    continue;
                }

                // Hole already announced — no score-change events for it.
                if (!emittedCompletions.Contains((slot, hi)))
                {
                    if (scoreDelta > 0)
                    {
                        events.Add(new RoundEvent { Type = RoundEventType.ShotTaken, Player = name, PlayerIndex = slot, Hole = hi + 1, Strokes = currScores[hi] });
                    }
                    else if (scoreDelta < 0)
                    {
                        events.Add(new RoundEvent { Type = RoundEventType.Mulligan, Player = name, PlayerIndex = slot, Hole = hi + 1 });
                    }
                }

                int deltaDeducts = remainingDeducts - Math.Max(scoreDelta, 0);
                if (deltaDeducts > 0 && !currCompleted.Contains(hi))
                {
                    for (int k = 0; k < deltaDeducts; k++)
                    {
                        events.Add(new RoundEvent { Type = RoundEventType.ShotTaken, Player = name, PlayerIndex = slot, Hole = hi + 1, Strokes = currScores[hi] });
                        events.Add(new RoundEvent { Type = RoundEventType.Mulligan, Player = name, PlayerIndex = slot, Hole = hi + 1 });
                    }
                }
            }
        }

        foreach (int hi in currCompleted)
        {
            events.Add(new RoundEvent { Type = RoundEventType.HoleFinished, Hole = hi + 1 });
        }

        int prevHole = prevData.GetInt("CurrentHole", -1);
        int currHole = currData.GetInt("CurrentHole", -1);
        if (currHole > prevHole)
        {
            events.Add(new RoundEvent { Type = RoundEventType.HoleAdvance, FromHole = prevHole + 1, ToHole = currHole + 1 });
        }

        return events;
    }

    /// <summary>Seeds <paramref name="emittedCompletions"/> with every hole already past (score &gt; 0) in <paramref name="data"/>.</summary>
    private static void SeedCompletions(JsonElement data, HashSet<(int Slot, int Hole)> emittedCompletions)
    {
        int currentHole = data.GetInt("CurrentHole", 0);
        int slot = -1;
        foreach (JsonElement player in data.GetArrayOrEmpty("player_a"))
        {
            slot++;
            if (player.ValueKind is JsonValueKind.Null || !player.GetBool("valid", false))
            {
                continue;
            }
            int[] scores = RoundReader.GetIntArray(player, "score");
            for (int hi = 0; hi < 18; hi++)
            {
                if (hi < currentHole && scores[hi] > 0)
                {
                    emittedCompletions.Add((slot, hi));
                }
            }
        }
    }

    /// <summary>Maps each seat slot to its JSON element, or null for an absent/invalid slot.</summary>
    internal static List<JsonElement?> GetPlayersBySlot(JsonElement roundData)
    {
        var players = new List<JsonElement?>();
        foreach (JsonElement player in roundData.GetArrayOrEmpty("player_a"))
        {
            if (player.ValueKind is JsonValueKind.Null || !player.GetBool("valid", false))
            {
                players.Add(null);
                continue;
            }
            players.Add(player);
        }
        return players;
    }
}
