/*
 * Flat set of values, mostly optional strings, that groups media URLs, game details, branding and
 * contact fields, and footer links. Title, company name and the two accent colours are never null
 * and start from fixed defaults. The company name and colour defaults are the same as in
 * BrandingSettings.
 */
using System.Collections.Generic;

namespace WelmeTor.Models;

public class AzurePageData
{
    public string? ScreenshotUrl { get; set; }
    public string? ScreenVideoUrl { get; set; }
    public string? CameraVideoUrl { get; set; }
    public string? GameType { get; set; }
    public string? LeagueNight { get; set; }
    public string? Course { get; set; }
    public string? Players { get; set; }
    public string? Notes { get; set; }
    public string Title { get; set; } = "WelmeTor";
    public string CompanyName { get; set; } = "WelmeTor";
    public string? LogoUrl { get; set; }
    public string? DarkLogoUrl { get; set; }
    public string? PhoneNumber { get; set; }
    public string? EmailAddress { get; set; }
    public string LightAccentColor { get; set; } = "#0078d4";
    public string DarkAccentColor { get; set; } = "#1a5a9e";
    public string? StylesUrl { get; set; }
    public string? ScriptUrl { get; set; }
    /// <summary>
    /// Unlike BrandingSettings, this list starts as null rather than empty.
    /// </summary>
    public List<FooterLink>? FooterLinks { get; set; }
}
