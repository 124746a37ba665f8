using System.Text.Json;
using CourseTools.Core.Constants;
using CourseTools.Core.Models;
using CourseTools.Pipeline.Generated;
using CourseTools.Pipeline.Geometry;
using CourseTools.Pipeline.Models;
using static CourseTools.Pipeline.Generated.Constants;

namespace CourseTools.Pipeline.IO;

/// <summary>
/// Builds the JSON-friendly projections that flow into the HTML templates.
/// Strongly-typed entry points only — no nested <c>IDictionary&lt;string, object&gt;</c>.
/// </summary>
public static class CourseDetailProjection
{
    /// <summary>
    /// Extract hazard polygon XZ coordinates for the map canvas.
    /// Polygons with fewer than three points are skipped.
    /// </summary>
    public static List<List<(float X, float Z)>> ExtractHazardCoords(CourseDescription course)
    {
        var result = new List<List<(float, float)>>();

        foreach (var hazard in course.Hazards)
        {
            var pts = hazard.Coords.Select(c => ((float)c.X, (float)c.Z)).ToList();

            if (pts.Count >= 3)
                result.Add(pts);
        }

        return result;
    }

    /// <summary>Extract the peripheral out-of-bounds line's XZ coordinates, or empty if no peripheral OB exists.</summary>
    public static List<(float X, float Z)> ExtractOobCoords(CourseDescription course)
    {
        var oob = course.PeripheralOob;

        if (oob == null)
            return [];

        var pts = oob.Coords.Select(c => ((float)c.X, (float)c.Z)).ToList();

        return pts.Count >= 3 ? pts : [];
    }

    /// <summary>
    /// Extract hole data: per-tee XZ, tee distance (playing length), the longest tee (handicap anchor),
    /// every pin green by name, and the Aim Point targets (ordered AimPoint1 → AimPoint2).
    /// </summary>
    public static List<HoleData> ExtractHoleData(CourseDescription course)
    {
        var holes = new List<HoleData>();

        foreach (var hole in course.Holes)
        {
            if (!hole.Enabled)
                continue;

            var teeDict = new Dictionary<string, (float X, float Z)>();
            var teeDistances = new Dictionary<string, float>();
            (float X, float Z)? longest = null;
            float longestDist = -1;

            foreach (var tee in hole.Tees)
            {
                if (!tee.Enabled || tee.Position == null)
                    continue;

                var teeType = tee.TeeType ?? "";
                if (teeType.StartsWith("AimPoint", StringComparison.OrdinalIgnoreCase))
                    continue;

                var xz = ((float)tee.Position.X, (float)tee.Position.Z);
                teeDict[teeType] = xz;

                var dist = tee.Distance;
                if (dist > 0)
                    teeDistances[teeType] = dist;

                if (dist > longestDist)
                {
                    longestDist = dist;
                    longest = xz;
                }
            }

            var pinDict = new Dictionary<string, (float X, float Z)>();

            foreach (var pin in hole.Pins)
                if (pin.Position != null)
                    pinDict[pin.Day ?? ""] = ((float)pin.Position.X, (float)pin.Position.Z);

            var aimPoints = ExtractAimPoints(hole);

            holes.Add(new HoleData
            {
                Number = hole.HoleNumber.ToString(),
                Par = hole.Par.ToString(),
                Tees = teeDict,
                TeeDistances = teeDistances,
                LongestTee = longest,
                AimPoints = aimPoints,
                Pins = pinDict,
            });
        }

        return holes;
    }

    /// <summary>
    /// Build the full hole UI data package: parsed holes, dropdown options (sorted by
    /// canonical order), marker scale, JSON blobs ready for the template.
    ///
    /// <paramref name="heightSampler"/> optionally stores the sampled terrain Y alongside
    /// each X/Z anchor, so the web viewer can measure 3D distances. When null, the emitted
    /// anchors stay 2D-flat.
    /// </summary>
    public static HoleUIData PrepareHoleUiData(
        CourseDescription course,
        float viewportWidth, float viewportHeight,
        string fallbackTitle,
        HeightmapSampler? heightSampler = null)
    {
        var holes = ExtractHoleData(course);

        var teeOpts = new HashSet<string>();
        var pinOpts = new HashSet<string>();

        foreach (var h in holes)
        {
            foreach (var k in h.Tees.Keys) teeOpts.Add(k);
            foreach (var k in h.Pins.Keys) pinOpts.Add(k);
        }

        var teeOrder = ViewerConstants.TeeOrder;
        var dayOrder = ViewerConstants.DayOrder;

        var teeOptList = teeOpts
            .OrderBy(t => { var i = Array.IndexOf(teeOrder, t); return i < 0 ? 99 : i; })
            .ThenBy(t => t)
            .ToList();

        var pinOptList = pinOpts
            .OrderBy(d => { var i = Array.IndexOf(dayOrder, d); return i < 0 ? 99 : i; })
            .ThenBy(d => d)
            .ToList();

        var markerScale = MathF.Max(viewportWidth, viewportHeight) / 400f;

        var holesForJson = holes.Select(h => new Hole(
            h.AimPoints.Select(p => Position(p.X, p.Z, heightSampler)).ToList(),
            h.LongestTee is { } lt ? Position(lt.X, lt.Z, heightSampler) : null,
            h.Number,
            h.Par,
            h.Pins.ToDictionary(
                kv => kv.Key,
                kv => Position(kv.Value.X, kv.Value.Z, heightSampler)),
            h.TeeDistances.Count > 0
                ? h.TeeDistances.ToDictionary(kv => kv.Key, kv => (double)kv.Value)
                : null,
            h.Tees.ToDictionary(
                kv => kv.Key,
                kv => Position(kv.Value.X, kv.Value.Z, heightSampler)))).ToList();

        var title = !string.IsNullOrEmpty(course.CourseName) ? course.CourseName : fallbackTitle;
        var designer = course.Designer ?? "";

        var holeJson = JsonSerializer.Serialize(holesForJson, new JsonSerializerOptions { WriteIndented = false });

        return new HoleUIData
        {
            AllHoles = holes,
            TeeOptions = teeOptList,
            PinOptions = pinOptList,
            Title = title,
            Designer = designer,
            MarkerScale = markerScale,
            HoleJson = holeJson
        };
    }

    /// <summary>
    /// Normalised coordinate tuple: [x, z] when no heightmap is supplied, [x, y, z] when
    /// terrain height has been sampled.
    /// </summary>
    private static Position Position(float x, float z, HeightmapSampler? heights = null)
    {
        var p = new Position { x };
        if (heights != null) p.Add(heights.SampleY(x, z));
        p.Add(z);
        return p;
    }

    /// <summary>
    /// Aim Point helper targets for a hole — the XZ position of each AimPoint1/AimPoint2
    /// tee marker, ordered AimPoint1 → AimPoint2.
    /// </summary>
    private static List<(float X, float Z)> ExtractAimPoints(DescribedHole hole)
    {
        var temp = new Dictionary<string, (float X, float Z)>(StringComparer.OrdinalIgnoreCase);

        foreach (var tee in hole.Tees)
        {
            var type = (tee.TeeType ?? "").ToLowerInvariant();

            if (type is "aimpoint1" or "aimpoint2")
            {
                var pos = tee.Position;
                if (pos is not null)
                    temp[type] = ((float)pos.X, (float)pos.Z);
            }
        }

        var result = new List<(float X, float Z)>();

        if (temp.TryGetValue("aimpoint1", out var a1)) result.Add(a1);

        if (temp.TryGetValue("aimpoint2", out var a2)) result.Add(a2);

        return result;
    }
}
