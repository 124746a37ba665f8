using System;
using System.Collections.Generic;
using System.IO;

namespace RenriVex.Core.Imaging;

/// <summary>
/// A single spin-lab flight: a launch angle, a shot speed, and the trajectory the
/// launch produces.
/// </summary>
/// <param name="VlaDeg">Vertical launch angle, degrees above the horizontal.</param>
/// <param name="SpeedMps">Shot speed, m/s.</param>
/// <param name="Enter">Where the trajectory entered the ±<see cref="SpinFocusInputs.BandHalfWidthM"/> slice.</param>
/// <param name="OnAxis">Where the trajectory crossed the camera's pointing line, laterally centred — where the body sits in frame.</param>
/// <param name="Exit">Where the trajectory left the ±<see cref="SpinFocusInputs.BandHalfWidthM"/> slice.</param>
/// <param name="RangeEnterMm">Distance from the camera to <see cref="Enter"/>, mm.</param>
/// <param name="RangeAxisMm">Distance from the camera to <see cref="OnAxis"/>, mm.</param>
/// <param name="RangeExitMm">Distance from the camera to <see cref="Exit"/>, mm.</param>
/// <param name="Path">The sampled trajectory points.</param>
public sealed record SpinFocusFlight(
    double VlaDeg,
    double SpeedMps,
    BayPoint Enter,
    BayPoint OnAxis,
    BayPoint Exit,
    double RangeEnterMm,
    double RangeAxisMm,
    double RangeExitMm,
    IReadOnlyList<BayPoint> Path);

/// <summary>One row of a depth-of-field table: one aperture and its focus limits.</summary>
/// <param name="FNumber">The f-number, e.g. f/2.8.</param>
/// <param name="HyperfocalMm">Hyperfocal distance H at this f-number, mm.</param>
/// <param name="NearMm">Near limit of acceptable focus, mm.</param>
/// <param name="FarMm">
/// Far limit of acceptable focus, mm. <see cref="double.PositiveInfinity"/> when the far limit is unbounded.
/// </param>
/// <param name="CoversBand">True when this aperture's depth of field covers the band.</param>
public sealed record SpinDepthOfField(
    double FNumber,
    double HyperfocalMm,
    double NearMm,
    double FarMm,
    bool CoversBand)
{
    /// <summary>True when the far limit of acceptable focus is infinite.</summary>
    public bool FarIsInfinite => double.IsInfinity(FarMm);
}

/// <summary>
/// The body's depth band and the aperture that holds it: the flights, the depth
/// table for the f-numbers the operator can select, and the light cost.
/// </summary>
/// <param name="Inputs">The parameters this plan was solved for.</param>
/// <param name="Flights">The flights this plan was solved over.</param>
/// <param name="RangeNearMm">
/// Shortest camera-to-body range over the flights, mm — the near end of the band the
/// focus ring has to land in.
/// </param>
/// <param name="RangeFarMm">Longest camera-to-body range over the flights, mm.</param>
/// <param name="HeightMinMm">Lowest body height in the flight envelope the band was solved over, mm.</param>
/// <param name="HeightMaxMm">Highest body height in that same envelope, mm.</param>
/// <param name="FocusDistanceMm">The focus position this plan is reporting against, mm — what you dial in.</param>
/// <param name="Target">The aiming point in the arena frame, metres.</param>
/// <param name="Stops">
/// One row per entry of <see cref="SpinFocusInputs.CandidateFStops"/>.
/// This is the table the operator reads: match the f-number to what they selected on the
/// body. Read <see cref="SpinDepthOfField.CoversBand"/> per row.
/// </param>
/// <param name="MinFNumberCovering">
/// The smallest f-number whose own <see cref="SpinDepthOfField.CoversBand"/> is true.
/// </param>
/// <param name="MinFNumberCoveringStrict">
/// The same minimum with the COC limit tightened by <see cref="SpinFocusInputs.StrictFactor"/>.
/// </param>
/// <param name="AtOperatorStop">
/// The depth row at <see cref="SpinFocusInputs.OperatorStop"/>, or <c>null</c> when no
/// operator stop was supplied or when it is not among <paramref name="Stops"/>.
/// </param>
/// <param name="LightCostStops">
/// What the move to <see cref="SpinFocusInputs.OperatorStop"/> costs on the light meter,
/// in stops. <c>null</c> when it does not apply.
/// </param>
public sealed partial record SpinFocusPlan(
    SpinFocusInputs Inputs,
    IReadOnlyList<SpinFocusFlight> Flights,
    double RangeNearMm,
    double RangeFarMm,
    double HeightMinMm,
    double HeightMaxMm,
    double FocusDistanceMm,
    BayPoint Target,
    IReadOnlyList<SpinDepthOfField> Stops,
    double MinFNumberCovering,
    double MinFNumberCoveringStrict,
    SpinDepthOfField? AtOperatorStop,
    double? LightCostStops)
{
    /// <summary>
    /// Light level factor for <see cref="LightCostStops"/>: <c>0.5</c> raised to the number of stops,
    /// or <c>null</c> when <see cref="LightCostStops"/> is <c>null</c>.
    /// </summary>
    public double? LevelFactorAtCoveringStop => LightCostStops is { } s ? Math.Pow(.5, s) : null;
}
