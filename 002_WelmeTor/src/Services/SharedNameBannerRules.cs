using System;

namespace WelmeTor.Services;

/// <summary>
/// Picks the shared-name banner's accent. Red is the default; amber is picked only when red
/// sits too close to the strip or the text on it and amber is clearly further from both.
/// </summary>
public static class SharedNameBannerRules
{
    /// <summary>CIEDE2000 distance below which the red accent counts as too close to read.</summary>
    public const double MinDistance = 15;

    /// <summary>Margin amber must clear red by before it is picked — ties and near-ties go to
    /// red.</summary>
    public const double MinMargin = 5;

    /// <summary>The two candidate accents.</summary>
    private static readonly Ciede2000.Rgb RedAccent = new(255, 107, 107);
    private static readonly Ciede2000.Rgb AmberAccent = new(245, 158, 11);

    /// <summary>Both candidates' distances from the strip and its text.</summary>
    public static Scores Score(Ciede2000.Rgb strip, Ciede2000.Rgb text) =>
        new(Score(RedAccent, strip, text), Score(AmberAccent, strip, text));

    /// <summary>The accent to draw the banner in, computed perceptually.</summary>
    public static SharedNameBannerLook LookFor(Ciede2000.Rgb strip, Ciede2000.Rgb text)
    {
        var scores = Score(strip, text);
        return scores.Red < MinDistance && scores.Amber >= scores.Red + MinMargin
            ? SharedNameBannerLook.Amber
            : SharedNameBannerLook.Red;
    }

    /// <summary>How far an accent is from the strip AND from the text on it — the nearer of
    /// the two.</summary>
    private static double Score(Ciede2000.Rgb accent, Ciede2000.Rgb strip, Ciede2000.Rgb text) =>
        Math.Min(Ciede2000.DeltaE(accent, strip), Ciede2000.DeltaE(accent, text));

    /// <summary>Both candidates' distances.</summary>
    public readonly record struct Scores(double Red, double Amber);
}
