namespace WelmeTor.UpdateService.Vendor;

/// <summary>A vendor's installed state as measured on the device.</summary>
internal sealed record VendorInstalled(string? Version,
	// Per-component versions for vendors with several components (GSPro:
	// gspro, gspconnect, launcher); null for single-file vendors.
	IReadOnlyDictionary<string, string?>? Components = null,
	// The install route of this installed version, for vendors whose route
	// depends on it; null otherwise.
	string? Folder = null);
