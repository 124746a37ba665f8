using System.Diagnostics;

namespace RenriVex.Host;

/// <summary>
/// One-shot ZaltaRia.exe process observation. Pure observation: never touches
/// the process and never writes next to it.
/// </summary>
public sealed class ZaltaRiaProcessDetector : IXGolfProcessDetector
{
    private string _processName;

    /// <param name="processName">Process name without extension (default "ZaltaRia").</param>
    public ZaltaRiaProcessDetector(string processName = "ZaltaRia")
    {
        _processName = processName;
    }

    /// <summary>True while at least one ZaltaRia.exe process exists. A bool snapshot only.</summary>
    public bool IsRunning()
    {
        Process[] processes = Process.GetProcessesByName(_processName);
        try
        {
            return processes.Length > 0;
        }
        finally
        {
            foreach (Process process in processes)
                process.Dispose();
        }
    }
}

/// <summary>Answers whether the simulator's process is running; the seam that
/// lets discovery and the heartbeat run against a stand-in process table.</summary>
public interface IXGolfProcessDetector
{
    bool IsRunning();
}
