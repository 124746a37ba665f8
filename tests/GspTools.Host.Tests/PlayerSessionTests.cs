/*
 * Runs PlayerSession against a real settings file in a temp folder and a fake run-state detector,
 * so the save guard and the change notice can be driven by hand. The first test edits the roster
 * through the session's player service. It checks that SaveAsync is refused until the detector
 * reports NotRunning, then reloads the file through a second session to check the stored players,
 * the tee and the backup. The second test rewrites the file with its own bytes and waits up to
 * five seconds for SettingsChanged from a SharedFileMonitor.
 */
using System.Diagnostics;
using GspTools.Core;
using GspTools.Core.Models;
using GspTools.Core.Serialization;
using GspTools.Core.Services;

namespace GspTools.Host.Tests;

public class PlayerSessionTests
{
    private sealed class FakeDetector(GsProRunState state) : IGsProProcessDetector
    {
        /// <summary>
        /// A public mutable field, so a test can change the reported state between calls; IsRunning
        /// and Probe both read it on each call.
        /// </summary>
        public GsProRunState State = state;
        public bool IsRunning() => State == GsProRunState.Running;
        public GsProProbe Probe() => new(State);
        public Process? GetProcess() => null;
        public Process[] GetConnectProcesses() => [];
    }

    private static string WriteSettings(TempDir dir)
    {
        // Starts from three empty player slots and adds one named player, so the file already has
        // a roster before any session loads it.
        var settings = new GameSettings { PlayerData_a = [new PlayerData(), new PlayerData(), new PlayerData()] };
        new PlayerService().AddPlayer(settings, "Ann");
        var path = dir.File("Settings.vgs");
        new SettingsSerializer().Save(settings, path);
        return path;
    }

    [Fact]
    public async Task Roster_EditedThroughTheSession_IsSavedOnlyWhileTheSimIsClosed()
    {
        using var dir = new TempDir();
        var path = WriteSettings(dir);
        var detector = new FakeDetector(GsProRunState.Running);
        // Only the detector is supplied; the settings, player service and monitor are passed as
        // null.
        using var session = new PlayerSession(settings: null, playerService: null, monitor: null, gsProDetector: detector);
        session.Load(path);

        session.PlayerService.UpsertPlayer(session.Settings!, new PlayerUpsert("Bob", 77, 4m, "Red", "right"));
        await Assert.ThrowsAsync<GsProRunningException>(() => session.SaveAsync());
        // Unknown is refused just like Running, so a save goes through only when the state is
        // NotRunning.
        detector.State = GsProRunState.Unknown;
        await Assert.ThrowsAsync<GsProRunningException>(() => session.SaveAsync());
        detector.State = GsProRunState.NotRunning;
        await session.SaveAsync();

        using var reread = new PlayerSession(gsProDetector: detector);
        reread.Load(path);
        Assert.Equal(["Ann", "Bob"], reread.GetActivePlayers().Select(p => p.Name));
        // The upsert gave 4m as the tee and the reloaded prefTee is 5, so the stored value is one
        // more than the value passed in.
        Assert.Equal(5, reread.FindByUid(77)!.prefTee);
        // Names missing from the roster are dropped, and the repeated name yields one key because
        // the result is keyed by name.
        Assert.Equal(["Bob"], reread.FindByNames(["Bob", "Zed", "Bob"]).Keys);
        Assert.True(File.Exists(path + ".bak"));
        // A session that never loaded a file has nothing to save and throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new PlayerSession().SaveAsync().GetAwaiter().GetResult());
    }

    [Fact]
    public async Task SettingsChanged_IsRaisedWhenAnotherProgramRewritesTheFile()
    {
        using var dir = new TempDir();
        var path = WriteSettings(dir);
        using var monitor = new SharedFileMonitor();
        using var session = new PlayerSession(monitor: monitor, gsProDetector: new FakeDetector(GsProRunState.NotRunning));
        session.Load(path);
        var changed = new TaskCompletionSource();
        session.SettingsChanged += (_, _) => changed.TrySetResult();

        await File.WriteAllBytesAsync(path, await File.ReadAllBytesAsync(path));

        Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(5000)));
    }
}
