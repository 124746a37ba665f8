using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace WelmeTor.Services;

/// <summary>
/// One on-disk asset's already-read state, fed into <see cref="CachedAssetRules.Decide"/>
/// so the decision stays a pure function of its inputs (no filesystem access of its own).
/// </summary>
public sealed record CachedAssetState(bool FileExists, string? SidecarSeal, string? ActualSeal);

/// <summary>Pure fetch-or-refetch decision for one on-disk asset.</summary>
public static class CachedAssetRules
{
    public static string? Normalize(string? seal)
        => string.IsNullOrWhiteSpace(seal) ? null : seal.Trim().ToLowerInvariant();

    public static CachedAssetVerdict Decide(CachedAssetState state)
    {
        if (!state.FileExists) return CachedAssetVerdict.Refetch;

        var sidecar = Normalize(state.SidecarSeal);
        if (sidecar is null) return CachedAssetVerdict.Refetch;

        var actual = Normalize(state.ActualSeal);
        if (actual != sidecar) return CachedAssetVerdict.Refetch;

        return CachedAssetVerdict.Serve;
    }
}

/// <summary>
/// Detect-only integrity layer for welmetor's on-disk asset caches (logos,
/// sim-lock background, per-course banners). A cached file is only ever served
/// when its bytes match the keyed-hash sidecar written beside it; otherwise the
/// file is deleted and the caller's no-asset branch runs.
///
/// Each cache keeps its own loader and fetch routine; this class provides the
/// verification (<see cref="Resolve"/>, <see cref="MatchesOwnSidecar"/>), the
/// helpers each write path needs to also seal (<see cref="Seal"/>,
/// <see cref="CommitAsync"/>) and the pieces for a bounded re-fetch
/// (<see cref="ShouldAttemptRefetch"/>, <see cref="Discard"/>).
/// </summary>
public static class CachedAssetStore
{
    private const string LogCategory = "Branding";
    private const string SidecarSuffix = ".sha256";

    private static readonly byte[] SealKey =
    [
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    ];

    /// <summary>Minimum gap between two recovery re-fetch attempts for the
    /// same key (<see cref="ShouldAttemptRefetch"/>), keeping the re-fetch
    /// loop bounded.</summary>
    private static readonly TimeSpan RefetchMinInterval = TimeSpan.FromSeconds(60);

    private static readonly Dictionary<string, DateTime> LastRefetchUtc =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The <c>.sha256</c> sidecar path for <paramref name="filePath"/>.</summary>
    public static string SidecarPath(string filePath) => filePath + SidecarSuffix;

    public static bool IsSidecar(string path) => path.EndsWith(SidecarSuffix, StringComparison.OrdinalIgnoreCase);

    public static string SealOf(byte[] bytes) => Convert.ToHexString(HMACSHA256.HashData(SealKey, bytes)).ToLowerInvariant();

    /// <summary>Streams <paramref name="filePath"/>'s bytes through the keyed
    /// hash without buffering the whole file. Null when the file can't be read
    /// right now (deleted mid-check, locked, I/O error).</summary>
    public static string? TrySealOfFile(string filePath)
    {
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Convert.ToHexString(HMACSHA256.HashData(SealKey, stream)).ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The sidecar's recorded seal, normalized, or null when absent
    /// or unreadable -- every caller treats null exactly like a mismatch.</summary>
    public static string? TryReadSidecar(string filePath)
    {
        try
        {
            var path = SidecarPath(filePath);
            return File.Exists(path) ? CachedAssetRules.Normalize(File.ReadAllText(path)) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Reads <paramref name="filePath"/>'s already-known state (file
    /// presence, recorded sidecar seal, true on-disk bytes) WITHOUT making a
    /// serve-or-delete decision.</summary>
    public static CachedAssetState Inspect(string filePath)
    {
        bool exists;
        try { exists = File.Exists(filePath) && new FileInfo(filePath).Length > 0; }
        catch { exists = false; }
        if (!exists) return new CachedAssetState(false, null, null);
        return new CachedAssetState(true, TryReadSidecar(filePath), TrySealOfFile(filePath));
    }

    /// <summary>The single place that decides whether a file's current on-disk
    /// bytes are trustworthy.</summary>
    public static CachedAssetVerdict Resolve(string filePath) => CachedAssetRules.Decide(Inspect(filePath));

    /// <summary>True when <paramref name="filePath"/>'s own current bytes still
    /// match the sidecar recorded alongside it.</summary>
    public static bool MatchesOwnSidecar(string filePath) => Resolve(filePath) == CachedAssetVerdict.Serve;

    /// <summary>
    /// Writes <paramref name="bytes"/> and its matching sidecar for one
    /// just-downloaded asset. Writing the FILE first and the sidecar second
    /// means a process death in between only ever leaves a state the
    /// resolution path already treats as "no sidecar -> file rejected": the
    /// worst outcome is one extra re-download.
    /// </summary>
    public static async Task CommitAsync(string filePath, byte[] bytes)
    {
        await File.WriteAllBytesAsync(filePath, bytes);
        await File.WriteAllTextAsync(SidecarPath(filePath), SealOf(bytes));
    }

    /// <summary>Computes and writes <paramref name="filePath"/>'s sidecar from
    /// its CURRENT on-disk bytes. A file that can't be read back is simply
    /// left unsealed -- the next resolution rejects it.</summary>
    public static void Seal(string filePath)
    {
        var seal = TrySealOfFile(filePath);
        if (seal is not null) TryWriteSidecar(filePath, seal);
    }

    public static void DiscardFailed(string filePath, string label)
    {
        App.Log(LogCategory, $"Cached {label} does not match its seal and was removed; re-fetching: {Path.GetFileName(filePath)}");
        Discard(filePath);
    }

    /// <summary>Removes <paramref name="filePath"/> and its sidecar together. A
    /// file left without its sidecar is still refused by <see cref="Resolve"/>
    /// (no seal means unverifiable).</summary>
    public static void Discard(string filePath)
    {
        TryDelete(filePath);
        TryDelete(SidecarPath(filePath));
    }

    /// <summary>Per-key bounded recovery throttle: true at most once per
    /// <see cref="RefetchMinInterval"/> for any given <paramref name="key"/>,
    /// so a re-fetch loop that never converges stays at one attempt per key
    /// per minute.</summary>
    public static bool ShouldAttemptRefetch(string key)
    {
        lock (LastRefetchUtc)
        {
            var now = DateTime.UtcNow;
            if (LastRefetchUtc.TryGetValue(key, out var last) && now - last < RefetchMinInterval) return false;
            LastRefetchUtc[key] = now;
            return true;
        }
    }

    /// <summary>
    /// One-time startup sweep over every cached file currently on disk:
    /// each file that fails verification is removed and logged, and a
    /// summary is logged only when something was removed.
    /// </summary>
    public static void SweepAtStartup()
    {
        int removed = 0;
        foreach (var path in EnumerateCachedFiles())
        {
            if (Resolve(path) != CachedAssetVerdict.Serve)
            {
                Discard(path);
                removed++;
                App.Log(LogCategory, $"Cached asset failed verification at startup and was removed: {Path.GetFileName(path)}");
            }
        }
        if (removed > 0)
            App.Log(LogCategory, $"Startup asset sweep removed {removed} file(s); they re-download with the next settings delivery");
    }

    private static IEnumerable<string> EnumerateCachedFiles()
    {
        var candidates = new List<string>
        {
            LogoService.LogoPath,
            LogoService.DarkLogoPath,
            SimLockAssets.BackgroundPath,
        };
        try
        {
            if (Directory.Exists(BannerService.BannerDir))
                candidates.AddRange(Directory.EnumerateFiles(BannerService.BannerDir).Where(p => !IsSidecar(p)));
        }
        catch { /* unreadable banners dir: the logo/background slots still get swept */ }
        foreach (var path in candidates)
        {
            bool exists;
            try { exists = File.Exists(path); }
            catch { exists = false; }
            if (exists) yield return path;
        }
    }

    private static bool TryWriteSidecar(string filePath, string seal)
    {
        try { File.WriteAllText(SidecarPath(filePath), seal); return true; }
        catch { return false; }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }
}
