/*
 * Fixed lowercase kind strings, and an interface that enumerates BaySoftwareProduct items.
 */
using WelmeTor.Models;

namespace WelmeTor.Services;

public static class BaySoftwareKinds
{
    public const string Simulator     = "simulator";
    public const string Connector     = "connector";
    public const string LaunchMonitor = "launch_monitor";
}

public interface IBaySoftwareSource
{
    IEnumerable<BaySoftwareProduct> GetProducts();
}
