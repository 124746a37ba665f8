namespace RenriVex.Core.Imaging;

using System;
using System.Collections.Generic;

/// <summary>
/// What a captured ZaltaRia frame contains and where its exposures are on it.
/// </summary>
/// <remarks>
/// In composite mode the sensor is read out three times (an early capture, the flash, and a late
/// capture), so one frame is three half-exposed images stacked on top of one another. The height is
/// what tells them apart: 494 rows read once, <c>494 + 2·a</c> when <c>a</c> rows of strobe separate
/// three readouts. Top to bottom is always the early capture, the strobe and then the late one.
/// </remarks>
public readonly record struct SpinFrameGeometry(SpinFrameArm Arm, int Height, int StrobeRows)
{
    /// <summary>Works a geometry out of a frame's height.</summary>
    public static SpinFrameGeometry FromHeight(int height)
    {
        if (height == SpinPhotometryReference.SensorRows)
        {
            return new SpinFrameGeometry(SpinFrameArm.Single, height, 0);
        }

        var extra = height - SpinPhotometryReference.SensorRows;
        return extra > 0 && extra % 2 == 0
            ? new SpinFrameGeometry(SpinFrameArm.Composite, height, extra / 2)
            : new SpinFrameGeometry(SpinFrameArm.Unknown, height, 0);
    }

    /// <summary>How many of a composite frame's readouts cover this row.</summary>
    public int CoverageAt(int y)
    {
        if (y < 0 || y >= Height)
        {
            return 0;
        }

        if (Arm != SpinFrameArm.Composite)
        {
            return 1;
        }

        var covered = 0;
        for (var copy = 0; copy < 3; copy++)
        {
            var first = copy * StrobeRows;
            if (y >= first && y < first + SpinPhotometryReference.SensorRows)
            {
                covered++;
            }
        }

        return covered;
    }

    /// <summary>The seams between the three readouts, as rows where coverage changes.</summary>
    public IReadOnlyList<int> Edges => Arm != SpinFrameArm.Composite
        ? Array.Empty<int>()
        : new[] { StrobeRows, 2 * StrobeRows, SpinPhotometryReference.SensorRows, SpinPhotometryReference.SensorRows + StrobeRows };

    /// <summary>Milliseconds between each readout's start, when this frame is composite.</summary>
    public double? StrobeIntervalMs => Arm != SpinFrameArm.Composite ? null : (StrobeRows + 1) / SpinPhotometryReference.TicksPerMs;
}
