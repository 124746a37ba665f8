/*
 * Drives the session-reading layer against a temporary save folder: SaveFolder writes session,
 * metadata, stroke and replay files, and SessionCatalog, SessionReader and
 * ZaltaRiaRoundSnapshot.Build read them back. The snapshot test traces which strokes count, how
 * scores are taken against par and how shot timing is drawn from replay samples. The remaining
 * tests cover the packed-field readers, reading a folder with no files, and replay simplification
 * and decimation.
 */
using RenriVex.Core.Models;
using RenriVex.Core.Models.Round;
using RenriVex.Core.Serialization;
using RenriVex.Core.Services;
using RenriVex.Tests;

namespace RenriVex.Core.Tests;

public class SessionTests
{
    /// <summary>
    /// Base timestamp in epoch milliseconds; expected times are written as T0 plus a delta.
    /// </summary>
    private const long T0 = 1_700_000_000_000;

    [Fact]
    public void Catalog_lists_open_ended_driving_range_and_orphan_sessions()
    {
        using var save = new SaveFolder();
        save.Session("open", 7, ["p1"], [4]);
        save.Session("ended", 7, ["p1"], [4]);
        save.Session("range", 7, ["p1"], [4]);
        Directory.CreateDirectory(save.Paths.Session("orphan"));
        // Metadata lists four entries: gone has no directory, while orphan has a directory but no
        // entry, so List has to merge both sources.
        save.Metadata(
            SaveFolder.Entry("ended", T0, endedMs: T0 + 10),
            SaveFolder.Entry("open", T0 + 5),
            SaveFolder.Entry("range", T0 + 9, type: GameType.TRAINING, sub: GameSubType.TRAINING_DRIVING_RANGE),
            SaveFolder.Entry("gone", T0 + 1));

        var catalog = new SessionCatalog(save.Paths);
        var all = catalog.List().ToDictionary(e => e.SessionId);

        // Expected order is the metadata order (ended, open, range, gone), then the directory with
        // no entry; it is not start-time order.
        Assert.Equal(["ended", "open", "range", "gone", "orphan"], catalog.List().Select(e => e.SessionId));
        Assert.False(all["ended"].IsOpen);
        Assert.True(all["orphan"].IsOrphan);
        Assert.False(all["gone"].DirectoryExists);
        Assert.True(all["range"].IsDrivingRange);
        // Open: open and on disk, newest save first.
        Assert.Equal(["range", "open"], catalog.Open().Select(e => e.SessionId));
    }

    [Fact]
    public void Snapshot_scores_players_and_normalizes_shots()
    {
        using var save = new SaveFolder();
        string dir = save.Session("s1", 42, ["a", "b"], [4, 3]);
        // Player a on hole 1: a1, mulligan a2, a3, then holed putt a4. Player b: b1 with no ball
        // speed, removed b2, then b3 on hole 2.
        save.Strokes("s1",
            SaveFolder.Stroke("a1", "a", 1, 1, T0),
            SaveFolder.Stroke("a2", "a", 1, 2, T0 + 1000, types: StrokeType.MULLIGAN),
            SaveFolder.Stroke("a3", "a", 1, 2, T0 + 2000),
            SaveFolder.Stroke("a4", "a", 1, 3, T0 + 3000, holed: true, launch: LaunchType.PUTTING),
            SaveFolder.Stroke("b1", "b", 1, 1, T0 + 4000, ballSpeed: null),
            SaveFolder.Stroke("b2", "b", 1, 2, T0 + 5000, types: StrokeType.REMOVED),
            SaveFolder.Stroke("b3", "b", 2, 1, T0 + 6000));
        // Samples are (time, x, y, z); the last one, at 6.25 s, becomes a1's time to rest.
        save.Replay("s1", "a1", (0f, 0, 0, 0), (1.5f, 0, 10, 80), (6.25f, 0, 0, 150));

        ZaltaRiaRoundSnapshot snap = ZaltaRiaRoundSnapshot.Build(SessionReader.Read(dir));

        Assert.Equal(42, snap.CourseId);
        // Pars [4, 3] give two holes, numbered from 1.
        Assert.Equal([1, 2], snap.PlayableHoles);
        Assert.Equal(["A", "B"], snap.Players.Select(p => p.Name));
        Assert.Equal(TeeBox.Red, snap.Players[0].TeeBox);
        // b3, the newest stroke and the only one past hole 1, is on hole 2.
        Assert.Equal(2, snap.CurrentHole);

        // The mulligan and the removed stroke do not count.
        HoleResult a = Assert.Single(snap.Players[0].Holes);
        // a1, a3 and a4 count, so 3 strokes on a par 4 gives -1.
        Assert.Equal((3, true, -1), (a.Strokes, a.HoledOut, a.ToPar));
        // b gets one counted stroke per hole: b1 on hole 1 (b2 removed) and b3 on hole 2.
        Assert.Equal([1, 1], snap.Players[1].Holes.Select(h => h.Strokes));
        Assert.False(snap.Players[1].Holes[0].HoledOut);

        ZaltaRiaShot a1 = snap.Shots[0];
        // Slots are 1-based in player order, so a is 1 and b is 2.
        Assert.Equal(1, snap.Shots.Single(s => s.Id == "a1").PlayerSlot);
        Assert.Equal(2, snap.Shots.Single(s => s.Id == "b1").PlayerSlot);
        Assert.Equal(6.25f, a1.TimeToRestSec);
        // Rest time is the creation time plus the replay's 6.25 s, which is T0 + 6250 ms.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(T0 + 6250), a1.RestAtUtc);
        Assert.Equal(60f, a1.Ball!.BallSpeedMps);
        Assert.Equal(40f, a1.ClubData!.ClubSpeedMps);
        // A putt has ball data but no club delivery; an unmeasured stroke has neither.
        Assert.Null(snap.Shots.Single(s => s.Id == "a4").ClubData);
        Assert.Null(snap.Shots.Single(s => s.Id == "b1").Ball);

        // Without replays the time to rest stays unknown.
        Assert.Null(ZaltaRiaRoundSnapshot.Build(SessionReader.Read(dir), loadReplays: false).Shots[0].TimeToRestSec);
    }

    [Fact]
    public void Session_reads_packed_playable_holes()
    {
        // The hole numbers arrive as one packed repeated field, not one tag per value.
        Assert.Equal([1, 2, 3], SessionFile.Read([0x22, 3, 1, 2, 3]).PlayableHoles);
    }

    [Fact]
    public void Session_state_reads_packed_hole_history()
    {
        Assert.Equal([3, 4], SessionStateFile.Read([0x0A, 4, 0x2A, 2, 3, 4]).HoleHistory);
    }

    [Fact]
    public void Reader_takes_missing_files_as_absent()
    {
        using var save = new SaveFolder();
        string dir = save.Paths.Session("empty");
        Directory.CreateDirectory(dir);

        // The directory exists but holds no session files; Read returns absent parts instead of
        // throwing.
        SessionData data = SessionReader.Read(dir);
        ZaltaRiaRoundSnapshot snap = ZaltaRiaRoundSnapshot.Build(data);

        Assert.Null(data.Session);
        Assert.Empty(snap.Shots);
        Assert.Null(snap.CurrentHole);
        // With no session file, the game type falls back to ROUND.
        Assert.Equal(GameType.ROUND, snap.GameType);
    }

    [Fact]
    public void Shot_timing_puts_the_strike_before_the_launch_and_rest_after()
    {
        using var save = new SaveFolder();
        string dir = save.Session("s1", 1, ["a"], [4]);
        save.Strokes("s1", SaveFolder.Stroke("a1", "a", 1, 1, T0));
        var stroke = SessionReader.Read(dir).Strokes[0].Stroke;

        // Strike time is the stroke's creation time minus 300 ms.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(T0 - 300), ShotTiming.StrikeAt(stroke));
        // Rest time adds the given seconds to the creation time: 2.5 s gives T0 + 2500 ms.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(T0 + 2500), ShotTiming.RestAt(stroke.CreatedAtUtc, 2.5f));
    }

    [Fact]
    public void Replay_trajectory_simplifies_and_decimates_keeping_the_ends()
    {
        using var save = new SaveFolder();
        // 101 samples, 0.1 s apart. Y climbs 0.5 per sample to 25 at i = 50, then falls to 0 at i
        // = 100, while Z rises by 1 per sample, making two straight legs.
        var samples = Enumerable.Range(0, 101)
            .Select(i => (T: i * 0.1f, X: 0f, Y: i <= 50 ? i * 0.5f : (100 - i) * 0.5f, Z: (float)i))
            .ToArray();
        save.Session("s1", 1, ["a"], [4]);
        save.Replay("s1", "a1", samples);

        var replay = ReplayFile.Read(save.Paths.Replay("s1", "a1"));

        // Time to rest is the last sample's time, 100 × 0.1 = 10 s, checked to 3 decimal places
        // because of float steps.
        Assert.Equal(10f, replay.TimeToRest!.Value, 3);
        // Two straight legs: start, apex, end.
        var keys = replay.Simplify();
        // Points come back as doubles; the apex at i = 50 is (0, 25, 50).
        Assert.Equal([(0d, 0d, 0d), (0d, 25d, 50d), (0d, 0d, 100d)], keys);
        // A cap equal to the natural point count keeps all three.
        Assert.Equal(3, replay.Simplify(maxPoints: 3).Count);

        var five = replay.Decimate(5);
        // Five points spread evenly over 0 to 10 s with both ends kept; rounding absorbs float
        // error from the 0.1 s steps.
        Assert.Equal([0f, 2.5f, 5f, 7.5f, 10f], five.Select(p => MathF.Round(p.TimeSec, 3)));
        // One point cannot hold both ends, so a count of 1 is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => replay.Decimate(1));
    }

    /// <summary>
    /// The timeout takes effect because the test is async, and Task.Run moves the synchronous
    /// Simplify off the test thread so the limit can fire.
    /// </summary>
    [Fact(Timeout = 10000)]
    public async Task Simplify_with_zero_tolerance_still_meets_the_cap()
    {
        using var save = new SaveFolder();
        save.Replay("s1", "a1", (0f, 0, 0, 0), (1f, 0, 10, 50), (2f, 0, 0, 100));
        var replay = ReplayFile.Read(save.Paths.Replay("s1", "a1"));

        // Zero tolerance would keep this bent path's apex, so a count of 2 shows that the cap
        // overrides the tolerance.
        Assert.Equal(2, (await Task.Run(() => replay.Simplify(0, 2))).Count);
    }
}
