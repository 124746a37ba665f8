using System.Numerics;
using CourseTools.Core.Constants;
using CourseTools.Pipeline;
using CourseTools.Pipeline.Models;
using CourseTools.Pipeline.Raster;
using OpenCvSharp;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Cv2 = OpenCvSharp.Cv2;

namespace CourseTools.Pipeline.Rendering;

/// <summary>
/// Builds all terrain textures: raw height, surface colour, SID and shadow.
/// </summary>
public static class TerrainTextureBuilder
{
    private static readonly Lazy<(FontFamily, FontStyle)> _attributionFont = new(() =>
    {
        if (SystemFonts.TryGet("Segoe UI Semibold", out var seguisb))
            return (seguisb, FontStyle.Regular);
        if (SystemFonts.TryGet("Segoe UI", out var segoeUi))
            return (segoeUi, FontStyle.Bold);
        foreach (var name in new[] { "Arial", "Liberation Sans", "DejaVu Sans" })
            if (SystemFonts.TryGet(name, out var f)) return (f, FontStyle.Bold);
        return (SystemFonts.Families.First(), FontStyle.Bold);
    });

    /// <summary>
    /// Renders a bottom-right attribution watermark into the BGR surface
    /// image: black text with a white outline. The SID / height / shadow
    /// textures are never touched.
    /// </summary>
    private static void PaintWatermark(byte[] bgr, int width, int height, string text, float fontPx)
    {
        var (family, style) = _attributionFont.Value;
        var font = family.CreateFont(fontPx, style);

        var pad = Math.Max(8, (int)Math.Round(fontPx * 0.5f));

        // White outline drawn first, black fill on top.
        var haloWidth = fontPx * 0.18f;

        using var img = Image.LoadPixelData<Bgr24>(bgr, width, height);
        img.Mutate(ctx =>
        {
            var options = new RichTextOptions(font)
            {
                Origin = new SixLabors.ImageSharp.PointF(width - pad, height - pad),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            ctx.DrawText(
                options,
                text,
                Pens.Solid(Color.White, haloWidth));
            ctx.DrawText(options, text, Color.Black);
        });
        img.CopyPixelDataTo(bgr);
    }

    // ------------------------------------------------------------------
    // Full build
    // ------------------------------------------------------------------

    // Fraction of the world's shorter side used as the watermark font size
    // (in world units, converted to texture pixels at paint time).
    public const float WatermarkWorldFraction = 0.015f;

    public sealed record TerrainTextures(
        byte[] HeightRaw, byte[] SurfaceImage, byte[] SidImage, byte[] ShadowImage);

    /// <summary>
    /// Builds all terrain textures.
    ///
    /// Surface/SID textures honour the world aspect ratio: the dominant axis
    /// is capped at <paramref name="surfaceMaxDim"/>, the other scales
    /// proportionally.
    ///
    /// <para>
    /// The surface mask comes from <paramref name="vectorData"/> when given,
    /// otherwise from <paramref name="terrain"/>'s own <c>Surface</c> grid.
    /// <paramref name="fallbackRaster"/> is overlaid on the vector path only
    /// where the primary mask left a pixel at the no-data sentinel (255).
    /// </para>
    /// <para>
    /// <paramref name="watermarkText"/>, when non-empty, is painted into the
    /// Surface (BGR) image only, bottom-right, black with a white halo, before
    /// WebP encoding.
    /// </para>
    /// </summary>
    public static unsafe TerrainTextures Build(
        TerrainGrid terrain,
        VectorizedRaster? vectorData     = null,
        int              surfaceMaxDim   = 8192,
        int              shadowMaxDim    = 2048,
        float            zFactor         = 1f,
        float[]?         treeInstances   = null,
        int              seamFillPasses  = 5,
        int              chaikinIterations = 2,
        byte[]?          fallbackRaster  = null,
        int              fallbackRasterRows = 0,
        int              fallbackRasterCols = 0,
        string?          watermarkText   = null)
    {
        var timer = PipelineProfiler.Start();

        // =============================================================
        // Height — matches input grid resolution (no upscale, no blur).
        // Non-finite cells (NaN / ±Inf) are replaced with 0.
        // =============================================================
        var heightData = (float[])terrain.Height.Clone();
        for (var i = 0; i < heightData.Length; i++)
            if (!float.IsFinite(heightData[i])) heightData[i] = 0f;
        var heightRaw  = new byte[heightData.Length * 4];
        Buffer.BlockCopy(heightData, 0, heightRaw, 0, heightRaw.Length);

        var xmin = terrain.Extent[0];
        var xmax = terrain.Extent[1];
        var zmin = terrain.Extent[2];
        var zmax = terrain.Extent[3];

        var w = xmax - xmin;
        var h = zmax - zmin;
        var aspect = w > 0 ? h / w : 1f;

        // Fit within the surfaceMaxDim cap. The dominant axis honours the cap;
        // the minor axis scales proportionally.
        int texW, texH;                          // BGR / SID (surface)
        if (w >= h)
        {
            texW = surfaceMaxDim;
            texH = Math.Max(1, (int)(surfaceMaxDim * aspect));
        }
        else
        {
            texH = surfaceMaxDim;
            texW = Math.Max(1, (int)(surfaceMaxDim / aspect));
        }

        var sidRows  = texH * 2;
        var sidCols  = texW * 2;

        PipelineProfiler.Log("    height raw bytes", timer);
        timer.Restart();

        // =============================================================
        // Surface — rasterized at 2× the texture size.
        // =============================================================
        Mat surfaceFinal;                        // 8UC1, 2× texture size

        if (vectorData != null)
        {
            var bigMat = RasterizeVectorSurfacesToMat(
                vectorData, sidRows, sidCols, xmin, zmin, w, h,
                chaikinIterations);
            SurfaceRasterizer.FillNoDataSeams(bigMat, seamFillPasses, 2);

            if (fallbackRaster != null
                && fallbackRasterRows > 0 && fallbackRasterCols > 0)
            {
                using var fb = new Mat(fallbackRasterRows, fallbackRasterCols,
                    MatType.CV_8UC1);
                fixed (byte* p = fallbackRaster)
                    Buffer.MemoryCopy(p, (void*)fb.DataPointer,
                                      fallbackRaster.Length, fallbackRaster.Length);

                // Nearest, not Linear: the overlay is a discrete surface-id
                // mask, and Linear filtering would invent intermediate ids
                // along every edge.
                using var scaled = new Mat();
                Cv2.Resize(fb, scaled, new OpenCvSharp.Size(sidCols, sidRows), 0, 0,
                    InterpolationFlags.Nearest);

                // Overlay only where the primary mask left a pixel at the
                // no-data sentinel — geometry is left exactly as the primary
                // mask defined it.
                using var unset = new Mat();
                Cv2.Compare(bigMat, new OpenCvSharp.Scalar(255), unset, CmpTypes.EQ);
                scaled.CopyTo(bigMat, unset);
            }

            surfaceFinal = bigMat;
        }
        else
        {
            // Direct upscale of the 8UC1 surface.
            surfaceFinal = new Mat(terrain.GridRows, terrain.GridCols, MatType.CV_8UC1);
            fixed (byte* p = terrain.Surface)
                Buffer.MemoryCopy(p, (void*)surfaceFinal.DataPointer,
                                  terrain.Surface.Length, terrain.Surface.Length);

            var big = new Mat();
            Cv2.Resize(surfaceFinal, big,
                new OpenCvSharp.Size(sidCols, sidRows),
                0, 0, InterpolationFlags.Nearest);
            surfaceFinal.Dispose();
            surfaceFinal = big;
        }
        PipelineProfiler.Log("    surface rasterized", timer);
        timer.Restart();

        // =============================================================
        // Surface colour (area-downsampled) and SID (nearest-downsampled)
        // at texture size.
        // =============================================================
        byte[] surfaceRgb;
        byte[] sidGray;
        try
        {
            using (var bgrBig = new Mat(sidRows, sidCols, MatType.CV_8UC3))
            {
                FillSurfaceColorMat(surfaceFinal, bgrBig, sidRows, sidCols);
                using var bgrSmall = new Mat();
                Cv2.Resize(bgrBig, bgrSmall, new OpenCvSharp.Size(texW, texH),
                    0, 0, InterpolationFlags.Area);
                surfaceRgb = new byte[texH * texW * 3];
                fixed (byte* p = surfaceRgb)
                    Buffer.MemoryCopy((void*)bgrSmall.DataPointer, p,
                                      surfaceRgb.Length, surfaceRgb.Length);
            }

            using var sidSmall = new Mat();
            Cv2.Resize(surfaceFinal, sidSmall, new OpenCvSharp.Size(texW, texH),
                0, 0, InterpolationFlags.Nearest);
            sidGray = new byte[texH * texW];
            fixed (byte* p = sidGray)
                Buffer.MemoryCopy((void*)sidSmall.DataPointer, p,
                                  sidGray.Length, sidGray.Length);
        }
        finally
        {
            surfaceFinal.Dispose();
        }
        PipelineProfiler.Log("    rgb+sid built", timer);
        timer.Restart();

        // Flip vertically
        using (var surfaceMat = Mat.FromPixelData(texH, texW, MatType.CV_8UC3, surfaceRgb, 0))
            Cv2.Flip(surfaceMat, surfaceMat, OpenCvSharp.FlipMode.X);

        // Also flip the SID image
        using (var sidMat = Mat.FromPixelData(texH, texW, MatType.CV_8UC1, sidGray, 0))
            Cv2.Flip(sidMat, sidMat, OpenCvSharp.FlipMode.X);

        // Write watermark onto surface image BEFORE WebP. The font size is a
        // fraction of the world's shorter side (at least 0.8 world units),
        // converted to texture pixels.
        if (!string.IsNullOrEmpty(watermarkText))
        {
            float watermarkFontPx = MathF.Max(MathF.Min(w, h) * WatermarkWorldFraction, 0.8f)
                                    * texW / MathF.Max(w, 0.01f);
            PaintWatermark(surfaceRgb, texW, texH, watermarkText, watermarkFontPx);
        }

        var surfaceRgbWebp = EncodeRgbWebp(surfaceRgb, texH, texW);
        surfaceRgb = null!;
        PipelineProfiler.Log("    surface webp encoded", timer);
        timer.Restart();

        // Grayscale WebP for SID
        var sidWebp = EncodeGrayscaleWebp(sidGray, texH, texW);
        sidGray = null!;
        PipelineProfiler.Log("    sid webp encoded", timer);
        timer.Restart();

        // =============================================================
        // Shadow — baked on the height grid, linearly upscaled when the grid
        // is smaller than the shadow cap.
        // =============================================================
        var shadowScale = Math.Max(1, Math.Min(shadowMaxDim, surfaceMaxDim) / Math.Max(terrain.GridRows, terrain.GridCols));
        int shadowRows, shadowCols;
        float[] shadowHeight;
        if (shadowScale > 1)
        {
            shadowRows = terrain.GridRows * shadowScale;
            shadowCols = terrain.GridCols * shadowScale;
            shadowHeight = ResizeHeightLinear(heightData, terrain.GridRows,
                                               terrain.GridCols, shadowRows, shadowCols);
        }
        else
        {
            shadowRows = terrain.GridRows;
            shadowCols = terrain.GridCols;
            shadowHeight = heightData;
        }

        // Cell size = world span ÷ (cells - 1).
        var shadowDxRes = (xmax - xmin) / Math.Max(shadowCols - 1, 1);
        var shadowDyRes = (zmax - zmin) / Math.Max(shadowRows - 1, 1);

        var shadows = ShadowBaker.BakeTerrainShadows(
            shadowHeight, shadowRows, shadowCols, zFactor,
            shadowDxRes, shadowDyRes, terrain.Extent, treeInstances, 120);
        PipelineProfiler.Log("    shadows baked", timer);

        timer.Restart();
        var shadowBytes = new byte[shadows.Length];
        for (var i = 0; i < shadows.Length; i++)
            shadowBytes[i] = (byte)Math.Clamp(shadows[i] * 255, 0f, 255f);

        using var shadowMat = Mat.FromPixelData(shadowRows, shadowCols, MatType.CV_8UC1,
                                                  shadowBytes, 0);
        Cv2.Flip(shadowMat, shadowMat, OpenCvSharp.FlipMode.X);
        var shadowWebp = EncodeGrayscaleWebp(shadowBytes, shadowRows, shadowCols);
        PipelineProfiler.Log("    shadow webp encoded", timer);

        return new TerrainTextures(heightRaw, surfaceRgbWebp, sidWebp, shadowWebp);
    }

    // ------------------------------------------------------------------
    // Vector surface rasterization
    // Draws filled polygons into a single-channel byte Mat.
    // ------------------------------------------------------------------

    private static Mat RasterizeVectorSurfacesToMat(
        VectorizedRaster vectorData,
        int              rows,
        int              cols,
        float            xmin, float zmin, float w, float h,
        int              chaikinIterations = 2)
    {
        var mat = new Mat(rows, cols, MatType.CV_8UC1, new OpenCvSharp.Scalar(255));

        // Build a dictionary for fast id lookup
        var surfDict = vectorData.Surfaces.ToDictionary(s => s.Id);

        // Draw in priority order (low → high)
        foreach (var id in SurfaceConstants.Priority)
        {
            if (id is 17 or 21) continue;

            if (!surfDict.TryGetValue(id, out var vs)) continue;

            foreach (var polygon in vs.Polygons)
            {
                if (polygon.Outer.Count < 3) continue;

                var contours = new List<OpenCvSharp.Point[]>();
                contours.Add(RingToPixels(polygon.Outer, xmin, zmin, w, h,
                    cols, rows, chaikinIterations));

                foreach (var hole in polygon.Holes.Where(hole => hole.Count >= 3))
                    contours.Add(RingToPixels(hole, xmin, zmin, w, h, cols, rows,
                        chaikinIterations));

                // hierarchy[0] = external contour (outer ring).
                // All subsequent entries are holes — children of 0.
                var hier = new HierarchyIndex[contours.Count];
                hier[0] = new HierarchyIndex { Next = -1, Previous = -1,
                                               Child = contours.Count > 1 ? 1 : -1, Parent = -1 };
                for (int hi = 1; hi < contours.Count; hi++)
                    hier[hi] = new HierarchyIndex { Next = hi + 1 < contours.Count ? hi + 1 : -1,
                                                     Previous = hi > 1 ? hi - 1 : -1,
                                                     Child = -1, Parent = 0 };
                Cv2.DrawContours(mat, contours, -1, new OpenCvSharp.Scalar(id), -1,
                    hierarchy: hier);
            }
        }

        return mat;
    }

    private static OpenCvSharp.Point[] RingToPixels(List<float[]> ring, float xmin, float zmin,
                                                 float w,  float h, int cols, int rows,
                                                 int chaikinIterations = 2)
    {
        // Smooth the ring before pixel quantization → polygon boundaries
        // look organic at any texture resolution.
        var smoothed = ChaikinSmooth(ring, chaikinIterations);
        var pts = new OpenCvSharp.Point[smoothed.Count];
        for (int i = 0; i < smoothed.Count; i++)
        {
            var px = (int)((smoothed[i][0] - xmin) / w * (cols - 1));
            var pz = (int)((smoothed[i][1] - zmin) / h * (rows - 1));
            pts[i] = new OpenCvSharp.Point(px, pz);
        }
        return pts;
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Chaikin's corner-cutting smoothing.  Each iteration replaces every
    /// segment with its 0.25/0.75 points, doubling vertices while
    /// pulling polygon boundaries toward curved shapes.
    /// Wrapping is natural — the last pt connects to the first.
    /// </summary>
    private static List<float[]> ChaikinSmooth(List<float[]> pts, int iterations = 2)
    {
        var curr = pts;
        for (int it = 0; it < iterations; it++)
        {
            if (curr.Count < 3) break;
            int n = curr.Count;
            var next = new List<float[]>(n * 2);
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                next.Add(new[] {
                    0.75f * curr[i][0] + 0.25f * curr[j][0],
                    0.75f * curr[i][1] + 0.25f * curr[j][1],
                });
                next.Add(new[] {
                    0.25f * curr[i][0] + 0.75f * curr[j][0],
                    0.25f * curr[i][1] + 0.75f * curr[j][1],
                });
            }
            curr = next;
        }
        return curr;
    }

    /// <summary>
    /// Map surface ids to BGR colours.  <c>255</c> (no data) gets a fallback
    /// green, ids within the palette their palette colour, anything else grey.
    /// Works directly on the Mat buffers.
    /// </summary>
    private static unsafe void FillSurfaceColorMat(Mat sidMat, Mat bgrMat, int rows, int cols)
    {
        var total = rows * cols;
        var ss = (byte*)sidMat.DataPointer;
        var bb = (byte*)bgrMat.DataPointer;
        for (int i = 0; i < total; i++)
        {
            var cid = ss[i];
            int o = i * 3;
            if (cid == 255) { bb[o] = 90; bb[o+1] = 140; bb[o+2] = 115; }
            else if (cid < SurfaceConstants.Colors.Length)
            {
                var (r, g, b) = SurfaceConstants.Colors[cid];
                bb[o] = b; bb[o+1] = g; bb[o+2] = r;
            }
            else { bb[o] = 128; bb[o+1] = 128; bb[o+2] = 128; }
        }
    }

    private static unsafe float[] ResizeHeightLinear(float[] height, int srcRows, int srcCols,
                                                      int dstRows, int dstCols)
    {
        using var src = new Mat(srcRows, srcCols, MatType.CV_32FC1);
        fixed (float* p = height)
            Buffer.MemoryCopy(p, (void*)src.DataPointer,
                              height.Length * 4L, height.Length * 4L);

        using var dst = new Mat();
        Cv2.Resize(src, dst, new OpenCvSharp.Size(dstCols, dstRows), 0, 0,
            InterpolationFlags.Linear);

        var result = new float[dstRows * dstCols];
        fixed (float* p = result)
            Buffer.MemoryCopy((void*)dst.DataPointer, p,
                              result.Length * 4L, result.Length * 4L);
        return result;
    }

    private static unsafe byte[] EncodeRgbWebp(byte[] rgb, int rows, int cols)
    {
        using var mat = new Mat(rows, cols, MatType.CV_8UC3);
        fixed (byte* p = rgb)
            Buffer.MemoryCopy(p, (void*)mat.DataPointer, rgb.Length, rgb.Length);

        // Quality above 100 selects lossless WebP.
        Cv2.ImEncode(".webp", mat, out var encoded,
            new[] { (int)ImwriteFlags.WebPQuality, 101 });
        return encoded;
    }

    private static unsafe byte[] EncodeGrayscaleWebp(byte[] data, int rows, int cols)
    {
        using var mat = new Mat(rows, cols, MatType.CV_8UC1);
        fixed (byte* p = data)
            Buffer.MemoryCopy(p, (void*)mat.DataPointer, data.Length, data.Length);

        // Quality above 100 selects lossless WebP.
        Cv2.ImEncode(".webp", mat, out var encoded,
            new[] { (int)ImwriteFlags.WebPQuality, 101 });
        return encoded;
    }
}
