using OpenCvSharp;
using CourseTools.Core.Constants;
using CourseTools.Pipeline.IO;
using CourseTools.Pipeline.Models;

namespace CourseTools.Pipeline.Geometry;

public static class Vectorizer
{
    // Canopy surfaces (17, 21) take their polygons from collider footprints rather than
    // raster contours when such footprints are available.
    private static readonly HashSet<int> CanopySurfaces = [17, 21];

    /// <summary>
    /// Takes a surface raster and converts each distinct surface value into a set of world-space polygon rings.
    /// Because raster contours are pixel-aligned, every ring is first simplified with Douglas-Peucker and then shifted by the grid origin to recover true world-space coordinates.
    /// Canopy surfaces use collider polygon footprints instead (canopyPolygons, or the collider stream at streamPath) when any exist.
    /// </summary>
    /// <returns>
    /// A <see cref="VectorizedRaster"/> with one <see cref="VectorizedSurface"/> per distinct surface value found in the raster that yielded polygons.
    /// </returns>
    public static VectorizedRaster VectorizeRaster(OpenCvSharp.Mat raster, WorldBounds bounds,
        float resolution, float simplifyPx = 0.75f,
        string? streamPath = null, OpenCvSharp.Mat? groundRaster = null,
        Dictionary<int, List<SurfacePolygon>>? canopyPolygons = null,
        float minAreaM2 = 0f)
    {
        float xmin = bounds.Xmin, zmin = bounds.Zmin;
        double minAreaPx = minAreaM2 > 0 ? minAreaM2 / ((double)resolution * resolution) : 0;

        var canopyPolys = canopyPolygons;
        if (canopyPolys is null && streamPath is not null && File.Exists(streamPath))
        {
            canopyPolys = [];
            foreach (var rec in ColliderStreamReader.IterStream(streamPath))
            {
                if (!CanopySurfaces.Contains((int)rec.Surface) || rec.VertexCount < 3) continue;
                var ring = new List<float[]>(rec.VertexCount);
                for (int i = 0; i < rec.VertexCount; i++)
                    ring.Add([rec.Vertices[i * 3], rec.Vertices[i * 3 + 2]]);
                if (!canopyPolys.TryGetValue((int)rec.Surface, out var list))
                {
                    list = [];
                    canopyPolys[(int)rec.Surface] = list;
                }
                list.Add(new SurfacePolygon { Outer = ring });
            }
        }

        var presentSurfaces = FindPresentSurfaces(raster);
        var surfaces = new List<VectorizedSurface>();

        foreach (int surface in presentSurfaces)
        {
            if (CanopySurfaces.Contains(surface) && canopyPolys is not null &&
                canopyPolys.TryGetValue(surface, out var polyRecs) && polyRecs.Count > 0)
            {
                surfaces.Add(new VectorizedSurface
                {
                    Id = surface,
                    Name = SurfaceConstants.Names[surface],
                    Polygons = polyRecs,
                });
                continue;
            }

            var rawRaster = groundRaster is not null && !CanopySurfaces.Contains(surface)
                ? groundRaster : raster;
            var polygons = TraceContours(rawRaster, surface, resolution, xmin, zmin, simplifyPx, minAreaPx);
            if (polygons.Count > 0)
                surfaces.Add(new VectorizedSurface
                {
                    Id = surface,
                    Name = SurfaceConstants.Names[surface],
                    Polygons = polygons,
                });
        }

        return new VectorizedRaster
        {
            Extent = [bounds.Xmin, bounds.Xmax, bounds.Zmin, bounds.Zmax],
            Resolution = resolution,
            Surfaces = surfaces,
        };
    }

    private static List<SurfacePolygon> TraceContours(OpenCvSharp.Mat src, int surface,
        float resolution, float xmin, float zmin, float simplifyPx, double minAreaPx = 0)
    {
        // Equality mask marks the pixels of this surface; CComp retrieval yields a two-level
        // hierarchy of outer boundaries and their holes.
        using var mask = new OpenCvSharp.Mat();
        Cv2.Compare(src, new Scalar(surface), mask, CmpTypes.EQ);

        Cv2.FindContours(mask, out OpenCvSharp.Point[][] allContours, out HierarchyIndex[] hier,
            RetrievalModes.CComp, ContourApproximationModes.ApproxSimple);

        if (allContours.Length == 0 || hier.Length == 0)
            return [];

        var result = new List<SurfacePolygon>();

        for (int i = 0; i < allContours.Length; i++)
        {
            if (hier[i].Parent != -1) continue; // skip holes — they are attached below

            if (minAreaPx > 0 && Cv2.ContourArea(allContours[i]) < minAreaPx) continue;

            var approx = Cv2.ApproxPolyDP(allContours[i], simplifyPx, closed: true);
            if (approx.Length < 3) continue;

            var outer = PixelsToWorld(approx, resolution, xmin, zmin);

            var holes = new List<List<float[]>>();
            int childIdx = hier[i].Child;
            while (childIdx != -1)
            {
                if (minAreaPx > 0 && Cv2.ContourArea(allContours[childIdx]) < minAreaPx)
                { childIdx = hier[childIdx].Next; continue; }
                var holeApprox = Cv2.ApproxPolyDP(allContours[childIdx], simplifyPx, closed: true);
                if (holeApprox.Length >= 3)
                    holes.Add(PixelsToWorld(holeApprox, resolution, xmin, zmin));
                childIdx = hier[childIdx].Next;
            }

            result.Add(new SurfacePolygon { Outer = outer, Holes = holes });
        }

        return result;
    }

    private static List<float[]> PixelsToWorld(
        OpenCvSharp.Point[] contour, float resolution, float xmin, float zmin)
    {
        // Each vertex in the contour is an integer pixel coordinate inside the raster.
        // Multiplying by resolution scales it back to metres; adding the grid origin
        // shifts from pixel-space to world-space so the outputs can be overlaid on
        // the original terrain geometry.
        var result = new List<float[]>(contour.Length);
        foreach (var p in contour)
        {
            result.Add(
            [
                p.X * resolution + xmin,
                p.Y * resolution + zmin,
            ]);
        }
        return result;
    }

    /// <summary>
    /// Scans the raster for present surface IDs, skipping 255 which is the "no surface" sentinel.
    /// The returned list is ascending to give a consistent render order across runs.
    /// </summary>
    private static List<int> FindPresentSurfaces(OpenCvSharp.Mat raster)
    {
        var present = new bool[256];
        unsafe
        {
            byte* ptr = raster.DataPointer;
            int total = raster.Rows * raster.Cols;
            for (int i = 0; i < total; i++)
                present[ptr[i]] = true;
        }

        var result = new List<int>();
        for (int i = 0; i < 256; i++)
            if (present[i] && i != 255) result.Add(i);
        return result;
    }
}
