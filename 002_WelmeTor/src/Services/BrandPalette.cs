using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// The store's brand color for the desktop surfaces. The delivered palette is
/// resolved against the emerald reference and published as one dictionary of
/// frozen brushes and colors that views copy in through <see cref="ApplyTo"/>;
/// <see cref="Changed"/> fires whenever the resolved palette actually changes.
/// </summary>
public static class BrandPalette
{
    private static readonly object Gate = new();

    public static ResolvedPalette Resolved { get; private set; } = BrandPaletteRules.Reference;
    public static ResourceDictionary Current { get; private set; } = Build(BrandPaletteRules.Reference);

    public static event Action? Changed;

    /// <summary>Null = the emerald reference. Idempotent on equal
    /// palettes — Changed fires only when the resolved palette differs.</summary>
    public static void Apply(DesktopPaletteOptions? delivered)
    {
        ResolvedPalette resolved = BrandPaletteRules.Resolve(delivered);
        foreach (string reason in resolved.Notes)
        {
            App.Log("Branding", "Desktop palette: " + reason);
        }
        bool changed;
        lock (Gate)
        {
            changed = !Same(resolved, Resolved);
            if (changed)
            {
                Resolved = resolved;
                Current = Build(resolved);
            }
        }
        if (!changed)
        {
            return;
        }
        App.Log("Branding", resolved.IsReference
            ? "Desktop palette: emerald reference"
            : "Desktop palette: accent " + resolved.Accent.Hex
                + ", ramp 50 " + resolved.Ramp[50].Hex + " … 900 " + resolved.Ramp[900].Hex);
        Changed?.Invoke();
    }

    /// <summary>
    /// Copy the current brand resources into <paramref name="element"/>'s own
    /// resources so its dynamic look picks them up.
    /// </summary>
    public static void ApplyTo(FrameworkElement element)
    {
        ResourceDictionary current = Current;
        foreach (object? key in current.Keys)
        {
            element.Resources[key] = current[key]!;
        }
    }

    /// <summary>A live brand token — for code that must re-read the current
    /// palette rather than hold one built at construction.</summary>
    public static Brush Brush(string key) => (Brush)Current[key]!;

    /// <summary>A brand ramp stop, live — for tints and gradient stops.</summary>
    public static Color RampColor(int stop) => ToColor(Resolved.Ramp[stop]);

    /// <summary>The live shot-poster glow color.</summary>
    public static Color GlowColor => ToColor(Resolved.Hero[0]);

    /// <summary>The live QR module shade (Ramp 900) as raw rgb bytes.</summary>
    public static byte[] QrModuleRgb()
    {
        var (r, g, b) = Resolved.Ramp[900];
        return [r, g, b];
    }

    private static bool Same(ResolvedPalette a, ResolvedPalette b) =>
        a.Accent == b.Accent
        && BrandPaletteRules.RampStops.All(stop => a.Ramp[stop] == b.Ramp[stop])
        && a.Hero.SequenceEqual(b.Hero)
        && a.Stripe.SequenceEqual(b.Stripe);

    private static Color ToColor(Rgb c) => Color.FromRgb(c.R, c.G, c.B);

    private static SolidColorBrush Solid(Rgb c)
    {
        var brush = new SolidColorBrush(ToColor(c));
        brush.Freeze();
        return brush;
    }

    private static LinearGradientBrush Gradient(IReadOnlyList<Rgb> colors, double[] offsets, Point end)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = end };
        for (int i = 0; i < colors.Count; i++)
        {
            brush.GradientStops.Add(new GradientStop(ToColor(colors[i]), offsets[i]));
        }
        brush.Freeze();
        return brush;
    }

    private static ResourceDictionary Build(ResolvedPalette p)
    {
        var dict = new ResourceDictionary();
        foreach (int stop in BrandPaletteRules.RampStops)
        {
            dict[$"Brand{stop}Color"] = ToColor(p.Ramp[stop]);
        }
        dict["AccentBg"] = Solid(p.Accent);
        dict["BrandBg"] = Solid(p.Accent);
        dict["Brand700Bg"] = Solid(p.Ramp[700]);
        dict["Brand800Bg"] = Solid(p.Ramp[800]);
        dict["Brand50Fg"] = Solid(p.Ramp[50]);
        dict["SuccessBg"] = Solid(p.Ramp[500]);
        dict["SuccessFg"] = Solid(p.Ramp[400]);
        dict["LinkFg"] = Solid(p.Ramp[300]);
        dict["BrandLinkFg"] = Solid(p.Ramp[300]);
        // Diagonal hero gradient over three stops, vertical accent stripe over two.
        dict["HeroGradient"] = Gradient(p.Hero, [0, 0.55, 1], new Point(1, 1));
        dict["AccentStripeGradient"] = Gradient(p.Stripe, [0, 1], new Point(0, 1));
        // The lock-screen wash: the emerald reference keeps its fixed shades,
        // any other palette tints the #0a0a0a backdrop toward Ramp 900.
        var backdrop = new Rgb(10, 10, 10);
        dict["LockWashStart"] = p.IsReference
            ? Color.FromRgb(13, 21, 18)
            : ToColor(BrandPaletteRules.Blend(backdrop, p.Ramp[900], 0.10));
        dict["LockWashEnd"] = p.IsReference
            ? Color.FromRgb(13, 18, 16)
            : ToColor(BrandPaletteRules.Blend(backdrop, p.Ramp[900], 0.06));
        return dict;
    }
}
