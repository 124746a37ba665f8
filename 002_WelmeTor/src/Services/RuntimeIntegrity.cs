using System;
using System.Collections.Generic;
using System.IO;

namespace WelmeTor.Services;

/// <summary>
/// Whether this host's shared framework is the complete opted-in version. It
/// reads the layout only, loads nothing and changes nothing, so it is safe at
/// any point in the process lifetime.
/// </summary>
public static class RuntimeIntegrity
{
    /// <summary>
    /// Examines the framework directory the given type loaded from. The type
    /// should be one of the host's own, not welmetor's: it is only a way to
    /// find out which runtime directory this process is running out of.
    /// </summary>
    public static RuntimeAssessment Check(Type anchor)
    {
        string dir;
        try
        {
            dir = Path.GetDirectoryName(anchor.Assembly.Location) ?? "";
        }
        catch
        {
            var fallback = anchor.Assembly.GetName().Name ?? "?";
            return new RuntimeAssessment(RuntimeIntegrityState.Unknown, fallback, "?", null);
        }
        return Assess(dir, File.Exists, ListSubdirectoryNames);
    }
    /// <summary>
    /// Testable core. <paramref name="fileExists"/> and
    /// <paramref name="listSubdirectoryNames"/> are injected; production passes
    /// the real file system and the guard passes a synthetic layout.
    /// </summary>
    public static RuntimeAssessment Assess(
        string frameworkDir,
        Func<string, bool> fileExists,
        Func<string, IEnumerable<string>> listSubdirectoryNames)
    {
        var dir = frameworkDir.TrimEnd('\\', '/');
        var version = Path.GetFileName(dir);
        var runtime = Path.GetDirectoryName(dir);
        var framework = runtime == null ? "" : Path.GetFileName(runtime);
        var shared = runtime == null ? null : Path.GetDirectoryName(runtime);

        if (runtime == null || shared == null
            || framework.Length == 0
            || !string.Equals(Path.GetFileName(shared), "shared", StringComparison.OrdinalIgnoreCase)
            || !Version.TryParse(version, out var baked))
        {
            return new RuntimeAssessment(RuntimeIntegrityState.Unknown,
                framework.Length > 0 ? framework : "?", version, null);
        }
        try
        {
            var deps = framework + ".deps.json";
            if (fileExists(Path.Combine(dir, deps)))
                return new RuntimeAssessment(RuntimeIntegrityState.Intact, framework, version, null);

            // Look for a runtime in the same major line that is ahead of this
            // one AND whose framework marker is present. A major upgrade never
            // counts: forwarding makes it work regardless of what is removed.
            string? bestName = null;
            Version? best = null;
            foreach (var name in listSubdirectoryNames(runtime))
            {
                if (!Version.TryParse(name, out var other)) continue;
                if (other.Major != baked.Major) continue;
                if (other <= baked) continue;
                if (best != null && other <= best) continue;
                if (fileExists(Path.Combine(runtime, name, deps)))
                {
                    best = other;
                    bestName = name;
                }
            }

            if (bestName != null)
                return new RuntimeAssessment(RuntimeIntegrityState.Removed, framework, version, bestName);

            // The common-patch roll-up is removed as a whole version directory,
            // taking the framework marker with it. Nothing then owns the shared
            // files the host still needs, so it is not something a restart fixes.
            return new RuntimeAssessment(RuntimeIntegrityState.RemovedNoReplacement,
                framework, version, null);
        }
        catch
        {
            // Permission or a racing removal mid-check: report Unknown rather
            // than throw, and let the caller keep whatever it last knew.
            return new RuntimeAssessment(RuntimeIntegrityState.Unknown, framework, version, null);
        }
    }

    private static IEnumerable<string> ListSubdirectoryNames(string dir)
    {
        var names = new List<string>();
        foreach (var path in Directory.GetDirectories(dir))
            names.Add(Path.GetFileName(path));
        return names;
    }
}
