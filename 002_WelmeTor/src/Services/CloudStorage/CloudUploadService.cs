/*
 * Publishes captured screenshots or recorded videos to cloud storage as a rendered HTML page, and
 * keeps branding assets and app settings in step between the local machine and that storage. Every
 * public entry point builds a provider from the given cloud settings through CloudStorageFactory.
 * The upload paths call EnsureStaticWebsiteAsync, write the media blobs, render a Razor component
 * to HTML with HtmlRenderer and upload the result. The shared assets (logo.png, logo-dark.png,
 * styles.css, script.js and the error page) are written by the branding and settings-sync methods,
 * while UploadAsync only links to them by URL and does not upload them itself. Settings sync in
 * either direction keeps local-only values out of the uploaded JSON and puts the local ones back
 * after a download.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WelmeTor.Components;
using WelmeTor.Models;

namespace WelmeTor.Services.CloudStorage;

public static class CloudUploadService
{
    /// <summary>
    /// Uploads the media named by the request, then an HTML page that embeds it, and returns the
    /// string the provider gives back for the HTML blob. Video mode reads the screen recording, and
    /// the camera recording if a path is set, from disk. Otherwise the in-memory screenshot is
    /// uploaded. Exceptions from the factory, from opening files or from any upload are not caught
    /// and reach the caller.
    /// </summary>
    public static async Task<string> UploadAsync(CloudUploadRequest request)
    {
        var provider = CloudStorageFactory.Create(request.CloudSettings);

        // The blob-name prefix falls back to VideoClip or Screenshot when no course is set. It is
        // sanitized so characters invalid in file names become underscores, whereas the page
        // titles below use the raw course name.
        var courseName = SanitizeFileName(request.CourseName ?? (request.IsVideoMode ? "VideoClip" : "Screenshot"));
        // One local-time timestamp is shared by the video, camera and HTML blob names, so a
        // recording's files sort together. Each name still gets its own random suffix from
        // GenerateBlobName.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

        // Runs before any blob URL is built or any upload is made, as in the branding and sync
        // methods.
        await provider.EnsureStaticWebsiteAsync();
        // Logo URLs are chosen by whether a logo exists locally, not by checking storage. The
        // blobs themselves are written by UploadLogosAsync during branding or settings sync.
        var logoUrl = SettingsService.HasLogo() ? provider.GetBlobUrl("logo.png") : null;
        var darkLogoUrl = SettingsService.HasDarkLogo() ? provider.GetBlobUrl("logo-dark.png") : null;

        // A request without branding gets a default BrandingSettings, whose values then feed the
        // page data and the title.
        var branding = request.Branding ?? new BrandingSettings();
        // styles.css and script.js are only referenced by URL here; UploadStylesAsync and
        // UploadScriptAsync are what write them.
        var stylesUrl = provider.GetBlobUrl("styles.css");
        var scriptUrl = provider.GetBlobUrl("script.js");
        var pageData = new AzurePageData
        {
            GameType = request.GameType,
            LeagueNight = request.LeagueNight,
            Course = request.CourseName,
            Players = request.PlayerNames,
            Notes = request.Notes,
            LogoUrl = logoUrl,
            DarkLogoUrl = darkLogoUrl,
            CompanyName = branding.CompanyName,
            PhoneNumber = branding.PhoneNumber,
            EmailAddress = branding.EmailAddress,
            LightAccentColor = branding.LightAccentColor,
            DarkAccentColor = branding.DarkAccentColor,
            StylesUrl = stylesUrl,
            ScriptUrl = scriptUrl,
            FooterLinks = branding.FooterLinks
        };

        string uploadedUrl;

        if (request.IsVideoMode)
        {
            var videoBlobName = GenerateBlobName(courseName, timestamp, ".mp4");
            // The file is opened read-only and streamed rather than loaded into memory. A missing
            // file throws here, before anything else is uploaded. The stream is disposed when this
            // if block ends.
            await using var videoStream = new FileStream(request.ScreenVideoFilePath!, FileMode.Open, FileAccess.Read);
            pageData.ScreenVideoUrl = await provider.UploadStreamAsync(videoBlobName, videoStream, "video/mp4");

            if (request.CameraVideoFilePath != null)
            {
                // The camera file shares the screen video's prefix and timestamp but ends in
                // _camera.mp4. For example, content/{course}_{timestamp}_{id}_camera.mp4 sits next
                // to content/{course}_{timestamp}_{id2}.mp4, with a different id.
                var cameraBlobName = GenerateBlobName(courseName, timestamp, "_camera.mp4");
                await using var cameraStream = new FileStream(request.CameraVideoFilePath, FileMode.Open, FileAccess.Read);
                pageData.CameraVideoUrl = await provider.UploadStreamAsync(cameraBlobName, cameraStream, "video/mp4");
            }

            // The title reads "course - company" and falls back to Video; the screenshot branch
            // does the same with Screenshot.
            pageData.Title = $"{request.CourseName ?? "Video"} - {branding.CompanyName}";
        }
        else
        {
            // The screenshot's blob name is built inside the helper with its own timestamp, so it
            // can differ by a second from the HTML blob's.
            pageData.ScreenshotUrl = await UploadScreenshotOnlyAsync(request, provider);
            pageData.Title = $"{request.CourseName ?? "Screenshot"} - {branding.CompanyName}";
        }

        // Rendering comes after all media uploads because the page needs their URLs.
        var html = await RenderPageAsync(pageData);
        var htmlBlobName = GenerateBlobName(courseName, timestamp, ".html");
        // The HTML is encoded as UTF-8 without a byte-order mark and uploaded as text/html, so
        // browsers display it instead of downloading it.
        await using var htmlStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(html));
        uploadedUrl = await provider.UploadStreamAsync(htmlBlobName, htmlStream, "text/html");

        return uploadedUrl;
    }

    /// <summary>
    /// A public wrapper that turns a failure to create the provider into a null result. Exceptions
    /// from the upload itself are not caught. Unlike UploadAsync, it does not call
    /// EnsureStaticWebsiteAsync.
    /// </summary>
    public static async Task<string?> UploadScreenshotOnlyAsync(CloudUploadRequest request)
    {
        ICloudStorageProvider provider;
        try
        {
            provider = CloudStorageFactory.Create(request.CloudSettings);
        }
        catch
        {
            return null;
        }

        return await UploadScreenshotOnlyAsync(request, provider);
    }

    /// <summary>
    /// Computes logo URLs without uploading anything, based only on which logo files exist locally.
    /// Any exception, including one from the factory, yields (null, null).
    /// </summary>
    public static (string? LogoUrl, string? DarkLogoUrl) GetCloudLogoUrls(CloudStorageSettings settings)
    {
        try
        {
            var provider = CloudStorageFactory.Create(settings);
            var lightUrl = SettingsService.HasLogo() ? provider.GetBlobUrl("logo.png") : null;
            var darkUrl = SettingsService.HasDarkLogo() ? provider.GetBlobUrl("logo-dark.png") : null;
            return (lightUrl, darkUrl);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Publishes the shared assets that uploaded pages link to. Logos and styles go first because
    /// the error page is rendered with their URLs; the script does not depend on the error page.
    /// </summary>
    public static async Task UploadBrandingAssetsAsync(CloudStorageSettings cloudSettings, BrandingSettings branding)
    {
        var provider = CloudStorageFactory.Create(cloudSettings);
        await provider.EnsureStaticWebsiteAsync();

        var (logoUrl, darkLogoUrl) = await UploadLogosAsync(provider);
        var stylesUrl = await UploadStylesAsync(provider, branding);
        await UploadScriptAsync(provider);

        await UploadErrorPageAsync(provider, branding, logoUrl, darkLogoUrl, stylesUrl);
    }

    /// <summary>
    /// Does everything UploadBrandingAssetsAsync does, preceded by uploading the current settings
    /// as indented JSON under the provider's settings blob name.
    /// </summary>
    public static async Task SyncSettingsToCloudAsync(CloudStorageSettings cloudSettings, BrandingSettings branding)
    {
        var provider = CloudStorageFactory.Create(cloudSettings);

        await provider.EnsureStaticWebsiteAsync();

        var localSettings = SettingsService.LoadSettings();
        // Local-only values are removed before serialization so they are not written to storage.
        // The download paths put the local copies back with RestoreLocalOnly.
        var syncSettings = AppSettings.StripLocalOnly(localSettings);
        var json = JsonSerializer.Serialize(syncSettings, new JsonSerializerOptions { WriteIndented = true });
        await using var settingsStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));
        await provider.UploadStreamAsync(provider.SettingsBlobName, settingsStream, "application/json");

        var (logoUrl, darkLogoUrl) = await UploadLogosAsync(provider);
        var stylesUrl = await UploadStylesAsync(provider, branding);
        await UploadScriptAsync(provider);

        await UploadErrorPageAsync(provider, branding, logoUrl, darkLogoUrl, stylesUrl);
    }

    /// <summary>
    /// A public entry point with no version check. It overwrites the local settings file with
    /// whatever the cloud holds and throws if nothing is stored.
    /// </summary>
    public static async Task SyncSettingsFromCloudAsync(CloudStorageSettings cloudSettings)
    {
        await SyncSettingsFromCloudAsync(CloudStorageFactory.Create(cloudSettings));
    }

    /// <summary>
    /// Returns null when no settings blob exists, 0 when the JSON has no Version property, and
    /// otherwise that property as an int. Invalid JSON or a non-integer Version throws from
    /// System.Text.Json.
    /// </summary>
    public static async Task<int?> GetCloudSettingsVersionAsync(CloudStorageSettings cloudSettings)
    {
        var provider = CloudStorageFactory.Create(cloudSettings);
        await using var stream = await provider.DownloadStreamAsync(provider.SettingsBlobName);
        if (stream == null)
            return null;
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        using var doc = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
        if (doc.RootElement.TryGetProperty("Version", out var v))
            return v.GetInt32();
        return 0;
    }

    /// <summary>
    /// Applies downloaded settings only when their Version is exactly 6. For example, Version 7
    /// returns VersionTooNew, while Version 5 or a missing Version (read as 0) returns Migrated; in
    /// both cases no local file is touched. Version 6 overwrites the settings file and logos and
    /// returns Success with 6.
    /// </summary>
    public static async Task<(CloudSyncResult Result, int? Version)> SyncSettingsFromCloudWithVersionCheckAsync(CloudStorageSettings cloudSettings)
    {
        var provider = CloudStorageFactory.Create(cloudSettings);
        await using var stream = await provider.DownloadStreamAsync(provider.SettingsBlobName);
        if (stream == null)
            return (CloudSyncResult.NoCloudSettings, null);

        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        // The body is kept as a string because it is both parsed for the version and written
        // verbatim to the settings file.
        var json = System.Text.Encoding.UTF8.GetString(ms.ToArray());

        int cloudVersion = 0;
        using (var doc = JsonDocument.Parse(json))
        {
            if (doc.RootElement.TryGetProperty("Version", out var v))
                cloudVersion = v.GetInt32();
        }

        if (cloudVersion > 6)
            return (CloudSyncResult.VersionTooNew, cloudVersion);

        if (cloudVersion < 6)
            return (CloudSyncResult.Migrated, cloudVersion);

        // Local settings are read before the file is overwritten, so their local-only values can
        // be copied onto the downloaded ones and saved back.
        var localSettings = SettingsService.LoadSettings();
        Directory.CreateDirectory(SettingsService.SettingsDir);
        // Writing the raw JSON and then reloading it lets LoadSettings do the deserialization.
        // SaveSettings then rewrites the file with the local-only values restored.
        await File.WriteAllTextAsync(SettingsService.SettingsFile, json);
        var settings = SettingsService.LoadSettings();
        AppSettings.RestoreLocalOnly(settings, localSettings);
        SettingsService.SaveSettings(settings);

        // A logo absent from storage deletes the local copy, so the local logos end up matching
        // the cloud. File.Create truncates any existing file.
        await using var logoStream = await provider.DownloadStreamAsync("logo.png");
        if (logoStream != null)
        {
            await using var logoFile = File.Create(SettingsService.LogoPath);
            await logoStream.CopyToAsync(logoFile);
        }
        else SettingsService.RemoveLogo();

        await using var darkLogoStream = await provider.DownloadStreamAsync("logo-dark.png");
        if (darkLogoStream != null)
        {
            await using var logoFile = File.Create(SettingsService.DarkLogoPath);
            await darkLogoStream.CopyToAsync(logoFile);
        }
        else SettingsService.RemoveDarkLogo();

        return (CloudSyncResult.Success, cloudVersion);
    }

    /// <summary>
    /// Follows the same download and restore sequence as the version-checked method, but streams
    /// the blob straight into the settings file and never inspects Version.
    /// </summary>
    private static async Task SyncSettingsFromCloudAsync(ICloudStorageProvider provider)
    {
        await using var stream = await provider.DownloadStreamAsync(provider.SettingsBlobName);
        // An absent blob is an error here, whereas the version-checked method returns
        // NoCloudSettings instead.
        if (stream == null)
            throw new InvalidOperationException("No settings found in cloud storage. Sync settings to cloud first.");

        var localSettings = SettingsService.LoadSettings();

        Directory.CreateDirectory(SettingsService.SettingsDir);
        // The inner block closes the file before LoadSettings reads it back.
        await using (var settingsFile = File.Create(SettingsService.SettingsFile))
        {
            await stream.CopyToAsync(settingsFile);
        }

        var settings = SettingsService.LoadSettings();
        AppSettings.RestoreLocalOnly(settings, localSettings);
        SettingsService.SaveSettings(settings);

        await using var logoStream = await provider.DownloadStreamAsync("logo.png");
        if (logoStream != null)
        {
            await using var logoFile = File.Create(SettingsService.LogoPath);
            await logoStream.CopyToAsync(logoFile);
        }
        else
        {
            SettingsService.RemoveLogo();
        }

        await using var darkLogoStream = await provider.DownloadStreamAsync("logo-dark.png");
        if (darkLogoStream != null)
        {
            await using var logoFile = File.Create(SettingsService.DarkLogoPath);
            await darkLogoStream.CopyToAsync(logoFile);
        }
        else
        {
            SettingsService.RemoveDarkLogo();
        }
    }

    /// <summary>
    /// Builds the stylesheet shared by uploaded pages and the error page. The light accent goes
    /// into the header, the notes border, the footer buttons and the download links. The dark
    /// accent goes into the same rules under prefers-color-scheme: dark.
    /// </summary>
    public static string GenerateStylesCss(BrandingSettings branding)
    {
        var lightAccent = branding.LightAccentColor;
        var darkAccent = branding.DarkAccentColor;
        // The $$ raw string makes single braces literal CSS, and only double braces interpolate.
        // Accent values are inserted as-is, so they must already be valid CSS colors.
        return $$"""
*, *::before, *::after { box-sizing: border-box; }
body {
    font-family: Arial, Helvetica, sans-serif;
    margin: 0;
    padding: 20px;
    background-color: #f9f9f9;
    color: #333;
}
.container {
    max-width: 600px;
    margin: 0 auto;
    background-color: #ffffff;
    border: 1px solid #ddd;
    border-radius: 6px;
    overflow: hidden;
}
.header {
    background-color: {{lightAccent}};
    color: #ffffff;
    padding: 16px 24px;
}
.header h1 {
    margin: 0;
    font-size: 20px;
    font-weight: 600;
}
.body-content {
    padding: 24px;
}
.body-content > *:last-child {
    margin-bottom: 0;
}
.field {
    margin-bottom: 12px;
}
.field-label {
    font-weight: 600;
    color: #555;
    margin-right: 6px;
}
.notes {
    margin-top: 16px;
    padding: 12px;
    background-color: #f5f5f5;
    border-left: 3px solid {{lightAccent}};
    border-radius: 2px;
}
.footer {
    padding: 16px 24px;
    text-align: center;
    border-top: 1px solid #eee;
}
.footer .contact {
    font-size: 13px;
    margin-top: 6px;
}
.footer .contact a {
    color: #555;
    text-decoration: none;
}
.footer .contact a:hover {
    text-decoration: underline;
}
.footer .timestamp {
    color: #999;
    font-size: 12px;
    margin-top: 8px;
}
.footer-links {
    margin-top: 10px;
    display: flex;
    flex-wrap: wrap;
    justify-content: center;
    gap: 8px;
}
.footer-link-btn {
    display: inline-block;
    padding: 8px 16px;
    background: {{lightAccent}};
    color: #fff;
    text-decoration: none;
    border-radius: 4px;
    font-size: 13px;
}
.footer-link-btn:hover {
    filter: brightness(0.85);
}
.logo {
    max-width: 200px;
    height: auto;
}
.media {
    margin-top: 20px;
    margin-bottom: 20px;
    border-radius: 8px;
    overflow: hidden;
}
.media img {
    width: 100%;
    height: auto;
    display: block;
}
.media video {
    width: 100%;
    display: block;
}
.media-label {
    font-size: 0.8rem;
    color: #999;
    padding: 8px 12px;
    background: #f0f0f0;
}
.details {
    margin-bottom: 20px;
}
.details table {
    width: 100%;
    border-collapse: collapse;
}
.details td {
    padding: 6px 0;
    vertical-align: top;
}
.details td:first-child {
    color: #555;
    font-weight: 600;
    white-space: nowrap;
    padding-right: 16px;
    width: 1%;
}
.downloads {
    display: flex;
    flex-wrap: wrap;
    gap: 10px;
    padding: 16px 24px;
    border-top: 1px solid #eee;
}
.downloads a {
    display: inline-flex;
    align-items: center;
    gap: 6px;
    padding: 10px 20px;
    background: {{lightAccent}};
    color: #fff;
    text-decoration: none;
    border-radius: 6px;
    font-size: 0.9rem;
}
.downloads a:hover {
    filter: brightness(0.85);
}
.download-icon {
    width: 16px;
    height: 16px;
    flex-shrink: 0;
}
@media (max-width: 768px) {
    .header {
        padding: 12px 16px;
    }
    .header h1 {
        font-size: 18px;
    }
    .body-content {
        padding: 16px;
    }
    .details td:first-child {
        white-space: normal;
    }
    .downloads {
        flex-direction: column;
        padding: 12px 16px;
    }
    .downloads a {
        justify-content: center;
        text-align: center;
    }
    .footer {
        padding: 12px 16px;
    }
    .expired {
        padding: 24px 16px;
    }
}
.expired {
    padding: 40px 24px;
    text-align: center;
    color: #999;
    background: #f5f5f5;
    border-radius: 8px;
    font-size: 1.1rem;
}
.media img {
    cursor: pointer;
}
.lightbox-overlay {
    position: fixed;
    top: 0;
    left: 0;
    width: 100%;
    height: 100%;
    background: rgba(0, 0, 0, 0.85);
    z-index: 1000;
    display: flex;
    justify-content: center;
    align-items: center;
    cursor: pointer;
    opacity: 0;
    visibility: hidden;
    transition: opacity 0.3s ease, visibility 0.3s ease;
}
.lightbox-overlay.active {
    opacity: 1;
    visibility: visible;
}
.lightbox-overlay img {
    max-width: 95vw;
    max-height: 95vh;
    object-fit: contain;
    border-radius: 4px;
    cursor: default;
    transform: scale(0.9);
    transition: transform 0.3s ease;
}
.lightbox-overlay.active img {
    transform: scale(1);
}
.lightbox-close {
    position: absolute;
    top: 16px;
    right: 20px;
    color: #fff;
    font-size: 32px;
    cursor: pointer;
    line-height: 1;
    opacity: 0.7;
    transition: opacity 0.2s ease;
}
.lightbox-close:hover {
    opacity: 1;
}
.lightbox-download {
    position: absolute;
    bottom: 24px;
    display: inline-flex;
    align-items: center;
    gap: 6px;
    padding: 10px 20px;
    background: rgba(255, 255, 255, 0.15);
    color: #fff;
    text-decoration: none;
    border-radius: 6px;
    font-size: 0.9rem;
    cursor: pointer;
    opacity: 0.8;
    transition: opacity 0.2s ease, background 0.2s ease;
}
.lightbox-download:hover {
    opacity: 1;
    background: rgba(255, 255, 255, 0.25);
}

@media (prefers-color-scheme: dark) {
    body {
        background-color: #121212;
        color: #e0e0e0;
    }
    .container {
        background-color: #1e1e1e;
        border-color: #333;
    }
    .header {
        background-color: {{darkAccent}};
    }
    .field-label {
        color: #aaa;
    }
    .notes {
        background-color: #2a2a2a;
        border-left-color: {{darkAccent}};
    }
    .footer {
        border-top-color: #333;
    }
    .footer .contact a {
        color: #aaa;
    }
    .footer-link-btn {
        background: {{darkAccent}};
    }
    .footer-link-btn:hover {
        filter: brightness(1.15);
    }
    .media-label {
        color: #999;
        background: #252525;
    }
    .details td:first-child {
        color: #999;
    }
    .downloads {
        border-top-color: #333;
    }
    .downloads a {
        background: {{darkAccent}};
    }
    .downloads a:hover {
        filter: brightness(1.15);
    }
    .expired {
        background: #2a2a2a;
        color: #888;
    }
}
""";
    }

    /// <summary>
    /// Renders the SharedScripts component and keeps only the trimmed text between the first
    /// &lt;script&gt; and the first &lt;/script&gt;, so the same script can be served as script.js.
    /// </summary>
    private static async Task<string> GenerateScriptJsAsync()
    {
        var componentHtml = await RenderComponentAsync<SharedScripts>(new Dictionary<string, object?>());
        var scriptStart = componentHtml.IndexOf("<script>", StringComparison.Ordinal) + "<script>".Length;
        var scriptEnd = componentHtml.IndexOf("</script>", StringComparison.Ordinal);
        var extracted = componentHtml[scriptStart..scriptEnd].Trim();
        return extracted;
    }

    /// <summary>
    /// Regenerates script.js from the component on every call and overwrites the blob at that fixed
    /// name.
    /// </summary>
    private static async Task<string> UploadScriptAsync(ICloudStorageProvider provider)
    {
        var content = await GenerateScriptJsAsync();
        await using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
        return await provider.UploadStreamAsync("script.js", stream, "application/javascript");
    }

    private static async Task<string> UploadStylesAsync(ICloudStorageProvider provider, BrandingSettings branding)
    {
        var content = GenerateStylesCss(branding);
        await using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
        return await provider.UploadStreamAsync("styles.css", stream, "text/css");
    }

    /// <summary>
    /// Uploads each logo only if it exists locally and returns null for any logo it skips. A logo
    /// missing locally is not deleted from storage.
    /// </summary>
    private static async Task<(string? LightUrl, string? DarkUrl)> UploadLogosAsync(ICloudStorageProvider provider)
    {
        string? lightUrl = null, darkUrl = null;
        if (SettingsService.HasLogo())
        {
            // The whole file is read into memory first, so the local file is closed before the
            // upload starts.
            var logoBytes = File.ReadAllBytes(SettingsService.LogoPath);
            await using var stream = new MemoryStream(logoBytes);
            lightUrl = await provider.UploadStreamAsync("logo.png", stream, "image/png");
        }
        if (SettingsService.HasDarkLogo())
        {
            var logoBytes = File.ReadAllBytes(SettingsService.DarkLogoPath);
            await using var stream = new MemoryStream(logoBytes);
            darkUrl = await provider.UploadStreamAsync("logo-dark.png", stream, "image/png");
        }
        return (lightUrl, darkUrl);
    }

    /// <summary>
    /// The error page goes through the provider's own UploadErrorPageAsync rather than
    /// UploadStreamAsync with a blob name, so the provider decides where it is stored.
    /// </summary>
    private static async Task UploadErrorPageAsync(ICloudStorageProvider provider, BrandingSettings branding,
        string? logoUrl, string? darkLogoUrl, string stylesUrl)
    {
        var html = await RenderErrorPageAsync(branding, logoUrl, darkLogoUrl, stylesUrl);
        await using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(html));
        await provider.UploadErrorPageAsync(stream);
    }

    /// <summary>
    /// Uploads request.ScreenshotBytes under a generated name. A ScreenshotFormat of jpg or jpeg
    /// gives a .jpg suffix, and any other value, null included, gives .png. The content type comes
    /// unchanged from the request, not from the suffix.
    /// </summary>
    private static async Task<string?> UploadScreenshotOnlyAsync(CloudUploadRequest request, ICloudStorageProvider provider)
    {
        var courseName = SanitizeFileName(request.CourseName ?? "Screenshot");
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var ext = request.ScreenshotFormat is "jpg" or "jpeg" ? "jpg" : "png";
        var blobName = GenerateBlobName(courseName, timestamp, $".{ext}");

        await using var stream = new MemoryStream(request.ScreenshotBytes!);
        return await provider.UploadStreamAsync(blobName, stream, request.ScreenshotContentType!);
    }

    /// <summary>
    /// Dictionary keys are bound by name to the template's parameters, so renaming a parameter on
    /// either side must be mirrored here; note that Players is passed as PlayerNames. The page
    /// timestamp is taken at render time, separately from the blob-name timestamp.
    /// </summary>
    private static async Task<string> RenderPageAsync(AzurePageData data)
    {
        return await RenderComponentAsync<AzurePageTemplate>(new Dictionary<string, object?>
        {
            ["Title"] = data.Title,
            ["ScreenshotUrl"] = data.ScreenshotUrl,
            ["ScreenVideoUrl"] = data.ScreenVideoUrl,
            ["CameraVideoUrl"] = data.CameraVideoUrl,
            ["GameType"] = data.GameType,
            ["LeagueNight"] = data.LeagueNight,
            ["Course"] = data.Course,
            ["PlayerNames"] = data.Players,
            ["Notes"] = data.Notes,
            ["LogoUrl"] = data.LogoUrl,
            ["DarkLogoUrl"] = data.DarkLogoUrl,
            ["Timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["CompanyName"] = data.CompanyName,
            ["PhoneNumber"] = data.PhoneNumber,
            ["EmailAddress"] = data.EmailAddress,
            ["StylesUrl"] = data.StylesUrl,
            ["ScriptUrl"] = data.ScriptUrl,
            ["FooterLinks"] = data.FooterLinks
        });
    }

    /// <summary>
    /// Renders the error page from branding alone. The logo URLs are those UploadLogosAsync
    /// actually uploaded, so a logo that was not uploaded is passed as null.
    /// </summary>
    private static async Task<string> RenderErrorPageAsync(BrandingSettings branding, string? logoUrl, string? darkLogoUrl, string stylesUrl)
    {
        return await RenderComponentAsync<ErrorPageTemplate>(new Dictionary<string, object?>
        {
            ["CompanyName"] = branding.CompanyName,
            ["PhoneNumber"] = branding.PhoneNumber,
            ["EmailAddress"] = branding.EmailAddress,
            ["LogoUrl"] = logoUrl,
            ["DarkLogoUrl"] = darkLogoUrl,
            ["StylesUrl"] = stylesUrl,
            ["FooterLinks"] = branding.FooterLinks
        });
    }

    /// <summary>
    /// Renders a component to an HTML string using a fresh service provider that holds only
    /// logging, created and disposed on each call. HtmlRenderer requires rendering to run through
    /// its Dispatcher, which is why the work is wrapped in InvokeAsync. The finally block disposes
    /// the renderer before the service provider it was built from, even when rendering throws.
    /// </summary>
    private static async Task<string> RenderComponentAsync<T>(Dictionary<string, object?> parameters) where T : IComponent
    {
        var services = new ServiceCollection();
        services.AddLogging();
        var serviceProvider = services.BuildServiceProvider();
        var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
        var renderer = new HtmlRenderer(serviceProvider, loggerFactory);

        try
        {
            return await renderer.Dispatcher.InvokeAsync(async () =>
            {
                var parameterView = ParameterView.FromDictionary(parameters);
                var output = await renderer.RenderComponentAsync<T>(parameterView);
                return output.ToHtmlString();
            });
        }
        finally
        {
            await renderer.DisposeAsync();
            await serviceProvider.DisposeAsync();
        }
    }

    /// <summary>
    /// Replaces each character the current platform forbids in file names with an underscore and
    /// keeps the length unchanged; for example, "A/B" becomes "A_B". The set from
    /// Path.GetInvalidFileNameChars varies by OS, so "A:B" changes on Windows but not on Linux. A
    /// null name throws.
    /// </summary>
    public static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Names take the form content/{course}_{timestamp}_{id}{suffix}, where id is the first 12 of
    /// the 32 hex digits of a new GUID. Two uploads with the same course in the same second
    /// therefore still get different names.
    /// </summary>
    private static string GenerateBlobName(string courseName, string timestamp, string suffix)
    {
        var uniqueId = Guid.NewGuid().ToString("N")[..12];
        return $"content/{courseName}_{timestamp}_{uniqueId}{suffix}";
    }
}
