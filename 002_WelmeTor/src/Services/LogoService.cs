using WelmeTor.Models;
using System.IO;

namespace WelmeTor.Services;

public static class LogoService
{
    private const string LogCategory = "Branding";

    /// <summary>Full-color logo for use on white surfaces.</summary>
    public static string LogoPath     => Path.Combine(AppConfigurationService.SettingsDir, "logo.png");
    /// <summary>Dark-mode logo (optional).</summary>
    public static string DarkLogoPath => Path.Combine(AppConfigurationService.SettingsDir, "logo-dark.png");

    public static void SaveLogo(string sourceFile)
        => SaveLogoFile(sourceFile, LogoPath);

    public static void SaveDarkLogo(string sourceFile)
        => SaveLogoFile(sourceFile, DarkLogoPath);

    private static void SaveLogoFile(string sourceFile, string destPath)
    {
        Directory.CreateDirectory(AppConfigurationService.SettingsDir);
        using var source = new System.IO.FileStream(sourceFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        var bitmap = System.Windows.Media.Imaging.BitmapDecoder.Create(source,
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using (var dest = new System.IO.FileStream(destPath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
        {
            encoder.Save(dest);
        }
        CachedAssetStore.Seal(destPath);
    }

    public static void RemoveLogo() => CachedAssetStore.Discard(LogoPath);
    public static void RemoveDarkLogo() => CachedAssetStore.Discard(DarkLogoPath);

    public static bool HasLogo() => IsServable(LogoPath, "logo");
    public static bool HasDarkLogo() => IsServable(DarkLogoPath, "dark logo");

    /// <summary>The configured branding, or null when none is configured or
    /// the settings cannot be read.</summary>
    private static BrandingOptions? CurrentBranding()
    {
        try { return AppConfigurationService.GetSettings()?.Branding; }
        catch { return null; }
    }

    /// <summary>Whether the cached file may be served. A file on disk that is
    /// not servable is discarded and kicks one throttled re-fetch.</summary>
    private static bool IsServable(string path, string label)
    {
        if (CachedAssetStore.Resolve(path) == CachedAssetVerdict.Serve) return true;
        if (File.Exists(path))
        {
            // Present but not servable: discard it until something valid lands.
            CachedAssetStore.DiscardFailed(path, label);
            KickRefetch(path);
        }
        return false;
    }

    private static void KickRefetch(string key)
    {
        if (!CachedAssetStore.ShouldAttemptRefetch(key)) return;
        var branding = CurrentBranding();
        if (branding is null) return;
        _ = Task.Run(() => DownloadLogoAsync(branding.LogoUrl, branding.DarkLogoUrl));
    }

    public static async Task DownloadLogoAsync(string? logoUrl, string? darkLogoUrl)
    {
        Directory.CreateDirectory(AppConfigurationService.SettingsDir);
        using var client = HttpClientFactory.CreateForImages();

        await ConvergeAsync(client, logoUrl, LogoPath, "logo");
        await ConvergeAsync(client, darkLogoUrl, DarkLogoPath, "dark logo");
    }

    /// <summary>Fetch one branding URL into its file; an empty URL discards
    /// the file.</summary>
    private static async Task ConvergeAsync(HttpClient client, string? url, string path, string label)
    {
        if (string.IsNullOrEmpty(url))
        {
            CachedAssetStore.Discard(path);
            return;
        }
        try
        {
            var data = await client.GetByteArrayAsync(url);
            await CachedAssetStore.CommitAsync(path, data);
        }
        catch (Exception ex)
        {
            App.Log(LogCategory, $"{label} download failed: {ex.Message}");
            // Keep a file that still resolves as cached; discard anything else.
            if (CachedAssetStore.Resolve(path) != CachedAssetVerdict.Serve)
                CachedAssetStore.Discard(path);
        }
    }
}
