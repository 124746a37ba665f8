namespace RenriVex.Core.Imaging;
/// <summary>Frame photometry on Mono8 image bytes: a 0/1 mask is closed and opened, labelled into
/// discs (tall fused blobs split at their thin rows), and each disc is measured against a per-row
/// local background for level, peak, saturation, texture, edge width and box size, with the level
/// rescaled to the run's shot-recorded shutter</summary>
public static class SpinFramePhotometry {
    private const double NoiseFloorDn = 0.5;

    private readonly record struct Disc(
        double Cx,
        double Cy,
        int Area,
        int BoxWidth,
        int BoxHeight);

    /// <summary>Level rescaled to the shot's recorded shutter, taking preview luminance as linear
    /// in exposure; null when the exposure is unknown or not positive</summary>
    public static double? PredictAtShot(double levelDn, double? exposureTimeUs) =>
        exposureTimeUs is > 0
            ? levelDn * SpinPhotometryReference.ShotShutterUs / exposureTimeUs.Value
            : null;

    /// <summary>Emulates cv2.findContours(RETR_EXTERNAL)'s complete grid (32-bit labels throughout,
    /// so neither a part count nor a pixel count can wrap) and cv2.boundingRect's extents over a
    /// full-window 0/1 mask — that gauge's external contours carry no texture holes, so no hole
    /// fill is needed</summary>
    private static List<Disc> FindDiscs(byte[] mask, int w, int h, SpinPhotometryOptions options) {
        var labels = new int[w * h];
        var discs = new List<Disc>();
        var stack = new Stack<int>();
        var nLabels = 1;

        for (var start = 0; start < mask.Length; start++) {
            if (mask[start] == 0 || labels[start] != 0)
                continue;
            var label = nLabels++;
            long sx = 0, sy = 0;
            var area = 0;
            var minX = w;
            var maxX = -1;
            var minY = h;
            var maxY = -1;
            labels[start] = label;
            stack.Push(start);
            while (stack.Count > 0) {
                var idx = stack.Pop();
                var px = idx % w;
                var py = idx / w;
                area++;
                sx += px;
                sy += py;
                if (px < minX) minX = px;
                if (px > maxX) maxX = px;
                if (py < minY) minY = py;
                if (py > maxY) maxY = py;
                for (var dy = -1; dy <= 1; dy++) {
                    var cy = py + dy;
                    if (cy < 0 || cy >= h) continue;
                    for (var dx = -1; dx <= 1; dx++) {
                        var cx = px + dx;
                        if (cx < 0 || cx >= w || (dx == 0 && dy == 0)) continue;
                        var cand = cy * w + cx;
                        if (mask[cand] == 0 || labels[cand] != 0) continue;
                        labels[cand] = label;
                        stack.Push(cand);
                    }
                }
            }
            if (area < options.MinArea || area > options.MaxArea)
                continue;

            var boxWidth = maxX - minX + 1;
            var boxHeight = maxY - minY + 1;
            if (boxHeight > 2.2 * boxWidth) {
                // A blob much taller than wide is several discs fused vertically: split it at rows
                // whose lit extent falls below 40% of the widest row (away from the ends), and keep
                // each part that still reaches the minimum area as its own disc.
                var extents = new int[boxHeight];
                for (var yy = minY; yy <= maxY; yy++) {
                    var rowBase = yy * w;
                    var count = 0;
                    for (var xx = minX; xx <= maxX; xx++)
                        if (labels[rowBase + xx] == label)
                            count++;
                    extents[yy - minY] = count;
                }
                var widest = extents.Max();
                var segments = new List<(int Start, int End)>();
                var segmentStart = 0;
                for (var yy = 0; yy < boxHeight; yy++) {
                    if (extents[yy] < 0.4 * widest && yy > 10 && yy < boxHeight - 10) {
                        segments.Add((segmentStart, yy));
                        segmentStart = yy;
                    }
                }
                segments.Add((segmentStart, boxHeight));
                foreach (var (segStart, segEnd) in segments) {
                    long sx2 = 0, sy2 = 0;
                    var area2 = 0;
                    var minX2 = w;
                    var maxX2 = -1;
                    var minY2 = h;
                    var maxY2 = -1;
                    for (var yy = minY + segStart; yy < minY + segEnd; yy++) {
                        var rowBase = yy * w;
                        for (var xx = minX; xx <= maxX; xx++) {
                            if (labels[rowBase + xx] != label)
                                continue;
                            area2++;
                            sx2 += xx;
                            sy2 += yy;
                            if (xx < minX2) minX2 = xx;
                            if (xx > maxX2) maxX2 = xx;
                            if (yy < minY2) minY2 = yy;
                            if (yy > maxY2) maxY2 = yy;
                        }
                    }
                    if (area2 < options.MinArea) continue;
                    discs.Add(new Disc((double)sx2 / area2, (double)sy2 / area2, area2,
                        maxX2 - minX2 + 1, maxY2 - minY2 + 1));
                }
            } else {
                discs.Add(new Disc((double)sx / area, (double)sy / area, area, boxWidth, boxHeight));
            }
        }
        return discs.OrderByDescending(d => d.Area).Take(options.MaxBalls).OrderByDescending(d => d.Cy).ToList();
    }

    private static BallPhotometry MeasureBall(int index, Disc disc, byte[] px, int w, int h,
        int[] rowBg, byte[] beside, SpinFrameGeometry geometry, double noise, SpinPhotometryOptions options) {
        var cx = disc.Cx;
        var cy = disc.Cy;
        var r = Math.Sqrt(disc.Area / Math.PI);

        // Per-row local background over the rows within 1.6 R of the disc: the mean of the row's
        // pixels farther than 1.8 R from the disc center that are not beside-masked and not above
        // the row background plus 3 noise + 4 DN; rows with no such pixel keep the row background
        var yLow = Math.Max(0, (int)(cy - 1.6 * r));
        var yHigh = Math.Min(h, (int)(cy + 1.6 * r) + 1);
        var localBg = new double[yHigh - yLow];
        for (var y = yLow; y < yHigh; y++) {
            var rowBase = y * w;
            var cap = rowBg[y] + 3 * Math.Max(noise, 0.5) + 4.0;
            long sum = 0;
            var n = 0;
            for (var x = 0; x < w; x++) {
                var v = px[rowBase + x];
                if (Math.Abs(x - cx) <= 1.8 * r || beside[rowBase + x] != 0 || v > cap)
                    continue;
                sum += v;
                n++;
            }
            localBg[y - yLow] = n > 0 ? (double)sum / n : rowBg[y];
        }

        double LocalBgAt(int y) => localBg[Math.Clamp(y, yLow, yHigh - 1) - yLow];

        var bgVals = new List<double>();
        var saturated = 0;
        long total = 0;
        var rIn2 = 0.36 * r * r;
        var bound2 = r * r;
        var xMin = Math.Max(0, (int)(cx - r) - 1);
        var xMax = Math.Min(w - 1, (int)(cx + r) + 1);
        for (var y = yLow; y < yHigh; y++) {
            var rowBase = y * w;
            var dyB = y - cy;
            for (var x = xMin; x <= xMax; x++) {
                var r2 = (x - cx) * (x - cx) + dyB * dyB;
                if (r2 > bound2)
                    continue;
                total++;
                if (px[rowBase + x] >= 255)
                    saturated++;
                if (r2 <= rIn2)
                    bgVals.Add(px[rowBase + x] - LocalBgAt(y));
            }
        }

        bgVals.Sort();
        var level = bgVals.Count > 0 ? Percentile(bgVals, 0.50) : 0.0;
        var peak = bgVals.Count > 0 ? Percentile(bgVals, 0.99) : 0.0;
        var localBgMean = localBg.Length > 0 ? localBg.Average() : 0.0;
        var compressibility = level / Math.Max(noise, 0.5);
        var coverageClass = geometry.CoverageAt((int)Math.Round(cy));
        var rowContaminated = geometry.Edges.Any(e => e > cy - 1.5 * r && e < cy + 1.5 * r);
        var texture = Texture(px, w, h, cx, cy, r, LocalBgAt, noise);
        var textureRatio = level > 0 ? texture / level : 0.0;

        // Edge widths are read only when no geometry edge crosses the disc rows and the 1.6 R
        // probe lies wholly inside the frame
        double? edgeEntry = null;
        double? edgeExit = null;
        var edgeInset = cx - 1.6 * r < 0 || cx + 1.6 * r >= w || cy - 1.6 * r < 0 || cy + 1.6 * r >= h;
        if (!rowContaminated && !edgeInset) {
            edgeEntry = EdgeWidth(px, w, cx, cy, r, LocalBgAt, noise, true);
            edgeExit = EdgeWidth(px, w, cx, cy, r, LocalBgAt, noise, false);
        }
        double? edgeWidth = edgeEntry is not null && edgeExit is not null
            ? Math.Min(edgeEntry.Value, edgeExit.Value)
            : edgeEntry ?? edgeExit;

        return new BallPhotometry(
            Index: index,
            Cx: cx,
            Cy: cy,
            Radius: r,
            Area: disc.Area,
            Coverage: coverageClass,
            RowContaminated: rowContaminated,
            LocalBackground: localBgMean,
            Level: level,
            Peak: peak,
            SaturatedPx: saturated,
            SaturatedFraction: total > 0 ? (double)saturated / total : 0.0,
            Compressibility: compressibility,
            Texture: texture,
            TextureToLevel: textureRatio,
            EdgeWidth: edgeWidth,
            EdgeWidthEntry: edgeEntry,
            EdgeWidthExit: edgeExit,
            ShotLevel: geometry.Arm != SpinFrameArm.Composite ? PredictAtShot(level, options.ExposureTimeUs) : null,
            OpenBoxW: disc.BoxWidth,
            OpenBoxH: disc.BoxHeight);
    }

    /// <summary>RMS residual of each core pixel (inside 0.6 R) from the 9x9 mean of the disc pixels
    /// within 0.8 R, with the noise subtracted in quadrature</summary>
    private static double Texture(byte[] px, int w, int h, double cx, double cy, double r,
        Func<int, double> bgAt, double noise) {
        var rT = 0.8 * r;
        var xMin = Math.Max(0, (int)(cx - rT) - 1);
        var xMax = Math.Min(w - 1, (int)(cx + rT) + 1);
        var yMin = Math.Max(0, (int)(cy - rT) - 1);
        var yMax = Math.Min(h - 1, (int)(cy + rT) + 1);
        var bw = xMax - xMin + 1;
        var bh = yMax - yMin + 1;
        if (bw <= 0 || bh <= 0)
            return 0.0;
        var img = new double[bw * bh];
        var inDisc = new bool[bw * bh];
        var rT2 = rT * rT;
        for (var y = yMin; y <= yMax; y++)
            for (var x = xMin; x <= xMax; x++) {
                var dx = x - cx;
                var dy = y - cy;
                if (dx * dx + dy * dy > rT2)
                    continue;
                var idx = (y - yMin) * bw + (x - xMin);
                img[idx] = px[y * w + x] - bgAt(y);
                inDisc[idx] = true;
            }

        double sse = 0;
        var residuals = 0;
        var rT_r2 = 0.36 * r * r;
        for (var y = yMin; y <= yMax; y++)
            for (var x = xMin; x <= xMax; x++) {
                var dx = x - cx;
                var dy = y - cy;
                if (dx * dx + dy * dy > rT_r2)
                    continue;
                double sum = 0;
                var cnt = 0;
                for (var j = -4; j <= 4; j++) {
                    var jy = y - yMin + j;
                    if (jy < 0 || jy >= bh) continue;
                    for (var i = -4; i <= 4; i++) {
                        var ix = x - xMin + i;
                        if (ix < 0 || ix >= bw) continue;
                        var idx = jy * bw + ix;
                        if (!inDisc[idx]) continue;
                        sum += img[idx];
                        cnt++;
                    }
                }
                if (cnt == 0) continue;
                var resid = img[(y - yMin) * bw + (x - xMin)] - sum / cnt;
                sse += resid * resid;
                residuals++;
            }
        if (residuals == 0)
            return 0.0;
        var mse = sse / residuals - noise * noise;
        return mse > 0 ? Math.Sqrt(mse) : 0.0;
    }

    /// <summary>Radial profile of background-subtracted means per 0.25-px bin, taken in a 22.5°
    /// wedge about the horizontal or vertical axis; the edge width is the radial distance between
    /// the profile's 90% and 10% crossings of the core-to-belt step</summary>
    private static double? EdgeWidth(byte[] px, int w, double cx, double cy, double r,
        Func<int, double> bgAt, double noise, bool horizontal) {
        var rIn = 0.5 * r;
        var rOut = 1.6 * r;
        var step0 = 0.25;
        var cos0225 = Math.Cos(Math.PI / 8);
        var bins = (int)Math.Ceiling((rOut - rIn) / step0) + 1;
        var sums = new double[bins];
        var counts = new int[bins];
        var xLo = (int)Math.Floor(cx - rOut);
        var xHi = (int)Math.Ceiling(cx + rOut);
        var yLo = (int)Math.Floor(cy - rOut);
        var yHi = (int)Math.Ceiling(cy + rOut);
        for (var y = yLo; y <= yHi; y++) {
            var dyE = y - cy;
            for (var x = xLo; x <= xHi; x++) {
                var dxE = x - cx;
                var radius = Math.Sqrt(dxE * dxE + dyE * dyE);
                if (radius < rIn || radius > rOut || radius == 0.0)
                    continue;
                if (horizontal ? Math.Abs(dxE) / radius < cos0225 : Math.Abs(dyE) / radius < cos0225)
                    continue;
                var b = (int)((radius - rIn) / step0);
                if (b < 0 || b >= bins)
                    continue;
                sums[b] += px[y * w + x] - bgAt(y);
                counts[b]++;
            }
        }

        var profile = new double[bins];
        var carried = double.NaN;
        for (var b = 0; b < bins; b++) {
            if (counts[b] > 0)
                carried = sums[b] / counts[b];
            profile[b] = carried;
        }
        if (double.IsNaN(profile[0])) {
            var first = Array.FindIndex(profile, p => !double.IsNaN(p));
            if (first < 0) return null;
            for (var b = 0; b < first; b++) profile[b] = profile[first];
        }

        // The step runs from the median of the bins inside 0.8 R (s) to the median of the belt
        // beyond 1.3 R (l), and must clear 4 noise to be read
        var rCoreIn = 0.8 * r;
        var rBeltIn = 1.3 * r;
        var core = new List<double>();
        var belt = new List<double>();
        for (var b = 0; b < bins; b++) {
            var binR = rIn + b * step0;
            if (binR <= rCoreIn)
                core.Add(profile[b]);
            else if (binR >= rBeltIn)
                belt.Add(profile[b]);
        }
        if (core.Count == 0 || belt.Count == 0)
            return null;
        var s = Median(core);
        var l = Median(belt);
        var step = s - l;
        if (step < 4.0 * Math.Max(noise, 0.5))
            return null;

        double? FindCrossing(double levelFraction) {
            var level = l + levelFraction * step;
            for (var b = 1; b < bins; b++) {
                var prev = profile[b - 1];
                var curr = profile[b];
                if (prev >= level && curr < level) {
                    var frac = (prev - level) / (prev - curr);
                    return rIn + (b - 1 + frac) * step0;
                }
            }
            return null;
        }

        var outer = FindCrossing(0.9);
        var inner = FindCrossing(0.1);
        return outer is not null && inner is not null && inner >= outer
            ? inner.Value - outer.Value
            : null;
    }

    /// <summary>Square structuring element realised as two 1-D max passes — identical to the
    /// full-square max filter for a square element, in far fewer operations</summary>
    private static byte[] Dilate(byte[] src, int w, int h, int radius) {
        var tmp = new byte[src.Length];
        for (var y = 0; y < h; y++) {
            var row = y * w;
            for (var x = 0; x < w; x++) {
                byte max = 0;
                for (var dx = -radius; dx <= radius && max == 0; dx++) {
                    var xx = x + dx;
                    if (xx >= 0 && xx < w && src[row + xx] != 0)
                        max = 1;
                }
                tmp[row + x] = max;
            }
        }
        var dst = new byte[src.Length];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++) {
                byte max = 0;
                for (var dy = -radius; dy <= radius && max == 0; dy++) {
                    var yy = y + dy;
                    if (yy >= 0 && yy < h && tmp[yy * w + x] != 0)
                        max = 1;
                }
                dst[y * w + x] = max;
            }
        return dst;
    }

    private static byte[] Erode(byte[] src, int w, int h, int radius) {
        var tmp = new byte[src.Length];
        for (var y = 0; y < h; y++) {
            var row = y * w;
            for (var x = 0; x < w; x++) {
                byte min = 1;
                for (var dx = -radius; dx <= radius && min == 1; dx++) {
                    var xx = x + dx;
                    if (xx < 0 || xx >= w || src[row + xx] == 0)
                        min = 0;
                }
                tmp[row + x] = min;
            }
        }
        var dst = new byte[src.Length];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++) {
                byte min = 1;
                for (var dy = -radius; dy <= radius && min == 1; dy++) {
                    var yy = y + dy;
                    if (yy < 0 || yy >= h || tmp[yy * w + x] == 0)
                        min = 0;
                }
                dst[y * w + x] = min;
            }
        return dst;
    }

    /// <summary>Python's int((sum+1)/2) is integer division, and np.cumsum>=half is the ascending
    /// scan for the first reaching bin</summary>
    private static int HistogramMedian(ReadOnlySpan<int> hist, int total) {
        var half = (total + 1) / 2;
        var cum = 0;
        for (var v = 0; v < hist.Length; v++) {
            cum += hist[v];
            if (cum >= half)
                return v;
        }
        return 0;
    }

    /// <summary>numpy median (mean of the two central values for even counts); the empty case
    /// returns 0</summary>
    private static double Median(IReadOnlyList<int> values) {
        var sorted = values.OrderBy(v => v).ToList();
        var n = sorted.Count;
        if (n == 0)
            return 0.0;
        return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
    }

    private static double Median(IReadOnlyList<double> values) {
        var sorted = values.OrderBy(v => v).ToList();
        var n = sorted.Count;
        if (n == 0)
            return 0.0;
        return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
    }

    private static double Percentile(List<double> sorted, double p) {
        if (sorted.Count == 1)
            return sorted[0];
        var rank = p * (sorted.Count - 1);
        var lower = (int)rank;
        var frac = rank - lower;
        return lower + 1 < sorted.Count ? sorted[lower] + frac * (sorted[lower + 1] - sorted[lower]) : sorted[lower];
    }
}
