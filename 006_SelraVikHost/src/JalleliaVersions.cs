namespace SelraVik.Host;

/// <summary>
/// Compares launcher build versions by their first three dotted numeric parts.
/// </summary>
public static class JalleliaVersions
{
    public static string? Normalize(string? raw) => JalleliaInstallRecords.LauncherVersionString(raw);

    public static int[]? Parts(string? version)
    {
        var normalized = Normalize(version);
        if (normalized is null) return null;
        var segments = normalized.Split('.');
        var parts = new int[3];
        for (var i = 0; i < 3; i++)
            if (!int.TryParse(segments[i], out parts[i]) || parts[i] < 0) return null;
        return parts;
    }

    public static bool IsNewer(string? candidate, string? installed)
    {
        var c = Parts(candidate);
        if (c is null) return false;
        if (string.IsNullOrWhiteSpace(installed)) return true;
        var i = Parts(installed);
        if (i is null) return false;
        for (var part = 0; part < 3; part++)
            if (c[part] != i[part]) return c[part] > i[part];
        return false;
    }

    public static bool Same(string? a, string? b) =>
        Normalize(a) is { } left &&
        Normalize(b) is { } right &&
        left.Equals(right, StringComparison.Ordinal);
}
