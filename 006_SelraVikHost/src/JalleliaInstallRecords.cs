using System.Diagnostics;
using Microsoft.Win32;
using SelraVik.Core;

namespace SelraVik.Host;

/// <summary>
/// One registry value written while reconciling the install records, with its previous and new value.
/// </summary>
public sealed record JalleliaInstallRecordWrite(string KeyPath, string ValueName, string? Was, string Now);

public static class JalleliaInstallRecords
{
    public const string InstallKeyPath = @"Software\Jallelia\Software";
    public const string ViewKeyPath = @"Software\Jallelia\Software\VIEW";
    public const string PathValue = "Path";
    public const string VersionValue = "Version";
    public const string ViewRelativePath = @"VIEW\VIEW.exe";

    /// <summary>
    /// Bring the VIEW install record in line with the file on disk.
    /// </summary>
    /// <remarks>
    /// Only runs when the launcher's key exists and <c>&lt;installRoot&gt;\VIEW\VIEW.exe</c> is actually
    /// there. The path and version values are written only when they are absent or differ, and every
    /// write made is returned.
    /// </remarks>
    public static IReadOnlyList<JalleliaInstallRecordWrite> Reconcile(
        RegistryKey hiveRoot,
        string installRoot,
        Func<string, bool>? fileExists = null,
        Func<string, string?>? fileVersion = null)
    {
        var writes = new List<JalleliaInstallRecordWrite>();
        try
        {
            // Only an install that has the launcher's key gets the record.
            using (var hasMonitor = hiveRoot.OpenSubKey(@"Software\Jallelia\Launcher"))
                if (hasMonitor is null) return writes;
            var exePath = Path.Combine(installRoot, ViewRelativePath);
            if (!(fileExists ?? File.Exists)(exePath)) return writes;
            var version = LauncherVersionString((fileVersion ?? ReadFileVersion)(exePath));

            using var key = hiveRoot.CreateSubKey(ViewKeyPath, true);
            if (key is null) return writes;
            SetIfDifferent(key, ViewKeyPath, PathValue, exePath, StringComparison.OrdinalIgnoreCase, writes);
            if (version is not null)
                SetIfDifferent(key, ViewKeyPath, VersionValue, version, StringComparison.Ordinal, writes);
        }
        catch
        {
            // A record that cannot be read or written must never block startup.
        }
        return writes;
    }

    /// <summary>
    /// A file version reduced or padded to three dot-separated parts, e.g. <c>1.0.0.3</c> becomes
    /// <c>1.0.0</c> and <c>1.2</c> becomes <c>1.2.0</c>.
    /// </summary>
    public static string? LauncherVersionString(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var parts = raw.Split(new[] { '.', '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        var three = new string[3];
        for (var i = 0; i < three.Length; i++) three[i] = i < parts.Length ? parts[i] : "0";
        return string.Join('.', three);
    }

    private static string? ReadFileVersion(string path)
    {
        try { return FileVersionInfo.GetVersionInfo(path).FileVersion; }
        catch { return null; }
    }

    private static void SetIfDifferent(
        RegistryKey key,
        string keyPath,
        string name,
        string value,
        StringComparison comparison,
        List<JalleliaInstallRecordWrite> writes)
    {
        var was = key.GetValue(name) as string;
        if (was is not null && string.Equals(was, value, comparison)) return;
        key.SetValue(name, value, RegistryValueKind.String);
        writes.Add(new JalleliaInstallRecordWrite(keyPath, name, was, value));
    }
}
