using GspTools.Core.Configuration;
using GspTools.Core.Services;

namespace GspTools.Host;

public interface IGsProProcessController
{
    /// <summary>
    /// Launch GSPro if it isn't already running.
    /// <paramref name="executablePath"/> overrides discovery of the executable.
    /// </summary>
    bool Launch(LaunchMode mode = LaunchMode.Launcher, string? executablePath = null);

    /// <summary>
    /// Gracefully close both GSProLauncher.exe and GSPro.exe if they
    /// are currently running.
    /// </summary>
    /// <returns>
    /// <c>true</c> if every process we tried to close actually exited within
    /// the grace window; <c>false</c> if any process was still running.
    /// </returns>
    Task<bool> CloseAsync(TimeSpan? gracefulTimeout = null, CancellationToken ct = default);

    /// <summary>Close and then relaunch using the same mode the caller asked for.</summary>
    Task<bool> RestartAsync(
        LaunchMode mode = LaunchMode.Launcher,
        TimeSpan?  gracefulTimeout = null,
        CancellationToken ct = default);

    /// <summary>
    /// Whether the GSPro Connect app (the ball-detection bridge) is running.
    /// Detection, not launch.
    /// </summary>
    bool IsConnectRunning();

    /// <summary>
    /// Start the GSPro Connect app. Returns false if Connect is already
    /// running — this never duplicates the ball-detection bridge.
    /// </summary>
    bool StartConnect();

    /// <summary>
    /// Close the GSPro Connect bridge only if one is running.
    /// </summary>
    void StopConnect();

    /// <summary>
    /// Restart Connect in place: stop the running bridge (a no-op if it isn't
    /// running), then start it again. Returns false when the restart could not
    /// be confirmed.
    /// </summary>
    Task<bool> RestartConnectAsync(TimeSpan? settleDelay = null, CancellationToken ct = default);

    /// <summary>
    /// Counts of running GSPro.exe and GSProLauncher.exe processes, from one
    /// enumeration so the two counts can never straddle a process start. A
    /// read failure reports as zero.
    /// </summary>
    public GsProProcessCounts CountProcesses() => default;
}
