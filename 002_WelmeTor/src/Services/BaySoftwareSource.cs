using WelmeTor.Helpers;
using WelmeTor.Models;

namespace WelmeTor.Services;

public sealed record BaySoftwareProduct(
    string Name,
    string ExecutablePath,
    string Kind,
    string VersionSource,
    bool IsRestartable);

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
