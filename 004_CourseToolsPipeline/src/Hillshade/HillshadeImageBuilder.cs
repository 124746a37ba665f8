using OpenCvSharp;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;
using CourseTools.Pipeline.Models;
using CourseTools.Pipeline.Raster;

namespace CourseTools.Pipeline.Hillshade;

internal static class HillshadeImageBuilder
{
    private static readonly WebpEncoder LosslessWebp =
        new WebpEncoder { FileFormat = WebpFileFormatType.Lossless, Quality = 100, Method = SixLabors.ImageSharp.Formats.Webp.WebpEncodingMethod.Default };

    /// <summary>
    /// Builds a downscaled hillshade WebP with black shading and white highlights whose strength
    /// is carried in quantized alpha.
    /// Returns null if the raster has no valid height data.
    /// </summary>
    public static unsafe (byte[] Data, WorldBounds Extent)? Build(
        RasterCache.CacheData cache,
        int maxDim = 2048,
        int nLevels = 3)
    {
        if (cache.Height is null) return null;

        // A height raster without any finite value is treated the same as absent height.
        if (!cache.Height.Any(float.IsFinite)) return null;

        int rows = cache.Rows;
        int cols = cache.Cols;
        float origRes = cache.Resolution;

        float scale = (float)maxDim / Math.Max(rows, cols);
        int outRows, outCols;
        float outRes;
        float[] heightPadded;

        if (scale < 1f)
        {
            outCols = Math.Max(1, (int)(cols * scale));
            outRows = Math.Max(1, (int)(rows * scale));
            outRes  = origRes / scale;

            // Resize with AREA interpolation (best for downsampling) after filling NaN with mean
            var filled = FillNan(cache.Height, rows, cols);
            using var origMat = new Mat(rows, cols, MatType.CV_32FC1);
            fixed (float* src = filled)
                Buffer.MemoryCopy(src, origMat.DataPointer, rows * cols * 4L, rows * cols * 4L);

            using var resizedMat = new Mat();
            Cv2.Resize(origMat, resizedMat, new OpenCvSharp.Size(outCols, outRows), interpolation: InterpolationFlags.Area);

            heightPadded = new float[outRows * outCols];
            fixed (float* dst = heightPadded)
                Buffer.MemoryCopy(resizedMat.DataPointer, dst, heightPadded.Length * 4L, heightPadded.Length * 4L);
        }
        else
        {
            outRows = rows;
            outCols = cols;
            outRes  = origRes;
            heightPadded = (float[])cache.Height.Clone();
        }

        var heightMat = new Mat(outRows, outCols, MatType.CV_32FC1);
        try
        {
            fixed (float* src = heightPadded)
                Buffer.MemoryCopy(src, heightMat.DataPointer, heightPadded.Length * 4L, heightPadded.Length * 4L);

            using var shade   = HillshadeComputer.ComputeHillshade(heightMat, outRes);
            using var rgbaMat = HillshadeComputer.HillshadeToRgba(shade);

            Cv2.Flip(rgbaMat, rgbaMat, FlipMode.X);

            int pixelCount = outRows * outCols;
            var rgba = new byte[pixelCount * 4];
            fixed (byte* dstRgba = rgba)
                System.Buffer.MemoryCopy((void*)rgbaMat.DataPointer, dstRgba,
                    rgba.Length, rgba.Length);

            QuantizeAlpha(rgba, pixelCount, nLevels);
            var webpData = EncodeWebp(rgba, outCols, outRows);

            return (webpData, cache.Extent);
        }
        finally
        {
            heightMat.Dispose();
        }
    }

    private static byte[] EncodeWebp(byte[] rgba, int width, int height)
    {
        using var img = Image.LoadPixelData<SixLabors.ImageSharp.PixelFormats.Rgba32>(rgba, width, height);
        using var ms = new MemoryStream();
        img.SaveAsWebp(ms, LosslessWebp);
        return ms.ToArray();
    }

    /// <summary>
    /// Quantizes alpha into <paramref name="nLevels"/> discrete tonal levels, separately for dark and
    /// light pixels, relative to the largest alpha found on each side:
    ///   dark  (R &lt; 128)  →  RGB = 0,   A = round(a / maxDark  * (n-1)) / (n-1) * maxDark
    ///   light (R &gt;= 128) →  RGB = 255, A = round(a / maxLight * (n-1)) / (n-1) * maxLight
    /// Fully transparent pixels are left untouched; quantized alpha never drops below 1.
    /// </summary>
    private static void QuantizeAlpha(byte[] rgba, int pixels, int nLevels)
    {
        float maxDark = 0f, minLight = 0f;
        for (int i = 0; i < pixels; i++)
        {
            int p = i * 4;
            byte a = rgba[p + 3];
            if (a == 0) continue;
            if (rgba[p] < 128) maxDark  = Math.Max(maxDark,  a);
            else               minLight = Math.Max(minLight, a);
        }
        for (int i = 0; i < pixels; i++)
        {
            int p = i * 4;
            byte a = rgba[p + 3];
            if (a == 0) continue;
            if (rgba[p] < 128)
            {
                float dark = MathF.Round(a / maxDark * (nLevels - 1)) / (nLevels - 1) * maxDark;
                rgba[p] = rgba[p+1] = rgba[p+2] = 0;
                rgba[p+3] = (byte)Math.Clamp(dark, 1f, 255f);
            }
            else
            {
                float light = MathF.Round(a / minLight * (nLevels - 1)) / (nLevels - 1) * minLight;
                rgba[p] = rgba[p+1] = rgba[p+2] = 255;
                rgba[p+3] = (byte)Math.Clamp(light, 1f, 255f);
            }
        }
    }

    private static float[] FillNan(float[] height, int rows, int cols)
    {
        var result = new float[height.Length];
        float sum = 0f;
        int cnt = 0;

        for (int i = 0; i < height.Length; i++)
        {
            result[i] = height[i];
            if (float.IsFinite(height[i])) { sum += height[i]; cnt++; }
        }

        float mean = cnt > 0 ? sum / cnt : 0f;
        for (int i = 0; i < result.Length; i++)
            if (!float.IsFinite(result[i])) result[i] = mean;

        return result;
    }
}
