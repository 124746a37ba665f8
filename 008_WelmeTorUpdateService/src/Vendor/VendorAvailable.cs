namespace WelmeTor.UpdateService.Vendor;

/// <summary>What the vendor's own "latest" endpoint says is next installable.</summary>
/// <param name="Version">The version itself, compared by the caller.</param>
/// <param name="Files">Role (package/launcher/installer/...) → URL or local path.</param>
/// <param name="Release">Release stamp, null when the source reports none.</param>
/// <param name="Components">Per-component version table when the vendor provides one; null otherwise.</param>
/// <param name="Folder">The vendor's sub-folder when one is part of the check answer; null otherwise.</param>
internal sealed record VendorAvailable(
    string Version,
    IReadOnlyDictionary<string, string> Files,
    string? Release = null,
    IReadOnlyDictionary<string, string>? Components = null,
    string? Folder = null);
