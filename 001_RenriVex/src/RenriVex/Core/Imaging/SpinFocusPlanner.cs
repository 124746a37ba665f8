namespace RenriVex.Core.Imaging;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Given how fast and how high balls fly, and where the camera's two edges sit, what must be true at
/// the lens to hold all of that sharp - and what that costs in light.
/// </summary>
/// <remarks>
/// A lens is sharp at exactly one distance, so the question is whether a stop closes the gap between
/// that distance and the balls' spread, and what closing that gap gives back. The planner works in range
/// along the camera's axis and reports height as well.
/// FOLLOWS: an ideal thin lens and the standard hyperfocal depth-of-field formula with a chosen blur
/// circle.
/// </remarks>
public static class SpinFocusPlanner
{
    private const double GravityMmS2 = 9810.0;

    private const double TeeHeightMm = 40.0;

    /// <summary>Standard F-numbers from shallow to deep, for reading a plan's stops.</summary>
    public static IReadOnlyList<double> StandardStops { get; } = new[] { 1.4, 2.0, 2.8, 4.0, 5.6, 8.0, 11.0 };

    /// <summary>Plans the focus range: every sampled launch flown to the camera's edges.</summary>
    /// <exception cref="ArgumentException">No sampled launch crosses the camera's field.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="inputs"/> is null.</exception>
    public static SpinFocusPlan Plan(SpinFocusInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        var (vlaLow, vlaHigh) = Math.Min(inputs.VlaMinDeg, inputs.VlaMaxDeg)
            is var low
            ? (low, Math.Max(inputs.VlaMinDeg, inputs.VlaMaxDeg))
            : (0.0, 0.0);

        const int samples = 9;
        var flights = new List<SpinFocusFlight>(samples);
        for (var i = 0; i < samples; i++)
        {
            var u = i / (double)(samples - 1);
            var vla = vlaLow + u * (vlaHigh - vlaLow);
            var speed = inputs.SpeedAtMinMps + u * (inputs.SpeedAtMaxMps - inputs.SpeedAtMinMps);
            var lowEnd = inputs.LowEndFromTee && u < 0.5;
            if (Fly(vla, speed, lowEnd) is { } flight)
            {
                flights.Add(flight);
            }
        }

        if (flights.Count == 0)
        {
            throw new ArgumentException("no launch in that range crosses the camera's field", nameof(inputs));
        }

        var ranges = flights.SelectMany(f => new[] { f.RangeEnterMm, f.RangeAxisMm, f.RangeExitMm }).ToList();
        var heights = flights.SelectMany(f => new[] { f.Enter.Z, f.OnAxis.Z, f.Exit.Z }).ToList();
        var near = ranges.Min();
        var far = ranges.Max();

        // Harmonic mean of the band's ends, unless the focus distance is given.
        var focus = inputs.FocusDistanceMm is { } forced ? forced : 2 * near * far / (near + far);
        var target = SpinCameraGeometry.OnAxis(focus);

        var stops = StandardStops.Select(n => DepthOfField(n, focus, inputs.BlurPx, near, far)).ToList();
        var minCovering = MinCoveringFNumber(focus, inputs.BlurPx, near, far);
        // Sensor resolution: a blur of a single pixel.
        var minCoveringStrict = MinCoveringFNumber(focus, blurPx: 1.0, near, far);

        SpinDepthOfField? atStop = null;
        double? lightCost = null;
        if (inputs.FNumber is { } n2 && n2 > 0)
        {
            atStop = DepthOfField(n2, focus, inputs.BlurPx, near, far);
            lightCost = atStop.CoversBand ? 0.0 : 2.0 * Math.Log2(minCovering / n2);
        }

        return new SpinFocusPlan(
            inputs,
            flights,
            near,
            far,
            heightMinMm: heights.Min(),
            heightMaxMm: heights.Max(),
            focusDistanceMm: focus,
            target,
            stops,
            minFNumberCovering: minCovering,
            minFNumberCoveringStrict: minCoveringStrict,
            atOperatorStop: atStop,
            lightCostStops: lightCost);
    }

    /// <summary>
    /// Flies one launch, from the tee or from the mat, through the field, and reports where it crosses
    /// each camera edge.
    /// </summary>
    /// <returns>Null when the flight never meets one of the edges.</returns>
    public static SpinFocusFlight? Fly(double vlaDeg, double speedMps, bool fromTee)
    {
        var vla = vlaDeg * Math.PI / 180.0;
        var speed = speedMps * 1000.0;
        var y0 = fromTee ? 38.0 : -100.0;
        const double xMm = 0.0;
        var z0 = 21.335 + (fromTee ? TeeHeightMm : 0.0);
        var vy = speed * Math.Cos(vla);
        var vz = speed * Math.Sin(vla);

        var enter = Cross(SpinCameraGeometry.NearRayRad, y0, z0, vy, vz);
        var axis = Cross(SpinCameraGeometry.TiltRad, y0, z0, vy, vz);
        var exit = Cross(SpinCameraGeometry.FarRayRad, y0, z0, vy, vz);
        if (enter is null || axis is null || exit is null)
        {
            return null;
        }

        // Along the flight, from launch to a fifth past the time it takes to reach the far edge.
        var tExit = (exit.Value.Y - y0) / vy;
        const int steps = 24;
        var path = new List<BayPoint>(steps + 1);
        for (var i = 0; i <= steps; i++)
        {
            var t = tExit * 1.2 * i / steps;
            path.Add(new BayPoint(xMm, y0 + vy * t, z0 + vz * t - (GravityMmS2 * t * t / 2)));
        }

        return new SpinFocusFlight(
            vlaDeg,
            speedMps,
            enter.Value,
            axis.Value,
            exit.Value,
            SpinCameraGeometry.RangeAlongAxis(enter.Value),
            SpinCameraGeometry.RangeAlongAxis(axis.Value),
            SpinCameraGeometry.RangeAlongAxis(exit.Value),
            path);
    }

    /// <summary>Where a ball's flight crosses a camera ray.</summary>
    private static BayPoint? Cross(double angle, double y0, double z0, double vy, double vz)
    {
        var k = Math.Tan(angle);
        var camera = SpinCameraGeometry.Camera;

        // The ray and the flight meet where  g*k/2 * t^2 - (vz*k + vy) * t + ((camera.Z - z0)*k - (y0 - camera.Y)) = 0.
        var a = GravityMmS2 * k / 2.0;
        var b = (-vz * k) - vy;
        var c = ((camera.Z - z0) * k) - (y0 - camera.Y);
        var disc = (b * b) - (4 * a * c);
        if (disc < 0)
        {
            return null;
        }

        var sqrt = Math.Sqrt(disc);
        var rootA = (-b - sqrt) / (2 * a);
        var rootB = (-b + sqrt) / (2 * a);
        var tHit = rootA > 0 ? rootA : rootB > 0 ? rootB : double.NaN;
        if (double.IsNaN(tHit))
        {
            return null;
        }

        // Only a crossing between the floor and the camera's height counts.
        var z = z0 + (vz * tHit) - (GravityMmS2 * tHit * tHit / 2);
        if (z < 0 || z > camera.Z)
        {
            return null;
        }

        return new BayPoint(0, y0 + (vy * tHit), z);
    }

    /// <summary>Depth of field at one F-number, by the standard hyperfocal formula.</summary>
    public static SpinDepthOfField DepthOfField(double fNumber, double focusMm, double blurPx, double bandNearMm, double bandFarMm)
    {
        var focal = SpinCameraGeometry.FocalMm;
        var limit = blurPx * 0.0074;
        var hyperfocal = (focal * focal / (fNumber * limit)) + focal;
        var near = focusMm * (hyperfocal - focal) / (hyperfocal + focusMm - (2 * focal));
        var far = hyperfocal > focusMm ? focusMm * (hyperfocal - focal) / (hyperfocal - focusMm) : double.PositiveInfinity;
        return new SpinDepthOfField(
            fNumber,
            hyperfocal,
            near,
            far,
            CoversBand: near <= bandNearMm && far >= bandFarMm);
    }

    /// <summary>The smallest F-number that keeps the whole band inside the blur circle.</summary>
    public static double MinCoveringFNumber(double focusMm, double blurPx, double bandNearMm, double bandFarMm)
    {
        var focal = SpinCameraGeometry.FocalMm;
        var limit = blurPx * 0.0074;

        // Each end of the band asks for a hyperfocal distance; the larger one wins.
        var nearHyp = focusMm > bandNearMm ? ((focusMm * (bandNearMm + focal)) - (2 * focal * bandNearMm)) / (focusMm - bandNearMm) : double.PositiveInfinity;
        var farHyp = bandFarMm > focusMm ? focusMm * (bandFarMm - focal) / (bandFarMm - focusMm) : 0.0;
        var hyperfocal = Math.Max(nearHyp, farHyp);
        if (double.IsInfinity(hyperfocal))
        {
            return double.PositiveInfinity;
        }

        return focal * focal / ((hyperfocal - focal) * limit);
    }

    /// <summary>Describes a plan in one line of text.</summary>
    public static string Describe(SpinFocusPlan p)
    {
        var c = CultureInfo.InvariantCulture;
        var text = string.Create(c, $"launch {p.Inputs.VlaMinDeg:0}-{p.Inputs.VlaMaxDeg:0} deg: the camera sees the ball {p.RangeNearMm / 1000:0.00}-{p.RangeFarMm / 1000:0.00} m away ({p.HeightMinMm:0}-{p.HeightMaxMm:0} mm up); focus at {p.FocusDistanceMm / 1000:0.00} m = a ball {p.Target.Z:0} mm up, {p.Target.Y:0} mm past the II line; covered by f/{p.MinFNumberCovering:0.0} and slower at {p.Inputs.BlurPx:0} px blur (f/{p.MinFNumberCoveringStrict:0.0} at 1 px)");
        if (p.AtOperatorStop is { } at)
        {
            text += string.Create(c, $"; at f/{at.FNumber:0.0} the sharp band is {at.NearMm / 1000:0.00}-{(at.FarIsInfinite ? "inf" : (at.FarMm / 1000).ToString("0.00", c))} m, which {(at.CoversBand ? "covers it" : string.Create(c, $"misses it - {p.LightCostStops:0.0} stop(s) more would cover it at {p.LevelFactorAtCoveringStop * 100:0} % of the light"))}");
        }

        return text;
    }
}
