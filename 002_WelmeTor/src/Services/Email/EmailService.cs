/*
 * Turns score details and branding into the HTML body, the plain-text body, the attachment list
 * and the subject line of a results email. Each image is linked by a cloud URL when one is passed;
 * otherwise the HTML points to a cid: reference and a matching attachment with that ContentId is
 * added. The plain-text body only ever gets the cloud screenshot URL, never a cid: reference.
 */
namespace WelmeTor.Services.Email;

public static class EmailService
{
    /// <summary>
    /// Builds email content (HTML body, plain-text body, attachments) from score data.
    /// Falls back to embedded attachments when cloud URLs aren't available.
    /// </summary>
    public static async Task<(string HtmlBody, string TextBody, List<EmailAttachment>? Attachments)>
        BuildEmailContentAsync(
            string gameType, string leagueNight, string courseName, string playerNames, string notes,
            byte[]? screenshotData = null, string? screenshotContentType = null,
            string? cloudScreenshotUrl = null, string? pageUrl = null,
            Models.BrandingSettings? branding = null, string? cloudLogoUrl = null,
            string? cloudDarkLogoUrl = null)
    {
        // A missing branding object becomes a default BrandingSettings, so the brand fields read
        // below never come from null.
        var brand = branding ?? new Models.BrandingSettings();
        var hasLogo = SettingsService.HasLogo();
        var hasDarkLogo = SettingsService.HasDarkLogo();
        // The screenshot is embedded only when bytes were supplied and neither a cloud screenshot
        // URL nor a page link was given.
        var embedScreenshot = screenshotData is not null && cloudScreenshotUrl is null && pageUrl is null;
        var useCloudLogo = cloudLogoUrl is not null;
        var useCloudDarkLogo = cloudDarkLogoUrl is not null;
        // Logo source order is the cloud URL, then cid:logo when a local logo exists, else null;
        // the dark logo follows the same order with cid:logo-dark.
        var logoSrc = useCloudLogo ? cloudLogoUrl : (hasLogo ? "cid:logo" : null);
        var logoDarkSrc = useCloudDarkLogo ? cloudDarkLogoUrl : (hasDarkLogo ? "cid:logo-dark" : null);
        var screenshotSrc = cloudScreenshotUrl ?? "cid:screenshot";

        var htmlBody = await EmailTemplateService.RenderEmailAsync(
            gameType, leagueNight, courseName, playerNames, notes,
            logoUrl: logoSrc,
            screenshotUrl: screenshotSrc,
            pageUrl: pageUrl,
            companyName: brand.CompanyName,
            lightAccent: brand.LightAccentColor,
            darkAccent: brand.DarkAccentColor,
            phoneNumber: brand.PhoneNumber,
            emailAddress: brand.EmailAddress,
            footerLinks: brand.FooterLinks,
            darkLogoUrl: logoDarkSrc);

        var textBody = await EmailTemplateService.RenderPlainTextAsync(
            gameType, leagueNight, courseName, playerNames, notes,
            screenshotUrl: cloudScreenshotUrl, pageUrl: pageUrl,
            companyName: brand.CompanyName,
            phoneNumber: brand.PhoneNumber,
            emailAddress: brand.EmailAddress,
            footerLinks: brand.FooterLinks);

        // The list stays null when nothing is embedded, and each block below creates it only when
        // it first needs it.
        List<EmailAttachment>? attachments = null;
        if (embedScreenshot)
        {
            attachments = new List<EmailAttachment>
            {
                new EmailAttachment("screenshot", screenshotData!, screenshotContentType, ContentId: "screenshot")
            };
        }

        if (hasLogo && !useCloudLogo)
        {
            attachments ??= new List<EmailAttachment>();
            // The local logo is read from disk on every call and sent as PNG under content ID
            // logo, which matches cid:logo.
            var logoBytes = File.ReadAllBytes(SettingsService.LogoPath);
            attachments.Add(new EmailAttachment("logo.png", logoBytes, "image/png", ContentId: "logo"));
        }

        if (hasDarkLogo && !useCloudDarkLogo)
        {
            attachments ??= new List<EmailAttachment>();
            var darkLogoBytes = File.ReadAllBytes(SettingsService.DarkLogoPath);
            attachments.Add(new EmailAttachment("logo-dark", darkLogoBytes, "image/png", ContentId: "logo-dark"));
        }

        return (htmlBody, textBody, attachments);
    }

    public static string BuildSubject(string gameType, string leagueNight, string courseName, string? companyName = null)
    {
        // A null company name falls back to "WelmeTor", but an empty one is kept. Empty game,
        // league and course parts are dropped, and a local timestamp always ends the subject.
        var parts = new List<string> { companyName ?? "WelmeTor" };
        if (!string.IsNullOrEmpty(gameType)) parts.Add(gameType);
        if (!string.IsNullOrEmpty(leagueNight)) parts.Add(leagueNight);
        if (!string.IsNullOrEmpty(courseName)) parts.Add(courseName);
        // Example: game "Scramble", empty league, course "Oak" and a null company give "WelmeTor -
        // Scramble - Oak - " followed by the local time.
        parts.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        return string.Join(" - ", parts);
    }
}
