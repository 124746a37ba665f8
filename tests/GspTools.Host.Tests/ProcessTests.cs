/*
 * Drives GsProProcessMonitor and GsProProcessController through a fake detector whose Running flag
 * the test flips, so no real process is involved. The monitor test polls every 10 ms and checks
 * that one rise and one fall of the flag raise Started and Stopped once each. The controller test
 * checks that Launch refuses while the program runs and when the executable file is absent, and
 * that the counting, Connect and close calls work when there are no processes.
 */
using System.Diagnostics;
using GspTools.Core.Services;

namespace GspTools.Host.Tests;

public class ProcessTests
{
    private sealed class FakeDetector : IGsProProcessDetector
    {
        /// <summary>
        /// Volatile because the monitor's polling loop reads it on another thread while the test
        /// writes it.
        /// </summary>
        public volatile bool Running;
        public bool IsRunning() => Running;
        public Process? GetProcess() => null;
        public Process[] GetConnectProcesses() => [];
    }

    private static async Task<bool> WaitFor(Func<bool> condition)
    {
        // Tries up to 200 times at 10 ms, about two seconds, then returns the condition's last
        // value, so a timeout fails the assert.
        for (int i = 0; i < 200 && !condition(); i++)
            await Task.Delay(10);
        return condition();
    }

    [Fact]
    public async Task Monitor_RaisesStartedAndStoppedOnceOnEachEdge()
    {
        var detector = new FakeDetector();
        await using var monitor = new GsProProcessMonitor(detector);
        int started = 0, stopped = 0;
        monitor.Started += (_, _) => started++;
        monitor.Stopped += (_, _) => stopped++;

        await monitor.StartAsync(TimeSpan.FromMilliseconds(10));
        Assert.False(monitor.IsRunning);
        detector.Running = true;
        Assert.True(await WaitFor(() => monitor.IsRunning));
        // Holding the running state across several 10 ms polls checks that Started is not raised
        // again while nothing changes.
        await Task.Delay(50);
        detector.Running = false;
        Assert.True(await WaitFor(() => stopped == 1));
        Assert.Equal(1, started);
        Assert.False(monitor.IsRunning);
    }

    [Fact]
    public async Task Controller_LaunchesNothingWhileRunningOrWithoutTheProgram()
    {
        using var dir = new TempDir();
        var detector = new FakeDetector { Running = true };
        var controller = new GsProProcessController(detector);

        Assert.False(controller.Launch(LaunchMode.Direct, dir.File("GSPro.exe")));
        detector.Running = false;
        Assert.False(controller.Launch(LaunchMode.Direct, dir.File("GSPro.exe")));
        Assert.False(controller.IsConnectRunning());
        Assert.Equal(new GsProProcessCounts(0, 0), controller.CountProcesses());
        Assert.True(await controller.CloseAsync(TimeSpan.FromMilliseconds(100)));
    }
}
