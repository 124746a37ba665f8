using System.Windows.Media;
using WelmeTor.Services;
using Rgb = WelmeTor.Services.Rgb;

namespace WelmeTor.Controls;

/// <summary>
/// Brushes for the on-screen scorecard, derived from the brand the app is running
/// under (<see cref="BrandPalette"/>).
///
/// <para><b>Why this is not a <c>ConsoleTheme</c>.</b> The shared overlay engine's
/// <c>ConsoleTheme</c> was written from the operator-console stylesheet, a LIGHT
/// theme - but WelmeTor's scorecard is a DARK panel by design (legibility over
/// a possibly busy game window). What shares is only the REUSABLE PIECE shapes (cells, pips,
/// the settings card's setting/toggle rows); the surface colours here are
/// WelmeTor's own dark set.</para>
///
/// <para>Colour semantics (eagle and birdie red, bogey and double-bogey blue, mulligan
/// amber, the stroke pips) are kept deliberately fixed rather than themeable: they
/// carry scorecard meaning a golfer learns once, and a per-brand colour would make
/// "birdie" mean something different at two courses.</para>
/// </summary>
internal sealed class ScorecardPalette
{
    // A separate dark ramp, not the bar ramp: a dark surface needs its neutrals
    // dark all the way down, whatever the light-surface ramp's roles are.
    public required Brush HeaderBg { get; init; }
    public required Brush HeaderDivider { get; init; }
    public required Brush HeaderFg { get; init; }

    public required Brush ParBg { get; init; }
    public required Brush SummaryBg { get; init; }
    public required Brush PlayerBg { get; init; }
    public required Brush MulliganBg { get; init; }
    public required Brush RowBg { get; init; }
    public required Brush AltRowBg { get; init; }
    public required Brush GridLineLight { get; init; }

    // Text.
    public required Brush TextDark { get; init; }
    public required Brush TextDim { get; init; }

    // Score-result strokes: fixed semantics, not brand-derived.
    public required Brush EagleStroke { get; init; }
    public required Brush BirdieStroke { get; init; }
    public required Brush BogeyStroke { get; init; }
    public required Brush DblBogeyStroke { get; init; }

    // Indicator pips above/below a cell.
    public required Brush MulliganFg { get; init; }
    public required Brush StrokePipFg { get; init; }
    public required Brush StrokeGiveBackFg { get; init; }

    /// <summary>
    /// The timeline / video cards: white in light mode, the dark card in dark
    /// mode. ZaltaRia's <c>SummarySectionBorder</c> hardcoded White and Light and left
    /// its dark mode unfinished, so the two cards never matched in dark; this is
    /// the one brush both now use.
    /// </summary>
    public required Brush CardBg { get; init; }

    /// <summary>
    /// Settings-tab chrome: the darker of the
    /// two WelmeTor settings palettes. Swapped as a pair in
    /// <see cref="SettingsView.ApplyPaletteForTheme"/>, which owns their shipped
    /// literals - the brand overwrites neither.
    /// </summary>
    public required Brush SettingsFg { get; init; }
    public required Brush SettingsDimFg { get; init; }

    private static ResolvedPalette? _builtFor;
    private static ScorecardPalette? _light;
    private static ScorecardPalette? _dark;

    public static ScorecardPalette Light { get { Ensure(); return _light!; } }
    public static ScorecardPalette Dark { get { Ensure(); return _dark!; } }

    private static void Ensure()
    {
        var resolved = BrandPalette.Resolved;
        if (ReferenceEquals(resolved, _builtFor) && _light != null && _dark != null) return;
        _light = BuildLight(resolved);
        _dark = BuildDark(resolved);
        _builtFor = resolved;
    }

    private static Brush B(Rgb c) => B(c.R, c.G, c.B);

    private static Brush B(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private static ScorecardPalette BuildLight(ResolvedPalette p)
    {
        var accent = B(p.Ramp[700]);
        var par = B(p.Ramp[50]);

        return new ScorecardPalette
        {
            // Themes.cs dark/HeaderBg from the ramp, not a copy of --blue-700 / --primary.
            HeaderBg = p.IsReference ? B(0x04, 0x78, 0x57) : accent,
            HeaderDivider = p.IsReference ? B(0x0E, 0xA4, 0x72) : B(p.Ramp[600]),
            HeaderFg = Brushes.White,

            // The lightest tint sits on par cells, and the summary cells take a
            // light blend of the accent rather than MulliganBg's fixed literal.
            ParBg = p.IsReference ? B(0xEC, 0xFD, 0xF5) : par,
            SummaryBg = p.IsReference ? B(0xE6, 0xF2, 0xEC)
                : B(BrandPaletteRules.Blend(new Rgb(0xFF, 0xFF, 0xFF), p.Ramp[700], 0.10)),
            PlayerBg = Brushes.White,
            MulliganBg = B(0xFF, 0xFB, 0xF0),   // warm amber-tint family (see PrimaryFg contrast test)

            RowBg = Brushes.White,
            AltRowBg = B(0xF7, 0xF7, 0xF7),
            GridLineLight = B(0xDD, 0xDD, 0xDD),

            TextDark = B(0x33, 0x33, 0x33),
            TextDim = B(0x88, 0x88, 0x88),

            EagleStroke = B(0xCC, 0x22, 0x22),
            BirdieStroke = B(0xCC, 0x22, 0x22),
            BogeyStroke = B(0x22, 0x55, 0xCC),
            DblBogeyStroke = B(0x22, 0x55, 0xCC),

            MulliganFg = B(0xB8, 0x86, 0x0B),

            // The accent itself, the same brush as the header.
            StrokePipFg = p.IsReference ? B(0x04, 0x78, 0x57) : B(p.Ramp[700]),
            StrokeGiveBackFg = B(0xB4, 0x53, 0x09),

            CardBg = Brushes.White,

            SettingsFg = B(0x1F, 0x29, 0x37),
            SettingsDimFg = B(0x6B, 0x72, 0x80)
        };
    }

    private static ScorecardPalette BuildDark(ResolvedPalette p)
    {
        return new ScorecardPalette
        {
            HeaderBg = p.IsReference ? B(0x04, 0x78, 0x57) : B(p.Ramp[700]),
            HeaderDivider = p.IsReference ? B(0x0E, 0xA4, 0x72) : B(p.Ramp[600]),
            HeaderFg = Brushes.White,

            // brand -900 folded into the mode's own dark
            // surface at the measured weight. The card keeps one surface so the
            // rows still read against it; the reference tints stay numeric.
            ParBg = p.IsReference ? B(0x14, 0x2D, 0x23)
                : B(BrandPaletteRules.Blend(new Rgb(0x1E, 0x1E, 0x1E), p.Ramp[900], 0.40)),
            SummaryBg = p.IsReference ? B(0x1E, 0x33, 0x2B)
                : B(BrandPaletteRules.Blend(new Rgb(0x1E, 0x1E, 0x1E), p.Ramp[900], 0.55)),
            PlayerBg = B(0x25, 0x25, 0x25),
            MulliganBg = B(0x2E, 0x28, 0x17),   // warm amber-tint family (see PrimaryFg contrast test)

            RowBg = B(0x25, 0x25, 0x25),
            AltRowBg = B(0x2D, 0x2D, 0x2D),
            GridLineLight = B(0x3D, 0x3D, 0x3D),

            TextDark = B(0xE5, 0xE5, 0xE5),
            TextDim = B(0x9A, 0x9A, 0x9A),

            EagleStroke = B(0xFF, 0x6B, 0x6B),
            BirdieStroke = B(0xFF, 0x6B, 0x6B),
            BogeyStroke = B(0x60, 0xA5, 0xFA),
            DblBogeyStroke = B(0x60, 0xA5, 0xFA),

            MulliganFg = B(0xE0, 0xB3, 0x41),
            // A pip is small green text beside the score, so it needs the light
            // end of the brand ramp on a dark surface rather than the end used on
            // a light one.
            StrokePipFg = p.IsReference ? B(0x6E, 0xE7, 0xB7) : B(p.Ramp[300]),
            StrokeGiveBackFg = B(0xF5, 0x9E, 0x0B),

            CardBg = B(0x1E, 0x1E, 0x1E),

            SettingsFg = B(0xE5, 0xE5, 0xE5),
            SettingsDimFg = B(0x9A, 0x9A, 0x9A)
        };
    }
}
