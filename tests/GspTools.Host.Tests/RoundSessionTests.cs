/*
 * Runs RoundSession end to end over a temporary SQLite database and a currentRound.dat file.
 * Harness polls by hand, so each database update is seen by exactly one poll. Data builds the
 * round JSON for one player over 18 par-4 holes. Tests rewrite the stored round row between polls
 * and check the events raised for a new round, strokes, hole completion, the advance and the round
 * end. Shot rows written to currentRound.dat let the ChipIn and WrongWay rules match on positions
 * relative to the hole 1 pin at x = 10.
 */
using System.Text.Json.Nodes;
using GspTools.Core.Encryption;
using GspTools.Core.Models.Round;
using GspTools.Core.Services;

namespace GspTools.Host.Tests;

public class RoundSessionTests
{
    /// <summary>
    /// These are the round settings stored with each added round; one test replaces Gimmies with
    /// 1.5.
    /// </summary>
    private static JsonObject Settings() => new() { ["GameType"] = 0, ["Tees"] = 1, ["TeesLabel"] = "Blue", ["Gimmies"] = 1 };

    /// <param name="scores">Hole 1 and 2 scores of the one player.</param>
    internal static JsonObject Data(int currentHole, int state, int[] scores, int[] shots, bool hole1Played = false)
    {
        // Scores and shot counts are padded with zeros to 18 holes, so a one-element array sets
        // hole 1 only; scoreRaw takes a deep copy because a JsonNode can have only one parent.
        var score = new JsonArray();
        var scoreTime = new JsonArray();
        for (int i = 0; i < 18; i++)
        {
            score.Add(i < scores.Length ? scores[i] : 0);
            scoreTime.Add(new JsonObject { ["shots"] = i < shots.Length ? shots[i] : 0 });
        }
        var holes = new JsonArray();
        // Every hole is active with par 4 and a stroke index equal to its number; the pin of hole
        // n sits at x = 9 + n, z = 5, so hole 1's pin is at x = 10, and only hole 1 can be marked
        // played.
        for (int i = 0; i < 18; i++)
            holes.Add(new JsonObject
            {
                ["active"] = true, ["played"] = i == 0 && hole1Played, ["par"] = 4, ["strokeIdx"] = i + 1,
                ["pinPos"] = new JsonObject { ["x"] = 10.0 + i, ["y"] = 0.0, ["z"] = 5.0 },
            });
        // CurrentHole counts from zero here: Data(1, ...) goes with a HoleAdvance to hole 2.
        return new JsonObject
        {
            ["CurrentHole"] = currentHole, ["ActivePlayer"] = 0, ["ActiveGameType"] = 0,
            ["player_a"] = new JsonArray(new JsonObject
            {
                ["valid"] = true, ["Name"] = "Ann", ["score"] = score, ["scoreRaw"] = score.DeepClone(), ["state"] = state,
                ["selectedTeeName"] = "Blue", ["scoreTime"] = scoreTime,
            }),
            ["ActiveGameHoles"] = holes,
        };
    }

    /// <summary>
    /// Wires a real RoundReader, RoundMonitor and RoundHistoryService to files in one temp folder
    /// and records every event the session raises, in order.
    /// </summary>
    private sealed class Harness : IAsyncDisposable
    {
        public readonly TempDir Dir = new();
        public readonly GspDatabase Db;
        public readonly RoundReader Reader;
        public readonly RoundSession Session;
        public readonly List<RoundSessionEventArgs> Events = [];

        public Harness()
        {
            Db = new GspDatabase(Dir.File("GSPro.db"));
            // The course row under key pine lets snapshots of rounds added with that key show the
            // name Pine Hills.
            Db.AddCourse("pine", "Pine Hills", 1, "1.0");
            Reader = new RoundReader(new SqliteRoundDataSource(Db.Path, Dir.File("currentRound.dat"), Dir.File("Player.log")),
                new AesEncryptionService(), new CourseService(Db.Path));
            Session = new RoundSession(Reader, new RoundMonitor(Reader), new RoundHistoryService(Db.Path));
            Session.EventOccurred += (_, e) => Events.Add(e);
        }

        /// <summary>
        /// Reads once and hands the result to the session's test hook, so each call processes
        /// exactly one read.
        /// </summary>
        public async Task PollAsync() => await Session.ProcessPollForTestAsync(await Reader.PollAsync());

        public List<RoundEvent> Of(RoundEventType type) => Events.Where(e => e.Event.Type == type).Select(e => e.Event).ToList();

        public async ValueTask DisposeAsync()
        {
            // The session is disposed before the folder; TempDir clears the SQLite connection
            // pools before it deletes the folder.
            await Session.DisposeAsync();
            Dir.Dispose();
        }
    }

    [Fact]
    public async Task LiveRound_ReadFromTheDatabase_RaisesRoundShotHoleAndEndEvents()
    {
        await using var h = new Harness();
        // A fresh round in state 1 with no score raises one NewRound, whose snapshot carries the
        // course name.
        h.Db.AddRound("pine", Settings(), Data(0, 1, [0], [0]));

        await h.PollAsync();
        var snapshot = Assert.Single(h.Of(RoundEventType.NewRound));
        Assert.Equal("Pine Hills", h.Events[0].Snapshot!.CourseName);

        // Score and shots rise from 0 to 1 on hole 1, which is reported as one stroke on hole 1
        // with a count of 1.
        h.Db.UpdateRound(1, Data(0, 3, [1], [1]));
        await h.PollAsync();
        var stroke = Assert.Single(h.Of(RoundEventType.ShotTaken));
        Assert.Equal(("Ann", 1, 1), (stroke.Player, stroke.Hole, stroke.Strokes));

        // Holed (state 7) before the score is saved: the completion waits for the saved score.
        h.Db.UpdateRound(1, Data(0, 7, [1], [1]));
        await h.PollAsync();
        Assert.Empty(h.Of(RoundEventType.HoleComplete));
        // A saved score of 2 on a par 4 gives VsPar 2 − 4 = −2, labelled EAGLE; moving CurrentHole
        // to 1 with hole 1 played also raises HoleFinished and an advance to hole 2.
        h.Db.UpdateRound(1, Data(1, 2, [2], [2], hole1Played: true));
        await h.PollAsync();
        var holed = Assert.Single(h.Of(RoundEventType.HoleComplete));
        Assert.Equal((2, 4, -2, "EAGLE"), (holed.Score, holed.Par, holed.VsPar, holed.Special));
        Assert.Single(h.Of(RoundEventType.HoleFinished));
        Assert.Equal(2, Assert.Single(h.Of(RoundEventType.HoleAdvance)).ToHole);

        // The same data stored with status -5 ends the round; the last event has CustomEventType
        // RoundEnded and reason StatusCompleted.
        h.Db.UpdateRound(1, Data(1, 2, [2], [2], hole1Played: true), status: -5);
        await h.PollAsync();
        var ended = h.Events.Last();
        Assert.Equal("RoundEnded", ended.CustomEventType);
        Assert.Equal(RoundEndReason.StatusCompleted, ended.EndReason);
    }

    [Fact]
    public async Task RoundEndingWithAHolePending_AnnouncesItFromTheStoredRound()
    {
        await using var h = new Harness();
        h.Db.AddRound("pine", Settings(), Data(0, 1, [0], [0]));
        await h.PollAsync();
        // The session sees hole 1 in state 7 with no saved score, which leaves a completion
        // pending.
        h.Db.UpdateRound(1, Data(0, 7, [0], [0]));
        await h.PollAsync();

        // The round is closed with the holing score saved; no poll saw it live.
        h.Db.UpdateRound(1, Data(0, 2, [3], [3]), status: -5);
        await h.PollAsync();

        // The pending completion is settled from the closing row, so hole 1 is announced with
        // score 3 before the RoundEnded event.
        var holed = Assert.Single(h.Of(RoundEventType.HoleComplete));
        Assert.Equal((1, 3), (holed.Hole, holed.Score));
        Assert.Equal("RoundEnded", h.Events.Last().CustomEventType);
    }

    [Fact]
    public async Task NewRoundIdStartsARound_AndFallingBackToAnOlderRowEndsIt()
    {
        await using var h = new Harness();
        h.Db.AddRound("pine", Settings(), Data(0, 1, [0], [0]));
        await h.PollAsync();
        // A second row for the same course starts another round, so NewRound is raised twice.
        h.Db.AddRound("pine", Settings(), Data(0, 1, [0], [0]));
        await h.PollAsync();
        Assert.Equal(2, h.Of(RoundEventType.NewRound).Count);

        // The newest row vanishes and the older one is still open: the round shown has ended.
        h.Db.DeleteRound(2);
        await h.PollAsync();
        Assert.Equal(RoundEndReason.StaleRoundId, h.Events.Last().EndReason);
    }

    /// <summary>A shot row of currentRound.dat along the line z = 5; the pin of hole 1 is at x = 10.</summary>
    private static JsonObject Shot(string id, int holeShot, double startX, double endX, bool holed = false) => new()
    {
        ["RoundID"] = 1, ["ShotID"] = id, ["PlayerName"] = "Ann", ["Hole"] = 0, ["HoleShot"] = holeShot,
        ["GlobalShotNumber"] = holeShot, ["ShotResult"] = 0, ["ClubIndex"] = holeShot == 1 ? 0 : 25,
        ["TotalDistance"] = Math.Abs(endX - startX), ["DistanceToPin"] = Math.Abs(10 - endX),
        ["StartingSurface"] = holeShot == 1 ? 18 : 2, ["EndingSurface"] = holed ? 8 : 2,
        ["StartingPOS"] = new JsonObject { ["x"] = startX, ["y"] = 0.0, ["z"] = 5.0 },
        ["EndingPOS"] = new JsonObject { ["x"] = endX, ["y"] = 0.0, ["z"] = 5.0 },
        ["activeShot"] = new JsonObject { ["sd"] = new JsonObject { ["isPutt"] = false, ["isHoled"] = holed } },
    };

    private static async Task<Harness> WithShots(params JsonObject[] shots)
    {
        // The rules are added and the shot file is written before the first round row and the
        // first poll, so both are in place when the round is first read; the caller must dispose
        // the returned harness.
        var h = new Harness();
        h.Session.AddRule(ShotRules.ChipIn());
        h.Session.AddRule(ShotRules.WrongWay());
        File.WriteAllText(h.Dir.File("currentRound.dat"), new JsonArray(shots).ToJsonString());
        h.Db.AddRound("pine", Settings(), Data(0, 1, [0], [0]));
        await h.PollAsync();
        return h;
    }

    [Fact]
    public async Task HoledChip_MatchesTheChipInRuleOnTheHolingShot()
    {
        // Shot a stops 20 short of the pin at x = 10, and shot b travels the last 20 from x = -10
        // and is holed, so b is the holing shot that ChipIn is matched on.
        await using var h = await WithShots(Shot("a", 1, -290, -10), Shot("b", 2, -10, 10, holed: true));
        h.Db.UpdateRound(1, Data(0, 7, [1], [1]));
        await h.PollAsync();
        h.Db.UpdateRound(1, Data(0, 2, [2], [2]));
        await h.PollAsync();

        var holed = h.Events.Single(e => e.Event.Type == RoundEventType.HoleComplete);
        Assert.Equal(["ChipIn"], holed.MatchedRules);
        Assert.Equal("b", holed.Shot!.ShotId);
        // No ShotTaken event carries a matched rule here, so ChipIn is reported only on the hole
        // completion.
        Assert.All(h.Events.Where(e => e.Event.Type == RoundEventType.ShotTaken), e => Assert.Empty(e.MatchedRules));
    }

    [Fact]
    public async Task StrokeAwayFromThePin_MatchesTheWrongWayRule()
    {
        // Shot b starts at x = -90, 100 from the pin, and ends at x = -150, 160 from it; moving
        // away from the pin is what WrongWay matches.
        await using var h = await WithShots(Shot("a", 1, -290, -90), Shot("b", 2, -90, -150));
        h.Db.UpdateRound(1, Data(0, 3, [2], [2]));
        await h.PollAsync();

        var stroke = h.Events.Single(e => e.Event.Type == RoundEventType.ShotTaken);
        Assert.Equal(["WrongWay"], stroke.MatchedRules);
        Assert.Equal("b", stroke.Shot!.ShotId);
    }

    [Fact]
    public void HoledChipWithoutPositions_MatchesTheChipInRuleByItsDistanceToThePin()
    {
        // No positions are set, so the match rests on HoleShot, StartingSurface, TotalDistance,
        // DistanceToPin and IsHoled; the condition gets this shot as the round's only shot and
        // null as its last argument.
        var chip = new NormalizedShot { ShotId = "b", HoleShot = 2, StartingSurface = 2, TotalDistance = 20, DistanceToPin = 0, IsHoled = true };
        Assert.True(ShotRules.ChipIn().RoundCondition!(chip, [chip], null));
    }

    [Fact]
    public async Task StoppedAndStartedAgain_KeepsPolling()
    {
        await using var h = new Harness();
        // Starting at 20 ms, stopping, then starting again with the default interval checks that
        // Stop does not leave the session unable to run again.
        await h.Session.StartAsync(TimeSpan.FromMilliseconds(20));
        h.Session.Stop();
        await h.Session.StartAsync();
        await Task.Delay(300);
        Assert.True(h.Session.IsRunning);
    }

    [Fact]
    public async Task FractionalSettingValue_ReadsAsTheDefault_AndTheRoundStillStarts()
    {
        await using var h = new Harness();
        var settings = Settings();
        // A value of 1.5 is not read as a whole number; the snapshot shows the default, 2ft,
        // instead of a value taken from the setting.
        settings["Gimmies"] = 1.5;
        h.Db.AddRound("pine", settings, Data(0, 1, [0], [0]));

        await h.PollAsync();
        Assert.Single(h.Of(RoundEventType.NewRound));
        Assert.Equal("2ft", h.Events[0].Snapshot!.Settings.Gimmies);
    }
}
