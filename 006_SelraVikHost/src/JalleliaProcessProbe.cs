/*
 * Reports whether any process with the given name is running. A failed lookup counts as not
 * running, and every returned Process handle is disposed.
 */
using System.Diagnostics;

namespace SelraVik.Host;

/// <summary>Process liveness from the running process list.</summary>
public sealed class JalleliaProcessProbe : IJalleliaProcessProbe
{
    public bool IsRunning(string processName)
    {
        Process[] procs;
        try { procs = Process.GetProcessesByName(processName); }
        catch { return false; }
        foreach (var p in procs) p.Dispose();
        return procs.Length > 0;
    }
}
