using System.Numerics;
using CourseTools.Core.Constants;
using OpenCvSharp;

namespace CourseTools.Pipeline.Rendering;

/// <summary>
/// Bakes sun shadows onto terrain using height-profile ray comparison.
/// Works on any raster: rasterize surfaces → bake shadows → use as base hillshade.
///
/// Algorithm: for each pixel, walk toward the sun. At each step, check if the
/// ground has risen above the expected light plane. This is O(rows × cols × steps)
/// with O(1) per step (simple height comparison).
/// </summary>
public static class ShadowBaker
{
    /// <summary>
    /// Compute a shadow intensity raster (0=full shadow, 1=full light).
    /// </summary>
    /// <param name="height">Ground height grid (rows × cols)</param>
    /// <param name="rows">Grid rows</param>
    /// <param name="cols">Grid columns</param>
    /// <param name="zFactor">Height exaggeration factor</param>
    /// <param name="cellX">World size of one cell in X direction</param>
    /// <param name="cellZ">World size of one cell in Z direction</param>
    /// <param name="maxSteps">Maximum shadow ray steps per pixel</param>
    /// <returns>Shadow intensity (0=shadowed, 1=lit) as a grid</returns>
    public static float[] BakeTerrainShadows(float[] height, int rows, int cols, float zFactor,
        float cellX, float cellZ, float[]? extent = null, float[]? treeInstances = null,
        int maxSteps = 120)
    {
        var dir = ViewerConstants.SunDirection3D();
        var total = rows * cols;
        var shadowed = new float[total];

        var ground = new float[total];
        for (int i = 0; i < total; i++)
            ground[i] = height[i] * zFactor;

        // Shadow-casting surface = ground, with tree crowns painted on.
        var surface = new float[total];
        Array.Copy(ground, surface, total);
        bool haveTrees = treeInstances is { Length: >= 5 } && extent is not null;
        if (haveTrees)
            PaintTreeTops(surface, ground, rows, cols, extent!, treeInstances!, zFactor);

        // Sun direction in grid space.
        float sx = dir.X, sy = dir.Y, sz = dir.Z;

        // The sun has no grid-plane component: the light is vertical here.
        float horizLen = MathF.Sqrt(sx * sx + sz * sz);
        if (horizLen < 1e-6f)
        {
            Array.Fill(shadowed, 1f);
            return shadowed;
        }

        float dirX = -sx / horizLen; // column direction toward sun
        float dirZ = -sz / horizLen; // row direction toward sun
        float tanAlt = sy / horizLen;

        // World distance travelled per grid step
        float distPerStep = MathF.Sqrt(dirX * cellX * dirX * cellX + dirZ * cellZ * dirZ * cellZ);

        // Sweep shadow casters in step order: shift the surface by k·dir and keep
        // the running max. maxH(p) after k steps is the max surface height along
        // p + k·dir, lowered by the light plane's rise over k steps.
        var maxShadowH = new float[total];
        Array.Fill(maxShadowH, float.NegativeInfinity);
        TraceShadows(surface, maxShadowH, rows, cols, dirX, dirZ, distPerStep, tanAlt, maxSteps);

        // Convert to shadow intensity
        float normDist = MathF.Max(zFactor * 0.3f, 0.5f);
        for (int i = 0; i < total; i++)
        {
            float diff = ground[i] - maxShadowH[i];
            shadowed[i] = Math.Clamp(diff / normDist, 0f, 1f);
        }

        if (haveTrees)
        {
            // Second pass: terrain-only shadows. Where only trees shade the
            // ground, lift it toward a soft-shadow floor.
            var maxTreeH = new float[total];
            Array.Fill(maxTreeH, float.NegativeInfinity);
            TraceShadows(ground, maxTreeH, rows, cols, dirX, dirZ, distPerStep, tanAlt, maxSteps);
            for (int i = 0; i < total; i++)
            {
                float tree = Math.Clamp((ground[i] - maxTreeH[i]) / normDist, 0f, 1f);
                if (tree > shadowed[i] && shadowed[i] < 0.55f)
                    shadowed[i] = shadowed[i] * 0.4f + 0.33f;
            }
        }
        return shadowed;
    }

    /// <summary>For each lateral shift k, takes the surface height over the
    /// inside-grid intersection with h[p + k·dir] and folds it into maxShadowH.</summary>
    private static void TraceShadows(float[] h, float[] maxShadowH, int rows, int cols,
        float stepCol, float stepRow, float stepDist, float tanAlt, int maxSteps)
    {
        for (int k = 1; k <= maxSteps; k++)
        {
            int dc = (int)MathF.Round(k * stepCol);
            int drow = (int)MathF.Round(k * stepRow);

            // Stop once the offset leaves the grid.
            if (Math.Abs(dc) >= cols || Math.Abs(drow) >= rows)
                break;

            float dropRate = k * stepDist * tanAlt;

            // Rows where p + k·drow is in range are [max(0,-drow), min(rows,rows-drow));
            // within them columns where p + k·dc is in range are [max(0,-dc), min(cols,cols-dc)).
            int rowStart = Math.Max(0, -drow);
            int rowEnd = Math.Min(rows, rows - drow);
            int colStart = Math.Max(0, -dc);
            int colEnd = Math.Min(cols, cols - dc);

            int rowCount = rowEnd - rowStart;
            int colCount = colEnd - colStart;
            if (rowCount <= 0 || colCount <= 0) continue;

            int srcRowBase = Math.Max(0, drow);
            int srcColBase = Math.Max(0, dc);

            for (int r = 0; r < rowCount; r++)
            {
                int src = (rowStart + r) * cols;
                int dst = (srcRowBase + r) * cols;

                for (int cIdx = 0; cIdx < colCount; cIdx++)
                {
                    float val = h[src + colStart + cIdx] - dropRate;
                    int dstIdx = dst + srcColBase + cIdx;
                    if (val > maxShadowH[dstIdx])
                        maxShadowH[dstIdx] = val;
                }
            }
        }
    }

    /// <summary>Rasterizes tree crowns as filled circles and max-folds them into
    /// the shadow-casting surface.</summary>
    private static unsafe void PaintTreeTops(float[] h, float[] ground, int rows, int cols,
        float[] extent, float[] treeInstances, float zFactor)
    {
        float minX = extent[0], maxX = extent[1];
        float minZ = extent[2], maxZ = extent[3];
        float cellSize = ((maxX - minX) / Math.Max(cols - 1, 1)
                        + (maxZ - minZ) / Math.Max(rows - 1, 1)) * 0.5f;

        using var top = new Mat(rows, cols, MatType.CV_32FC1, Scalar.All(0));
        int count = treeInstances.Length / 6;
        var topPtr = (float*)top.DataPointer;
        for (int t = 0; t < count; t++)
        {
            float tx = treeInstances[t * 6], tz = treeInstances[t * 6 + 2];
            float cr = treeInstances[t * 6 + 3], th = treeInstances[t * 6 + 4];
            int col = Math.Clamp((int)((tx - minX) / (maxX - minX) * (cols - 1)), 0, cols - 1);
            int row = Math.Clamp((int)((tz - minZ) / (maxZ - minZ) * (rows - 1)), 0, rows - 1);
            float groundH = ground[row * cols + col] + th;
            int radius = Math.Max(1, (int)(cr / cellSize));
            Cv2.Circle(top, new OpenCvSharp.Point(col, row), radius,
                new Scalar(groundH), -1);
        }
        for (int i = 0; i < rows * cols; i++)
            if (topPtr[i] > h[i]) h[i] = topPtr[i];
    }
}
