using System.IO;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>Resolved process-guard policy. Built-in terminal shells (cmd,
/// powershell, pwsh, WindowsTerminal) are denied by default; configured entries
/// are either bare names or paths (entries containing a slash or backslash),
/// compared after normalization, so matching is case-insensitive.</summary>
public sealed class ProcessGuardPolicy
{
    internal ProcessGuardPolicy(
        HashSet<string> denyNames, HashSet<string> denyPaths,
        HashSet<string> allowNames, HashSet<string> allowPaths)
    {
        DenyNames = denyNames;
        DenyPaths = denyPaths;
        AllowNames = allowNames;
        AllowPaths = allowPaths;

        // A path-only deny entry ("C:\tools\gspro_ready.exe") must still be
        // enumerated by name, so each denied path's stem is added to the names
        // to enumerate; the path decision itself is still made by
        // ProcessGuardRules.Decide against the process's image path.
        var enumerated = new HashSet<string>(denyNames, StringComparer.OrdinalIgnoreCase);
        foreach (var path in denyPaths)
        {
            var stem = ProcessGuardRules.StemOf(path);
            if (stem.Length > 0) enumerated.Add(stem);
        }
        ProcessNamesToEnumerate = enumerated.ToArray();
    }

    /// <summary>Process names to enumerate — every deny-names entry (including
    /// the built-in set) plus the stem of every deny-paths entry.</summary>
    public IReadOnlyList<string> ProcessNamesToEnumerate { get; }

    public IReadOnlyCollection<string> DenyNames { get; }
    public IReadOnlyCollection<string> DenyPaths { get; }
    public IReadOnlyCollection<string> AllowNames { get; }
    public IReadOnlyCollection<string> AllowPaths { get; }
}

public static class ProcessGuardRules
{
    public static readonly string[] BuiltInDeny = { "cmd", "powershell", "pwsh", "WindowsTerminal" };

    /// <summary>Combines the built-in deny set with configured options (both
    /// case-insensitive; allow can rescue a built-in deny entry).</summary>
    public static ProcessGuardPolicy Resolve(ProcessGuardOptions? options)
    {
        var denyNames = new HashSet<string>(StringComparer.Ordinal);
        var denyPaths = new HashSet<string>(StringComparer.Ordinal);
        var allowNames = new HashSet<string>(StringComparer.Ordinal);
        var allowPaths = new HashSet<string>(StringComparer.Ordinal);

        foreach (var builtIn in BuiltInDeny)
            denyNames.Add(NormalizeName(builtIn));

        Sort(options?.Deny, denyNames, denyPaths);
        Sort(options?.Allow, allowNames, allowPaths);

        return new ProcessGuardPolicy(denyNames, denyPaths, allowNames, allowPaths);
    }

    /// <summary>Decides what to do with one process. The image path is read at
    /// most once, and only when a path entry has to be checked: a deny path when
    /// the name isn't denied, or an allow path when the name isn't allowed.</summary>
    public static ProcessGuardVerdict Decide(ProcessGuardPolicy policy, string processName, Func<string?> imagePath)
    {
        var normalizedName = NormalizeName(processName);

        string? path = null;
        var pathRead = false;
        string? PathFetch()
        {
            if (pathRead) return path;
            pathRead = true;
            try { path = NormalizePathOrNull(imagePath()); }
            catch { path = null; }
            return path;
        }

        var matchesDeny = policy.DenyNames.Contains(normalizedName);
        if (!matchesDeny && policy.DenyPaths.Count > 0)
        {
            var deniedPath = PathFetch();
            if (deniedPath is not null) matchesDeny = policy.DenyPaths.Contains(deniedPath);
        }
        if (!matchesDeny) return ProcessGuardVerdict.NotDenied;

        if (policy.AllowNames.Contains(normalizedName)) return ProcessGuardVerdict.Allowed;

        if (policy.AllowPaths.Count > 0)
        {
            var allowedPath = PathFetch();
            if (allowedPath is not null && policy.AllowPaths.Contains(allowedPath)) return ProcessGuardVerdict.Allowed;
        }

        return ProcessGuardVerdict.Kill;
    }

    private static void Sort(IEnumerable<string>? entries, HashSet<string> names, HashSet<string> paths)
    {
        if (entries is null) return;
        foreach (var entry in entries)
        {
            var trimmed = entry?.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(trimmed)) continue;

            if (IsPathEntry(trimmed))
            {
                var normalizedPath = NormalizePathOrNull(trimmed);
                if (normalizedPath is not null) paths.Add(normalizedPath);
            }
            else
            {
                var normalizedName = NormalizeName(trimmed);
                if (normalizedName.Length > 0) names.Add(normalizedName);
            }
        }
    }

    /// <summary>Entries containing a backslash or forward slash bind to a
    /// process's full image path, never to its bare name.</summary>
    internal static bool IsPathEntry(string entry)
        => entry.Contains('\\') || entry.Contains('/');

    internal static string NormalizeName(string name)
    {
        var trimmed = name.Trim();
        if (trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[..^4];
        return trimmed.ToLowerInvariant();
    }

    internal static string? NormalizePathOrNull(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        return path.Trim().Trim('"').Replace('/', '\\').ToLowerInvariant();
    }

    /// <summary>Bare file name without extension. A value that fails
    /// GetFileNameWithoutExtension returns "" rather than throwing.</summary>
    internal static string StemOf(string normalizedPath)
    {
        try { return Path.GetFileNameWithoutExtension(normalizedPath); }
        catch { return ""; }
    }
}
