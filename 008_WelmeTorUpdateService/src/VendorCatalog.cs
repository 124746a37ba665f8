using GspTools.Core.Services;
using WelmeTor.UpdateService.Vendor;
using SelraVik.Host;

namespace WelmeTor.UpdateService;

/// <summary>The vendors the WelmeTor updater knows how to update.</summary>
internal static class VendorCatalog
{
	/// <summary>The vendors this service updates silently.</summary>
	/// <param name="allowUnproven">
	/// Test-only: apply Jallelia products before their silent install is
	/// proven.
	/// </param>
	public static IReadOnlyList<IVendorUpdate> Create(bool allowUnproven = false) =>
	[
		new JalleliaVendorUpdate(allowUnproven
			? JalleliaProduct.Launcher with { SilentInstallProven = true }
			: JalleliaProduct.Launcher),
		new JalleliaVendorUpdate(allowUnproven
			? JalleliaProduct.View with { SilentInstallProven = true }
			: JalleliaProduct.View),
		new GsProVendorUpdate(GsProTrack.Stable),
		new GsProVendorUpdate(GsProTrack.PublicBeta),
	];

	/// <summary>The engine over every vendor in the catalog.</summary>
	internal static VendorUpdateEngine CreateEngine(bool allowUnproven = false) => new(Create(allowUnproven), null);
}
