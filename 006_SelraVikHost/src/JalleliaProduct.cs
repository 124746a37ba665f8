namespace SelraVik.Host;

/// <summary>
/// One product the distribution host can install or update.
/// </summary>
public sealed record JalleliaProduct(
    /// <summary>The catalog token the product is looked up by.</summary>
    string Token,

    /// <summary>This product's own folder name.</summary>
    string DistName,

    string DisplayName,

    /// <summary>The product's exe, relative to the install root.</summary>
    string ExeRelativePath,

    JalleliaInstallerKind Installer,

    /// <summary>The expected <c>StringFileInfo ProductName</c>. Null when
    /// the product's identity cannot be verified.</summary>
    string? ExpectedProductName,

    /// <summary>Accepted <c>FileDescription</c> values — an ALLOWLIST.
    /// Null when the product's identity cannot be verified.</summary>
    IReadOnlyList<string>? ExpectedFileDescriptions,

    /// <summary>Process image names the product runs as, without ".exe".</summary>
    IReadOnlyList<string>? ProcessNames,

    /// <summary>False while a full silent install + relaunch has not been
    /// observed.</summary>
    bool SilentInstallProven)
{
    /// <summary>True when the product's identity can be verified and its
    /// silent install is proven.</summary>
    public bool ApplySupported =>
        ExpectedProductName != null && ExpectedFileDescriptions != null && SilentInstallProven;

    /// <summary>The product with this catalog token, or null.</summary>
    public static JalleliaProduct? ByToken(string token) =>
        All.FirstOrDefault(p => p.Token.Equals(token, StringComparison.Ordinal));

    /// <summary>Resolved under a given install root.</summary>
    public string ExePath(string installRoot) => Path.Combine(installRoot, ExeRelativePath);

    /// <summary>Installed to the fixed root <c>C:\Jallelia</c>.</summary>
    public const string DefaultInstallRoot = @"C:\Jallelia";

    public static readonly JalleliaProduct Launcher = new(
        Token: "jallelia-launcher",
        DistName: "jallelialauncher",
        DisplayName: "Jallelia Launcher",
        ExeRelativePath: @"Launcher\JalleliaLauncher.exe",
        Installer: JalleliaInstallerKind.InnoSetup,
        ExpectedProductName: "Jallelia Launcher",
        ExpectedFileDescriptions: ["Jallelia Launcher Setup", "Jallelia Launcher Update"],
        ProcessNames: ["JalleliaLauncher", "VIEW", "SwingMx", "EyeXoCam"],
        SilentInstallProven: true);

    public static readonly JalleliaProduct View = new(
        Token: "jallelia-view",
        DistName: "view",
        DisplayName: "Jallelia VIEW",
        ExeRelativePath: @"VIEW\VIEW.exe",
        Installer: JalleliaInstallerKind.Nsis,
        ExpectedProductName: "Jallelia VIEW",
        ExpectedFileDescriptions: ["Jallelia VIEW Update"],
        ProcessNames: ["VIEW", "SwingMx", "JalleliaLauncher"],
        SilentInstallProven: true);

    /// <summary>Every product this host can install.</summary>
    public static readonly IReadOnlyList<JalleliaProduct> All = [Launcher, View];
}
