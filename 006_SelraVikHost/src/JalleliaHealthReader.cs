using Microsoft.Win32;

namespace SelraVik.Host;

/// <summary>A process a product runs as; <see cref="ExePath"/> is set for the product's own exe.</summary>
public sealed record JalleliaProcessInfo(string ProcessName, string? ExePath);

/// <summary>Whether a product process is installed and running.</summary>
public sealed record JalleliaProcessHealth(JalleliaProcessInfo Process, bool Installed, bool Running);

/// <summary>One product's health: its own exe, every process it runs as, and its installed version.</summary>
public sealed record JalleliaProductHealth(
    JalleliaProduct Product,
    JalleliaProcessHealth Primary,
    IReadOnlyList<JalleliaProcessHealth> Processes,
    string? Version);

/// <summary>Every product's health plus the launcher's third-party software setting.</summary>
public sealed record JalleliaHealth(IReadOnlyList<JalleliaProductHealth> Products, string? ThirdPartySoftware)
{
    public JalleliaProductHealth? Of(JalleliaProduct product) =>
        Products.FirstOrDefault(p => p.Product.Token == product.Token);
}

/// <summary>
/// Reads the health of the installed Jallelia products under the install root the locator finds.
/// </summary>
public sealed class JalleliaHealthReader
{
    private readonly JalleliaInstallLocator _locator;
    private readonly Func<string, string?> _readVersion;
    private readonly IJalleliaProcessProbe _probe;

    public JalleliaHealthReader(JalleliaInstallLocator locator, Func<string, string?>? readVersion = null,
        IJalleliaProcessProbe? probe = null)
    {
        _locator = locator;
        _readVersion = readVersion ?? JalleliaInstalledVersion.Read;
        _probe = probe ?? new JalleliaProcessProbe();
    }

    /// <summary>
    /// The install root both products share: the folder above the launcher's own folder
    /// (<c>C:\Jallelia\Launcher\JalleliaLauncher.exe</c> gives <c>C:\Jallelia</c>).
    /// </summary>
    public static string DeriveInstallRoot(string launcherPath)
    {
        var dir = Path.GetDirectoryName(launcherPath);
        if (string.IsNullOrEmpty(dir)) return JalleliaProduct.DefaultInstallRoot;
        return Path.GetDirectoryName(dir) is { Length: > 0 } root ? root : dir;
    }

    /// <summary>The install root of the located launcher, or the default root.</summary>
    public string InstallRoot() =>
        _locator.Resolve()?.ExePath is { } exe
            && Path.GetFileName(exe).Equals("JalleliaLauncher.exe", StringComparison.OrdinalIgnoreCase)
            ? DeriveInstallRoot(exe)
            : JalleliaProduct.DefaultInstallRoot;

    /// <summary>The health of every product this host knows.</summary>
    public IReadOnlyList<JalleliaProductHealth> ReadProducts()
    {
        var root = InstallRoot();
        var result = new List<JalleliaProductHealth>();
        foreach (var product in JalleliaProduct.All)
        {
            var exe = product.ExePath(root);
            var installed = File.Exists(exe);
            // The first process name is the product's own exe.
            var name = product.ProcessNames?.FirstOrDefault() ?? Path.GetFileNameWithoutExtension(exe);
            var primary = new JalleliaProcessHealth(new JalleliaProcessInfo(name, exe), installed, _probe.IsRunning(name));
            var processes = (product.ProcessNames ?? [])
                .Select(n => n.Equals(primary.Process.ProcessName, StringComparison.OrdinalIgnoreCase)
                    ? primary
                    : new JalleliaProcessHealth(new JalleliaProcessInfo(n, null), installed, _probe.IsRunning(n)))
                .ToList();
            result.Add(new JalleliaProductHealth(product, primary, processes, installed ? _readVersion(exe) : null));
        }
        return result;
    }

    /// <summary>The products' health and the launcher's configured third-party software.</summary>
    public JalleliaHealth ReadAll() => new(ReadProducts(),
        JalleliaLauncherSettings.ReadString(Registry.CurrentUser, JalleliaLauncherSettings.ThirdPartySoftware));

    /// <summary>
    /// How the bay is attached: <see cref="JalleliaMode.Native"/> while VIEW runs,
    /// <see cref="JalleliaMode.ThirdParty"/> while the launcher runs with a recognised third-party
    /// software set, and <see cref="JalleliaMode.Unknown"/> otherwise.
    /// </summary>
    public static JalleliaMode InferMode(JalleliaHealth health)
    {
        if (health.Of(JalleliaProduct.View)?.Primary.Running == true) return JalleliaMode.Native;
        if (health.Of(JalleliaProduct.Launcher)?.Primary.Running == true
            && JalleliaLauncherSettings.IsRecognisedThirdPartySoftware(health.ThirdPartySoftware))
            return JalleliaMode.ThirdParty;
        return JalleliaMode.Unknown;
    }
}
