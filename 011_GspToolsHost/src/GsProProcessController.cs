/*
 * Starts and closes the simulator (through its launcher or directly) and the connector.
 */
using System.Diagnostics;
using GspTools.Core.Configuration;
using GspTools.Core.Services;

namespace GspTools.Host;

public sealed class GsProProcessController : IGsProProcessController
{
    /// <summary>
    /// One budget for the whole graceful close: all waits in CloseAsync share a single token, so it
    /// bounds the total wait rather than each process.
    /// </summary>
    private static readonly TimeSpan DefaultGracefulTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Used twice by RestartConnectAsync: after stopping the connector and again after starting it.
    /// </summary>
    private static readonly TimeSpan DefaultSettleDelay = TimeSpan.FromSeconds(2);
    private readonly IGsProProcessDetector _detector;

    public GsProProcessController(IGsProProcessDetector? detector = null)
    {
        _detector = detector ?? new GsProProcessDetector();
    }

    public bool Launch(LaunchMode mode = LaunchMode.Launcher, string? executablePath = null)
    {
        // Refuses to start a second copy; false here means "already running", not a failed start.
        if (_detector.IsRunning())
            return false;

        // An explicit path wins over the mode.
        string path = executablePath ?? (mode == LaunchMode.Direct
            ? GsProPaths.GetExecutablePath()
            : GsProPaths.GetLauncherPath());
        return Start(path);
    }

    public async Task<bool> CloseAsync(TimeSpan? gracefulTimeout = null, CancellationToken ct = default)
    {
        string launcherName = Path.GetFileNameWithoutExtension(GsProPaths.GetLauncherPath());
        // Launcher processes are found by the launcher file's name without its extension and
        // closed together with the detector's processes.
        var processes = _detector.GetProcesses().Concat(GetByName(launcherName)).ToList();
        try
        {
            foreach (var process in processes)
            {
                // This only asks each window to close; a process that has already exited throws
                // here and is skipped.
                try { process.CloseMainWindow(); } catch (InvalidOperationException) { }
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(gracefulTimeout ?? DefaultGracefulTimeout);
            bool allExited = true;
            foreach (var process in processes)
            {
                try
                {
                    await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Caller cancellation is rethrown, while the timeout only marks the close as
                    // incomplete; once the timeout fires, every remaining wait fails at once and
                    // also counts as not exited.
                    ct.ThrowIfCancellationRequested();
                    allExited = false;
                }
                catch (InvalidOperationException)
                {
                    // Not ours to wait on any more: it is gone.
                }
            }
            // An empty process list yields true.
            return allExited;
        }
        finally
        {
            // Every Process from both sources is disposed, even when cancellation is thrown.
            foreach (var process in processes)
                process.Dispose();
        }
    }

    public async Task<bool> RestartAsync(LaunchMode mode = LaunchMode.Launcher, TimeSpan? gracefulTimeout = null,
        CancellationToken ct = default)
    {
        // A close that runs out of time returns false without launching anything.
        if (!await CloseAsync(gracefulTimeout, ct).ConfigureAwait(false))
            return false;
        return Launch(mode);
    }

    public bool IsConnectRunning()
    {
        var processes = _detector.GetConnectProcesses();
        foreach (var process in processes)
            process.Dispose();
        // Length is read from the array, which stays valid after its elements are disposed.
        return processes.Length > 0;
    }

    public bool StartConnect() => !IsConnectRunning() && Start(GsProPaths.GetConnectPath());

    public void StopConnect()
    {
        foreach (var process in _detector.GetConnectProcesses())
        {
            using (process)
            {
                try
                {
                    // If the close request cannot be sent or the process outlives 5 seconds, it is
                    // killed.
                    if (!process.CloseMainWindow() || !process.WaitForExit(5000))
                        process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // Already exited.
                }
            }
        }
    }

    public async Task<bool> RestartConnectAsync(TimeSpan? settleDelay = null, CancellationToken ct = default)
    {
        StopConnect();
        await Task.Delay(settleDelay ?? DefaultSettleDelay, ct).ConfigureAwait(false);
        if (!StartConnect())
            return false;
        // The second delay gives the new connector time to start before IsConnectRunning checks
        // it.
        await Task.Delay(settleDelay ?? DefaultSettleDelay, ct).ConfigureAwait(false);
        return IsConnectRunning();
    }

    public GsProProcessCounts CountProcesses()
    {
        try
        {
            return _detector.Count();
        }
        catch
        {
            // A failing detector yields the default counts instead of throwing.
            return default;
        }
    }

    private static Process[] GetByName(string name)
    {
        try { return Process.GetProcessesByName(name); }
        catch { return []; }
    }

    private static bool Start(string path)
    {
        // A missing file returns false without attempting a start.
        if (!File.Exists(path))
            return false;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(path) ?? "",
            });
            // With shell execute, Start can return null when no new process is started; disposing
            // the handle does not stop the process.
            return process is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
