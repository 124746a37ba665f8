using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WelmeTor.Services;

/// <summary>
/// Downloads and caches sponsor banner images.
/// Each course gets its own banner for a given hole.
/// </summary>
public static partial class BannerService
{
    public static readonly string BannerDir = Path.Combine(AppConfigurationService.SettingsDir, "banners");
    private static readonly string[] KnownImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp" };

    /// <summary>
    /// Downloads the banner image if we don't already have it cached.
    /// Returns the local file path, or null on failure.
    /// Cache key: {course_name}_{hole_number}_{url fingerprint}
    /// </summary>
    public static async Task<string?> DownloadBannerAsync(string? imageUrl, string courseName, int holeNumber)
    {
        if (string.IsNullOrWhiteSpace(imageUrl))
        {
            return null;
        }

        Directory.CreateDirectory(BannerDir);

        // The banner URL can be overwritten in place when the creative changes, so the cache key
        // fingerprints the full URL: a changed banner is a different file and downloads, an
        // unchanged one reuses the cached copy.
        var stem = $"{SanitizeFileName(courseName)}_{holeNumber}";
        var fileName = $"{stem}_{UrlFingerprint(imageUrl)}{ExtensionFor(imageUrl)}";
        var filePath = Path.Combine(BannerDir, fileName);

        // Already cached. A present-but-unreadable file is treated as absent: it is discarded
        // and the fetch runs.
        if (File.Exists(filePath) && new FileInfo(filePath).Length > 0)
        {
            if (CachedAssetStore.Resolve(filePath) == CachedAssetVerdict.Serve)
            {
                PruneSuperseded(stem, fileName);
                return filePath;
            }

            CachedAssetStore.DiscardFailed(filePath, $"banner for hole {holeNumber}");
        }

        try
        {
            using var httpClient = HttpClientFactory.Create();
            var bytes = await httpClient.GetByteArrayAsync(imageUrl!);
            await CachedAssetStore.CommitAsync(filePath, bytes);

            App.Log("SponsoredHoles", $"banner cached hole {holeNumber} ({bytes.Length} B) → {fileName}");

            PruneSuperseded(stem, fileName);
            return filePath;
        }
        catch (Exception ex)
        {
            // A transient download failure (timeout, 503, offline) must not make the bay show a
            // banner-less popup while a good copy is sitting on disk from a previous cycle, even
            // one saved under a different URL fingerprint. Fall back to any cached copy of this
            // course+hole.
            var fallback = FindCachedForHole(stem);
            App.Log("SponsoredHoles",
                $"banner download failed for hole {holeNumber}: {ex.Message}" +
                (fallback is not null ? " (using previously cached art)" : " (popup will be text-only)"));
            return fallback;
        }
    }

    /// <summary>
    /// Deletes any stale cached copy of this course+hole that is not the file just written or
    /// confirmed current. Without this, every creative rotation strands the previous image
    /// forever, and <see cref="FindCachedForHole"/> then falls back to whichever copy it finds first.
    /// Sidecars are skipped here; <see cref="CachedAssetStore.Discard"/> handles the data file.
    /// </summary>
    private static void PruneSuperseded(string stem, string keep)
    {
        try
        {
            foreach (var path in Directory.EnumerateFiles(BannerDir, stem + "_*"))
            {
                if (CachedAssetStore.IsSidecar(path))
                {
                    continue;
                }

                if (!string.Equals(Path.GetFileName(path), keep, StringComparison.OrdinalIgnoreCase))
                {
                    CachedAssetStore.Discard(path);
                }
            }

            // The pre-versioning scheme wrote the bare, unfingerprinted name. Sweep it so a
            // bay that upgrades does not carry a permanent orphan per hole.
            foreach (var ext in KnownImageExtensions)
            {
                TryDelete(Path.Combine(BannerDir, stem + ext));
            }
        }
        catch
        {
            // Cleanup is opportunistic; the live file is already in place.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort: a locked file is simply retried on the next new-art download.
        }
    }

    /// <summary>Newest non-empty cached banner for this course+hole, regardless of which
    /// creative-URL fingerprint it was saved under, and only one that still matches its own
    /// sidecar.</summary>
    private static string? FindCachedForHole(string stem)
    {
        try
        {
            // The "_*" pattern deliberately excludes the bare legacy name.
            return Directory.EnumerateFiles(BannerDir, stem + "_*")
                .Where(p => !CachedAssetStore.IsSidecar(p)
                    && new FileInfo(p).Length > 0
                    && CachedAssetStore.MatchesOwnSidecar(p))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    private static string UrlFingerprint(string url) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))
            .Substring(0, 8).ToLowerInvariant();

    private static string ExtensionFor(string url)
    {
        try
        {
            var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url;
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (KnownImageExtensions.Contains(ext))
            {
                return ext;
            }
        }
        catch
        {
            // Fall through to the generic extension.
        }

        return ".png";
    }

    private static string SanitizeFileName(string name)
    {
        return InvalidFileChars().Replace(name, "_").Trim('_');
    }

    [GeneratedRegex(@"[^\w\-. ]")]
    private static partial Regex InvalidFileChars();
}
