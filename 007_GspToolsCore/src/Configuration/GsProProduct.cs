namespace GspTools.Core.Configuration;

/// <summary>
/// A runnable product as GSPro distinguishes it: the process to watch, the name to show,
/// the executable to start, and the file that records its version.
/// The simulator and the connector are different products with the same machinery around them.
/// </summary>
public sealed record GsProProduct(
    string ProcessName,
    string DisplayName,
    Func<string> ExecutablePath,
    Func<string> VersionFilePath)
{
    /// <summary>GSPro the simulator.</summary>
    public static readonly GsProProduct Simulator = new(
        ProcessName: "GSPro",
        DisplayName: "GSPro",
        ExecutablePath: GsProPaths.GetExecutablePath,
        VersionFilePath: GsProPaths.GetAppVersionFilePath);

    /// <summary>GSPro Connect - the GSPconnect process.</summary>
    public static readonly GsProProduct Connect = new(
        ProcessName: "GSPconnect",
        DisplayName: "GSPro Connect",
        ExecutablePath: GsProPaths.GetConnectPath,
        VersionFilePath: GsProPaths.GetConnectVersionFilePath);
}
