/*
 * Adapts the install tree at a fixed root to the vendor update interface for a single track.
 * ReadInstalled and CheckAsync read on-disk component versions through GsProUpdateApplier.
 * CheckAsync also asks the update server about every component and folds the answers into a
 * composite available version with per-component download URLs. Verify checks the staged archives,
 * including the signature of GSPconnect.exe, before ApplyAsync passes them to
 * GsProUpdateApplier.Apply on a worker thread. The only mutable state is _currentFolder: a check
 * writes it and ReadInstalled reads it.
 */
using System.Net.Http;
using GspTools.Core.Configuration;
using GspTools.Core.Services;
using GspTools.Host;

namespace WelmeTor.UpdateService.Vendor;

/// <summary>
/// GSPro as one vendor across its three components: GSPro, GSPconnect and
/// the Launcher. Each item is fixed to one track (stable or public beta).
/// </summary>
internal sealed class GsProVendorUpdate : IVendorUpdate
{
	private static string Root => "C:\\GSProV1";

	/// <summary>
	/// Holds the folder the server reported for the installed version on this track; it stays null
	/// until a check reports a current version with a folder. Volatile, so writes made by a check
	/// are seen by reads on other threads.
	/// </summary>
	private volatile string? _currentFolder;

	public IReadOnlyList<string> ProcessNames { get; } = ["GSPLauncher", "GSPro", "GSPconnect"];

	public bool ApplySupported => true;
	/// <summary>The GSPro install tree.</summary>
	public string TreeRoot => Root;

	public GsProVendorUpdate(GsProTrack track)
	{
		Track = track;
	}

	public GsProTrack Track { get; }

	public string Token => Track == GsProTrack.PublicBeta ? "gspro-beta" : "gspro";

	public string DisplayName => Track == GsProTrack.PublicBeta ? "GSPro (public beta)" : "GSPro (stable)";

	public bool IsPresent()
	{
		var info = new DirectoryInfo(Root);
		// A root that is a reparse point, such as a junction or symbolic link, counts as not
		// present.
		return info.Exists && !info.Attributes.HasFlag(FileAttributes.ReparsePoint);
	}

	public VendorInstalled ReadInstalled()
	{
		var disk = GsProUpdateApplier.ReadInstalled(Root);
		// The gspro version counts only when the track recorded on disk matches this instance.
		// That keeps the stable and beta instances from both claiming one install. When it does
		// not match, the composite Version is null.
		var onTrack = disk.Gspro is not null && disk.Track == Track ? disk.Gspro : null;
		var components = new Dictionary<string, string?>(StringComparer.Ordinal)
		{
			["gspro"] = onTrack,
			["gspconnect"] = disk.Gspconnect,
			["launcher"] = disk.Launcher,
		};
		return new VendorInstalled(
			onTrack is null ? null : GsProUpdateApplier.Composite(onTrack, disk.Gspconnect, disk.Launcher),
			components,
			GsProUpdateApplier.InstalledFolder(Root, Track, _currentFolder));
	}

	public async Task<VendorAvailable?> CheckAsync(VendorInstalled installed, CancellationToken ct)
	{
		var disk = GsProUpdateApplier.ReadInstalled(Root);
		string? license = null;
		// The license key is optional; when it is absent, the queries go out with null.
		try { license = GsProLicenseFile.Read(GsProLicenseFile.GetPath(Root))?.Key; }
		catch { /* a missing or unreadable file simply is not sent */ }

		var answers = new Dictionary<GsProComponent, GsProUpdateAnswer>();
		foreach (var component in GsProUpdateClient.AllComponents)
		{
			try
			{
				// Each component is queried with its own installed version. Client errors become
				// VendorUpdateException, keeping their kind.
				answers[component] = await GsProUpdateClient.QueryAsync(
					Http, component, Track, disk.Of(component), license, ct).ConfigureAwait(false);
			}
			catch (GsProUpdateException e)
			{
				throw new VendorUpdateException("check", e.Kind, e.Message);
			}
			// One refused component aborts the whole check, so no partial update is ever offered.
			if (answers[component].IsRefused)
				throw new VendorUpdateException("check", "check_failed",
					$"{GsProUpdateClient.WireName(component)}: the server offers no valid version (result 2)");
		}

		var product = answers[GsProComponent.Gspro];
		// The folder is remembered only when the server calls this track's installed version
		// current.
		if (product.IsCurrent && disk.Track == Track && !string.IsNullOrWhiteSpace(product.Folder))
			_currentFolder = product.Folder;
		if (product.IsVersion && string.IsNullOrWhiteSpace(product.Folder))
			throw new VendorUpdateException("check", "check_failed", $"gspro: the server named no folder for {product.Result}");

		var downloads = new Dictionary<string, string>(StringComparer.Ordinal);
		var versions = new Dictionary<string, string?>(StringComparer.Ordinal);
		// A component that is already current gets a null version and no download.
		foreach (var (component, answer) in answers)
		{
			var wire = GsProUpdateClient.WireName(component);
			if (answer.IsVersion) { downloads[wire] = answer.DownloadUrl!; versions[wire] = answer.Result; }
			else versions[wire] = null; // current: keep what is installed
		}
		// Null means nothing to download, so every component is current.
		if (downloads.Count == 0) return null;

		// Unchanged components keep their installed versions. For gspro that comes from the
		// track-filtered installed value, which can be null on the other track. If only the
		// launcher moved, the composite combines installed gspro and gspconnect with the new
		// launcher version.
		var gspro = versions["gspro"] ?? installed.Components?.GetValueOrDefault("gspro");
		var connect = versions["gspconnect"] ?? disk.Gspconnect;
		var launcher = versions["launcher"] ?? disk.Launcher;

		return new VendorAvailable(
			GsProUpdateApplier.Composite(gspro, connect, launcher),
			downloads,
			null,
			versions,
			// The folder for the whole step is GSPro's when GSPro moved; a
			// GSPconnect/Launcher-only change keeps the installed route.
			product.IsVersion ? product.Folder : installed.Folder);
	}

	/// <summary>
	/// Every offer from this vendor is due before launch, whatever it contains.
	/// </summary>
	public string Due(VendorAvailable available) => "before-launch";

	public void Verify(VendorAvailable available, IReadOnlyList<VendorStagedFile> files)
	{
		string? reason = null;
		foreach (var file in files)
		{
			var component = ComponentOf(file.Name);
			// Each archive is checked against the destination derived from the offer's folder.
			var expected = GsProUpdateApplier.Destination(Root, component, available.Folder);
			try { GsProUpdatePackage.CheckArchive(file.Path, expected); }
			catch (Exception e) { throw new VendorUpdateException("verify", "verify_failed", $"{file.Name}: {e.Message}"); }

			if (component == GsProComponent.Gspconnect)
			{
				// Reject an unsigned or wrongly-signed GSPconnect.exe before
				// anything is installed.
				var probe = Path.Combine(Path.GetDirectoryName(file.Path)!, "GSPconnect.verify.exe");
				// The extracted probe is deleted whether the signature check passes or throws.
				try
				{
					if (GsProUpdatePackage.ExtractOne(file.Path, "GSPconnect.exe", probe) is null)
						throw new VendorUpdateException("verify", "verify_failed", "gspconnect: the archive has no GSPconnect.exe");
					if (!GsProUpdatePackage.IsConnectSigned(probe, out reason))
						throw new VendorUpdateException("verify", "verify_failed", $"gspconnect: GSPconnect.exe {reason}");
				}
				finally { try { File.Delete(probe); } catch { /* the staging area is cleaned on demand */ } }
			}
		}
	}

	public async Task ApplyAsync(VendorAvailable available, IReadOnlyList<VendorStagedFile> files,
		string workDir, Action<string>? log, Action<int>? onProcessStarted, CancellationToken ct)
	{
		// ToList runs the whole projection first, so a file with an unknown name or no version
		// throws before Apply touches the tree.
		var updates = files.Select(file =>
		{
			var component = ComponentOf(file.Name);
			var version = available.Components?.GetValueOrDefault(file.Name)
				?? throw new VendorUpdateException("apply", "apply_failed", $"{file.Name}: no version to record");
			return new GsProComponentUpdate(component, file.Path, version, available.Folder);
		}).ToList();

		try
		{
			// The token can only stop Apply from starting; once started, Apply runs to its end.
			// Any failure other than VendorUpdateException is reported as apply_failed.
			await Task.Run(() => GsProUpdateApplier.Apply(Root, updates, log), ct).ConfigureAwait(false);
		}
		catch (VendorUpdateException) { throw; }
		catch (Exception e) { throw new VendorUpdateException("apply", "apply_failed", e.Message); }
	}

	/// <summary>
	/// Compares the composite version by exact ordinal match; a null installed version never
	/// matches.
	/// </summary>
	public bool IsAtVersion(VendorInstalled installed, string targetVersion) =>
		installed.Version is not null && string.Equals(installed.Version, targetVersion, StringComparison.Ordinal);

	/// <summary>
	/// Names outside the three wire names throw, both during verify and during apply.
	/// </summary>
	private static GsProComponent ComponentOf(string wireName) => wireName switch
	{
		"gspro" => GsProComponent.Gspro,
		"gspconnect" => GsProComponent.Gspconnect,
		"launcher" => GsProComponent.Launcher,
		_ => throw new VendorUpdateException("verify", "verify_failed", $"unknown component {wireName}"),
	};

	/// <summary>
	/// One client is shared by all instances, and each request is limited to 60 seconds.
	/// </summary>
	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
}
