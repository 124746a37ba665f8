/*
 * Holds the settings and fixed values for a shared style block. The mode, styles URL, container
 * width and two accent colors are parameters that a parent can set per use. The light and dark
 * palettes, spacing, font sizes and border shorthands are private constants fixed at compile time.
 */
using Microsoft.AspNetCore.Components;

namespace WelmeTor.Components;

public partial class SharedStyles
{
    public enum SharedStylesMode
    {
        Inline,
        External
    }

    [Parameter] public SharedStylesMode Mode { get; set; }
    [Parameter] public string? StylesUrl { get; set; }
    /// <summary>
    /// A plain number with no unit, 600 unless the parent sets it.
    /// </summary>
    [Parameter] public int ContainerWidth { get; set; } = 600;
    [Parameter] public string LightAccent { get; set; } = "#0078d4";
    [Parameter] public string DarkAccent { get; set; } = "#1a5a9e";

    private const string AccentText = "#fff";

    private const string BodyBg = "#f9f9f9";
    private const string ContainerBg = "#ffffff";
    private const string TextColor = "#333";
    private const string SecondaryText = "#555";
    private const string MutedText = "#999";
    private const string BorderColor = "#ddd";
    private const string SeparatorColor = "#eee";
    private const string SubtleBg = "#f5f5f5";
    private const string MediaLabelBg = "#f0f0f0";

    /// <summary>
    /// The dark set mirrors the light one except that it has no separator color.
    /// </summary>
    private const string DarkBodyBg = "#121212";
    private const string DarkContainerBg = "#1e1e1e";
    private const string DarkTextColor = "#e0e0e0";
    private const string DarkSecondaryText = "#aaa";
    private const string DarkMutedText = "#888";
    private const string DarkBorderColor = "#333";
    private const string DarkSubtleBg = "#2a2a2a";
    private const string DarkMediaLabelBg = "#252525";

    private const string BodyPadding = "20px";
    private const string ContentPadding = "24px";
    private const string SectionPadding = "16px";
    private const string FieldSpacing = "12px";
    private const string MediaSpacing = "20px";

    private const string SmallFontSize = "12px";
    private const string BaseFontSize = "13px";
    private const string HeadingFontSize = "20px";
    private const string CaptionFontSize = "11px";
    private const string ButtonFontSize = "14px";
    private const string LargeFontSize = "16px";

    /// <summary>
    /// Width and style only: neither border shorthand includes a color.
    /// </summary>
    private const string ThinBorder = "1px solid";
    private const string AccentBorder = "3px solid";
}
