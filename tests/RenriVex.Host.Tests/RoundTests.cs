/*
 * Exercises ZaltaRiaRoundSession, which follows a session's files through SessionDiscovery and
 * raises snapshot and round events. The Round fixture writes a two-player session and gives
 * discovery an AppState it can swap between polls. It records every notification in Seen, in
 * order, so tests can assert exact sequences. Most tests step the session with PollOnce, two run
 * its timed loop, and the last two call EndReasonOf and RoundEventDetector directly on snapshots
 * read from the same files.
 */
using RenriVex.Core.Models;
using RenriVex.Core.Models.Round;
using RenriVex.Core.Services;
using RenriVex.Tests;

namespace RenriVex.Host.Tests;

public class RoundTests
{
    private const long T0 = 1_700_000_000_000;

    /// <summary>
    /// Owns a temporary save folder holding session s1, with players a and b and one hole per par
    /// given.
    /// </summary>
    private sealed class Round : IDisposable
    {
        public readonly SaveFolder Save = new();
        /// <summary>
        /// Discovery reads this through a lambda on each poll, so assigning a new AppState changes
        /// what the next poll sees.
        /// </summary>
        public AppState? State = new() { RoundLoaded = true, Course = "Pine Hills" };
        /// <summary>
        /// Holds "snapshot:&lt;shot count&gt;" or "snapshot:null" for snapshot changes, plus event
        /// type names, in arrival order.
        /// </summary>
        public readonly List<string> Seen = [];
        public readonly List<ZaltaRiaRoundEventArgs> Events = [];
        public readonly ZaltaRiaRoundSession Session;

        public Round(params int[] pars)
        {
            Save.Session("s1", 12, ["a", "b"], pars);
            Save.Metadata(SaveFolder.Entry("s1", T0));
            Session = new ZaltaRiaRoundSession(Save.Paths,
                new SessionDiscovery(Save.Paths, Processes.Running, () => State));
            Session.SnapshotChanged += (_, s) => Seen.Add(s is null ? "snapshot:null" : $"snapshot:{s.Shots.Count}");
            Session.EventOccurred += (_, e) => { Seen.Add(e.Type.ToString()); Events.Add(e); };
        }

        public void Strokes(params (string, Xga)[] strokes)
        {
            Save.Strokes("s1", strokes);
            // Moves the write time one second further ahead for each notification seen, so each
            // rewrite looks newer than the last to change detection.
            File.SetLastWriteTimeUtc(Save.Paths.Strokes("s1"), DateTime.UtcNow.AddSeconds(Seen.Count + 1));
        }

        public void Dispose() => Save.Dispose();
    }

    [Fact]
    public void Session_follows_a_round_from_pick_up_to_completion()
    {
        using var round = new Round(4);
        round.Strokes(SaveFolder.Stroke("a1", "a", 1, 1, T0));

        // On the first poll discovery picks up s1, so the session opens the round, publishes its
        // one-shot snapshot, then announces the round start.
        round.Session.PollOnce();
        Assert.Equal(["OpenNewRound", "snapshot:1", "NewRoundStarted"], round.Seen);
        Assert.Equal("Pine Hills", round.Session.LastDiscovery?.AppState?.Course);

        round.Seen.Clear();
        // The files are unchanged, so nothing is raised.
        round.Session.PollOnce();
        Assert.Empty(round.Seen);

        round.Strokes(SaveFolder.Stroke("a1", "a", 1, 1, T0), SaveFolder.Stroke("a2", "a", 1, 2, T0 + 1, holed: true),
            SaveFolder.Stroke("b1", "b", 1, 1, T0 + 2, holed: true));
        round.Session.PollOnce();
        // One three-shot snapshot, then for each new shot (a2, then b1) a shot taken, a shot
        // recorded and, since both were holed, a hole complete; a1 is already known and raises
        // nothing.
        Assert.Equal(["snapshot:3", "ShotTaken", "ShotRecorded", "HoleComplete", "ShotTaken", "ShotRecorded", "HoleComplete"], round.Seen);
        Assert.Equal("a2", round.Events.First(e => e.Type == ZaltaRiaRoundEventType.ShotRecorded).Shot?.Id);

        round.Seen.Clear();
        round.State = new AppState { RoundLoaded = false };
        round.Session.PollOnce();
        // Once the round is unloaded, the completion event comes before the snapshot goes null;
        // both players holed the only hole, so the reason is all finished.
        Assert.Equal(["RoundCompleted", "snapshot:null"], round.Seen);
        Assert.Equal(RoundEndReason.AllPlayersFinished, round.Events[^1].EndReason);
        Assert.Null(round.Session.Snapshot);
    }

    [Fact]
    public void Leaving_a_round_early_ends_it_as_left()
    {
        using var round = new Round(4, 4);
        round.Strokes(SaveFolder.Stroke("a1", "a", 1, 1, T0, holed: true));
        round.Session.PollOnce();

        // Only a has finished, and only hole 1 of two, so unloading ends the round as Left; the
        // event still carries the last snapshot.
        round.State = new AppState { RoundLoaded = false, Page = "/sim/select_mode" };
        round.Session.PollOnce();

        Assert.Equal(RoundEndReason.Left, round.Events[^1].EndReason);
        Assert.Equal("a1", round.Events[^1].Snapshot?.Shots.Single().Id);
    }

    [Fact]
    public void End_reason_reads_the_last_snapshot()
    {
        using var round = new Round(4, 3);
        round.Strokes(SaveFolder.Stroke("a1", "a", 1, 1, T0, holed: true), SaveFolder.Stroke("b1", "b", 1, 1, T0, holed: true),
            SaveFolder.Stroke("a2", "a", 2, 1, T0, holed: true));
        // Builds a snapshot straight from disk without replays, bypassing the session's polling.
        ZaltaRiaRoundSnapshot Read() => ZaltaRiaRoundSnapshot.Build(SessionReader.Read(round.Save.Paths.Session("s1")), false);

        // a holed both holes, but b holed only hole 1.
        Assert.Equal(RoundEndReason.Left, ZaltaRiaRoundSession.EndReasonOf(Read()));
        // With the holes file rewritten to hold entries for both holes, the same strokes read as
        // end of round.
        round.Save.Holes("s1", (1, 4, true), (2, 3, true));
        Assert.Equal(RoundEndReason.EndOfRound, ZaltaRiaRoundSession.EndReasonOf(Read()));
        round.Strokes(SaveFolder.Stroke("a1", "a", 1, 1, T0, holed: true), SaveFolder.Stroke("b1", "b", 1, 1, T0, holed: true),
            SaveFolder.Stroke("a2", "a", 2, 1, T0, holed: true), SaveFolder.Stroke("b2", "b", 2, 1, T0, holed: true));
        // Every player holed every hole.
        Assert.Equal(RoundEndReason.AllPlayersFinished, ZaltaRiaRoundSession.EndReasonOf(Read()));
        // Having no snapshot also counts as Left.
        Assert.Equal(RoundEndReason.Left, ZaltaRiaRoundSession.EndReasonOf(null));
    }

    [Fact]
    public async Task Started_session_polls_until_stopped()
    {
        using var round = new Round(4);
        round.Strokes(SaveFolder.Stroke("a1", "a", 1, 1, T0));
        var got = new TaskCompletionSource<ZaltaRiaRoundSnapshot?>();
        // Completes on the first snapshot the background loop publishes.
        round.Session.SnapshotChanged += (_, s) => got.TrySetResult(s);

        // The loop polls every 20 ms in the background, and WaitAsync below caps the wait at 10 s.
        await round.Session.StartAsync(TimeSpan.FromMilliseconds(20));
        Assert.True(round.Session.IsRunning);
        var snapshot = await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Disposing stops the loop, which IsRunning then reports.
        await round.Session.DisposeAsync();

        Assert.Equal("s1", snapshot?.SessionId);
        Assert.False(round.Session.IsRunning);
    }

    [Fact]
    public async Task Restarted_session_takes_the_files_as_its_baseline_and_replays_nothing()
    {
        using var round = new Round(4);
        round.Strokes(SaveFolder.Stroke("a1", "a", 1, 1, T0));
        // Sets up a snapshot holding a1 only.
        round.Session.PollOnce();
        round.Seen.Clear();
        // An ace played while the reader was stopped.
        round.Strokes(SaveFolder.Stroke("a1", "a", 1, 1, T0), SaveFolder.Stroke("b1", "b", 1, 1, T0 + 1, holed: true));

        await round.Session.StartAsync(TimeSpan.FromMilliseconds(20));
        // SpinUntil checks the list repeatedly for up to 10 s.
        Assert.True(SpinWait.SpinUntil(() => round.Seen.Contains("snapshot:2"), 10_000));
        round.Strokes(SaveFolder.Stroke("a1", "a", 1, 1, T0), SaveFolder.Stroke("b1", "b", 1, 1, T0 + 1, holed: true),
            SaveFolder.Stroke("a2", "a", 1, 2, T0 + 2));
        Assert.True(SpinWait.SpinUntil(() => round.Seen.Contains("ShotRecorded"), 10_000));
        await round.Session.DisposeAsync();

        // b1's ace was already on disk at start, so it shows only inside snapshot:2 with no shot
        // or hole events; only a2, written afterwards, raises events.
        Assert.Equal(["snapshot:2", "snapshot:3", "ShotTaken", "ShotRecorded"], round.Seen);
    }

    [Fact]
    public void Detector_reports_mulligans_removals_and_hole_changes_of_known_shots()
    {
        using var round = new Round(4, 4);
        string dir = round.Save.Paths.Session("s1");
        round.Strokes(SaveFolder.Stroke("a1", "a", 1, 1, T0), SaveFolder.Stroke("b1", "b", 1, 1, T0 + 1));
        // before holds a1 and b1 as plain strokes on hole 1.
        var before = ZaltaRiaRoundSnapshot.Build(SessionReader.Read(dir), false);
        round.Strokes(SaveFolder.Stroke("a1", "a", 1, 1, T0, types: StrokeType.MULLIGAN),
            SaveFolder.Stroke("b1", "b", 1, 1, T0 + 1, types: StrokeType.REMOVED),
            SaveFolder.Stroke("a2", "a", 2, 1, T0 + 2));
        var after = ZaltaRiaRoundSnapshot.Build(SessionReader.Read(dir), false);

        var events = RoundEventDetector.DetectChanges(before, after);

        // Changes to known shots come first (a1 now a mulligan, b1 removed), then the new a2, then
        // the move to hole 2.
        Assert.Equal(
            [ZaltaRiaRoundEventType.Mulligan, ZaltaRiaRoundEventType.StrokeRemoved, ZaltaRiaRoundEventType.ShotTaken, ZaltaRiaRoundEventType.HoleAdvance],
            events.Select(e => e.Type));
        Assert.Equal(2, events[^1].Hole);
        // With no earlier snapshot there is nothing to compare against, so there are no events.
        Assert.Empty(RoundEventDetector.DetectChanges(null, after));
        Assert.True(RoundEventDetector.HasChanged(before, after));
        // A snapshot that differs only in read time counts as unchanged.
        Assert.False(RoundEventDetector.HasChanged(after, after with { ReadAtUtc = DateTimeOffset.UtcNow }));
    }
}
