/*
 * Renders a complete standalone HTML page for one capture by writing the render tree by hand. The
 * head holds the title and an external stylesheet through SharedStyles. The body holds a header,
 * the timestamp, a block for each of screen video, camera video and screenshot whose URL is
 * non-null, an optional details table, matching download links, the Footer and, for a screenshot,
 * a lightbox. Each media block, download link and the lightbox is gated by a null check on the
 * same URL, so setting or clearing one URL parameter adds or removes every piece tied to it. The
 * markup calls the script functions shareOrDownload, closeLightbox and handleMediaError, but the
 * page defines none of them; the only script it loads is ScriptUrl.
 */
namespace WelmeTor.Components;

using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WelmeTor.Models;

public class AzurePageTemplate : ComponentBase
{
    /// <summary>
    /// Every frame carries its own literal sequence number, rising in source order from 0 to 109.
    /// Blazor's diffing matches frames by these numbers, so a new element or attribute needs a
    /// fresh number that is unique in this method, not a reused or computed one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The doctype is written as raw markup because it is not an element the builder can open
        // and close.
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");

        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        builder.OpenElement(5, "title");
        // Title fills both the browser tab here and the visible h1 below; AddContent HTML-encodes
        // the string, so markup in a title shows as text.
        builder.AddContent(6, Title);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");
        builder.OpenComponent<SharedStyles>(8);
        // External mode with StylesUrl links the stylesheet; EmailTemplate passes widths and
        // colours to SharedStyles instead.
        builder.AddComponentParameter(9, "Mode", SharedStyles.SharedStylesMode.External);
        builder.AddComponentParameter(10, "StylesUrl", StylesUrl);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");

        builder.OpenElement(12, "body");
        // The hidden SVG defines the symbol with the id download-icon once. Every download link
        // draws it through use href="#download-icon", so the id and those references must change
        // together.
        builder.AddMarkupContent(13, "<svg style=\"display:none\" xmlns=\"http://www.w3.org/2000/svg\"><symbol id=\"download-icon\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4\"></path><polyline points=\"7 10 12 15 17 10\"></polyline><line x1=\"12\" y1=\"15\" x2=\"12\" y2=\"3\"></line></symbol></svg>\n");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "container");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "header");
        builder.OpenElement(18, "h1");
        builder.AddContent(19, Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n    ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "body-content");
        builder.OpenElement(23, "p");
        // Timestamp defaults to an empty string, which still renders an empty paragraph.
        builder.AddContent(24, Timestamp);
        builder.CloseElement();

        // Only null hides the block; an empty ScreenVideoUrl still renders a video element with an
        // empty source.
        if (ScreenVideoUrl != null)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "media");
            // The label appears only when both videos are present, so two players are told apart
            // while a lone screen video has none.
            if (CameraVideoUrl != null)
            {
                builder.AddMarkupContent(27, "<div class=\"media-label\">Screen Recording</div>");
            }
            builder.OpenElement(28, "video");
            builder.AddAttribute(29, "id", "screen-video");
            builder.AddAttribute(30, "controls");
            builder.AddAttribute(31, "preload", "metadata");
            builder.AddAttribute(32, "onerror", "handleMediaError(this)");
            builder.OpenElement(33, "source");
            builder.AddAttribute(34, "src", ScreenVideoUrl);
            builder.AddAttribute(35, "type", "video/mp4");
            // An error on a source element is raised on the source and does not reach the video,
            // so this handler passes the parent video to the same function the video's own onerror
            // uses.
            builder.AddAttribute(36, "onerror", "handleMediaError(this.parentElement)");
            builder.CloseElement();
            // This fallback text shows only in browsers that cannot play video.
            builder.AddMarkupContent(37, "\n                    Your browser does not support video playback.\n                ");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (CameraVideoUrl != null)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "media");
            builder.AddMarkupContent(40, "<div class=\"media-label\">Camera Recording</div>\n                ");
            builder.OpenElement(41, "video");
            builder.AddAttribute(42, "id", "camera-video");
            builder.AddAttribute(43, "controls");
            builder.AddAttribute(44, "preload", "metadata");
            builder.AddAttribute(45, "onerror", "handleMediaError(this)");
            builder.OpenElement(46, "source");
            builder.AddAttribute(47, "src", CameraVideoUrl);
            builder.AddAttribute(48, "type", "video/mp4");
            builder.AddAttribute(49, "onerror", "handleMediaError(this.parentElement)");
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n                    Your browser does not support video playback.\n                ");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (ScreenshotUrl != null)
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "media");
            builder.OpenElement(53, "img");
            builder.AddAttribute(54, "src", ScreenshotUrl);
            builder.AddAttribute(55, "alt", "Screenshot");
            builder.AddAttribute(56, "onerror", "handleMediaError(this)");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The table wrapper is written here, and GameDetails fills it in Table format;
        // EmailTemplate uses the Fields format without a table.
        if (HasDetails)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "details");
            builder.OpenElement(59, "table");
            builder.OpenComponent<GameDetails>(60);
            builder.AddComponentParameter(61, "GameType", GameType);
            builder.AddComponentParameter(62, "LeagueNight", LeagueNight);
            builder.AddComponentParameter(63, "Course", Course);
            builder.AddComponentParameter(64, "PlayerNames", PlayerNames);
            builder.AddComponentParameter(65, "Notes", Notes);
            builder.AddComponentParameter(66, "Format", GameDetailsFormat.Table);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the body-content div, so the downloads bar below sits beside it inside the
        // container rather than within it.
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n    ");

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "downloads");

        if (ScreenshotUrl != null)
        {
            // The file name is the text after the last slash, e.g. ".../captures/shot.jpg" gives
            // "shot.jpg"; a URL without a slash yields the whole string.
            var screenshotParts = ScreenshotUrl.Split('/');
            var screenshotFileName = screenshotParts[^1];
            // Only a ".jpg" ending in any case, e.g. "SHOT.JPG", gives image/jpeg; any other
            // ending, e.g. ".png", gives image/png.
            var screenshotMimeType = ScreenshotUrl.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : "image/png";
            builder.OpenElement(70, "a");
            builder.AddAttribute(71, "href", ScreenshotUrl);
            builder.AddAttribute(72, "download");
            // preventDefault cancels the browser's own follow-or-download for this anchor and
            // passes the URL, file name and MIME type to shareOrDownload instead.
            builder.AddAttribute(73, "onclick", $"event.preventDefault();shareOrDownload('{ScreenshotUrl}','{screenshotFileName}','{screenshotMimeType}');");
            builder.AddMarkupContent(74, "<svg class=\"download-icon\"><use href=\"#download-icon\"></use></svg>Download Screenshot");
            builder.CloseElement();
        }

        if (ScreenVideoUrl != null)
        {
            var screenVideoParts = ScreenVideoUrl.Split('/');
            var screenVideoFileName = screenVideoParts[^1];
            builder.OpenElement(75, "a");
            builder.AddAttribute(76, "href", ScreenVideoUrl);
            builder.AddAttribute(77, "download");
            // Videos always get the video/mp4 MIME type, matching the type declared on their
            // source elements.
            builder.AddAttribute(78, "onclick", $"event.preventDefault();shareOrDownload('{ScreenVideoUrl}','{screenVideoFileName}','video/mp4');");
            builder.AddMarkupContent(79, "<svg class=\"download-icon\"><use href=\"#download-icon\"></use></svg>Download Screen Recording");
            builder.CloseElement();
        }

        if (CameraVideoUrl != null)
        {
            var cameraVideoParts = CameraVideoUrl.Split('/');
            var cameraVideoFileName = cameraVideoParts[^1];
            builder.OpenElement(80, "a");
            builder.AddAttribute(81, "href", CameraVideoUrl);
            builder.AddAttribute(82, "download");
            builder.AddAttribute(83, "onclick", $"event.preventDefault();shareOrDownload('{CameraVideoUrl}','{cameraVideoFileName}','video/mp4');");
            builder.AddMarkupContent(84, "<svg class=\"download-icon\"><use href=\"#download-icon\"></use></svg>Download Camera Recording");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(85, "\n    ");

        builder.OpenComponent<Footer>(86);
        builder.AddComponentParameter(87, "LogoUrl", LogoUrl);
        builder.AddComponentParameter(88, "DarkLogoUrl", DarkLogoUrl);
        builder.AddComponentParameter(89, "CompanyName", CompanyName);
        builder.AddComponentParameter(90, "PhoneNumber", PhoneNumber);
        builder.AddComponentParameter(91, "EmailAddress", EmailAddress);
        builder.AddComponentParameter(92, "FooterLinks", FooterLinks);
        builder.CloseComponent();

        // Closes the container, so the lightbox below is a direct child of body, outside the page
        // layout.
        builder.CloseElement();

        if (ScreenshotUrl != null)
        {
            // Recomputes the file name and MIME type by the same rule as the download link above;
            // the two must stay in step.
            var lightboxParts = ScreenshotUrl.Split('/');
            var lightboxFileName = lightboxParts[^1];
            var lightboxMimeType = ScreenshotUrl.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : "image/png";
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "id", "lightbox");
            builder.AddAttribute(95, "class", "lightbox-overlay");
            // Clicks anywhere on the overlay, and on the close span, call closeLightbox with the
            // event.
            builder.AddAttribute(96, "onclick", "closeLightbox(event)");
            builder.AddMarkupContent(97, "<span class=\"lightbox-close\" onclick=\"closeLightbox(event)\">&times;</span>\n        ");
            builder.OpenElement(98, "img");
            builder.AddAttribute(99, "src", ScreenshotUrl);
            builder.AddAttribute(100, "alt", "Screenshot");
            builder.CloseElement();
            builder.AddMarkupContent(101, "\n        ");
            builder.OpenElement(102, "a");
            builder.AddAttribute(103, "class", "lightbox-download");
            builder.AddAttribute(104, "href", ScreenshotUrl);
            builder.AddAttribute(105, "download");
            // stopPropagation keeps this click from bubbling to the overlay's onclick, so
            // closeLightbox does not also run when the download link is used.
            builder.AddAttribute(106, "onclick", $"event.stopPropagation();event.preventDefault();shareOrDownload('{ScreenshotUrl}','{lightboxFileName}','{lightboxMimeType}');");
            builder.AddMarkupContent(107, "<svg class=\"download-icon\"><use href=\"#download-icon\"></use></svg>Download");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The script element comes last in the body, so all the markup above is already parsed
        // when it loads.
        builder.OpenElement(108, "script");
        builder.AddAttribute(109, "src", ScriptUrl);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// A non-null value turns on three pieces together: the image block, its download link and the
    /// lightbox.
    /// </summary>
    [Parameter]
    public string ScreenshotUrl { get; set; }

    [Parameter]
    public string ScreenVideoUrl { get; set; }

    [Parameter]
    public string CameraVideoUrl { get; set; }

    [Parameter]
    public string GameType { get; set; }

    [Parameter]
    public string LeagueNight { get; set; }

    [Parameter]
    public string Course { get; set; }

    [Parameter]
    public string PlayerNames { get; set; }

    [Parameter]
    public string Notes { get; set; }

    [Parameter]
    public string LogoUrl { get; set; }

    [Parameter]
    public string DarkLogoUrl { get; set; }

    [Parameter]
    public string PhoneNumber { get; set; }

    [Parameter]
    public string EmailAddress { get; set; }

    [Parameter]
    public string StylesUrl { get; set; }

    [Parameter]
    public string ScriptUrl { get; set; }

    [Parameter]
    public List<FooterLink> FooterLinks { get; set; }

    /// <summary>
    /// True when at least one of the five detail strings is neither null nor empty, e.g. only Notes
    /// set gives true. All null or empty gives false, which drops the whole details block;
    /// whitespace counts as content.
    /// </summary>
    private bool HasDetails =>
        !string.IsNullOrEmpty(GameType) ||
        !string.IsNullOrEmpty(LeagueNight) ||
        !string.IsNullOrEmpty(Course) ||
        !string.IsNullOrEmpty(PlayerNames) ||
        !string.IsNullOrEmpty(Notes);

    /// <summary>
    /// The default "WelmeTor" applies when no Title is passed and is used for both the title
    /// element and the header.
    /// </summary>
    [Parameter]
    public string Title { get; set; } = "WelmeTor";

    [Parameter]
    public string Timestamp { get; set; } = "";

    [Parameter]
    public string CompanyName { get; set; } = "WelmeTor";
}
