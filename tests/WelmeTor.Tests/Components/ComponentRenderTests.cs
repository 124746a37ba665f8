/*
 * Renders the email templates and the Razor components to HTML or plain text and checks what each
 * output contains. Render builds a minimal service provider with logging, runs an HtmlRenderer on
 * it and returns the markup of one component with the given parameters. The email tests call
 * EmailTemplateService directly.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WelmeTor.Components;
using WelmeTor.Models;
using WelmeTor.Services.Email;

namespace WelmeTor.Tests.Components;

public class ComponentRenderTests
{
    /// <summary>
    /// Both the provider and the renderer are disposed when the call ends, so each render starts
    /// fresh.
    /// </summary>
    private static async Task<string> Render<T>(Dictionary<string, object?> parameters) where T : IComponent
    {
        await using var services = new ServiceCollection().AddLogging().BuildServiceProvider();
        await using var renderer = new HtmlRenderer(services, services.GetRequiredService<ILoggerFactory>());
        // HtmlRenderer must be used on its own dispatcher, so rendering and reading the HTML both
        // happen inside InvokeAsync.
        return await renderer.Dispatcher.InvokeAsync(async () =>
            (await renderer.RenderComponentAsync<T>(ParameterView.FromDictionary(parameters))).ToHtmlString());
    }

    /// <summary>
    /// One footer link shared by the email, page and plain-text tests. Its name and URL are what
    /// each output is checked for.
    /// </summary>
    private static readonly List<FooterLink> Links = [new() { Name = "Book again", Url = "https://example.test/book" }];

    [Fact]
    public async Task Email_for_a_video_links_the_page_and_a_screenshot_email_embeds_the_image()
    {
        // With a pageUrl the email reads as a video and links the page. It carries no
        // cid:screenshot reference to an inline image.
        var video = await EmailTemplateService.RenderEmailAsync("League", "Tuesday", "Pebble Beach", "Ann, Bo", "Nice",
            "https://example.test/logo.png", pageUrl: "https://example.test/p/1", companyName: "Bay Nine", footerLinks: Links);
        Assert.Contains("Video captured", video);
        Assert.Contains("https://example.test/p/1", video);
        Assert.Contains("Pebble Beach", video);
        Assert.Contains("Bay Nine", video);
        Assert.Contains("https://example.test/book", video);
        Assert.DoesNotContain("cid:screenshot", video);

        // Without a pageUrl the email reads as a screenshot and embeds it through the
        // cid:screenshot MIME content reference.
        var shot = await EmailTemplateService.RenderEmailAsync("", "", "Augusta", "", "", "https://example.test/logo.png");
        Assert.Contains("Screenshot captured", shot);
        Assert.Contains("cid:screenshot", shot);
    }

    [Fact]
    public async Task Shot_page_shows_its_media_details_and_the_shared_assets()
    {
        var html = await Render<AzurePageTemplate>(new()
        {
            ["Title"] = "Hole 7",
            ["ScreenVideoUrl"] = "https://example.test/v.mp4",
            ["Course"] = "St Andrews",
            ["PlayerNames"] = "Cy",
            ["StylesUrl"] = "https://example.test/styles.css",
            ["ScriptUrl"] = "https://example.test/script.js",
            ["CompanyName"] = "Bay Nine",
            ["FooterLinks"] = Links,
        });
        Assert.Contains("Hole 7", html);
        Assert.Contains("https://example.test/v.mp4", html);
        Assert.Contains("St Andrews", html);
        Assert.Contains("https://example.test/styles.css", html);
        Assert.Contains("https://example.test/script.js", html);
        Assert.Contains("Book again", html);
    }

    [Fact]
    public async Task Error_page_carries_the_venue_contact()
    {
        var html = await Render<ErrorPageTemplate>(new()
        {
            ["CompanyName"] = "Bay Nine",
            ["PhoneNumber"] = "555-0100",
            ["EmailAddress"] = "desk@example.test",
            ["StylesUrl"] = "https://example.test/styles.css",
        });
        Assert.Contains("Bay Nine", html);
        Assert.Contains("555-0100", html);
        Assert.Contains("desk@example.test", html);
    }

    [Fact]
    public async Task Shared_scripts_render_one_bare_script_block()
    {
        // The component takes no parameters. It must yield a script tag, its closing tag after it,
        // and the media error handler inside.
        var html = await Render<SharedScripts>(new());
        var start = html.IndexOf("<script>", StringComparison.Ordinal);
        Assert.True(start >= 0);
        Assert.True(html.IndexOf("</script>", StringComparison.Ordinal) > start);
        Assert.Contains("function handleMediaError", html);
    }

    [Fact]
    public async Task Plain_text_email_lists_only_the_filled_lines_and_a_page_link_replaces_the_screenshot_link()
    {
        // Empty fields get no line (the empty second argument leaves out "Night:"). A pageUrl
        // gives a View line and drops the Screenshot line.
        var video = await EmailTemplateService.RenderPlainTextAsync("League", "", "Pebble Beach", "Ann", "",
            screenshotUrl: "https://example.test/s.png", pageUrl: "https://example.test/p/1", companyName: "Bay Nine", footerLinks: Links);
        Assert.StartsWith("Video captured by Bay Nine.", video);
        Assert.Contains("Game Type: League", video);
        Assert.DoesNotContain("Night:", video);
        Assert.Contains("View: https://example.test/p/1", video);
        Assert.DoesNotContain("Screenshot:", video);
        Assert.Contains("Book again: https://example.test/book", video);

        // With no company name the text falls back to WelmeTor. Without a pageUrl the screenshot
        // URL is listed.
        var shot = await EmailTemplateService.RenderPlainTextAsync("", "", "", "", "", screenshotUrl: "https://example.test/s.png");
        Assert.StartsWith("Screenshot captured by WelmeTor.", shot);
        Assert.Contains("Screenshot: https://example.test/s.png", shot);
    }
}
