using GspTools.Core.Configuration;
using GspTools.Host;

namespace WelmeTor.Services;

/// <summary>Reports the bay's GSPro simulator and GSPConnect as software products: presence, running processes, versions and whether GSPro is managed. A removed product keeps reporting with everything false, so consumers observe the removal.</summary>
public sealed class GsProSoftwareSource : IBaySoftwareSource
{
    private readonly IGsProProcessMonitor _monitor;
    private readonly IGsProProcessController _controller;
    private readonly Func<bool> _gsproManaged;

    /// <summary>The GSPro products behind the seam. <paramref name="gsproManaged"/> is re-read on every poll.</summary>
    public GsProSoftwareSource(IGsProProcessMonitor monitor, IGsProProcessController controller, Func<bool> gsproManaged)
    {
        _monitor = monitor;
        _controller = controller;
        _gsproManaged = gsproManaged;
    }

    public IEnumerable<BaySoftwareProduct> GetProducts()
    {
        var gspro = GsProProduct.Simulator;
        var gsproRunning = _monitor.IsRunning;
        yield return new BaySoftwareProduct(
            Key: "gspro",
            PackageKey: "gspro",
            Role: "simulator",
            Name: gspro.DisplayName,
            Presence: gsproRunning || SafeFileExists(gspro.ExecutablePath()) || SafeFileExists(GsProPaths.GetLauncherPath()),
            Processes: [new BaySoftwareProcess(gspro.ProcessName, gsproRunning)],
            Version: SimulatorVersionFile.ReadForHeartbeat(gspro.VersionFilePath()),
            Versions: SimulatorVersionFile.ReadForHeartbeat(GsProPaths.GetCoreVersionFilePath()) is { } core
                ? new Dictionary<string, string> { ["core"] = core }
                : null,
            SoftwareDefault: _gsproManaged(),
            SoftwareProfile: null,
            StoppedBy: "gspro", commands: ProcessCommandTargets.GsproActions, activeStop: WelmeTorStops.StoppedBy("gspro", gsproRunning));

        var connect = GsProProduct.Connect;
        var connectRunning = _controller.IsConnectRunning();
        yield return new BaySoftwareProduct(
            Key: "gspconnect",
            PackageKey: "gspro",
            Role: "connector",
            Name: connect.DisplayName,
            Presence: connectRunning || SafeFileExists(connect.ExecutablePath()),
            Processes: [new BaySoftwareProcess(connect.ProcessName, connectRunning)],
            Version: SimulatorVersionFile.ReadForHeartbeat(connect.VersionFilePath()),
            Versions: null,
            SoftwareDefault: false,
            SoftwareProfile: "gspro" /* the profile this executable runs under */,
            StoppedBy: "gspconnect", commands: ProcessCommandTargets.GspconnectActions, activeStop: WelmeTorStops.StoppedBy("gspconnect", connectRunning));
    }

    private static bool SafeFileExists(string path)
    {
        try
        {
            return File.Exists(path);
        }
        catch
        {
            return false;
        }
    }
}
