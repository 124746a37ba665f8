/*
 * Tests the host-side parts under the round session: process detection, session discovery, the
 * file monitor and the event-log tailer. Processes provides one detector matched to the test
 * runner's own process and one matched to a random name, so discovery can be tested both ways
 * without the game running. Frame and Append write length-prefixed messages in the form the tailer
 * reads.
 */
using Google.Protobuf;
using RenriVex.Core.Models;
using RenriVex.Core.Models.Round;
using RenriVex.Core.Services;
using RenriVex.Tests;
using Zaltaria.Events;

namespace RenriVex.Host.Tests;

/// <summary>The process table as the tests see it: this test process runs, a random name doesn't.</summary>
internal static class Processes
{
    /// <summary>
    /// Matches the current process by name, so it reports running while the tests run.
    /// </summary>
    public static readonly ZaltaRiaProcessDetector Running =
        new(System.Diagnostics.Process.GetCurrentProcess().ProcessName);
    /// <summary>
    /// A fresh GUID gives a name that no running process is expected to have.
    /// </summary>
    public static readonly ZaltaRiaProcessDetector Missing = new("no-such-process-" + Guid.NewGuid().ToString("N"));
}

public class SessionTests
{
    private const long T0 = 1_700_000_000_000;
    private static readonly AppState Loaded = new() { RoundLoaded = true, Course = "Pine Hills" };

    [Fact]
    public void Process_detector_sees_this_process_and_not_a_missing_one()
    {
        Assert.True(Processes.Running.IsRunning());
        Assert.False(Processes.Missing.IsRunning());
    }

    [Fact]
    public void Discovery_requires_the_process_and_a_loaded_round_then_picks_the_newest_written()
    {
        using var save = new SaveFolder();
        save.Session("old", 1, ["a"], [4]);
        save.Session("new", 1, ["a"], [4]);
        // Metadata dates old (T0 + 5) later than new (T0).
        save.Metadata(SaveFolder.Entry("old", T0 + 5), SaveFolder.Entry("new", T0));
        // Backdating old's files and directory by an hour makes new the more recently written, so
        // picking new shows that write time, not the metadata time, decides.
        File.SetLastWriteTimeUtc(Path.Combine(save.Paths.Session("old"), "players.xga"), DateTime.UtcNow.AddHours(-1));
        Directory.SetLastWriteTimeUtc(save.Paths.Session("old"), DateTime.UtcNow.AddHours(-1));
        File.SetLastWriteTimeUtc(Path.Combine(save.Paths.Session("old"), "holes.xga"), DateTime.UtcNow.AddHours(-1));
        AppState? state = null;
        var discovery = new SessionDiscovery(save.Paths, Processes.Running, () => state);

        // The checks run in order: the process first, then whether Player.log state exists (null
        // at first), then whether a round is loaded.
        Assert.Equal("ZaltaRia.exe is not running",
            new SessionDiscovery(save.Paths, Processes.Missing, () => Loaded).Discover().Reason);
        Assert.Equal("no Player.log", discovery.Discover().Reason);
        state = new AppState { RoundLoaded = false };
        Assert.Equal("Player.log shows no round loaded", discovery.Discover().Reason);
        state = Loaded;
        Assert.Equal("new", discovery.Discover().Live?.SessionId);
    }

    [Fact]
    public void Monitor_rebuilds_the_snapshot_only_when_the_files_change()
    {
        using var save = new SaveFolder();
        string dir = save.Session("s1", 1, ["a"], [4]);
        save.Strokes("s1", SaveFolder.Stroke("a1", "a", 1, 1, T0));
        var monitor = new SessionFileMonitor(dir, loadReplays: false);

        SessionPoll first = monitor.PollOnce();
        SessionPoll idle = monitor.PollOnce();
        save.Strokes("s1", SaveFolder.Stroke("a1", "a", 1, 1, T0), SaveFolder.Stroke("a2", "a", 1, 2, T0 + 1));
        // Moves the write time 5 s ahead so the rewrite reads as a change whatever the clock
        // resolution.
        File.SetLastWriteTimeUtc(save.Paths.Strokes("s1"), DateTime.UtcNow.AddSeconds(5));
        SessionPoll next = monitor.PollOnce();

        Assert.True(first.Changed);
        Assert.False(idle.Changed);
        // With no change, the previous snapshot instance comes back rather than a rebuilt one.
        Assert.Same(first.Snapshot, idle.Snapshot);
        Assert.True(next.Changed);
        Assert.Equal(2, next.Snapshot!.Shots.Count);
        // A missing directory is reported in the poll result instead of throwing.
        Assert.False(new SessionFileMonitor(save.Paths.Session("gone")).PollOnce().DirectoryExists);

        // A strokes file that won't decode is reported, keeping the last good snapshot.
        File.WriteAllBytes(save.Paths.Strokes("s1"), [0x0F]);
        SessionPoll broken = monitor.PollOnce();
        Assert.NotNull(broken.Error);
        Assert.Same(next.Snapshot, broken.Snapshot);
    }

    [Fact]
    public void Event_log_tailer_returns_each_new_message_once()
    {
        using var save = new SaveFolder();
        string log = save.Paths.EventLog("s1");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        var tailer = new EventLogTailer(log);

        // Nothing has been written to the log file yet, so the poll yields nothing.
        Assert.Empty(tailer.Poll());
        Append(log, Message(1), Message(2));
        Assert.Equal([1, 2], tailer.Poll().Select(m => m.SequenceNumber));
        byte[] third = Frame(Message(3));
        // Writes only the first 3 bytes of the third frame, so the tailer must wait until the
        // frame is complete.
        using (var f = new FileStream(log, FileMode.Append)) f.Write(third, 0, 3);
        Assert.Empty(tailer.Poll());
        using (var f = new FileStream(log, FileMode.Append)) f.Write(third, 3, third.Length - 3);
        // Once the rest arrives, message 3 is returned and messages 1 and 2 are not repeated.
        Assert.Equal([3], tailer.Poll().Select(m => m.SequenceNumber));

        // A rewritten (shorter) log is read again from the start; old numbers stay filtered.
        File.WriteAllBytes(log, Frame(Message(2)));
        Assert.Empty(tailer.Poll());
        // The shorter file holds sequence 2, not above the last seen 3, so nothing comes back and
        // LastSequence stays 3.
        Assert.Equal(3, tailer.LastSequence);
    }

    /// <summary>
    /// A hole-started event whose hole number equals its sequence number.
    /// </summary>
    private static GameSessionMessage Message(int seq) => new()
    {
        SequenceNumber = seq,
        Event = new GameSessionEvent { Payload = new GameSessionEventData { HoleStarted = new HoleStartedEvent { HoleNumber = seq } } },
    };

    private static byte[] Frame(params GameSessionMessage[] messages)
    {
        using var ms = new MemoryStream();
        foreach (var m in messages) m.WriteDelimitedTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Append mode leaves earlier frames in place, as a growing log would.
    /// </summary>
    private static void Append(string path, params GameSessionMessage[] messages)
    {
        using var f = new FileStream(path, FileMode.Append);
        f.Write(Frame(messages));
    }
}
