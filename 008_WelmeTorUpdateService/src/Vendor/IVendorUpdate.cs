using GspTools.Host;
using SelraVik.Host;

namespace WelmeTor.UpdateService.Vendor;

/// <summary>
/// One vendor product's update recipe. Everything vendor-specific - how to find the install,
/// what "latest" looks like, where the due date comes from - lives in the implementation.
/// </summary>
internal interface IVendorUpdate
{
    /// <summary>The service catalog token.</summary>
    string Token { get; }

    string DisplayName { get; }

    /// <summary>Whether the Apply button can drive the product, or only open its launcher.</summary>
    bool ApplySupported { get; }

    /// <summary>Process names the relaunch waits out before the installer may overwrite files.</summary>
    IReadOnlyList<string> ProcessNames { get; }

    /// <summary>Where the installed tree lives, for the per-run files_sha256 manifest. Null for
    /// products with no file tree.</summary>
    string? TreeRoot { get; }

    /// <summary>Presence = the launcher EXE exists at its standard path. No throw.</summary>
    bool IsPresent();

    VendorInstalled ReadInstalled();

    /// <summary>
    /// Ask the vendor's "latest" endpoint. Null when there is nothing newer to install; a failure
    /// propagates with its kind in the exception.
    /// </summary>
    Task<VendorAvailable?> CheckAsync(VendorInstalled installed, CancellationToken ct);

    /// <summary>ISO due timestamp for the device-clock check, or null when the vendor marks nothing.</summary>
    string? Due(VendorAvailable available);

    /// <summary>Authenticode + version, in that order.</summary>
    void Verify(VendorAvailable available, IReadOnlyList<VendorStagedFile> files);

    Task ApplyAsync(VendorAvailable available, IReadOnlyList<VendorStagedFile> files, string workDir,
        Action<string> log, Action<int>? onProcessStarted, CancellationToken ct);

    /// <summary>The apply-verdict comparison - a version that didn't move = unchanged.</summary>
    bool IsAtVersion(VendorInstalled installed, string targetVersion);
}

/// <summary>A typed failure carrying the stage and kind the source decided.</summary>
internal sealed class VendorUpdateException(string stage, string kind, string message) : Exception(message)
{
    public string Stage { get; } = stage;
    public string Kind { get; } = kind;
}

/// <summary>State machine values.</summary>
internal static class VendorStates
{
    public const string Idle = "idle";
    public const string Checking = "checking";
    public const string Staging = "staging";
    public const string Staged = "staged";
    public const string Applying = "applying";
    public const string Failed = "failed";
}
