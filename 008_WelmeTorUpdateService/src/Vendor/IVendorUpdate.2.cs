using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelmeTor.UpdateService.Vendor;

/// <summary>
/// One non-SRadmin product the service owns. Everything an adapter does with
/// vendor bytes lives behind this interface; the common engine
/// (<see cref="VendorUpdateEngine"/>) only ever sees verdicts, file sets and
/// records.
/// </summary>
internal interface IVendorUpdate
{
    /// <summary>Session-protocol token (VENDOR_UPDATE_STATUS {token}).</summary>
    string Token { get; }

    /// <summary>Display name for log lines and failure text.</summary>
    string DisplayName { get; }

    /// <summary>
    /// Whether this product may be updated by this service build at all.
    /// </summary>
    bool ApplySupported { get; }

    /// <summary>
    /// Folder under which on-disk product evidence must live.
    /// </summary>
    string TreeRoot { get; }

    /// <summary>
    /// Exact <c>ProcessName</c> tokens that are this product's own
    /// executables (no extension).
    /// </summary>
    IReadOnlyList<string> ProcessNames { get; }

    /// <summary>The product is present at its pinned tree.</summary>
    bool IsPresent();

    /// <summary>
    /// Version + per-file digests of the pinned tree.
    /// </summary>
    VendorInstalled ReadInstalled();

    /// <summary>Remote check.</summary>
    Task<VendorAvailable> CheckAsync(VendorInstalled installed, CancellationToken ct);

    /// <summary>Due predicate.</summary>
    string Due(VendorAvailable available);

    /// <summary>
    /// Verify a staged set.
    /// </summary>
    void Verify(VendorAvailable available, IReadOnlyList<VendorStagedFile> files);

    /// <summary>
    /// Apply a verified set into the product's tree.
    /// </summary>
    Task ApplyAsync(VendorAvailable available, IReadOnlyList<VendorStagedFile> files,
                    string workDir, System.Action<string> log,
                    System.Action<int> onProcessStarted, CancellationToken ct);

    /// <summary>Whether the installed product already holds the target version.</summary>
    bool IsAtVersion(VendorInstalled installed, string targetVersion);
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
