/*
 * Builds the bay-software list from the Jallelia products that the health reader reports. Each
 * product becomes one entry, with its processes and whether each one is running. The launcher gets
 * the launch-monitor role, the lifecycle flags and its actions. View gets its own actions. Every
 * other product is listed as a plain simulator. The list is built lazily, so the reader is
 * consulted again on each enumeration.
 */
using SelraVik.Host;

namespace WelmeTor.Services;

/// <summary>
/// Jallelia products as bay-software surfaces: the launcher as the launch
/// monitor, View and the rest as simulators.
/// </summary>
public sealed class JalleliaSoftwareSource : IBaySoftwareSource
{
    readonly JalleliaHealthReader _health;
    readonly WelmeTor.Services.Jallelia.JalleliaLifecycleService _lifecycle;

    public JalleliaSoftwareSource(
        JalleliaHealthReader health,
        WelmeTor.Services.Jallelia.JalleliaLifecycleService lifecycle)
    {
        _health = health;
        _lifecycle = lifecycle;
    }

    public IEnumerable<BaySoftwareProduct> GetProducts()
    {
        foreach (var p in _health.ReadProducts())
        {
            // The process list is copied with ToList, so the entry keeps the running states read
            // on this pass.
            var procs = p.Processes.Select(pr => new BaySoftwareProcess(pr.Process.ProcessName, pr.Running)).ToList();
            // Only the launcher and View tokens get special entries. Any other product gets an id
            // built from its token, so "jallelia-range-pro" becomes "jallelia_range_pro".
            if (p.Product.Token == JalleliaProduct.Launcher.Token)
                yield return new BaySoftwareProduct(
                    "jallelia_launcher", "jallelia", "launch_monitor", p.Product.DisplayName,
                    p.Primary.Installed, procs, p.Version, null,
                    _lifecycle.Managed,
                    _lifecycle.FeedsThirdPartyConnector ? "gspconnect" : null,
                    Target: "jallelia",
                    Actions: ProcessCommandTargets.JalleliaActions,
                    StoppedBy: WelmeTorStops.StoppedBy("jallelia_launcher", p.Primary.Running));
            else if (p.Product.Token == JalleliaProduct.View.Token)
                yield return new BaySoftwareProduct(
                    "jallelia_view", "jallelia", "simulator", p.Product.DisplayName,
                    p.Primary.Installed, procs, p.Version, null, false, null,
                    Target: "view", Actions: ProcessCommandTargets.ViewActions,
                    StoppedBy: WelmeTorStops.StoppedBy("jallelia_view", p.Primary.Running));
            else
                yield return new BaySoftwareProduct(
                    "jallelia_" + p.Product.Token.Replace("jallelia-", "").Replace('-', '_'),
                    "jallelia", "simulator", p.Product.DisplayName,
                    p.Primary.Installed, procs, p.Version);
        }
    }
}
