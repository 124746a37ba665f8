using System.Collections.Generic;
using RenriVex.Core.Configuration;
using RenriVex.Host;

namespace WelmeTor.Services;

/// <summary>
/// The X-Golf bay software as a heartbeat product: installed and running state, with the
/// process detector asked once per gather.
/// </summary>
public sealed class ZaltaRiaSoftwareSource : IBaySoftwareSource
{
    private readonly IXGolfProcessDetector _detector;

    public ZaltaRiaSoftwareSource(IXGolfProcessDetector detector) => _detector = detector;

    public IEnumerable<BaySoftwareProduct> GetProducts()
    {
        var running = _detector.IsRunning();
        var installed = running || Safe(ZaltaRiaInstall.IsInstalled);

        yield return new BaySoftwareProduct(
            "zaltaria",
            "x-golf",
            "simulator",
            "X-Golf",
            installed,
            [new BaySoftwareProcess("ZaltaRia", Running: running)],
            SimulatorVersionFile.ReadForHeartbeat(Safe(ZaltaRiaInstall.FindVersionFile)));
    }

    private static T? Safe<T>(System.Func<T> probe)
    {
        try { return probe(); } catch { return default; }
    }
}
