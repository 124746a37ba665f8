/*
 * Holds the values for a plain-text email body: game details, screenshot and page links, footer
 * links and contact details. Only CompanyName has a default, so every other value stays null
 * unless the parent sets it.
 */
using Microsoft.AspNetCore.Components;
using WelmeTor.Models;

namespace WelmeTor.Components;

public partial class PlainTextEmailTemplate
{
    [Parameter] public string? GameType { get; set; }
    [Parameter] public string? LeagueNight { get; set; }
    [Parameter] public string? CourseName { get; set; }
    [Parameter] public string? PlayerNames { get; set; }
    [Parameter] public string? Notes { get; set; }
    [Parameter] public string? ScreenshotUrl { get; set; }
    [Parameter] public string? PageUrl { get; set; }
    [Parameter] public List<FooterLink>? FooterLinks { get; set; }
    [Parameter] public string? PhoneNumber { get; set; }
    [Parameter] public string? EmailAddress { get; set; }
    [Parameter] public string CompanyName { get; set; } = "WelmeTor";
}
