using System.Diagnostics;
using SelraVik.Core;

namespace SelraVik.Host;

/// <summary>
/// Finding and ending a running product's whole process tree — because a
/// VIEW that simply exits leaves JalleliaLauncher running behind it, and an
/// Inno update that cannot close a "running" image hangs in Prepare to
/// Install.
/// </summary>
internal static class JalleliaProcessTree
{
    /// <summary>
    /// Kill every process by name, each with its whole tree, and wait for
    /// them to go. True only when something was actually running to be ended.
    /// </summary>
    public static async Task<bool> KillAndWaitAsync(
        string processName, string logSource, IJalleliaProcessProbe probe,
        TimeSpan exitWait,
        CancellationToken ct = default)
    {
        Process[] procs;
        try { procs = Process.GetProcessesByName(processName); }
        catch { return false; }
        if (procs.Length == 0) return false;
        try
        {
            foreach (var p in procs)
                try { p.Kill(entireProcessTree: true); }
                catch (Exception ex)
                {
                    JalleliaLog.Error(logSource, $"pid {SafeId(p)} kill failed: {ex.GetType().Name}: {ex.Message}");
                }

            var waited = Stopwatch.StartNew();
            while (probe.IsRunning(processName) && waited.Elapsed < exitWait)
                await Task.Delay(250, ct).ConfigureAwait(false);

            var ids = string.Join(", ", procs.Select(SafeId));
            JalleliaLog.Info(logSource, !probe.IsRunning(processName)
                ? $"stopped (killed pid {ids}, gone in {waited.ElapsedMilliseconds} ms)"
                : $"killed pid {ids}; still listed after {waited.Elapsed.TotalSeconds:F0} s");
            return true;
        }
        finally
        {
            foreach (var p in procs) p.Dispose();
        }
    }

    private static string SafeId(Process p)
    {
        try { return p.Id.ToString(); } catch { return "?"; }
    }
}
