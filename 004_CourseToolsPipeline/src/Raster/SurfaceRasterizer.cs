/*
 * Turns a stream of collider meshes into top-down rasters over a world rectangle: an 8-bit
 * surface-ID picture and a float heightmap, with X mapped to columns and Z to rows at the given
 * resolution. Each record's triangles are projected once into pixel polygons and grouped by the Y
 * of their centroids. The groups are then painted bucket by bucket: the surface picture goes
 * through a float z-buffer where the higher bucket, then the later priority index, wins, and the
 * height raster keeps the int16 maximum of quantized Y. Canopy polygons are held back and filled
 * over the finished ground after a ground-only copy is taken. Then gaps around surfaces 17 and 21
 * are closed, a mask of painted pixels is recorded, and remaining no-data pixels are filled.
 * RasterizeStream and RasterizeHeightmap each produce one of the two outputs from a stream file,
 * while RasterizeAll makes both in a single pass over any record sequence.
 */
using CourseTools.Pipeline.IO;
using CourseTools.Pipeline.Models;
using OpenCvSharp;
using CourseTools.Core.Constants;
using CourseTools.Core.Models;

namespace CourseTools.Pipeline.Raster;

public static partial class SurfaceRasterizer
{
    /// <summary>
    /// Surfaces whose polygons are collected during painting and filled over everything else at the
    /// end, instead of going through the z-buffer. FindDominantGroundSurface also leaves them out
    /// of its vote.
    /// </summary>
    private static readonly HashSet<int> CanopyIds = [17, 21];

    /// Surfaces that are still rasterized into the surface picture but never pick heights
    /// in the height raster (the canopy surfaces plus 23).
    private static readonly HashSet<int> HeightSkipIds = [17, 21, 23];
    
    /// <summary>
    /// Raster is the final surface-ID picture. HadData is a 0/255 mask of pixels that held a
    /// surface before the no-data fills ran. GroundRaster is the z-buffered picture taken before
    /// canopy, gap closing and fills.
    /// </summary>
    public sealed record RasterResult(Mat Raster, Mat HadData, Mat GroundRaster);

    /// <summary>
    /// Ymin and Ymax are the lowest and highest triangle-centroid Y over the records used for
    /// heights, both 0 when none were used.
    /// </summary>
    public sealed record CombinedRasterResult(RasterResult Surface, Mat Heightmap, float Ymin, float Ymax);

    /// <summary>
    /// Builds only the surface picture from a stream file. Its steps match the surface half of
    /// RasterizeAll, except that records outside the priority list are dropped before any polygons
    /// are built.
    /// </summary>
    public static RasterResult RasterizeStream(string streamPath, WorldBounds bounds, float resolution,
        int seamFillPasses = 5)
    {
        // Pixel counts round up so the far edge is covered, and never drop below one; e.g. a 100.2
        // m span at 0.5 m resolution gives ceil(200.4) = 201 columns.
        var width = Math.Max(1, (int)MathF.Ceiling(bounds.Width / resolution));
        var height = Math.Max(1, (int)MathF.Ceiling(bounds.Height / resolution));
        var invRes = 1.0f / resolution;
        var originX = bounds.Xmin;
        var originZ = bounds.Zmin;
        const float paintBucketSize = 1f;

        var priorityIds = new HashSet<int>(SurfaceConstants.Priority.Select(b => (int)b));

        // Priority map: higher index (= higher priority) wins ties. Uses ONLY the priority
        // array order — never the numeric ID — so IDs with gaps don't silently resolve
        // to the wrong priority tier.
        var priorityMap = new Dictionary<int, float>();
        // Offsets grow by 0.001 per index, so they only decide between surfaces inside one 1 m
        // bucket while the list has fewer than 1000 entries; index 5 gets 0.005.
        for (var i = 0; i < SurfaceConstants.Priority.Length; i++)
            priorityMap[SurfaceConstants.Priority[i]] = i * 0.001f;

        // Per-pixel z-buffer: the raster shows the actual top surface, not the highest ID.
        // 255 = no data.
        var raster = new Mat(height, width, MatType.CV_8UC1, new Scalar(255));
        // Holds, per pixel, the yVal of the surface currently shown; negative infinity lets the
        // first painted surface win anywhere.
        using var yBuffer = new Mat(height, width, MatType.CV_32FC1, new Scalar(float.NegativeInfinity));

        // Canopy polys collected from ALL records before painting. Canopy painted inline
        // would overwrite everything. Collecting all canopy first, then painting it last,
        // ensures no surface ever covers a part where canopy exists.
        var canopyPolys = new Dictionary<int, List<Point[]>>();

        foreach (var rec in ColliderStreamReader.IterStream(streamPath))
        {
            // Empty meshes and surfaces outside the priority list never reach the picture.
            if (rec.VertexCount == 0 || rec.TriangleCount == 0 || !priorityIds.Contains(rec.Surface)) continue;

            // polys[i] belongs to triangle i, which the bucketing loop below relies on when it
            // indexes polys by triangle.
            var polys = BuildPixelPolygons(rec, originX, originZ, invRes);

            if (CanopyIds.Contains(rec.Surface))
            {
                if (!canopyPolys.TryGetValue(rec.Surface, out var cp)) { cp = []; canopyPolys[rec.Surface] = cp; }
                cp.AddRange(polys);
                continue; // deferred — painted after all ground surfaces
            }

            var priBase = priorityMap.GetValueOrDefault(rec.Surface);

            // Y-sorted z-buffer painting: group triangle polys by Y-bucket (1 m increments).
            // Within each bucket all triangles share nearly the same Y. Where two surfaces
            // genuinely overlap at different heights (bridge over hole), the higher bucket wins.
            var byBucket = new Dictionary<int, List<Point[]>>();
            for (var i = 0; i < rec.TriangleCount; i++)
            {
                var a = rec.Triangles[i * 3]; var b = rec.Triangles[i * 3 + 1]; var c = rec.Triangles[i * 3 + 2];
                var yCentroid = (rec.Vertices[a * 3 + 1] + rec.Vertices[b * 3 + 1] + rec.Vertices[c * 3 + 1]) / 3f;
                // Floor puts centroid Y 3.7 and 3.2 both in bucket 3, and -0.2 in bucket -1.
                var bucket = (int)MathF.Floor(yCentroid / paintBucketSize);
                if (!byBucket.TryGetValue(bucket, out var list)) { list = []; byBucket[bucket] = list; }
                list.Add(polys[i]);
            }

            foreach (var (bucket, polys2) in byBucket)
            {
                // Each bucket paints at its middle plus the priority offset. Bucket 3 for the
                // surface at priority index 5 gives 3 + 0.5 + 0.005 = 3.505, which beats index 2
                // in the same bucket (3.502) but loses to any surface in bucket 4 (4.5 and up).
                var yVal = bucket * paintBucketSize + paintBucketSize * 0.5f + priBase;
                PaintZBuffered(raster, yBuffer, polys2, rec.Surface, yVal, width, height);
            }
        }

        // Snapshot of the ground-only picture, before canopy, gap closing and fills change the
        // raster.
        var groundRaster = raster.Clone();

        // Paint canopy last, straight into the raster over everything else.
        foreach (var cid in SurfaceConstants.Priority)
        {
            // Walking the priority array lets a later canopy ID overwrite an earlier one where
            // their polygons overlap. FillPoly ignores the z-buffer, so canopy hides ground
            // whether it lies below or above it.
            if (!CanopyIds.Contains(cid) || !canopyPolys.TryGetValue(cid, out var cp) || cp.Count == 0) continue;
            Cv2.FillPoly(raster, cp, new Scalar(cid));
        }

        // Close single-pixel gaps around the boundary surfaces.
        const int closingKernelSize = 3;
        using var kernel = Mat.Ones(closingKernelSize, closingKernelSize, MatType.CV_8UC1);
        
        // For each of the two IDs, a 3×3 morphological close of its mask finds pixels that would
        // join nearby pixels of that ID. Only those pixels that do not already hold that ID and
        // are not held by a surface later in the priority array are repainted.
        foreach (int boundaryId in new byte[] { 17, 21 })
        {
            using var boundaryMask = new Mat();
            Cv2.Compare(raster, new Scalar(boundaryId), boundaryMask, CmpTypes.EQ);
            
            if (Cv2.CountNonZero(boundaryMask) == 0) continue;
            using var dilated = new Mat();
            Cv2.MorphologyEx(boundaryMask, dilated, MorphTypes.Close, kernel);
            
            // Protect stronger targeted paths (index > boundaryIdx)
            var boundaryIdx = Array.IndexOf(SurfaceConstants.Priority, (byte)boundaryId);
            using var protectedMask = new Mat(height, width, MatType.CV_8UC1, Scalar.All(0));
            // If the ID were missing from the priority array, IndexOf would give -1, and this loop
            // would then protect every priority surface.
            for (var k = boundaryIdx + 1; k < SurfaceConstants.Priority.Length; k++)
            { 
                using var hits = new Mat(); 
                Cv2.Compare(raster, new Scalar(SurfaceConstants.Priority[k]), hits, CmpTypes.EQ); 
                Cv2.BitwiseOr(protectedMask, hits, protectedMask); 
            }
            
            using var invBoundary = new Mat(); Cv2.BitwiseNot(boundaryMask, invBoundary);
            using var invProtected = new Mat(); Cv2.BitwiseNot(protectedMask, invProtected);
            
            using var applyTo = new Mat(); 
            // applyTo = closed & ~boundary & ~protected, so any pixel the close adds is repainted
            // unless it already has that ID or a protected surface.
            Cv2.BitwiseAnd(dilated, invBoundary, applyTo);
            Cv2.BitwiseAnd(applyTo, invProtected, applyTo);
            
            // Set gap pixels directly using OpenCV masks explicitly wrapped in Scalar
            raster.SetTo(new Scalar(boundaryId), applyTo);
        }

        // Taken after canopy and gap closing but before the fills, so it marks only pixels that
        // geometry or closing actually reached.
        var hadData = new Mat();
        Cv2.Compare(raster, new Scalar(255), hadData, CmpTypes.NE);

        // Both fills write only into raster; groundRaster and hadData are separate Mats and keep
        // their pre-fill contents.
        FillNoDataSeams(raster, seamFillPasses, 2);
        FillNoDataInterior(raster);

        return new RasterResult(raster, hadData, groundRaster);
    }

    /// <summary>
    /// Stream-file overload that hands the records from IterStream to the enumerable overload.
    /// </summary>
    public static CombinedRasterResult RasterizeAll(string streamPath, WorldBounds bounds,
        float resolution, float quantM = 0.25f,
        int seamFillPasses = 5)
        => RasterizeAll(ColliderStreamReader.IterStream(streamPath), bounds, resolution, quantM, seamFillPasses);

    /// The combined rasterizer, fed any collider-record stream: surface raster and heightmap in one pass.
    public static unsafe CombinedRasterResult RasterizeAll(IEnumerable<ColliderRecord> records, WorldBounds bounds,
        float resolution, float quantM = 0.25f,
        int seamFillPasses = 5)
    {
        // Each record is projected once and then fed to the surface picture, the height raster, or
        // both, depending on the two ID sets. The steps after the loop match RasterizeStream, plus
        // the int16-to-float height conversion.
        var width = Math.Max(1, (int)MathF.Ceiling(bounds.Width / resolution));
        var height = Math.Max(1, (int)MathF.Ceiling(bounds.Height / resolution));
        var invRes = 1.0f / resolution;
        var originX = bounds.Xmin;
        var originZ = bounds.Zmin;
        // Height buckets are multiples of quantM; with 0.25 m, quantScale is 4.
        var quantScale = 1.0f / quantM;
        const float paintBucketSize = 1f;
        var priorityIds = new HashSet<int>(SurfaceConstants.Priority.Select(b => (int)b));

        // Priority map: higher index (= higher priority) wins ties. Uses ONLY the priority
        // array order — never the numeric ID — so IDs with gaps don't silently resolve
        // to the wrong priority tier.
        var priorityMap = new Dictionary<int, float>();
        for (var i = 0; i < SurfaceConstants.Priority.Length; i++)
            priorityMap[SurfaceConstants.Priority[i]] = i * 0.001f;

        // Surface raster: per-pixel z-buffer (shows the actual top surface). 255 = no data.
        var raster = new Mat(height, width, MatType.CV_8UC1, new Scalar(255));
        // Not a using declaration: it is disposed by hand once painting is done, before the canopy
        // and fill steps.
        var yBuffer = new Mat(height, width, MatType.CV_32FC1, new Scalar(float.NegativeInfinity));
        var canopyPolys = new Dictionary<int, List<Point[]>>();
        // Quantized Y per pixel as int16; short.MinValue marks pixels that no height triangle
        // covered.
        using var heightRasterOpenCl = new Mat(height, width, MatType.CV_16SC1, new Scalar(short.MinValue));
        var ymin = float.PositiveInfinity;
        var ymax = float.NegativeInfinity;
        var heightUsed = 0;

        foreach (var rec in records)
        {
            if (rec.VertexCount == 0 || rec.TriangleCount == 0) continue;
            var isSurface = priorityIds.Contains(rec.Surface);
            // Canopy IDs and surface 23 can still enter the surface picture but never set heights.
            // A record outside the priority list can still set heights.
            var isHeightSurface = !HeightSkipIds.Contains(rec.Surface);
            if (!isSurface && !isHeightSurface) continue;

            var polys = BuildPixelPolygons(rec, originX, originZ, invRes);
            if (isSurface)
            {
                if (CanopyIds.Contains(rec.Surface))
                {
                    if (!canopyPolys.TryGetValue(rec.Surface, out var cp)) { cp = []; canopyPolys[rec.Surface] = cp; }
                    // Canopy records are only collected here and are filled after the loop.
                    cp.AddRange(polys);
                }
                else
                {
                    var priBase = priorityMap.GetValueOrDefault(rec.Surface);
                    var byBucket = new Dictionary<int, List<Point[]>>();
                    for (var i = 0; i < rec.TriangleCount; i++)
                    {
                        var a = rec.Triangles[i * 3]; var b = rec.Triangles[i * 3 + 1]; var c = rec.Triangles[i * 3 + 2];
                        var yCentroid = (rec.Vertices[a * 3 + 1] + rec.Vertices[b * 3 + 1] + rec.Vertices[c * 3 + 1]) / 3f;
                        var bucket = (int)MathF.Floor(yCentroid / paintBucketSize);
                        if (!byBucket.TryGetValue(bucket, out var list)) { list = []; byBucket[bucket] = list; }
                        list.Add(polys[i]);
                    }
                    foreach (var (bucket, polys2) in byBucket)
                    {
                        var yVal = bucket * paintBucketSize + paintBucketSize * 0.5f + priBase;
                        PaintZBuffered(raster, yBuffer, polys2, rec.Surface, yVal, width, height);
                    }
                }
            }
            if (isHeightSurface)
            {
                var byBucket = new Dictionary<int, List<Point[]>>();
                for (var i = 0; i < rec.TriangleCount; i++)
                {
                    var ai = rec.Triangles[i * 3]; var bi = rec.Triangles[i * 3 + 1]; var ci = rec.Triangles[i * 3 + 2];
                    var yCentroid = (rec.Vertices[ai * 3 + 1] + rec.Vertices[bi * 3 + 1] + rec.Vertices[ci * 3 + 1]) / 3f;
                    // ymin and ymax track triangle centroids, not vertices, so they can lie inside
                    // the true vertex range.
                    ymin = MathF.Min(ymin, yCentroid);
                    ymax = MathF.Max(ymax, yCentroid);
                    // Round to nearest, ties to even, on the quantized scale. At quantM 0.25 a
                    // centroid Y of 12.37 gives round(49.48) = 49, stored later as 49 × 0.25 =
                    // 12.25 m.
                    var bucket = (int)MathF.Round(yCentroid * quantScale);
                    if (!byBucket.TryGetValue(bucket, out var list)) { list = []; byBucket[bucket] = list; }
                    list.Add(polys[i]);
                }
                foreach (var (bucket, polys2) in byBucket)
                    PaintHeightBucket(heightRasterOpenCl, polys2, bucket, width, height);
                // Counts records that reached the height raster, so the code after the loop can
                // tell an empty heightmap from a real one.
                heightUsed++;
            }
        }

        yBuffer.Dispose();
        var groundRaster = raster.Clone();
        foreach (var cid in SurfaceConstants.Priority)
        {
            if (!CanopyIds.Contains(cid) || !canopyPolys.TryGetValue(cid, out var cp) || cp.Count == 0) continue;
            Cv2.FillPoly(raster, cp, new Scalar(cid));
        }

        // Close single-pixel gaps around the boundary surfaces.
        const int closingKernelSize = 3;
        using var kernel = Mat.Ones(closingKernelSize, closingKernelSize, MatType.CV_8UC1);
        foreach (int boundaryId in new byte[] { 17, 21 })
        {
            using var boundaryMask = new Mat();
            Cv2.Compare(raster, new Scalar(boundaryId), boundaryMask, CmpTypes.EQ);
            if (Cv2.CountNonZero(boundaryMask) == 0) continue;
            using var dilated = new Mat();
            Cv2.MorphologyEx(boundaryMask, dilated, MorphTypes.Close, kernel);

            var boundaryIdx = Array.IndexOf(SurfaceConstants.Priority, (byte)boundaryId);
            using var protectedMask = new Mat(height, width, MatType.CV_8UC1, Scalar.All(0));
            for (var k = boundaryIdx + 1; k < SurfaceConstants.Priority.Length; k++)
            {
                using var hits = new Mat();
                Cv2.Compare(raster, new Scalar(SurfaceConstants.Priority[k]), hits, CmpTypes.EQ);
                Cv2.BitwiseOr(protectedMask, hits, protectedMask);
            }

            using var invBoundary = new Mat(); Cv2.BitwiseNot(boundaryMask, invBoundary);
            using var invProtected = new Mat(); Cv2.BitwiseNot(protectedMask, invProtected);
            using var applyTo = new Mat();
            Cv2.BitwiseAnd(dilated, invBoundary, applyTo);
            Cv2.BitwiseAnd(applyTo, invProtected, applyTo);

            // Set gap pixels directly using OpenCV masks explicitly wrapped in Scalar
            raster.SetTo(new Scalar(boundaryId), applyTo);
        }

        var hadData = new Mat();
        Cv2.Compare(raster, new Scalar(255), hadData, CmpTypes.NE);
        FillNoDataSeams(raster, seamFillPasses, 2);
        FillNoDataInterior(raster);

        // Build float heightmap: quantized int16 → float (NaN = no data)
        Mat heightmap;
        // With no height records the map is all NaN and the Y range is reported as 0 to 0, instead
        // of the infinities it started at.
        if (heightUsed == 0)
        {
            heightmap = new Mat(height, width, MatType.CV_32FC1, new Scalar(float.NaN));
            ymin = 0f;
            ymax = 0f;
        }
        else
        {
            heightmap = new Mat(height, width, MatType.CV_32FC1);
            {
                var srcPtr = (short*)heightRasterOpenCl.DataPointer;
                var dstPtr = (float*)heightmap.DataPointer;
                var total = height * width;
                // The sentinel becomes NaN and any other value becomes bucket × quantM; e.g. -8 at
                // 0.25 m gives -2 m.
                for (var i = 0; i < total; i++)
                    dstPtr[i] = srcPtr[i] == short.MinValue ? float.NaN : srcPtr[i] * quantM;
            }
            heightRasterOpenCl.Dispose();
        }

        return new CombinedRasterResult(new RasterResult(raster, hadData, groundRaster), heightmap, ymin, ymax);
    }

    /// <summary>
    /// Builds only the heightmap from a stream file, following the height half of RasterizeAll.
    /// Records in HeightSkipIds or with empty meshes are skipped, each triangle is painted at its
    /// rounded centroid bucket, and each pixel keeps the highest bucket.
    /// </summary>
    public static unsafe (Mat heightmap, float ymin, float ymax) RasterizeHeightmap(
        string streamPath, WorldBounds bounds, float resolution, float quantM = 0.25f)
    {
        var width  = Math.Max(1, (int)MathF.Ceiling(bounds.Width  / resolution));
        var height = Math.Max(1, (int)MathF.Ceiling(bounds.Height / resolution));
        var invRes = 1.0f / resolution;
        var originX = bounds.Xmin;
        var originZ = bounds.Zmin;
        // Multiplier from metres to bucket index: 4 for quantM 0.25.
        var buckets = 1.0f / quantM;

        using var heightRaster = new Mat(height, width, MatType.CV_16SC1, new Scalar(short.MinValue));
        var ymin = float.PositiveInfinity;
        var ymax = float.NegativeInfinity;
        var hadData = 0;

        foreach (var rec in ColliderStreamReader.IterStream(streamPath))
        {
            if (HeightSkipIds.Contains(rec.Surface) || rec.VertexCount == 0 || rec.TriangleCount == 0) continue;

            var polys = BuildPixelPolygons(rec, originX, originZ, invRes);
            var byBucket = new Dictionary<int, List<Point[]>>();
            for (var i = 0; i < rec.TriangleCount; i++)
            {
                var a = rec.Triangles[i * 3];
                var b = rec.Triangles[i * 3 + 1];
                var c = rec.Triangles[i * 3 + 2];
                var yCentroid = (rec.Vertices[a * 3 + 1] + rec.Vertices[b * 3 + 1] + rec.Vertices[c * 3 + 1]) / 3f;
                ymin = MathF.Min(ymin, yCentroid);
                ymax = MathF.Max(ymax, yCentroid);
                var bucket = (int)MathF.Round(yCentroid * buckets);
                if (!byBucket.TryGetValue(bucket, out var list)) { list = []; byBucket[bucket] = list; }
                list.Add(polys[i]);
            }
            foreach (var (bucket, polys2) in byBucket)
            {
                PaintHeightBucket(heightRaster, polys2, bucket, width, height);
            }
            // Here hadData counts records, unlike the pixel mask of the same name in the surface
            // methods.
            hadData++;
        }

        if (hadData == 0)
            return (new Mat(height, width, MatType.CV_32FC1, new Scalar(float.NaN)), 0f, 0f);

        // Convert quantized int16 → float (NaN = no data)
        var heightmap = new Mat(height, width, MatType.CV_32FC1);
        {
            var srcPtr = (short*)heightRaster.DataPointer;
            var dstPtr = (float*)heightmap.DataPointer;
            var total = height * width;
            for (var i = 0; i < total; i++)
                dstPtr[i] = srcPtr[i] == short.MinValue ? float.NaN : srcPtr[i] * quantM;
        }

        return (heightmap, ymin, ymax);
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private static Point[][] BuildPixelPolygons(ColliderRecord rec, float originX, float originZ, float invRes)
    {
        // Projects vertices onto the XZ plane once per record, and triangles then share those
        // pixel coordinates. The (int) cast truncates toward zero: with origin X 100 and invRes 2,
        // x = 103.7 gives 7.4, so column 7, and x = 99.8 gives -0.4, so column 0 rather than -1.
        var vc = rec.VertexCount;
        var pxArr = new int[vc];
        var pyArr = new int[vc];
        for (var i = 0; i < vc; i++)
        {
            pxArr[i] = (int)((rec.Vertices[i * 3] - originX) * invRes);
            pyArr[i] = (int)((rec.Vertices[i * 3 + 2] - originZ) * invRes);
        }

        // One 3-point polygon per triangle, in triangle order, so callers can index polys[i] by
        // triangle i.
        var polys = new Point[rec.TriangleCount][];
        for (var i = 0; i < rec.TriangleCount; i++)
        {
            var a = rec.Triangles[i * 3]; var b = rec.Triangles[i * 3 + 1]; var c = rec.Triangles[i * 3 + 2];
            polys[i] =
            [
                new Point(pxArr[a], pyArr[a]),
                new Point(pxArr[b], pyArr[b]),
                new Point(pxArr[c], pyArr[c])
            ];
        }

        return polys;
    }

    private static unsafe void PaintZBuffered(Mat raster, Mat yBuffer, List<Point[]> polys, int surface,
        float yVal, int rasterWidth, int rasterHeight)
    {
        // The bounding box of all polygons in the group limits work to a small mask instead of a
        // full-raster one. Starting min at the raster size and max at 0 means a group lying wholly
        // off the raster yields an empty box.
        var minX = rasterWidth; var minY = rasterHeight; var maxX = 0; var maxY = 0;
        foreach (var poly in polys)
        {
            foreach (var pt in poly)
            {
                if (pt.X < minX) minX = pt.X;
                if (pt.X > maxX) maxX = pt.X;
                if (pt.Y < minY) minY = pt.Y;
                if (pt.Y > maxY) maxY = pt.Y;
            }
        }
        minX = Math.Max(0, minX); minY = Math.Max(0, minY);
        // The +1 makes the box exclusive at the far end. Clamping to the raster keeps every
        // written pixel in bounds, and FillPoly clips polygon parts outside the mask.
        maxX = Math.Min(rasterWidth, maxX + 1); maxY = Math.Min(rasterHeight, maxY + 1);
        if (maxX <= minX || maxY <= minY) return;

        var roiW = maxX - minX; var roiH = maxY - minY;
        var shiftedPolys = new Point[polys.Count][];
        for (var i = 0; i < polys.Count; i++)
        {
            var p = polys[i];
            var shifted = new Point[p.Length];
            for (var j = 0; j < p.Length; j++)
                shifted[j] = new Point(p[j].X - minX, p[j].Y - minY);
            shiftedPolys[i] = shifted;
        }

        using var mask = new Mat(roiH, roiW, MatType.CV_8UC1, Scalar.All(0));
        Cv2.FillPoly(mask, shiftedPolys, new Scalar(255)); 

        var m = mask.DataPointer;
        var r = raster.DataPointer;
        var yf = (float*)yBuffer.DataPointer;
        // Surface 24 may only replace pixels currently showing NoData, Terrain or Water, and then
        // only if it also passes the height test.
        var protectSheet = surface == 24;

        for (var sy = 0; sy < roiH; sy++)
        {
            var absY = minY + sy;
            var mRow = (byte*)(m + sy * (int)mask.Step());
            var rRow = (byte*)(r + absY * (int)raster.Step());
            // The y-buffer is indexed with rasterWidth as its row stride, while mask and raster
            // rows use their Step.
            var yRow = yf + absY * rasterWidth;
            for (var sx = 0; sx < roiW; sx++)
            {
                if (mRow[sx] == 0) continue;
                if (protectSheet)
                {
                    var old = rRow[minX + sx];
                    if (old != SurfaceConstants.NoData && old != SurfaceConstants.Terrain && old != SurfaceConstants.Water) continue;
                }
                // The >= test lets a later group at an equal yVal replace an earlier one, so among
                // exact ties the last painted wins.
                if (yVal >= yRow[minX + sx])
                {
                    yRow[minX + sx] = yVal;
                    rRow[minX + sx] = (byte)surface;
                }
            }
        }
    }

    private static unsafe void PaintHeightBucket(Mat heightRaster, List<Point[]> polys, int bucket,
        int rasterWidth, int rasterHeight)
    {
        // Same bounding-box and mask scheme as PaintZBuffered, but a pixel keeps the larger of its
        // stored and new bucket, so the heightmap shows the highest covering triangle.
        var minX = rasterWidth; var minY = rasterHeight; var maxX = 0; var maxY = 0;
        foreach (var poly in polys)
        {
            foreach (var pt in poly)
            {
                if (pt.X < minX) minX = pt.X;
                if (pt.X > maxX) maxX = pt.X;
                if (pt.Y < minY) minY = pt.Y;
                if (pt.Y > maxY) maxY = pt.Y;
            }
        }
        minX = Math.Max(0, minX); minY = Math.Max(0, minY);
        maxX = Math.Min(rasterWidth, maxX + 1); maxY = Math.Min(rasterHeight, maxY + 1);
        if (maxX <= minX || maxY <= minY) return;

        var roiW = maxX - minX; var roiH = maxY - minY;
        var shiftedPolys = new Point[polys.Count][];
        for (var i = 0; i < polys.Count; i++)
        {
            var p = polys[i];
            var shifted = new Point[p.Length];
            for (var j = 0; j < p.Length; j++)
                shifted[j] = new Point(p[j].X - minX, p[j].Y - minY);
            shiftedPolys[i] = shifted;
        }

        using var mask = new Mat(roiH, roiW, MatType.CV_8UC1, Scalar.All(0));
        Cv2.FillPoly(mask, shiftedPolys, new Scalar(255));

        var m = mask.DataPointer;
        var hp = (short*)heightRaster.DataPointer;
        // Clamping to short.MinValue + 1 keeps real buckets from ever equalling the no-data
        // sentinel. It also pins Y beyond the int16 range to the edge value, e.g. anything above
        // 32767 × 0.25 = 8191.75 m at quantM 0.25.
        var bval = (short)Math.Clamp(bucket, short.MinValue + 1, short.MaxValue);

        for (var sy = 0; sy < roiH; sy++)
        {
            var absY = minY + sy;
            var mRow = m + sy * (int)mask.Step();
            var hRow = hp + absY * rasterWidth;
            for (var sx = 0; sx < roiW; sx++)
            {
                if (mRow[sx] == 0) continue;
                if (bval >= hRow[minX + sx]) hRow[minX + sx] = bval;
            }
        }
    }

    private static void AddNeighbor(byte sid, int[] tally, Span<int> touched, ref int touchedCount, ref int total, byte noData)
    {
        // Counts one neighbour of surface sid into tally and total, ignoring the no-data value.
        // touched lists each distinct ID once, in first-seen order, until it is full. sid must be
        // below tally.Length, or the index throws.
        if (sid == noData)
            return;
        if (tally[sid] == 0 && touchedCount < touched.Length)
            touched[touchedCount++] = sid;
        tally[sid]++; total++;
    }

    internal static void FillNoDataInterior(Mat raster)
    {
        // A raster with no painted pixel is left as it is.
        using var hasData = new Mat();
        Cv2.Compare(raster, new Scalar(255), hasData, CmpTypes.NE);
        if (Cv2.CountNonZero(hasData) == 0) return;

        // Computed once before the hull, so every filled pixel gets this one surface ID.
        var bestSurface = FindDominantGroundSurface(raster, hasData);

        // NoData pixels inside the convex hull of the painted area take the dominant ground surface.
        using var nzPts = new Mat();
        Cv2.FindNonZero(hasData, nzPts);
        // With fewer than three painted pixels the method returns with nothing filled.
        if (nzPts.Rows < 3) return;

        var pts = new Point[nzPts.Rows];
        for (var i = 0; i < nzPts.Rows; i++) pts[i] = nzPts.At<Point>(i);
        // The hull spans every painted pixel, so no-data holes and concave bays inside the painted
        // extent are filled, while no-data outside it stays 255.
        var hull = Cv2.ConvexHull(pts);

        using var groundFill = new Mat(raster.Rows, raster.Cols, MatType.CV_8UC1, Scalar.All(0));
        Cv2.FillPoly(groundFill, new[] { hull }, new Scalar(1));

        using var noData = new Mat();
        Cv2.Compare(raster, new Scalar(255), noData, CmpTypes.EQ);

        using var fillMask = new Mat();
        // Only pixels both inside the hull and still no-data change; existing surfaces are never
        // overwritten.
        Cv2.BitwiseAnd(noData, groundFill, fillMask);
        raster.SetTo(new Scalar(bestSurface), fillMask);
    }

    private static unsafe byte FindDominantGroundSurface(Mat raster, Mat hasData)
    {
        // Votes over painted pixels with canopy pixels removed; if only canopy remains, all
        // painted pixels vote instead.
        using var ground = hasData.Clone();
        foreach (var canopyId in CanopyIds)
        {
            using var isCanopy = new Mat();
            Cv2.Compare(raster, new Scalar(canopyId), isCanopy, CmpTypes.EQ);
            using var notCanopy = new Mat();
            Cv2.BitwiseNot(isCanopy, notCanopy);
            Cv2.BitwiseAnd(ground, notCanopy, ground);
        }
        var source = Cv2.CountNonZero(ground) > 0 ? ground : hasData;

        // Only IDs 0–24 are counted; larger values, including 255 no-data, are ignored.
        var tally = new int[25];
        var sPtr = raster.DataPointer;
        var gPtr = source.DataPointer;
        var total = raster.Rows * raster.Cols;
        for (var i = 0; i < total; i++)
        {
            if (gPtr[i] > 0 && sPtr[i] < tally.Length)
                tally[sPtr[i]]++;
        }

        // Strict > keeps the lowest ID on a tie, and the result is 0 if no pixel was counted.
        var best = 0; byte bestSurface = 0;
        for (var id = 0; id < tally.Length; id++)
            if (tally[id] > best) { best = tally[id]; bestSurface = (byte)id; }

        return bestSurface;
    }
}
