/*
 * Renders the standalone page shown when requested content has expired or is no longer available.
 * It uses the same head and external stylesheet setup as the capture page, then a fixed heading
 * and message, a contact line built from whichever of PhoneNumber and EmailAddress are non-empty,
 * and the Footer. It takes no media, details or script parameters, so the page carries no
 * interactive markup.
 */
namespace WelmeTor.Components;

using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelmeTor.Models;

public class ErrorPageTemplate : ComponentBase
{
    /// <summary>
    /// Sequence numbers follow the same rule as the other templates: each frame gets a unique
    /// literal, rising in source order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");

        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        builder.OpenElement(5, "title");
        // Produces e.g. "Content Not Found - WelmeTor" when CompanyName keeps its default.
        builder.AddContent(6, "Content Not Found - ");
        builder.AddContent(7, CompanyName);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");
        builder.OpenComponent<SharedStyles>(9);
        builder.AddComponentParameter(10, "Mode", SharedStyles.SharedStylesMode.External);
        builder.AddComponentParameter(11, "StylesUrl", StylesUrl);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");

        builder.OpenElement(13, "body");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "container");
        builder.AddMarkupContent(16, "<div class=\"header\"><h1>Content Not Found</h1></div>\n    ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "body-content");
        builder.AddAttribute(19, "style", "text-align:center; padding: 48px 24px;");
        builder.AddMarkupContent(20, "<p style=\"font-size:1.2rem; color:#666;\">The content you're looking for has expired or is no longer available.</p>");

        // Null and empty both count as missing here, unlike the capture page's null-only URL
        // checks.
        var hasPhone = !string.IsNullOrEmpty(PhoneNumber);
        var hasEmail = !string.IsNullOrEmpty(EmailAddress);

        // Phone only gives one tel link, email only one mailto link, and both give "phone |
        // email". Neither falls through to the generic message that points to whoever shared the
        // link.
        if (hasPhone || hasEmail)
        {
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "style", "color:#999;");
            builder.AddMarkupContent(23, "If you believe this is an error, please contact us:\n");
            if (hasPhone)
            {
                builder.OpenElement(24, "a");
                // The scheme prefix makes the link open a dialler; the visible text is the number
                // as given, HTML-encoded by AddContent.
                builder.AddAttribute(25, "href", "tel:" + PhoneNumber);
                builder.AddAttribute(26, "style", "color:#999;");
                builder.AddContent(27, PhoneNumber);
                builder.CloseElement();
            }
            if (hasPhone && hasEmail)
            {
                // The separator is written only between two links, so a single contact never has a
                // stray bar.
                builder.AddMarkupContent(28, "<span> | </span>");
            }
            if (hasEmail)
            {
                builder.OpenElement(29, "a");
                builder.AddAttribute(30, "href", "mailto:" + EmailAddress);
                builder.AddAttribute(31, "style", "color:#999;");
                builder.AddContent(32, EmailAddress);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(33, "<p style=\"color:#999;\">If you believe this is an error, please contact the person who shared this link.</p>");
        }

        builder.CloseElement();
        builder.AddMarkupContent(34, "\n    ");

        // The Footer receives the same contact values, so a missing phone or email is handled by
        // the Footer on its own.
        builder.OpenComponent<Footer>(35);
        builder.AddComponentParameter(36, "LogoUrl", LogoUrl);
        builder.AddComponentParameter(37, "DarkLogoUrl", DarkLogoUrl);
        builder.AddComponentParameter(38, "CompanyName", CompanyName);
        builder.AddComponentParameter(39, "PhoneNumber", PhoneNumber);
        builder.AddComponentParameter(40, "EmailAddress", EmailAddress);
        builder.AddComponentParameter(41, "FooterLinks", FooterLinks);
        builder.CloseComponent();

        // Closes the container, body and html elements in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    [Parameter]
    public string CompanyName { get; set; } = "WelmeTor";

    [Parameter]
    public string PhoneNumber { get; set; }

    [Parameter]
    public string EmailAddress { get; set; }

    [Parameter]
    public string LogoUrl { get; set; }

    [Parameter]
    public string DarkLogoUrl { get; set; }

    [Parameter]
    public string StylesUrl { get; set; }

    [Parameter]
    public List<FooterLink> FooterLinks { get; set; }
}
