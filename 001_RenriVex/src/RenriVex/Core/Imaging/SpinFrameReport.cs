using System.Collections.Generic;

namespace RenriVex.Core.Imaging
{
    /// <summary>Statistics of a single spin frame and the balls found in it.</summary>
    public sealed record SpinFrameReport(
        int Width,
        int Height,
        SpinFrameGeometry Geometry,
        double? ExposureTimeUs,
        double BackgroundDn,
        IReadOnlyList<double?> BackgroundByCoverageDn,
        double NoiseDn,
        double Threshold,
        int ClippedPixels,
        int[] Histogram,
        IReadOnlyList<BallPhotometry> Balls)
    {
        /// <summary>True for an empty frame (zero width or height).</summary>
        public bool IsEmpty => Width == 0 || Height == 0;
    }
}
