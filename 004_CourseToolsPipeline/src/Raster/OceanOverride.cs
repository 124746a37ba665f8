using CourseTools.Core.Constants;
using OpenCvSharp;

namespace CourseTools.Pipeline.Raster;

/// <summary>
/// Post-heightmap ocean override.
///
/// After the heightmap has been interpolated, any cell below oceanHeight —
/// and any cell that had no source data and whose height is NaN or
/// Infinity — is collected into an ocean mask. When the mask splits into
/// several connected components (8-way), only the largest one is kept.
/// Every cell of the remaining mask is set to surface id 15 in both the
/// raster and the ground raster.
/// </summary>
internal static class OceanOverride
{
    /// <summary>
    /// Builds the ocean mask and writes surface id 15 into both rasters.
    ///
    /// Returns the number of cells converted (0 if no cell qualified).
    /// </summary>
    public static unsafe int Apply(Mat raster, Mat groundRaster, Mat hadData,
                                    Mat heightmap, float oceanHeight)
    {
        var rows = heightmap.Rows;
        var cols = heightmap.Cols;

        using var noData = new Mat(rows, cols, MatType.CV_8UC1, Scalar.All(0));

        int nanCount = 0;
        float minH = float.PositiveInfinity, maxH = float.NegativeInfinity;

        var hPtr   = (float*)heightmap.DataPointer;
        var hadPtr = hadData.DataPointer;
        var ndPtr  = noData.DataPointer;

        var n = rows * cols;
        for (var i = 0; i < n; i++)
        {
            var finite = !float.IsNaN(hPtr[i]) && !float.IsInfinity(hPtr[i]);
            if (finite)
            {
                if (hPtr[i] < minH) minH = hPtr[i];
                if (hPtr[i] > maxH) maxH = hPtr[i];
            }
            else nanCount++;

            // Below-ocean cells and non-finite cells without source data
            // both join the mask.
            var isBelowOcean = finite && hPtr[i] < oceanHeight;
            var isNoDataCell = hadPtr[i] == 0 && !finite;

            if (isBelowOcean || isNoDataCell)
                ndPtr[i] = 1;
        }

        if (Cv2.CountNonZero(noData) == 0)
        {
            Console.WriteLine($"  [ocean] no match — finite heightmap range=[{minH:F3},{maxH:F3}] nan={nanCount}; try ocean_height slightly above {minH:F1}");
            return 0;
        }

        using var labels = new Mat();
        using var stats  = new Mat();
        using var cents  = new Mat();

        var count = Cv2.ConnectedComponentsWithStats(noData, labels, stats, cents);

        if (count > 2)
        {
            // 1) Identify the largest component.
            var seedLabel = 1;
            var seedArea  = 0;
            for (var li = 1; li < count; li++)
            {
                var a = stats.At<int>(li, (int)ConnectedComponentsTypes.Area);
                if (a > seedArea) { seedArea = a; seedLabel = li; }
            }

            // 2) Materialize that one component as a new noData mask.
            var lPtr = (int*)labels.DataPointer;
            for (var i = 0; i < n; i++)
                ndPtr[i] = lPtr[i] == seedLabel ? (byte)1 : (byte)0;
        }

        var oceanCells = 0;
        var rPtr  = raster.DataPointer;
        var gPtr  = groundRaster.DataPointer;
        for (var i = 0; i < n; i++)
        {
            if (ndPtr[i] != 0)
            {
                rPtr[i]  = SurfaceConstants.Water;
                gPtr[i]  = SurfaceConstants.Water;
                oceanCells++;
            }
        }

        return oceanCells;
    }
}
