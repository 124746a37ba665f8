/*
 * Turns cached raster height and surface arrays into a compact grid that answers elevation queries
 * by bilinear interpolation. FromCache either copies the arrays or, when the larger side exceeds
 * maxDim, fills missing heights and shrinks both arrays with OpenCV. FromCacheLattice instead
 * averages pixel windows around nodes spaced cellPx apart. Missing heights are filled before any
 * averaging, through FillNanForDownsample or a caller fallback. FromCache returns null when no
 * height is finite, and FromCacheLattice does too unless a fallback is given. SampleHeight then
 * reads only the finished Height, Extent and grid dimensions.
 */
using CourseTools.Core.Constants;
using OpenCvSharp;

namespace CourseTools.Pipeline.Raster;

/// <summary>
/// Bilinear-sampled terrain heights from raster cache. Built from the cached height + surface
/// arrays; optionally downsampled (raster is large) so all transform models that need a single
/// per-point elevation query are efficient.
/// </summary>
public sealed class TerrainGrid
{
    /// <summary>
    /// Row-major heights, GridRows * GridCols long, so a cell is at row * GridCols + col.
    /// </summary>
    public required float[] Height { get; init; }
    /// <summary>
    /// Surface class codes in the same row-major layout as Height.
    /// </summary>
    public required byte[] Surface { get; init; }
    /// <summary>
    /// World bounds as [xMin, xMax, zMin, zMax], with the first and last grid nodes sitting on
    /// these edges.
    /// </summary>
    public required float[] Extent { get; init; }
    public required int GridRows { get; init; }
    public required int GridCols { get; init; }
    /// <summary>
    /// World spacing between neighbouring nodes; FromCache keeps the larger of the X and Z
    /// spacings.
    /// </summary>
    public required float Resolution { get; init; }

    /// <summary>
    /// Build a terrain grid from the cache. Returns null when the cache has no terrain.
    /// </summary>
    public static unsafe TerrainGrid? FromCache(RasterCache.CacheData cache, int maxDim = 512)
    {
        // An all-NaN height array is treated like a missing one, so callers get null instead of a
        // flat grid.
        if (cache.Height == null) return null;
        var hasFinite = false;
        foreach (var h in cache.Height)
            if (float.IsFinite(h)) { hasFinite = true; break; }
        if (!hasFinite) return null;

        var srcRows = cache.Rows;
        var srcCols = cache.Cols;
        var ext = new[] { cache.Extent.Xmin, cache.Extent.Xmax, cache.Extent.Zmin, cache.Extent.Zmax };

        // For example, a 2048-row by 1024-column raster with maxDim 512 gives scale 0.25 and a 512
        // by 256 grid; rasters already within maxDim keep full size.
        var scale = (float)maxDim / Math.Max(srcRows, srcCols);
        float[] h2;
        byte[] s2;
        int gr, gc;

        if (scale < 1)
        {
            gc = Math.Max(1, (int)(srcCols * scale));
            gr = Math.Max(1, (int)(srcRows * scale));

            // Area resampling averages source pixels, so a single NaN would spread into its output
            // cell; filling first keeps the shrunk heights finite.
            var hFill = FillNanForDownsample(cache.Height, cache.Surface, srcRows, srcCols);
            using var hMat = Mat.FromPixelData(srcRows, srcCols, MatType.CV_32FC1, hFill);
            using var sMat = Mat.FromPixelData(srcRows, srcCols, MatType.CV_8UC1, cache.Surface);
            using var hRes = new Mat();
            using var sRes = new Mat();
            // OpenCV sizes are width by height, hence columns before rows.
            Cv2.Resize(hMat, hRes, new OpenCvSharp.Size(gc, gr), interpolation: InterpolationFlags.Area);
            // Nearest-neighbour keeps surface codes as real class values instead of blending two
            // codes into a meaningless one.
            Cv2.Resize(sMat, sRes, new OpenCvSharp.Size(gc, gr), interpolation: InterpolationFlags.Nearest);
            var cells = gr * gc;
            h2 = new float[cells];
            s2 = new byte[cells];
            // Copies the resized pixel buffer straight into the managed arrays, gr * gc elements
            // each.
            fixed (float* dst = h2) Buffer.MemoryCopy((void*)hRes.DataPointer, dst, cells * sizeof(float), cells * sizeof(float));
            fixed (byte* dst = s2) Buffer.MemoryCopy((void*)sRes.DataPointer, dst, cells, cells);
        }
        else
        {
            gr = srcRows; gc = srcCols;
            // Clones so later NaN replacement never writes into the cache's own arrays.
            h2 = (float[])cache.Height.Clone();
            s2 = (byte[])cache.Surface.Clone();
        }

        // Replace any remaining NaN with 0 — the bilinear sampler needs finite values everywhere.
        for (var i = 0; i < h2.Length; i++)
            if (!float.IsFinite(h2[i])) h2[i] = 0;

        // Recompute extent+resolution for the (possibly downsampled) grid.
        var xMin = ext[0];
        var xMax = ext[1];
        var zMin = ext[2];
        var zMax = ext[3];
        // Spacing divides by nodes minus one because nodes lie on both extent edges; the Max
        // guards a single-node axis.
        var gres = (xMax - xMin) / Math.Max(gc - 1, 1);
        var gres2 = (zMax - zMin) / Math.Max(gr - 1, 1);

        return new TerrainGrid
        {
            Height = h2,
            Surface = s2,
            Extent = ext,
            GridRows = gr,
            GridCols = gc,
            Resolution = MathF.Max(gres, gres2),
        };
    }

    /// <summary>
    /// Bilinear interpolation of terrain height at world XZ.
    /// </summary>
    public float SampleHeight(float x, float z)
    {
        // The 1e-6 floor avoids dividing by zero on a degenerate extent.
        var fx = (x - Extent[0]) / MathF.Max(Extent[1] - Extent[0], 1e-6f);
        var fz = (z - Extent[2]) / MathF.Max(Extent[3] - Extent[2], 1e-6f);
        // Points outside the extent clamp to the edge, so they get the border height instead of
        // extrapolation.
        var gx = Math.Clamp(fx * (GridCols - 1), 0, GridCols - 1);
        var gz = Math.Clamp(fz * (GridRows - 1), 0, GridRows - 1);
        // Capping at GridCols - 2 keeps col + 1 valid. For example, with 5 columns and x on the
        // right edge, gx is 4, col becomes 3 and dx is 1, giving exactly the last column's height.
        var col = Math.Min((int)gx, GridCols - 2);
        var row = Math.Min((int)gz, GridRows - 2);
        // A one-column or one-row grid makes the cap -1; resetting to 0 gives dx of 0 and the
        // single line of values.
        if (col < 0) col = 0;
        if (row < 0) row = 0;
        var dx = gx - col;
        var dz = gz - row;
        var h00 = Height[row * GridCols + col];
        var h10 = Height[row * GridCols + Math.Min(col + 1, GridCols - 1)];
        var h01 = Height[Math.Min(row + 1, GridRows - 1) * GridCols + col];
        var h11 = Height[Math.Min(row + 1, GridRows - 1) * GridCols + Math.Min(col + 1, GridCols - 1)];
        return (h00 * (1 - dx) + h10 * dx) * (1 - dz) + (h01 * (1 - dx) + h11 * dx) * dz;
    }

    /// <summary>
    /// Build a small lattice where each node is the mean of the finite source pixels in a
    /// <paramref name="cellPx"/>-wide window around it, starting at the source extent origin.
    /// NaN source pixels are replaced by the optional <paramref name="nanFallback"/> sample,
    /// or by the default NaN fill when no fallback is given.
    /// </summary>
    public static TerrainGrid? FromCacheLattice(RasterCache.CacheData cache, int cellPx,
        Func<float, float, float>? nanFallback = null)
    {
        if (cache.Height == null || cellPx < 1) return null;
        var hasData = false;
        foreach (var h in cache.Height)
            if (float.IsFinite(h)) { hasData = true; break; }
        if (!hasData && nanFallback == null) return null;

        var srcRows = cache.Rows;
        var srcCols = cache.Cols;

        float[] filled;
        if (nanFallback == null)
        {
            filled = FillNanForDownsample(cache.Height, cache.Surface, srcRows, srcCols);
        }
        else
        {
            filled = (float[])cache.Height.Clone();
            var xMin = cache.Extent.Xmin;
            var zMin = cache.Extent.Zmin;
            var srcRes = cache.Resolution;
            for (var r = 0; r < srcRows; r++)
            for (var c = 0; c < srcCols; c++)
            {
                var i = r * srcCols + c;
                if (!float.IsFinite(filled[i]))
                    filled[i] = nanFallback(xMin + (c + 0.5f) * srcRes, zMin + (r + 0.5f) * srcRes);
            }
        }

        // Nodes sit at source indices 0, cellPx, 2*cellPx and so on, one past the last full step.
        // For example, 8 columns with cellPx 4 gives 3 nodes at 0, 4 and 8.
        var lCols = (srcCols + cellPx - 1) / cellPx + 1;
        var lRows = (srcRows + cellPx - 1) / cellPx + 1;
        var lHeight = new float[lRows * lCols];
        var lSurface = new byte[lRows * lCols];

        var halfCell = cellPx / 2;
        for (int lr = 0; lr < lRows; lr++)
        {
            var srcR = lr * cellPx;
            var r0 = Math.Max(0, srcR - halfCell);
            // The window spans halfCell either side, plus one more pixel when cellPx is odd. With
            // cellPx 3 the window is [srcC-1, srcC+2); the edge node at 8 above averages only
            // columns 6 and 7.
            var r1 = Math.Min(srcRows, srcR + halfCell + (cellPx & 1));
            for (int lc = 0; lc < lCols; lc++)
            {
                var srcC = lc * cellPx;
                var c0 = Math.Max(0, srcC - halfCell);
                var c1 = Math.Min(srcCols, srcC + halfCell + (cellPx & 1));
                double sum = 0;
                int n = 0;
                for (var r = r0; r < r1; r++)
                for (var c = c0; c < c1; c++)
                {
                    var v = filled[r * srcCols + c];
                    if (!float.IsFinite(v)) continue;
                    sum += v; n++;
                }
                // A window with no finite pixels, including one lying wholly past the source,
                // yields height 0.
                lHeight[lr * lCols + lc] = n > 0 ? (float)(sum / n) : 0f;
                // Surface comes from the single source pixel at the node, clamped to the last row
                // and column.
                lSurface[lr * lCols + lc] = cache.Surface[Math.Min(srcRows - 1, srcR) * srcCols + Math.Min(srcCols - 1, srcC)];
            }
        }

        var origin = cache.Extent.Xmin;
        var zOrigin = cache.Extent.Zmin;
        var lRes = cache.Resolution * cellPx;
        return new TerrainGrid
        {
            Height = lHeight,
            Surface = lSurface,
            Extent = [origin, origin + (lCols - 1) * lRes, zOrigin, zOrigin + (lRows - 1) * lRes],
            GridRows = lRows,
            GridCols = lCols,
            Resolution = lRes,
        };
    }

    private static float[] FillNanForDownsample(float[] height, byte[] surface, int rows, int cols)
    {
        var n = rows * cols;
        var filled = new float[n];
        // Requires height to hold at least rows * cols values.
        Array.Copy(height, filled, n);
        // Mean of known values in surface class 15 and median of all known values seed the fill.
        double sum = 0;
        var cnt = 0;
        var heights = new List<float>();
        for (var i = 0; i < n; i++)
        {
            if (!float.IsFinite(height[i])) continue;
            heights.Add(height[i]);
            if (surface[i] == SurfaceConstants.Water)
            {
                sum += height[i];
                cnt++;
            }
        }
        // Missing water cells take the mean finite water height, or 0 when there is none.
        var medExcl = cnt > 0 ? (float)(sum / cnt) : 0f;
        var medAll = 0f;
        // Picks index Count/2 of the sorted list, the upper middle value when the count is even.
        if (heights.Count > 0) { heights.Sort(); medAll = heights[heights.Count / 2]; }
        for (var i = 0; i < n; i++)
        {
            if (float.IsFinite(filled[i])) continue;
            filled[i] = surface[i] == SurfaceConstants.Water ? medExcl : medAll;
        }
        return filled;
    }
}
