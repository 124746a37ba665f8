using OpenCvSharp;

namespace CourseTools.Pipeline.Raster;

public static partial class SurfaceRasterizer
{
    /// <summary>
    /// Closes no-data (255) seams between painted surfaces: in each of up to
    /// <paramref name="passes"/> passes, a no-data pixel with at least <paramref name="minNeighbors"/>
    /// painted 8-neighbours takes their most common surface.
    /// </summary>
    internal static unsafe void FillNoDataSeams(Mat raster, int passes, int minNeighbors)
    {
        const byte noData = 255;
        var rows = raster.Rows;
        var cols = raster.Cols;
        var step = (int)raster.Step();
        var tally = new int[256];
        Span<int> touched = stackalloc int[8];

        var fills = new List<(int Index, byte Surface)>();
        using var kernel = Mat.Ones(3, 3, MatType.CV_8UC1);

        for (var pass = 0; pass < passes; pass++)
        {
            // Only no-data pixels that touch data can take a surface.
            using var hasData = new Mat();
            Cv2.Compare(raster, new Scalar(noData), hasData, CmpTypes.NE);
            using var near = new Mat();
            Cv2.Dilate(hasData, near, kernel);
            using var candidates = new Mat();
            Cv2.Subtract(near, hasData, candidates);
            if (Cv2.CountNonZero(candidates) == 0) break;
            using var points = new Mat();
            Cv2.FindNonZero(candidates, points);
            points.GetArray(out Point[] pixels);

            // Fills are applied after the scan, so a pass only reads the previous pass's pixels.
            var data = (byte*)raster.DataPointer;
            fills.Clear();
            foreach (var (x, y) in pixels.Select(p => (p.X, p.Y)))
            {
                int touchedCount = 0, total = 0;
                for (var dy = -1; dy <= 1; dy++)
                {
                    var ny = y + dy;
                    if (ny < 0 || ny >= rows) continue;
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var nx = x + dx;
                        if ((dx == 0 && dy == 0) || nx < 0 || nx >= cols) continue;
                        AddNeighbor(data[ny * step + nx], tally, touched, ref touchedCount, ref total, noData);
                    }
                }

                if (total >= minNeighbors)
                {
                    var best = touched[0];
                    for (var i = 1; i < touchedCount; i++)
                        if (tally[touched[i]] > tally[best]) best = touched[i];
                    fills.Add((y * step + x, (byte)best));
                }
                for (var i = 0; i < touchedCount; i++) tally[touched[i]] = 0;
            }

            if (fills.Count == 0) break;
            foreach (var (index, surface) in fills) data[index] = surface;
        }
    }
}
