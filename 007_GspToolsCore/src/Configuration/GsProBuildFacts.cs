using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace GspTools.Core.Configuration;

/// <summary>
/// Facts about a GSPro build, read from the files of its install folder rather than
/// asked of the running program. Every field may be unreadable and each consumer owns
/// its own fallback.
/// </summary>
public sealed record GsProBuildFacts(
    int? UnityMajor,
    string? SettingsFilePath,
    bool RoundSettingsV4)
{
    /// <summary>The text whose presence in Assembly-CSharp.dll marks version 4 round settings.</summary>
    public const string RoundSettingsV4Marker = "FairwayFirmnessV4";

    /// <summary>
    /// Read every fact under <paramref name="installFolder"/>. Never throws; an unreadable
    /// fact is null (Unity major / settings path) or false (marker search). The
    /// expensive half — streaming Assembly-CSharp.dll's bytes — is memoised by file
    /// length + last write time, so a build that never changed is not scanned again.
    /// </summary>
    public static GsProBuildFacts Read(string installFolder)
    {
        int? unityMajorVal = null;
        try
        {
            var playerDll = Path.Combine(installFolder, "UnityPlayer.dll");
            if (File.Exists(playerDll))
                unityMajorVal = GsProPaths.ParseUnityMajor(
                    System.Diagnostics.FileVersionInfo.GetVersionInfo(playerDll).FileVersion);
        }
        catch { }

        string? settingsFile = null;
        bool marker = false;
        try
        {
            var gspDataDir = Path.Combine(installFolder, "GSPro_Data");
            // A build that ships the Kamgam settings generator keeps its settings in
            // Settings.GSPro.json under the data folder.
            if (File.Exists(Path.Combine(
                    gspDataDir, "Managed", "Kamgam.SettingsGenerator.dll")))
                settingsFile = Path.Combine(gspDataDir, "Settings.GSPro.json");

            marker = ContainsUserString(
                Path.Combine(gspDataDir, "Managed", "Assembly-CSharp.dll"),
                RoundSettingsV4Marker);
        }
        catch { }

        return new GsProBuildFacts(unityMajorVal, settingsFile, marker);
    }

    /// <summary>
    /// Whether the assembly contains <paramref name="text"/> as UTF-16 bytes —
    /// a C# <c>ldstr</c> is the literal's UTF-16 bytes verbatim, so a byte scan is exact.
    /// </summary>
    internal static bool ContainsUserString(string assemblyPath, string text)
    {
        var info = new FileInfo(assemblyPath);
        if (!info.Exists) return false;

        var key = assemblyPath + "|" + text;
        if (MarkerCache.TryGetValue(key, out var cached)
            && cached.Length == info.Length
            && cached.LastWriteTimeUtc == info.LastWriteTimeUtc)
            return cached.Found;

        var bytes = File.ReadAllBytes(assemblyPath);
        var found = bytes.AsSpan().IndexOf(Encoding.Unicode.GetBytes(text)) >= 0;
        MarkerCache[key] = (info.Length, info.LastWriteTimeUtc, found);
        return found;
    }

    /// <summary>
    /// Keyed by full path + text, valued by length + last-write-time. A rebuilt or
    /// relocated assembly misses the cache and is scanned again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long Length, DateTime LastWriteTimeUtc, bool Found)> MarkerCache =
        new(StringComparer.OrdinalIgnoreCase);
}
