/*
 * Builds an HTML email body for one capture from the same shared pieces as the web pages.
 * SharedStyles receives widths and accent colours; then come a header with the company name, a
 * capture line with the timestamp, GameDetails in Fields format, either an inline screenshot or a
 * link to a hosted recording, and the Footer. PageUrl is the switch: null shows the screenshot
 * image, while any other value says a video was captured and links to that URL instead. Markup
 * inside [if mso] conditional comments wraps the content in fixed-width tables for clients that
 * read those comments; each table's opening and closing halves are emitted separately and must
 * stay paired.
 */
namespace WelmeTor.Components;

using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelmeTor.Models;

public class EmailTemplate : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");

        builder.OpenElement(2, "head");
        builder.AddMarkupContent(3, "<meta charset=\"utf-8\">\n    ");
        builder.OpenComponent<SharedStyles>(4);
        builder.AddComponentParameter(5, "ContainerWidth", ContainerWidth);
        builder.AddComponentParameter(6, "LightAccent", LightAccent);
        builder.AddComponentParameter(7, "DarkAccent", DarkAccent);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");

        builder.OpenElement(9, "body");
        // MarkupString writes the conditional comment unencoded, where a plain string would be
        // escaped into visible text. This outer table is closed only after the container closes,
        // at the end of the body.
        builder.AddContent(10, new MarkupString($"<!--[if mso]><table role=\"presentation\" cellspacing=\"0\" cellpadding=\"0\" border=\"0\" width=\"{ContainerWidth}\" align=\"center\" class=\"mso-container\"><tr><td><![endif]-->"));
        builder.AddMarkupContent(11, "\n    ");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "container");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "header");
        builder.OpenElement(16, "h1");
        builder.AddContent(17, CompanyName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n        ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "body-content");
        builder.OpenElement(21, "p");
        // With PageUrl set the line reads "Video captured on " plus Timestamp; with it null it
        // reads "Screenshot captured on " plus Timestamp.
        builder.AddContent(22, PageUrl != null ? "Video captured" : "Screenshot captured");
        builder.AddContent(23, " on ");
        builder.AddContent(24, Timestamp);
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n\n            ");

        // Always rendered, with no check for empty details as on the web page; CourseName is
        // passed under GameDetails' Course parameter.
        builder.OpenComponent<GameDetails>(26);
        builder.AddComponentParameter(27, "GameType", GameType);
        builder.AddComponentParameter(28, "LeagueNight", LeagueNight);
        builder.AddComponentParameter(29, "Course", CourseName);
        builder.AddComponentParameter(30, "PlayerNames", PlayerNames);
        builder.AddComponentParameter(31, "Notes", Notes);
        builder.AddComponentParameter(32, "Format", GameDetailsFormat.Fields);
        builder.CloseComponent();

        if (PageUrl == null)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "media");
            // The inner table uses ContentWidth and is closed inside the same media div, so both
            // halves must stay inside this if.
            builder.AddContent(35, new MarkupString($"<!--[if mso]><table role=\"presentation\" cellspacing=\"0\" cellpadding=\"0\" border=\"0\" width=\"{ContentWidth}\" align=\"center\"><tr><td align=\"center\"><![endif]-->"));
            builder.AddMarkupContent(36, "\n                    ");
            builder.OpenElement(37, "img");
            // The default "cid:screenshot" refers to a MIME part of the same message whose
            // Content-ID is "screenshot", so the sending code must attach the image under that ID
            // unless it passes another URL.
            builder.AddAttribute(38, "src", ScreenshotUrl);
            builder.AddAttribute(39, "alt", "Screenshot");
            // The image width also uses ContentWidth, keeping it equal to the conditional table
            // that wraps it.
            builder.AddAttribute(40, "width", ContentWidth);
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n                    ");
            builder.AddContent(42, new MarkupString("<!--[if mso]></td></tr></table><![endif]-->"));
            builder.CloseElement();
        }

        builder.CloseElement();

        // The recording link appears only in the video case, the reverse of the screenshot branch
        // above.
        if (PageUrl != null)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "downloads");
            builder.OpenElement(45, "a");
            builder.AddAttribute(46, "href", PageUrl);
            builder.AddContent(47, "View Recording");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<Footer>(48);
        builder.AddComponentParameter(49, "LogoUrl", LogoUrl);
        builder.AddComponentParameter(50, "DarkLogoUrl", DarkLogoUrl);
        builder.AddComponentParameter(51, "CompanyName", CompanyName);
        builder.AddComponentParameter(52, "PhoneNumber", PhoneNumber);
        builder.AddComponentParameter(53, "EmailAddress", EmailAddress);
        // TimestampPrefix and AccentColor are passed only in the email; DarkAccent reaches
        // SharedStyles but not the Footer.
        builder.AddComponentParameter(54, "TimestampPrefix", "Sent via");
        builder.AddComponentParameter(55, "FooterLinks", FooterLinks);
        builder.AddComponentParameter(56, "AccentColor", LightAccent);
        builder.CloseComponent();

        builder.CloseElement();
        builder.AddMarkupContent(57, "\n    ");
        builder.AddContent(58, new MarkupString("<!--[if mso]></td></tr></table><![endif]-->"));

        builder.CloseElement();
        builder.CloseElement();
    }

    [Parameter]
    public string GameType { get; set; }

    [Parameter]
    public string LeagueNight { get; set; }

    [Parameter]
    public string CourseName { get; set; }

    [Parameter]
    public string PlayerNames { get; set; }

    [Parameter]
    public string Notes { get; set; }

    [Parameter]
    public string ScreenshotUrl { get; set; } = "cid:screenshot";

    [Parameter]
    public string PageUrl { get; set; }

    [Parameter]
    public string Timestamp { get; set; } = "";

    [Parameter]
    public string CompanyName { get; set; } = "WelmeTor";

    [Parameter]
    public string LogoUrl { get; set; }

    [Parameter]
    public string DarkLogoUrl { get; set; }

    [Parameter]
    public string PhoneNumber { get; set; }

    [Parameter]
    public string EmailAddress { get; set; }

    [Parameter]
    public string LightAccent { get; set; } = "#0078d4";

    [Parameter]
    public string DarkAccent { get; set; } = "#1a5a9e";

    [Parameter]
    public List<FooterLink> FooterLinks { get; set; }

    [Parameter]
    public int ContainerWidth { get; set; } = 600;

    [Parameter]
    public int ContentWidth { get; set; } = 552;
}
