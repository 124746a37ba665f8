/*
 * Calls RoundEventDetector.DetectChanges directly on pairs of round JSON from
 * RoundSessionTests.Data, each pair comparing a previous poll with the current one for one player
 * on hole 1. The par lookup passed in returns the pars unchanged. The emitted set and the
 * PendingCompletions object are the state the detector carries from one call to the next.
 */
using System.Text.Json;
using GspTools.Core.Models.Round;

namespace GspTools.Host.Tests;

public class RoundEventDetectorTests
{
    private static List<RoundEvent> Detect(int[] prevScore, int[] prevShots, int[] score, int[] shots,
        Dictionary<(int, int), int>? siblings = null, int? gameType = null)
    {
        // Both snapshots use hole index 0 and player state 3; only the hole 1 score and shot
        // counts differ between them.
        JsonElement Json(int[] s, int[] n) => JsonDocument.Parse(RoundSessionTests.Data(0, 3, s, n).ToJsonString()).RootElement;
        return RoundEventDetector.DetectChanges(Json(prevScore, prevShots), Json(score, shots), (_, pars) => pars,
            [], new RoundEventDetector.PendingCompletions(), siblings, gameType);
    }

    [Fact]
    public void ScoreChanges_BecomeStrokesAndMulligans_SiblingRowsAbsorbExtraShots()
    {
        Assert.Equal([RoundEventType.ShotTaken], Detect([1], [1], [2], [2]).Select(e => e.Type));
        Assert.Equal([RoundEventType.Mulligan], Detect([2], [2], [1], [2]).Select(e => e.Type));

        // A shot counted without a score rise is a stroke taken back ...
        Assert.Equal([RoundEventType.ShotTaken, RoundEventType.Mulligan], Detect([1], [1], [1], [2]).Select(e => e.Type));
        // ... unless a mirrored row of the same player and hole already accounts for it.
        var siblings = new Dictionary<(int, int), int> { [(0, 0)] = 1 };
        // The sibling entry for player 0 and hole 0 absorbs the extra shot and is removed, as the
        // next assert checks.
        Assert.Empty(Detect([1], [1], [1], [2], siblings));
        Assert.Empty(siblings);

        // Rounds not scored by strokes (custom game type 8) raise no per-stroke events.
        Assert.Empty(Detect([1], [1], [2], [2], gameType: 8));
    }

    [Fact]
    public void HoleHeldInTheHoledStateOverSeveralPolls_IsAnnouncedOnceItsScoreIsSaved()
    {
        JsonElement Json(int state, int score) => JsonDocument.Parse(RoundSessionTests.Data(0, state, [score], [score]).ToJsonString()).RootElement;
        // Every Step call shares this set and this pending object, so a completion noted in one
        // call can be reported in a later one.
        var (emitted, pending) = (new HashSet<(int, int)>(), new RoundEventDetector.PendingCompletions());
        List<RoundEvent> Step(int prevState, int state, int score) =>
            RoundEventDetector.DetectChanges(Json(prevState, 0), Json(state, score), (_, pars) => pars, emitted, pending);

        // The hole stays in state 7 with score 0 for two polls; the single completion is checked
        // on the third, where the state leaves 7 and the score 3 is saved.
        Step(3, 7, 0);
        Step(7, 7, 0);
        Assert.Equal(3, Assert.Single(Step(7, 2, 3), e => e.Type == RoundEventType.HoleComplete).Score);
    }
}
