using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Optional branding for the booking lock screen — a downloaded background image and a dark
/// logo. Each is absent unless provided, and the renderer falls back to the plain lock screen.
/// The background is downloaded into the settings directory and served from there, so the
/// locked UI loads it locally; the logo comes from <see cref="LogoService"/>.
/// </summary>
public static class SimLockAssets
{
    public static string BackgroundPath => Path.Combine(AppConfigurationService.SettingsDir, "simlock-bg.img");
    private static string BackgroundUrlSidecar => Path.Combine(AppConfigurationService.SettingsDir, "simlock-bg.url");

    /// <summary>
    /// Test seam: substitutes a background and logo for the ones the running program has
    /// cached. When set, the cached file is not consulted.
    /// </summary>
    public static string? OverrideBackgroundPath { get; set; }
    public static string? OverrideLogoPath { get; set; }

    /// <summary>The cached background image, or null when none is cached — the gradient
    /// stands alone.</summary>
    public static string? TryGetBackgroundPath()
    {
        if (OverrideBackgroundPath != null)
            return File.Exists(OverrideBackgroundPath) ? OverrideBackgroundPath : null;
        if (CachedAssetStore.Resolve(BackgroundPath) == CachedAssetVerdict.Serve)
            return BackgroundPath;
        if (File.Exists(BackgroundPath))
        {
            // A file that is there but does not resolve as present is a failed cache:
            // discard it and refetch from the configured lock settings.
            CachedAssetStore.DiscardFailed(BackgroundPath, "lock background");
            DiscardBackground();
            var lockAssets = CurrentSimLock();
            if (lockAssets != null && CachedAssetStore.ShouldAttemptRefetch(BackgroundPath))
                _ = Task.Run(() => DownloadBackgroundAsync(lockAssets.BackgroundImageUrl));
        }
        return null;
    }

    /// <summary>
    /// A logo for the lock screen. Prefers the dedicated dark mark; falls back to the ordinary
    /// logo.
    /// </summary>
    public static string? TryGetLogoPath()
    {
        if (OverrideLogoPath != null)
            return File.Exists(OverrideLogoPath) ? OverrideLogoPath : null;
        if (LogoService.HasDarkLogo()) return LogoService.DarkLogoPath;
        if (LogoService.HasLogo()) return LogoService.LogoPath;
        return null;
    }

    private static SimLockOptions? CurrentSimLock()
    {
        try { return AppConfigurationService.GetSettings()?.Booking?.SimLock; }
        catch { return null; }
    }

    private static void DiscardBackground()
    {
        // Gone entirely: the locked UI falls back to the gradient.
        CachedAssetStore.Discard(BackgroundPath);
        try { if (File.Exists(BackgroundUrlSidecar)) File.Delete(BackgroundUrlSidecar); }
        catch { }
    }

    /// <summary>
    /// Best-effort download of the background image from <paramref name="url"/>, skipped when
    /// the same URL is already cached. A null/empty URL clears the cache (artwork removed or
    /// lock disabled) so a stale image never lingers. Safe to call repeatedly.
    /// </summary>
    public static async Task DownloadBackgroundAsync(string? url)
    {
        try
        {
            if (string.IsNullOrEmpty(url))
            {
                DiscardBackground();
                return;
            }
            if (File.Exists(BackgroundPath) && File.Exists(BackgroundUrlSidecar) &&
                string.Equals(await File.ReadAllTextAsync(BackgroundUrlSidecar), url, StringComparison.Ordinal) &&
                CachedAssetStore.Resolve(BackgroundPath) == CachedAssetVerdict.Serve)
            {
                return; // already cached for this url
            }

            Directory.CreateDirectory(AppConfigurationService.SettingsDir);
            using var http = HttpClientFactory.CreateForImages();
            var bytes = await http.GetByteArrayAsync(url);
            await CachedAssetStore.CommitAsync(BackgroundPath, bytes);
            await File.WriteAllTextAsync(BackgroundUrlSidecar, url);
            App.Log("BookingLock", $"Lock background cached ({bytes.Length / 1024} KB)");
        }
        catch (Exception ex)
        {
            App.Log("BookingLock", "Lock background download failed: " + ex.Message);
            // Leave no half-cached background behind, so the next pass tries fresh.
            if (CachedAssetStore.Resolve(BackgroundPath) != CachedAssetVerdict.Serve)
                DiscardBackground();
        }
    }
}
