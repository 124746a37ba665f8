/*
 * Holds the launch and flight values for one shot (speed, direction, launch angle, spin,
 * distances, peak height, flight time and tee height) and derives whether back spin was filled in
 * instead of measured.
 */
using System.Runtime.CompilerServices;

namespace RenriVex.Core.Models.Round;

public sealed record BallFlight
{
    /// <summary>Peak ball speed (m/s).</summary>
    public required float BallSpeedMps { get; init; }

    /// <summary>Lateral launch direction (deg, +right).</summary>
    public required float DirectionDeg { get; init; }

    public required float LaunchAngleDeg { get; init; }
    public required float BackSpinRpm { get; init; }
    public required float SideSpinRpm { get; init; }
    public required float BackSpinRpmMeasured { get; init; }
    public required float SideSpinRpmMeasured { get; init; }

    /// <summary>
    /// True only when measured back spin is exactly zero but BackSpinRpm is not; for example,
    /// measured 0 with BackSpinRpm 2500 gives true, and measured 0 with 0 gives false. Side spin is
    /// not checked.
    /// </summary>
    public bool SpinWasSubstituted => BackSpinRpmMeasured == 0 && BackSpinRpm != 0;

    public required float CarryM { get; init; }
    public required float TotalDistanceM { get; init; }
    public required float MaxHeightM { get; init; }
    public required float DistToMaxHeightM { get; init; }
    public required float FlyTimeSec { get; init; }
    public required float TeeHeightMm { get; init; }
}
