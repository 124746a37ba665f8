/*
 * Branding and contact values: company name and accent colours have defaults, phone and email are
 * optional, and footer links start empty.
 */
using System.Collections.Generic;

namespace WelmeTor.Models;

public class BrandingSettings
{
    public string CompanyName { get; set; } = "WelmeTor";
    public string? PhoneNumber { get; set; }
    public string? EmailAddress { get; set; }
    public string LightAccentColor { get; set; } = "#0078d4";
    public string DarkAccentColor { get; set; } = "#1a5a9e";
    public List<FooterLink> FooterLinks { get; set; } = new();
}
