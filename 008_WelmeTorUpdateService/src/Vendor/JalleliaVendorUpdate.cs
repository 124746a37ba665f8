using System.Globalization;
using SelraVik.Host;

namespace WelmeTor.UpdateService.Vendor;

/// <summary>
/// The Jallelia products' update recipe. One install root serves both products.
/// </summary>
internal sealed class JalleliaVendorUpdate(JalleliaProduct product) : IVendorUpdate
{
    public JalleliaProduct Product { get; } = product;
    public string Token => Product.Token;
    public string DisplayName => Product.DisplayName;
    public bool ApplySupported => Product.ApplySupported;
    public IReadOnlyList<string> ProcessNames => Product.ProcessNames;

    /// <summary>
    /// The install root both products share, derived from the trusted launcher path when one
    /// resolves, otherwise the default "C:\Jallelia".
    /// </summary>
    private static string InstallRoot()
    {
        string? launcher = JalleliaAutostartMachine.ResolveTrustedLauncherPath(out _);
        return launcher is not null ? JalleliaHealthReader.DeriveInstallRoot(launcher) : @"C:\Jallelia";
    }

    /// <summary>The per-run files_sha256 manifest walks the install tree, not just the setup package.</summary>
    public string? TreeRoot => InstallRoot();

    /// <summary>
    /// Presence = the launcher exe at its standard path under the install root, no throw.
    /// </summary>
    public bool IsPresent() => File.Exists(JalleliaProduct.Launcher.ExePath(InstallRoot()));

    public VendorInstalled ReadInstalled() =>
        new(JalleliaInstalledVersion.Read(Product.ExePath(InstallRoot())), null, null);

    /// <summary>
    /// Query the vendor's service with the API key read beside the launcher. Null when the
    /// service answers nothing or nothing newer than the installed version.
    /// </summary>
    public async Task<VendorAvailable?> CheckAsync(VendorInstalled installed, CancellationToken ct)
    {
        string installRoot = InstallRoot();
        string? apiKey = JalleliaDistApi.TryReadApiKey(Path.GetDirectoryName(JalleliaProduct.Launcher.ExePath(installRoot))!,
            out string? keyProblem);
        if (apiKey is null)
        {
            throw new VendorUpdateException("check", "version_query_auth",
                keyProblem ?? "API key unavailable");
        }

        JalleliaDistAnswer? answer;
        try
        {
            answer = await JalleliaDistApi.QueryAsync(Http, apiKey, Product, installed.Version, "update", ct)
                .ConfigureAwait(false);
        }
        catch (JalleliaDistException ex)
        {
            // The host's kind passes through unchanged.
            throw new VendorUpdateException("check", ex.Kind, ex.Message);
        }

        if (answer is null || !JalleliaVersions.IsNewer(answer.Version, installed.Version))
        {
            return null;
        }

        return new VendorAvailable(
            Version: answer.Version,
            Files: new Dictionary<string, string> { ["package"] = answer.FileUrl },
            Release: answer.Release);
    }

    private static readonly TimeSpan LauncherGrace = TimeSpan.FromDays(7);

    /// <summary>The due only exists for launcher targets: the release stamp plus a seven-day grace.
    /// Returns the due ONLY when there IS one.
    /// </summary>
    public string? Due(VendorAvailable available)
    {
        if (Product.Token != JalleliaProduct.Launcher.Token)
        {
            return null;
        }

        return available.Release is not null && DateTime.TryParse(available.Release, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime release)
            ? (release + LauncherGrace).ToString("o")
            : null;
    }

    public void Verify(VendorAvailable available, IReadOnlyList<VendorStagedFile> files)
    {
        VendorStagedFile package = files.FirstOrDefault(f => f.Name == "package")
                                   ?? throw new VendorUpdateException("verify",
                                       "verify_failed", "no package file staged");

        // The failure verdict is owned by the host's shared lib: this plugin forms no reason list of its own.
        JalleliaTrustVerdict trust = JalleliaAuthenticode.VerifyPackage(package.Path, Product, available.Version);
        if (!trust.Ok)
        {
            throw new VendorUpdateException("verify", "verify_failed",
                Path.GetFileName(package.Path) + ": " + string.Join("; ", trust.Problems) + " (signer: " + (trust.Subject ?? "none") + ")");
        }

        string? installed = ReadInstalled().Version;
        // Non-downgrade guard: a version that is not NEWER than the installed one can't be a valid update.
        if (installed is not null && !JalleliaVersions.IsNewer(available.Version, installed))
        {
            throw new VendorUpdateException("verify", "verify_failed",
                available.Version + " is not newer than the installed " + installed);
        }
    }

    /// <summary>The host's silent installer runs the package and reports its own problems.</summary>
    public async Task ApplyAsync(VendorAvailable available, IReadOnlyList<VendorStagedFile> files, string workDir,
        Action<string> log, Action<int>? onProcessStarted, CancellationToken ct)
    {
        VendorStagedFile package = files.First(f => f.Name == "package");
        string setupLog = Path.Combine(workDir, "setup.log");
        JalleliaInstallOutcome outcome = await JalleliaSilentInstaller.RunAsync(
                Product, package.Path, setupLog, log, InstallTimeout, onProcessStarted, ct)
            .ConfigureAwait(false);
        if (!outcome.Ok)
        {
            // Host-owned details: JalleliaSilentInstaller's own problem strings.
            throw new VendorUpdateException("apply", "apply_failed",
                string.Join("; ", outcome.Problems));
        }
    }

    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(20);

    public bool IsAtVersion(VendorInstalled installed, string targetVersion)
        => JalleliaVersions.Same(installed.Version, targetVersion);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
}
