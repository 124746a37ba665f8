/*
 * Converts 8-bit sRGB colours to CIE L*a*b* under a D65 white point and measures their perceptual
 * distance with the CIEDE2000 formula. The Rgb overload of DeltaE runs both colours through ToLab
 * and hands the results to the Lab overload. ToLab linearises each channel, maps linear RGB to XYZ
 * with a fixed matrix, divides by the white point and applies the cube-root compression. All
 * members are stateless static functions.
 */
using System;

namespace WelmeTor.Services;

/// <summary>
/// CIEDE2000 perceptual color difference (ΔE2000).
/// Self-contained (no System.Drawing/WPF dependency here) so it can be used
/// against whatever bitmap a caller samples.
/// </summary>
public static class Ciede2000
{
    public readonly record struct Rgb(byte R, byte G, byte B);
    public readonly record struct Lab(double L, double A, double B);

    // D65 reference white point (CIE standard illuminant D65).
    private const double Xn = 0.95047;
    private const double Yn = 1.00000;
    private const double Zn = 1.08883;

    public static double DeltaE(Rgb x, Rgb y) => DeltaE(ToLab(x), ToLab(y));

    public static Lab ToLab(Rgb c)
    {
        static double Linear(byte v)
        {
            var s = v / 255.0;
            // Inverse sRGB transfer: values up to 0.04045 sit on the linear toe, higher ones use
            // the 2.4 power curve; for example 255 gives s = 1 and a linear value of 1.
            return s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }

        // Below the threshold the cube root is replaced by a linear segment that joins it, so t =
        // 0 gives 16/116 and therefore L* = 0 for black.
        static double F(double t) => t > 0.008856451679035631 ? Math.Cbrt(t) : ((903.2962962962963 * t) + 16) / 116;

        var r = Linear(c.R);
        var g = Linear(c.G);
        var b = Linear(c.B);

        var x = (0.4124564 * r) + (0.3575761 * g) + (0.1804375 * b);
        var y = (0.2126729 * r) + (0.7151522 * g) + (0.0721750 * b);
        var z = (0.0193339 * r) + (0.1191920 * g) + (0.9503041 * b);

        var fx = F(x / Xn);
        var fy = F(y / Yn);
        var fz = F(z / Zn);

        return new Lab((116.0 * fy) - 16, 500.0 * (fx - fy), 200.0 * (fy - fz));
    }

    public static double DeltaE(Lab c1, Lab c2)
    {
        static double Rad(double deg) => deg * Math.PI / 180.0;
        static double Deg(double rad) => rad * 180.0 / Math.PI;

        // Hue angle in [0, 360), degrees.
        static double Hue(double by, double cb)
        {
            if (by == 0.0 && cb == 0.0) return 0.0;
            var h = Deg(Math.Atan2(by, cb));
            return h < 0.0 ? h + 360.0 : h;
        }

        var cab1 = Math.Sqrt((c1.A * c1.A) + (c1.B * c1.B));
        var cab2 = Math.Sqrt((c2.A * c2.A) + (c2.B * c2.B));
        var cabMean7 = Math.Pow((cab1 + cab2) / 2.0, 7);
        // 6103515625 is 25^7; G scales a* up by at most one half at low mean chroma and falls
        // toward zero as mean chroma grows.
        var g = 0.5 * (1.0 - Math.Sqrt(cabMean7 / (cabMean7 + 6103515625.0)));

        var a1p = (1.0 + g) * c1.A;
        var a2p = (1.0 + g) * c2.A;
        var c1p = Math.Sqrt((a1p * a1p) + (c1.B * c1.B));
        var c2p = Math.Sqrt((a2p * a2p) + (c2.B * c2.B));
        var h1p = Hue(c1.B, a1p);
        var h2p = Hue(c2.B, a2p);

        var dLp = c2.L - c1.L;
        var dCp = c2p - c1p;

        double dhp;
        // A zero chroma leaves hue undefined, so the hue difference is taken as zero.
        if (c1p * c2p == 0.0)
        {
            dhp = 0.0;
        }
        else
        {
            dhp = h2p - h1p;
            // Wraps to the shorter arc, e.g. h1 = 350 and h2 = 10 give -340, corrected to 20.
            if (dhp > 180.0) dhp -= 360.0;
            else if (dhp < -180.0) dhp += 360.0;
        }

        var dHp = 2.0 * Math.Sqrt(c1p * c2p) * Math.Sin(Rad(dhp / 2.0));

        var lpMean = (c1.L + c2.L) / 2.0;
        var cpMean = (c1p + c2p) / 2.0;

        double hpMean;
        if (c1p * c2p == 0.0)
        {
            // Here one chroma is zero, so that colour's hue is 0 and the sum equals the other
            // colour's hue.
            hpMean = h1p + h2p;
        }
        else if (Math.Abs(h1p - h2p) <= 180.0)
        {
            hpMean = (h1p + h2p) / 2.0;
        }
        else if (h1p + h2p < 360.0)
        {
            // Hues more than 180 apart average across 0/360, e.g. 300 and 20 sum to 320, giving a
            // mean of 340.
            hpMean = (h1p + h2p + 360.0) / 2.0;
        }
        else
        {
            hpMean = (h1p + h2p - 360.0) / 2.0;
        }

        var t = 1.0
            - (0.17 * Math.Cos(Rad(hpMean - 30.0)))
            + (0.24 * Math.Cos(Rad(2.0 * hpMean)))
            + (0.32 * Math.Cos(Rad((3.0 * hpMean) + 6.0)))
            - (0.20 * Math.Cos(Rad((4.0 * hpMean) - 63.0)));

        var dTheta = 30.0 * Math.Exp(-Math.Pow((hpMean - 275.0) / 25.0, 2));
        var rc = 2.0 * Math.Sqrt(Math.Pow(cpMean, 7) / (Math.Pow(cpMean, 7) + 6103515625.0));
        var lTerm = lpMean - 50.0;
        var sl = 1.0 + ((0.015 * lTerm * lTerm) / Math.Sqrt(20.0 + (lTerm * lTerm)));
        var sc = 1.0 + (0.045 * cpMean);
        var sh = 1.0 + (0.015 * cpMean * t);
        // The rotation term couples chroma and hue differences, peaking for mean hues near 275.
        var rt = -Math.Sin(Rad(2.0 * dTheta)) * rc;

        var termL = dLp / sl;
        var termC = dCp / sc;
        var termH = dHp / sh;

        // Identical inputs give every term zero, so the distance is 0.
        return Math.Sqrt((termL * termL) + (termC * termC) + (termH * termH) + (rt * termC * termH));
    }
}
