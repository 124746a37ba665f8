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

        for (var pass = 0; pass < passes; pass++)
        {
            using var before = raster.Clone();
            var src = (byte*)before.DataPointer;
            var dst = (byte*)raster.DataPointer;
            var changed = 0;

            for (var y = 0; y < rows; y++)
            {
                for (var x = 0; x < cols; x++)
                {
                    if (src[y * step + x] != noData) continue;

                    int touchedCount = 0, total = 0;
                    for (var dy = -1; dy <= 1; dy++)
                    {
                        var ny = y + dy;
                        if (ny < 0 || ny >= rows) continue;
                        for (var dx = -1; dx <= 1; dx++)
                        {
                            var nx = x + dx;
                            if ((dx == 0 && dy == 0) || nx < 0 || nx >= cols) continue;
                            AddNeighbor(src[ny * step + nx], tally, touched, ref touchedCount, ref total, noData);
                        }
                    }

                    if (total >= minNeighbors)
                    {
                        var best = touched[0];
                        for (var i = 1; i < touchedCount; i++)
                            if (tally[touched[i]] > tally[best]) best = touched[i];
                        dst[y * step + x] = (byte)best;
                        changed++;
                    }
                    for (var i = 0; i < touchedCount; i++) tally[touched[i]] = 0;
                }
            }

            if (changed == 0) break;
        }
    }
}
