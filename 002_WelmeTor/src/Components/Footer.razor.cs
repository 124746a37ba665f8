using Microsoft.AspNetCore.Components;
using WelmeTor.Models;

namespace WelmeTor.Components;

public partial class Footer
{
    [Parameter] public string? LogoUrl { get; set; }
    [Parameter] public string? DarkLogoUrl { get; set; }
    [Parameter] public string? PhoneNumber { get; set; }
    [Parameter] public string? EmailAddress { get; set; }
    [Parameter] public string CompanyName { get; set; } = "WelmeTor";
    [Parameter] public string? TimestampPrefix { get; set; }
    [Parameter] public List<FooterLink>? FooterLinks { get; set; }
    [Parameter] public string? AccentColor { get; set; }

    /// <summary>
    /// Uses the company name alone when the prefix is null or empty; otherwise joins them with one
    /// space, e.g. "Sent by" gives "Sent by WelmeTor".
    /// </summary>
    private string TimestampText => !string.IsNullOrEmpty(TimestampPrefix)
        ? $"{TimestampPrefix} {CompanyName}"
        : CompanyName;
}
