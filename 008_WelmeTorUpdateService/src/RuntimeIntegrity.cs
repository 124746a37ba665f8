/*
 * Decides whether the shared-framework version folder this process loaded from still holds its
 * deps file, and if not, finds the highest other installed version of the same major. Check gets
 * the folder from an anchor type's assembly location and passes it to Assess along with real
 * file-system probes. Assess takes those probes as delegates, so its path logic can run against
 * any fake layout. RuntimeAssessment carries the outcome and renders it as a one-line log message.
 */
namespace WelmeTor.UpdateService;

/// <summary>What was found about the shared framework this process runs on.</summary>
public sealed record RuntimeAssessment(RuntimeIntegrityState State, string Framework, string RunningVersion, string? Replacement)
{
	/// <summary>
	/// Only the two removal states read differently; any other state prints lowercased, for example
	/// "Microsoft.NETCore.App 8.0.5 intact".
	/// </summary>
	public override string ToString() => State switch
	{
		RuntimeIntegrityState.Removed => $"{Framework} {RunningVersion} removed, {Replacement} installed",
		RuntimeIntegrityState.RemovedNoReplacement => $"{Framework} {RunningVersion} removed, no {Framework} of the same major left",
		_ => $"{Framework} {RunningVersion} {State.ToString().ToLowerInvariant()}",
	};
}

/// <summary>
/// Tells whether the shared framework folder this process was loaded from is
/// still installed, and if not, which newer version of the same major took
/// its place.
/// </summary>
public static class RuntimeIntegrity
{
	public static RuntimeAssessment Check(Type anchor)
	{
		string frameworkDir;
		try
		{
			// If reading the location throws, the result is Unknown, named after the anchor's
			// assembly rather than a framework folder.
			frameworkDir = Path.GetDirectoryName(anchor.Assembly.Location) ?? "";
		}
		catch
		{
			return new RuntimeAssessment(RuntimeIntegrityState.Unknown, anchor.Assembly.GetName().Name ?? "?", "?", null);
		}
		return Assess(frameworkDir, File.Exists, ListSubdirectoryNames);
	}

	/// <summary>
	/// Expects a folder laid out as ...\shared\&lt;framework&gt;\&lt;version&gt;; anything
	/// else is Unknown.
	/// </summary>
	public static RuntimeAssessment Assess(string frameworkDir, Func<string, bool> fileExists,
		Func<string, IEnumerable<string>> listSubdirectoryNames)
	{
		// Trimming first matters because GetFileName of a path ending in a separator is empty. For
		// example, "...\shared\Microsoft.NETCore.App\8.0.5\" gives runningVersion "8.0.5",
		// framework "Microsoft.NETCore.App", and a sharedDir whose name is "shared".
		var versionDir = frameworkDir.TrimEnd('\\', '/');
		var runningVersion = Path.GetFileName(versionDir);
		var frameworkRoot = Path.GetDirectoryName(versionDir);
		var framework = frameworkRoot is null ? "" : Path.GetFileName(frameworkRoot);
		var sharedDir = frameworkRoot is null ? null : Path.GetDirectoryName(frameworkRoot);
		// Version.TryParse accepts only two to four numeric parts, so a folder such as
		// "8.0.5-preview" also ends as Unknown.
		if (frameworkRoot is null || sharedDir is null || framework.Length == 0
			|| !string.Equals(Path.GetFileName(sharedDir), "shared", StringComparison.OrdinalIgnoreCase)
			|| !Version.TryParse(runningVersion, out var running))
			return new RuntimeAssessment(RuntimeIntegrityState.Unknown, framework.Length > 0 ? framework : "?", runningVersion, null);

		try
		{
			// The framework's deps file still being present in the running version's folder is
			// what counts as intact.
			if (fileExists(Path.Combine(versionDir, framework + ".deps.json")))
				return new RuntimeAssessment(RuntimeIntegrityState.Intact, framework, runningVersion, null);

			string? replacement = null;
			Version? newest = null;
			// Running 8.0.5 with folders 8.0.4, 8.0.7 and 9.0.0 that all have deps files gives
			// 8.0.7, because 9.0.0 has another major. A lower version is taken only if nothing
			// higher qualifies.
			foreach (var name in listSubdirectoryNames(frameworkRoot))
			{
				if (!Version.TryParse(name, out var candidate) || candidate.Major != running.Major || candidate == running)
					continue;
				// Testing the version before the file keeps probes off candidates that could not
				// win.
				if (newest is not null && candidate <= newest) continue;
				if (!fileExists(Path.Combine(frameworkRoot, name, framework + ".deps.json"))) continue;
				newest = candidate;
				replacement = name;
			}
			return replacement is not null
				? new RuntimeAssessment(RuntimeIntegrityState.Removed, framework, runningVersion, replacement)
				: new RuntimeAssessment(RuntimeIntegrityState.RemovedNoReplacement, framework, runningVersion, null);
		}
		catch
		{
			// Any exception from either delegate, such as an unreadable framework root, yields
			// Unknown instead of a removal.
			return new RuntimeAssessment(RuntimeIntegrityState.Unknown, framework, runningVersion, null);
		}
	}

	/// <summary>
	/// Directory.GetDirectories reads the whole listing here, inside Assess's try, so its failures
	/// are caught there.
	/// </summary>
	private static IEnumerable<string> ListSubdirectoryNames(string dir)
	{
		var names = new List<string>();
		foreach (var path in Directory.GetDirectories(dir))
			names.Add(Path.GetFileName(path));
		return names;
	}
}
