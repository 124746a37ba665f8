/*
 * Builds one record for the GSPro simulator and one for GSPConnect each time the products are
 * enumerated. Because GetProducts is an iterator, each record's running check and file reads
 * happen only when the consumer reaches that record. A product counts as installed when it is
 * running or its executable is found; the simulator also counts when the launcher file exists. The
 * managed flag is read from the delegate for the simulator and is fixed false for the connector.
 * File checks go through SafeFileExists, which turns any exception into false.
 */
using GspTools.Core.Configuration;
using GspTools.Host;

namespace WelmeTor.Services;

/// <summary>Reports the bay's GSPro simulator and GSPConnect as software products: presence, running processes, versions and whether GSPro is managed. A removed product keeps reporting with everything false, so consumers observe the removal.</summary>
public sealed class GsProSoftwareSource : IBaySoftwareSource
{
    private readonly IGsProProcessMonitor _monitor;
    private readonly IGsProProcessController _controller;
    /// <summary>
    /// Invoked on each enumeration, so a changed setting shows on the next poll without rebuilding
    /// this source.
    /// </summary>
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
        // Read once and reused for Installed, Processes and StoppedBy, so the three fields agree
        // within one record even if GSPro exits mid-poll.
        var gsproRunning = _monitor.IsRunning;
        yield return new BaySoftwareProduct(
            Id: "gspro",
            Vendor: "gspro",
            Kind: "simulator",
            Name: gspro.DisplayName,
            Installed: gsproRunning || SafeFileExists(gspro.ExecutablePath()) || SafeFileExists(GsProPaths.GetLauncherPath()),
            Processes: [new BaySoftwareProcess(gspro.ProcessName, gsproRunning)],
            Version: SimulatorVersionFile.ReadForHeartbeat(gspro.VersionFilePath()),
            Components: SimulatorVersionFile.ReadForHeartbeat(GsProPaths.GetCoreVersionFilePath()) is { } core
                ? new Dictionary<string, string> { ["core"] = core }
                : null,
            Managed: _gsproManaged(),
            Feeds: null,
            Target: "gspro", Actions: ProcessCommandTargets.GsproActions, StoppedBy: WelmeTorStops.StoppedBy("gspro", gsproRunning));

        var connect = GsProProduct.Connect;
        // Read once for the same reason as the simulator's flag: Installed, Processes and
        // StoppedBy share it.
        var connectRunning = _controller.IsConnectRunning();
        yield return new BaySoftwareProduct(
            Id: "gspconnect",
            Vendor: "gspro",
            Kind: "connector",
            Name: connect.DisplayName,
            Installed: connectRunning || SafeFileExists(connect.ExecutablePath()),
            Processes: [new BaySoftwareProcess(connect.ProcessName, connectRunning)],
            Version: SimulatorVersionFile.ReadForHeartbeat(connect.VersionFilePath()),
            Components: null,
            Managed: false,
            Feeds: "gspro" /* the profile this executable runs under */,
            Target: "gspconnect", Actions: ProcessCommandTargets.GspconnectActions, StoppedBy: WelmeTorStops.StoppedBy("gspconnect", connectRunning));
    }

    /// <summary>
    /// Any exception from the existence check counts as not found, so one bad path cannot abort the
    /// poll. For example, if GSPro is running but its executable path throws, Installed is still
    /// true because the running flag comes first.
    /// </summary>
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
