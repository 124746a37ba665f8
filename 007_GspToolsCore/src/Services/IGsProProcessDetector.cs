using System.Diagnostics;

namespace GspTools.Core.Services;

public interface IGsProProcessDetector
{
    bool IsRunning();
    Process? GetProcess();
    Process[] GetConnectProcesses();

    /// <summary>
    /// Returns the observed lifecycle state.
    /// </summary>
    GsProProbe Probe() => IsRunning()
        ? new GsProProbe(GsProRunState.Running)
        : GsProProbe.NotRunning;

    Process[] GetProcesses()
    {
        var process = GetProcess();
        return process is null ? [] : [process];
    }

    /// <summary>
    /// Counts the simulator and launcher processes that are currently visible.
    /// More than one candidate of either kind is reported as duplicated.
    /// </summary>
    GsProProcessCounts Count()
    {
        var gspro = GetProcesses();
        var connect = GetConnectProcesses();
        try
        {
            return new GsProProcessCounts(gspro.Length, connect.Length);
        }
        finally
        {
            foreach (var process in gspro)
                process.Dispose();
            foreach (var process in connect)
                process.Dispose();
        }
    }
}

public readonly record struct GsProProcessCounts(int Gspro, int Connect)
{
    public bool Duplicated => Gspro > 1 || Connect > 1;
}
