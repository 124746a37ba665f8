using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>An opaque sRGB value.</summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    public string Hex => $"#{R:x2}{G:x2}{B:x2}";
}

/// <summary>
/// The resolved palette: the accent, the ramp stops, the hero and stripe
/// gradient colors, notes on every value that fell back to the emerald
/// reference, and whether the result equals that reference.
/// </summary>
public sealed record ResolvedPalette(
    Rgb Accent,
    IReadOnlyDictionary<int, Rgb> Ramp,
    IReadOnlyList<Rgb> Hero,
    IReadOnlyList<Rgb> Stripe,
    IReadOnlyList<string> Notes,
    bool IsReference);

public static class BrandPaletteRules
{
    /// <summary>The ramp shades the palette carries.</summary>
    public static readonly int[] RampStops = { 50, 300, 400, 500, 600, 700, 800, 900 };

    /// <summary>Parses "#rrggbb" as a hex number; anything else is null.</summary>
    public static Rgb? ParseHex(string? value)
    {
        if (value is null || value.Length != 7 || value[0] != '#')
        {
            return null;
        }
        if (!int.TryParse(value.AsSpan(1), NumberStyles.HexNumber,
                          CultureInfo.InvariantCulture, out int n))
        {
            return null;
        }
        return new Rgb((byte)(n >> 16), (byte)(n >> 8), (byte)n);
    }

    /// <summary>
    /// Resolve the delivered options against the emerald reference, shade by
    /// shade — every unusable value falls back to the matching emerald value
    /// (a missing or unusable accent to Ramp 600) and is noted, never a silent
    /// coercion.
    /// </summary>
    public static ResolvedPalette Resolve(DesktopPaletteOptions? delivered)
    {
        if (delivered is null)
        {
            return Reference;
        }
        var notes = new List<string>();
        var ramp = new Dictionary<int, Rgb>();
        foreach (int stop in RampStops)
        {
            string? raw = null;
            delivered.Ramp?.TryGetValue(stop.ToString(), out raw);
            if (ParseHex(raw) is { } c)
            {
                ramp[stop] = c;
            }
            else
            {
                ramp[stop] = Reference.Ramp[stop];
                notes.Add($"Ramp.{stop} {Describe(raw)} — emerald {Reference.Ramp[stop].Hex}");
            }
        }
        Rgb accent;
        if (ParseHex(delivered.Accent) is { } delivered_accent)
        {
            accent = delivered_accent;
        }
        else
        {
            accent = ramp[600];
            notes.Add($"Accent {Describe(delivered.Accent)} — using Ramp.600 {accent.Hex}");
        }
        IReadOnlyList<Rgb> hero = ParseGradient(delivered.HeroGradient, 3, Reference.Hero,
                                                "HeroGradient", notes);
        IReadOnlyList<Rgb> stripe = ParseGradient(delivered.StripeGradient, 2, Reference.Stripe,
                                                  "StripeGradient", notes);
        bool isReference = accent == Reference.Accent
                           && RampStops.All(stop => ramp[stop] == Reference.Ramp[stop])
                           && hero.SequenceEqual(Reference.Hero)
                           && stripe.SequenceEqual(Reference.Stripe);
        return new ResolvedPalette(accent, ramp, hero, stripe, notes, isReference);
    }

    private static IReadOnlyList<Rgb> ParseGradient(IReadOnlyList<string>? raw, int count,
        IReadOnlyList<Rgb> fallback, string name, List<string> notes)
    {
        if (raw is not null && raw.Count == count)
        {
            var parsed = raw.Select(ParseHex).ToList();
            if (parsed.All(c => c is not null))
            {
                return parsed.Select(c => c!.Value).ToList();
            }
            notes.Add($"{name} has an unusable entry — emerald gradient");
        }
        else
        {
            notes.Add($"{name} {(raw is null ? "absent" : $"has {raw.Count} entries, not {count}")} — emerald gradient");
        }
        return fallback;
    }

    private static string Describe(string? raw) =>
        raw is null ? "absent" : $"unusable ({raw})";

    /// <summary>Per-channel mix at weight t — the opaque composite of a color
    /// at that alpha over a known backdrop.</summary>
    public static Rgb Blend(Rgb from, Rgb to, double t)
    {
        t = Math.Clamp(t, 0, 1); // the tints never outrun the endpoints
        return new Rgb(
            (byte)Math.Round(from.R + (to.R - from.R) * t),
            (byte)Math.Round(from.G + (to.G - from.G) * t),
            (byte)Math.Round(from.B + (to.B - from.B) * t));
    }

    // The emerald reference: the palette when nothing is delivered, and the
    // value every unusable delivered shade falls back to.
    public static readonly ResolvedPalette Reference = new(
        Accent: new Rgb(0x0e, 0xa4, 0x72),
        Ramp: new Dictionary<int, Rgb>
        {
            [50] = new(0xec, 0xfd, 0xf5), [300] = new(0x6e, 0xe7, 0xb7),
            [400] = new(0x34, 0xd3, 0x99), [500] = new(0x10, 0xb9, 0x81),
            [600] = new(0x0e, 0xa4, 0x72), [700] = new(0x04, 0x78, 0x57),
            [800] = new(0x06, 0x5f, 0x46), [900] = new(0x06, 0x4e, 0x3b),
        },
        Hero: [new Rgb(0x2b, 0xc4, 0x8e), new Rgb(0x0e, 0xa4, 0x72), new Rgb(0x04, 0x78, 0x57)],
        Stripe: [new Rgb(0x2b, 0xc4, 0x8e), new Rgb(0x04, 0x78, 0x57)],
        Notes: Array.Empty<string>(),
        IsReference: true);
}
