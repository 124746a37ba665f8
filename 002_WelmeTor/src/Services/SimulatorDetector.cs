using GspTools.Core.Configuration;
using GspTools.Core.Services;
using WelmeTor.Models;
using RenriVex.Core.Configuration;
using RenriVex.Host;

namespace WelmeTor.Services;

/// <summary>
/// Detects which simulator platforms are installed and running on this PC. No UI and no I/O
/// besides the probes; a probe that throws reads as not installed / not running.
/// </summary>
public static class SimulatorDetector
{
    /// <summary>
    /// The priority-ordered candidate list: running platforms first, then installed-but-not-running
    /// ones, each in probe order.
    /// </summary>
    public static IReadOnlyList<SimulatorType> DetectedPlatforms(IReadOnlyCollection<SimulatorPresence> observed)
    {
        var ordered = new List<SimulatorType>();
        ordered.AddRange(observed.Where(p => p.Running).Select(p => p.Simulator));
        ordered.AddRange(observed.Where(p => p.Installed && !p.Running).Select(p => p.Simulator));
        return ordered;
    }

    /// <summary>
    /// The single true statement, or <c>null</c>: exactly one platform observed running, else — when
    /// none is running — exactly one installed. Several running is ambiguous and stays null; a
    /// platform is never invented.
    /// </summary>
    public static SimulatorType? Resolve(IReadOnlyCollection<SimulatorPresence> observed)
    {
        List<SimulatorType> running = observed.Where(p => p.Running).Select(p => p.Simulator).ToList();
        if (running.Count == 1)
            return running[0];
        if (running.Count > 1)
            return null; // ambiguous — several running at once
        List<SimulatorType> installed = observed.Where(p => p.Installed).Select(p => p.Simulator).ToList();
        return installed.Count == 1 ? installed[0] : null; // none installed or several
    }

    /// <summary>
    /// Human words for the probe outcomes, for the trace log: "nothing probed", or one
    /// <c>"GSPro: installed, running"</c> entry per platform, comma-separated.
    /// </summary>
    public static string Describe(IReadOnlyCollection<SimulatorPresence> observed)
        => observed.Count == 0
            ? "nothing probed"
            : string.Join(", ", observed.Select(p => $"{p.Simulator.DisplayName()}: {(p.Installed ? "installed" : "absent")}" +
                (p.Running ? ", running" : "")));

    /// <summary>
    /// Probes both platforms. A probe that throws reads as false; GSPro counts as installed when it
    /// is running or when its executable or launcher exists.
    /// </summary>
    public static IReadOnlyList<SimulatorPresence> Observe() => new[] { ObserveGsPro(), ObserveZaltaRia() };

    private static SimulatorPresence ObserveGsPro()
    {
        bool running = Safe(() => new GsProProcessDetector().IsRunning());
        bool installed = running
            || Safe(() => System.IO.File.Exists(GsProPaths.GetExecutablePath()))
            || Safe(() => System.IO.File.Exists(GsProPaths.GetLauncherPath()));
        return new SimulatorPresence(SimulatorType.GSPro, installed, running);
    }

    private static SimulatorPresence ObserveZaltaRia()
    {
        bool running = Safe(() => new ZaltaRiaProcessDetector("ZaltaRia").IsRunning());
        bool installed = running || Safe(ZaltaRiaInstall.IsInstalled);
        return new SimulatorPresence(SimulatorType.ZaltaRia, installed, running);
    }

    private static bool Safe(Func<bool> probe)
    {
        try
        {
            return probe();
        }
        catch
        {
            return false;
        }
    }
}
