/*
 * Turns email field values into a rendered HTML body and a trimmed plain-text body by packing them
 * into a parameter dictionary and rendering a Blazor component. Both render methods go through
 * RenderComponentAsync, which builds its own service provider and HtmlRenderer on each call, so no
 * state carries over between calls. The logo helpers read the saved logo files and return them as
 * base64 data URIs, a form that can be passed in as logoUrl or darkLogoUrl.
 */
using WelmeTor.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace WelmeTor.Services.Email;

/// <summary>
/// Renders the email HTML and plain text from Blazor components, and provides the saved
/// logos as base64 data URIs.
/// </summary>
public static class EmailTemplateService
{
    /// <summary>
    /// Pixel widths handed to the HTML template. ContentWidth is a literal, so changing the
    /// container width or the padding means updating 552 by hand.
    /// </summary>
    private const int ContainerWidth = 600;
    // 600 - 24*2 padding
    private static readonly int ContentWidth = 552;
    private const int BodyPadding = 24;

    /// <summary>Renders the email template to an HTML string.</summary>
    public static async Task<string> RenderEmailAsync(
        string gameType,
        string leagueNight,
        string courseName,
        string playerNames,
        string notes,
        string logoUrl,
        string screenshotUrl = "cid:screenshot",
        string? pageUrl = null,
        string? companyName = null,
        string? lightAccent = null,
        string? darkAccent = null,
        string? phoneNumber = null,
        string? emailAddress = null,
        List<FooterLink>? footerLinks = null,
        string? darkLogoUrl = null)
    {
        // The keys must match the EmailTemplate component's parameter names, because
        // ParameterView.FromDictionary maps them by name. Optional values stay null, except the
        // company name and the two accent colours, which fall back to defaults. The timestamp is
        // local time at render, in 24-hour year-month-day form.
        var parameters = new Dictionary<string, object?>
        {
            { "GameType", gameType },
            { "LeagueNight", leagueNight },
            { "CourseName", courseName },
            { "PlayerNames", playerNames },
            { "Notes", notes },
            { "ScreenshotUrl", screenshotUrl },
            { "PageUrl", pageUrl },
            { "LogoUrl", logoUrl },
            { "DarkLogoUrl", darkLogoUrl },
            { "Timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
            { "CompanyName", companyName ?? "WelmeTor" },
            { "LightAccent", lightAccent ?? "#0078d4" },
            { "DarkAccent", darkAccent ?? "#1a5a9e" },
            { "PhoneNumber", phoneNumber },
            { "EmailAddress", emailAddress },
            { "FooterLinks", footerLinks },
            { "ContainerWidth", ContainerWidth },
            { "ContentWidth", ContentWidth }
        };

        return await RenderComponentAsync<Components.EmailTemplate>(parameters);
    }

    /// <summary>Renders the plain text email version.</summary>
    public static async Task<string> RenderPlainTextAsync(
        string gameType,
        string leagueNight,
        string courseName,
        string playerNames,
        string notes,
        string? screenshotUrl = null,
        string? pageUrl = null,
        string? companyName = null,
        string? phoneNumber = null,
        string? emailAddress = null,
        List<FooterLink>? footerLinks = null)
    {
        // Uses the same keys as the HTML version, minus the logos, colours, timestamp and widths.
        // Here the screenshot URL defaults to null rather than to a cid reference.
        var parameters = new Dictionary<string, object?>
        {
            { "GameType", gameType },
            { "LeagueNight", leagueNight },
            { "CourseName", courseName },
            { "PlayerNames", playerNames },
            { "Notes", notes },
            { "ScreenshotUrl", screenshotUrl },
            { "PageUrl", pageUrl },
            { "CompanyName", companyName ?? "WelmeTor" },
            { "PhoneNumber", phoneNumber },
            { "EmailAddress", emailAddress },
            { "FooterLinks", footerLinks }
        };

        var html = await RenderComponentAsync<Components.PlainTextEmailTemplate>(parameters);
        // Trim removes the leading and trailing whitespace that the component's layout leaves
        // around the text.
        return html.Trim();
    }

    /// <summary>
    /// Renders a component via a throwaway HtmlRenderer and returns the produced markup.
    /// </summary>
    private static async Task<string> RenderComponentAsync<T>(Dictionary<string, object?> parameters) where T : IComponent
    {
        // HtmlRenderer needs an IServiceProvider and an ILoggerFactory. AddLogging registers the
        // factory, and without it GetRequiredService would throw.
        var services = new ServiceCollection();
        services.AddLogging();
        await using var serviceProvider = services.BuildServiceProvider();
        var loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();

        var renderer = new HtmlRenderer(serviceProvider, loggerFactory);
        // This is declared after the provider, so the renderer is disposed before the provider
        // when the method returns.
        await using var _ = renderer;

        // HtmlRenderer renders only on its own dispatcher, so building the ParameterView and
        // rendering both run inside Dispatcher.InvokeAsync.
        return await renderer.Dispatcher.InvokeAsync(async () =>
        {
            var parameterView = ParameterView.FromDictionary(parameters);
            var output = await renderer.RenderComponentAsync<T>(parameterView);
            return output.ToHtmlString();
        });
    }

    /// <summary>
    /// Returns a data URI for the saved logo, or null if no logo exists.
    /// </summary>
    public static string? GetLogoBase64DataUri()
    {
        // The MIME type is always image/png, whatever format the saved file holds.
        if (!SettingsService.HasLogo()) return null;
        var bytes = File.ReadAllBytes(SettingsService.LogoPath);
        return "data:image/png;base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Returns a data URI for the saved dark mode logo, or null if none exists.
    /// </summary>
    public static string? GetDarkLogoBase64DataUri()
    {
        if (!SettingsService.HasDarkLogo()) return null;
        var bytes = File.ReadAllBytes(SettingsService.DarkLogoPath);
        return "data:image/png;base64," + Convert.ToBase64String(bytes);
    }
}
