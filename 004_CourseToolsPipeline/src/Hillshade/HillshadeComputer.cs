using OpenCvSharp;

namespace CourseTools.Pipeline.Hillshade;

public static class HillshadeComputer
{
    /// <summary>
    /// Computes Horn's 8-neighbour hillshade from a float32 height raster.
    /// Returns a CV_32FC1 Mat where 1.0 = fully lit, 0.0 = fully in shadow.
    /// NaN regions (outside terrain footprint) are preserved as NaN in the output.
    /// <para>
    /// Horn's method derives the gradient (dz/dx, dz/dy) from a 3×3 window centred on each
    /// pixel, then dots it against the sun direction vector to produce a 0–1 illumination value.
    /// Azimuth uses the compass convention (0 = north, clockwise); altitude is elevation above
    /// the horizon — higher values cast shorter shadows and give a flatter appearance.
    /// </para>
    /// </summary>
    /// <param name="height">CV_32FC1 height raster; NaN pixels are filled with the median height for gradient purposes.</param>
    /// <param name="resolution">World-space distance between adjacent grid cells in metres.</param>
    /// <param name="azimuthDeg">Sun azimuth in degrees, compass convention (0 = north, 90 = east).</param>
    /// <param name="altitudeDeg">Sun altitude in degrees above the horizon.</param>
    /// <param name="zFactor">Vertical exaggeration. 1.0 produces geographically correct relief; higher values emphasise terrain detail. Default 1.8.</param>
    /// <returns>CV_32FC1 shade raster with values in [0, 1]; NaN where the source height was NaN.</returns>
    public static unsafe Mat ComputeHillshade(
        Mat height, float resolution,
        float azimuthDeg = 315f,
        float altitudeDeg = 70f,
        float zFactor = 1.8f)
    {
        int rows = height.Rows;
        int cols = height.Cols;

        // Convert the composite zFactor*resolution factor into the precomputed divisor used in the
        // Horn formula: dz/dx = (z[right] - z[left]) / (2 * resolution). Absorbing zFactor here
        // avoids multiplying it in the inner loop, which runs over every pixel.
        float scale = zFactor / (2f * resolution);

        // Flood-fill NaN regions with the median height so Horn remains defined at edges without
        // artefacts at the terrain footprint boundary. The NaN mask is retained to restore NaN in
        // the output.
        Mat nanMask;
        var padded = FillNaN(height, out nanMask);


        // Convert compass azimuth (0 = north, clockwise) to a math angle measured
        // from the +x axis counter-clockwise. The lit dot product collapses to
        // sin(alt)*cos(slope) + cos(alt)*sin(slope)*cos(az - aspect), with the slope-independent
        // factors precomputed as (p, s).
        float azRad = float.DegreesToRadians(360f - azimuthDeg + 90f);
        float altRad = float.DegreesToRadians(altitudeDeg);
        float p = MathF.Sin(altRad);
        float s = MathF.Cos(altRad);

        var output = new Mat(rows, cols, MatType.CV_32FC1);
        float* inPtr = (float*)padded.DataPointer;
        float* outPtr = (float*)output.DataPointer;
        bool* nPtr = (bool*)nanMask.DataPointer;

        // Hand-rolled double loop over raw pointers to avoid per-pixel indexer overhead.
        // Neighbours are clamped to the raster at the borders.
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                int idx = r * cols + c;
                if (nPtr[idx]) { outPtr[idx] = float.NaN; continue; }
                int cL = c > 0 ? c - 1 : c;
                int cR = c < cols - 1 ? c + 1 : c;
                int rU = r > 0 ? r - 1 : r;
                int rD = r < rows - 1 ? r + 1 : r;

                float dzdx = (inPtr[r * cols + cR] - inPtr[r * cols + cL]) * scale;
                float dzdy = (inPtr[rD * cols + c] - inPtr[rU * cols + c]) * scale;

                // slope = atan(sqrt(dzdx² + dzdy²)) is the gradient magnitude measured as a ramp angle
                // (0 = flat, PI/2 = vertical). aspect is the downhill bearing derived from
                // (dzdx, dzdy); note the (dzdy, -dzdx) ordering.
                float slope = MathF.Atan(MathF.Sqrt(dzdx * dzdx + dzdy * dzdy));
                float aspect = MathF.Atan2(dzdy, -dzdx);

                float cosI = p * MathF.Cos(slope) + s * MathF.Sin(slope) * MathF.Cos(azRad - aspect);
                outPtr[idx] = Math.Clamp(cosI, 0f, 1f);
            }
        }

        padded.Dispose();
        nanMask.Dispose();
        return output;
    }

    /// <summary>
    /// Converts a CV_32FC1 hillshade to an RGBA raster by comparing each pixel with the shade of flat
    /// ground (the sine of the sun altitude). Darker pixels become black and brighter pixels white, with
    /// the difference driving opacity. NaN pixels (outside terrain footprint) are written as (0, 0, 0, 0).
    /// <para>
    /// The difference δ is rescaled per side to [-1, 1]; negative δ → A = −δ×maxDarken×255,
    /// positive δ → A = δ×maxLighten×255. Pixels exactly at the flat-ground shade stay transparent.
    /// </para>
    /// </summary>
    /// <param name="shade">CV_32FC1 raw hillshade in [0, 1]; NaN pixels are written as transparent.</param>
    /// <param name="maxDarken">Opacity fraction reached by the darkest pixels.</param>
    /// <param name="maxLighten">Opacity fraction reached by the brightest pixels.</param>
    /// <param name="altitudeDeg">Sun altitude in degrees used for the flat-ground reference.</param>
    public static unsafe Mat HillshadeToRgba(
        Mat shade,
        float maxDarken = 0.38f,
        float maxLighten = 0.22f,
        float altitudeDeg = 70f)
    {
        int rows = shade.Rows, cols = shade.Cols;

        float skadis = MathF.Sin(float.DegreesToRadians(altitudeDeg));
        var output = new Mat(rows, cols, MatType.CV_8UC4, Scalar.All(0));
        float* inPtr = (float*)shade.DataPointer;
        byte* outPtr = output.DataPointer; // 4-byte RGBA stride, row-major (matches OpenCV CV_8UC4)

        for (int i = 0; i < rows * cols; i++)
        {
            float cosZ = inPtr[i];
            int pos = i * 4;
            if (!float.IsFinite(cosZ))
            {
                outPtr[pos] = outPtr[pos + 1] = outPtr[pos + 2] = outPtr[pos + 3] = 0;
                continue;
            }

            // δ = shade − skadis, where skadis is the shade of flat ground. Negative → darker than
            // flat ground; positive → brighter, indicating a sunward-facing slope.
            float delta = Math.Clamp(cosZ - skadis, -1f, 1f);

            // Rescale each side so the fade spans the full half-range rather than just 0→1.
            delta = delta < 0f ? delta / skadis : delta / (1f - skadis);

            if (delta < 0f)
            {
                outPtr[pos]     = 0;
                outPtr[pos + 1] = 0;
                outPtr[pos + 2] = 0;
                outPtr[pos + 3] = (byte)Math.Clamp(-delta * maxDarken * 255f, 0, 255);
            }
            else if (delta > 0f)
            {
                outPtr[pos]     = 255;
                outPtr[pos + 1] = 255;
                outPtr[pos + 2] = 255;
                outPtr[pos + 3] = (byte)Math.Clamp(delta * maxLighten * 255f, 0, 255);
            }
        }

        return output;
    }


    /// <summary>
    /// Flood-fills NaN pixels with the median value of all finite pixels and outputs a boolean mask
    /// ({0,1} uint8) of the original NaN positions through <paramref name="nanMask"/>. Used to avoid sharp
    /// elevation discontinuities at the terrain footprint boundary that would produce spurious hillshade gradients.
    /// The original height array is never mutated; a filled clone is returned.
    /// </summary>
    private static unsafe Mat FillNaN(Mat height, out Mat nanMask)
    {
        int rows = height.Rows, cols = height.Cols;
        int pixels = rows * cols;
        nanMask = new Mat(rows, cols, MatType.CV_8UC1);

        var filled = height.Clone();
        float* fPtr = (float*)filled.DataPointer;
        bool* nPtr = (bool*)nanMask.DataPointer;

        var finiteValues = new List<float>(pixels);
        for (int i = 0; i < pixels; i++)
        {
            float val = fPtr[i];
            if (float.IsFinite(val))
            {
                nPtr[i] = false;
                finiteValues.Add(val);
            }
            else
            {
                nPtr[i] = true;
            }
        }

        float fill = 0f;
        if (finiteValues.Count > 0)
        {
            finiteValues.Sort();
            fill = finiteValues[finiteValues.Count / 2]; // median
        }

        for (int i = 0; i < pixels; i++)
        {
            if (nPtr[i]) fPtr[i] = fill;
        }

        return filled;
    }
}
