using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using CourseTools.Core;
using CourseTools.Core.Models;

namespace CourseTools.Extract.ZaltaRia;

/// <summary>
/// Builds a course description for an X-Golf discovery from the bundle itself.
///
/// An X-Golf bundle carries everything a Golf Park one keeps in info.json and more:
/// the green meshes, the hole waypoints, the terrain the player walks on and every
/// coloured tee marker. So this reads the bundle rather than trying to recognise the
/// file. Reading the bundle is the only way to recognise an X-Golf one at all, since its
/// PlayerSettings name is obfuscated (unlike a Golf Park bundle's, which names its game),
/// and a Golf Park game's bundle has none of these assets.
///
/// Found once each per bundle and shared across holes, so opening the scene is the cost
/// and the per-hole work is the meshes, of which there are a few thousand.
/// </summary>
public sealed class ZaltaRiaCourseDescriptionSource : ICourseDescriptionSource
{
    /// <summary>
    /// The `definition_version` written to X-Golf course.txt files.
    /// </summary>
    private const float ZaltaRiaDefinitionVersion = 1f;

    private readonly string _coursesRoot;

    // X-Golf tee marker object suffix -> the plugin's peripheral tee-marker colour key.
    private static readonly Dictionary<char, string> PosSuffix = new()
    {
        ['B'] = "Blue",
        ['W'] = "White",
        ['R'] = "Red",
        ['Y'] = "Yellow",
        ['K'] = "Yellow",
    };

    private static readonly Dictionary<char, string> Par3Suffix = new()
    {
        ['B'] = "Par3Blue",
        ['W'] = "Par3White",
        ['R'] = "Par3Red",
        ['Y'] = "Par3Yellow",
        ['K'] = "Par3Yellow",
    };

    // `19H_GRN(_L|_R)_6` - and underscore-less for the first hole. The numbered ones are
    // other greens on the same course (practice, driving range).
    private static readonly Regex GreenName =
        new(@"^(\d\d)H_GRN(?:_([LR]))?_?\d*$", RegexOptions.Compiled);

    private static readonly Regex WaypointName =
        new(@"^(\d\d)H_WAY", RegexOptions.Compiled);

    private static readonly Regex TeeMarkerName =
        new(@"^(\d\d)H_(POS|PA3)_([A-Z])$", RegexOptions.Compiled);

    public ZaltaRiaCourseDescriptionSource(string coursesRoot)
    {
        _coursesRoot = coursesRoot;
    }

    public Task<CourseDescription?> DescribeAsync(string courseFolder, CancellationToken ct = default)
    {
        return Task.Run(() => Describe(Path.Combine(_coursesRoot, courseFolder), ct), ct);
    }

    private static CourseDescription? Describe(string courseFolder, CancellationToken ct)
    {
        string indexFile = Path.Combine(courseFolder, "index.json");
        string infoFile = Path.Combine(courseFolder, "info.json");
        if (!File.Exists(indexFile) || !File.Exists(infoFile))
        {
            return null;
        }

        using JsonDocument index = JsonDocument.Parse(File.ReadAllText(indexFile));
        using JsonDocument info = JsonDocument.Parse(File.ReadAllText(infoFile));

        JsonElement root = index.RootElement;
        JsonElement infoRoot = info.RootElement;

        string? bundle = Directory.GetFiles(courseFolder, "*.unity3d").FirstOrDefault();
        if (bundle is null)
        {
            return null;
        }

        var pars = new Dictionary<int, int>();
        if (root.TryGetProperty("holes", out JsonElement indexHoles) &&
            indexHoles.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement hole in indexHoles.EnumerateArray())
            {
                if (TryInt(hole, "number") is int n)
                {
                    pars[n] = TryInt(hole, "par") ?? 4;
                }
            }
        }

        ct.ThrowIfCancellationRequested();

        using var scene = BundleScene.Open(bundle);

        Dictionary<int, CoursePoint> greens = GreenCentres(scene);
        Dictionary<int, List<CoursePoint>> waypoints = Waypoints(scene);
        Dictionary<int, Dictionary<string, CoursePoint>> markerTees = MarkerTees(scene);
        List<(CoursePoint Position, int Resolution, CoursePoint Scale, short[] Heights)> tiles = TerrainTiles(scene);

        ct.ThrowIfCancellationRequested();

        // TotalDistances is a 2021 key, Par3TotalDistances a 2022 one - the two schema
        // versions xgtool knows. Use whichever the file carries, not the Unity version
        // the game happens to report: the schema is independent of the engine version,
        // and a description built from the wrong keys is silently a poorer one.
        bool dualSchema = infoRoot.TryGetProperty("Par3TotalDistances", out _);
        var holes = new List<DescribedHole>();
        if (infoRoot.TryGetProperty("Holes", out JsonElement infoHoles) &&
            infoHoles.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement hole in infoHoles.EnumerateArray())
            {
                ct.ThrowIfCancellationRequested();

                if (TryInt(hole, "HoleNumber") is not int number || number == 0)
                {
                    continue;
                }

                hole.TryGetProperty("Pins", out JsonElement pins);
                CoursePoint? flag = ReadPoint(pins, "Default");
                CoursePoint? centre = greens.TryGetValue(number, out CoursePoint? c) ? c : flag;
                CoursePoint aimOrigin = flag ?? centre!;

                Dictionary<string, CoursePoint> teeMarkers = dualSchema
                    ? SchemaTeePositions(hole)
                    : (markerTees.TryGetValue(number, out Dictionary<string, CoursePoint>? v) ? v : new());

                var tees = new List<DescribedTee>();
                foreach ((string tee, CoursePoint position) in teeMarkers.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    tees.Add(new DescribedTee(tee, true, Distance(position, aimOrigin), position));
                }

                CoursePoint? hitPoint = tees.Count > 0 ? tees[0].Position : null;

                if (waypoints.TryGetValue(number, out List<CoursePoint>? way))
                {
                    // aimline_teesight normally points at the 2nd and 3rd aim points as
                    // determined by the 1st and 2nd tee respectively. We don't have the
                    // exact logic for this, but a reasonable approximation is just to
                    // pick from the fairway waypoints
                    int aimIndex = 1;
                    foreach (CoursePoint aim in PickAimPoints(way))
                    {
                        // MapData's aim points sit on the fairway surface; project the game's
                        // waypoint up onto the terrain mesh, with a tee-to-green interpolation
                        // as a fallback off the tiles.
                        double y = GroundHeight(tiles, aim.X, aim.Z)
                            ?? InterpolateHeight(hitPoint, centre, aim)
                            ?? aim.Y;
                        tees.Add(new DescribedTee($"AimPoint{aimIndex++}", true, 0f, new CoursePoint(aim.X, y, aim.Z)));
                    }
                }

                if (centre is not null)
                {
                    tees.Add(new DescribedTee("GreenCenterPoint", false, 0f, centre));
                }

                var pinList = new List<DescribedPin>();
                if (flag is not null)
                {
                    pinList.Add(new DescribedPin("Default", flag));
                }

                CoursePoint? right = ReadPoint(pins, "RightGreen");
                if (right is not null && !IsZero(right))
                {
                    pinList.Add(new DescribedPin("RightGreen", right));
                }

                holes.Add(new DescribedHole
                {
                    Enabled = true,
                    HoleNumber = number,
                    Par = pars.TryGetValue(number, out int par) ? par : 4,
                    Tees = tees,
                    Pins = pinList,
                });
            }
        }

        return new CourseDescription
        {
            CourseName = TryString(root, "name") ?? Path.GetFileName(courseFolder),
            Designer = "X-Golf / RD-Tek",
            DefinitionVersion = ZaltaRiaDefinitionVersion,
            Holes = holes,
            // Seeded empty rather than absent, so a saved course.txt says the hole plays
            // out.
            Hazards = Array.Empty<DescribedPolygon>(),
            PeripheralOob = null,
        };
    }

    /// <summary>
    /// The centre of each hole's green mesh, in UNITY_METRES.
    /// </summary>
    private static Dictionary<int, CoursePoint> GreenCentres(BundleScene scene)
    {
        var centres = new Dictionary<int, CoursePoint>();
        foreach ((AssetsFileInstance file, AssetTypeValueField mesh) in scene.OfType(AssetClassID.MeshCollider))
        {
            if (scene.OwnerOf(file, mesh) is not var (ownerFile, ownerId, name)
                || GreenName.Match(name) is not { Success: true } match)
            {
                continue;
            }

            // _R is a second pin position, not a different hole.
            string pin = match.Groups[2].Success ? match.Groups[2].Value : "L";
            if (pin != "L" || scene.WorldTransformOf(ownerFile, ownerId) is not BundleScene.Affine transform
                || scene.MeshCentroidOf(file, mesh, transform) is not { } centroid)
            {
                continue;
            }

            int hole = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) + 1;
            centres[hole] = new CoursePoint(centroid.Item1, centroid.Item2, centroid.Item3);
        }

        return centres;
    }

    /// <summary>
    /// Each hole's fairway waypoints, in the order the objects are found in.
    /// </summary>
    private static Dictionary<int, List<CoursePoint>> Waypoints(BundleScene scene)
    {
        var waypoints = new Dictionary<int, List<CoursePoint>>();
        foreach ((AssetsFileInstance file, AssetTypeValueField script) in scene.OfType(AssetClassID.MonoBehaviour))
        {
            if (BundleScene.Array(script, "linePoints") is not { } points || points.Children.Count == 0)
            {
                continue;
            }

            if (scene.OwnerOf(file, script) is not var (_, _, name)
                || WaypointName.Match(name) is not { Success: true } match)
            {
                continue;
            }

            int hole = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) + 1;
            if (waypoints.ContainsKey(hole))
            {
                continue;
            }

            var line = new List<CoursePoint>(points.Children.Count);
            foreach (AssetTypeValueField point in points.Children)
            {
                // Local position - the same frame xgtool writes aim points in.
                line.Add(new CoursePoint(point["x"].AsFloat, point["y"].AsFloat, point["z"].AsFloat));
            }

            waypoints[hole] = line;
        }

        return waypoints;
    }

    /// <summary>
    /// The coloured tee markers for each hole, where they're real game objects (the
    /// 2021 name shape). The 2022 shape reads TeePositions out of info.json instead.
    /// </summary>
    private static Dictionary<int, Dictionary<string, CoursePoint>> MarkerTees(BundleScene scene)
    {
        var tees = new Dictionary<int, Dictionary<string, CoursePoint>>();
        foreach (string name in scene.Names)
        {
            if (TeeMarkerName.Match(name) is not { Success: true } match)
            {
                continue;
            }

            bool regular = match.Groups[2].Value == "POS";
            Dictionary<char, string> names = regular ? PosSuffix : Par3Suffix;
            if (!names.TryGetValue(match.Groups[3].Value[0], out string? teeName)
                || scene.WorldPositionOf(name) is not var (x, y, z))
            {
                continue;
            }

            int hole = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) + 1;
            if (!tees.TryGetValue(hole, out Dictionary<string, CoursePoint>? teeSet))
            {
                tees[hole] = teeSet = new Dictionary<string, CoursePoint>(StringComparer.Ordinal);
            }
            teeSet[teeName] = new CoursePoint(x, y, z);
        }

        return tees;
    }

    /// <summary>
    /// Every terrain the bundle carries - Unity splits a course into tiles, and a hole can
    /// span more than one. World position is the object's, scale is the terrain's own.
    /// </summary>
    private static List<(CoursePoint Position, int Resolution, CoursePoint Scale, short[] Heights)> TerrainTiles(BundleScene scene)
    {
        var tiles = new List<(CoursePoint, int, CoursePoint, short[])>();
        foreach ((AssetsFileInstance file, AssetTypeValueField terrain) in scene.OfType(AssetClassID.Terrain))
        {
            if (scene.OwnerOf(file, terrain) is not var (ownerFile, ownerId, _)
                || scene.WorldTransformOf(ownerFile, ownerId) is not BundleScene.Affine transform
                || scene.Deref(file, terrain["m_TerrainData"]) is not { baseField: var data }
                || data["m_Heightmap"] is not { IsDummy: false } heightmap
                || heightmap["m_Resolution"] is not { IsDummy: false } resolution)
            {
                continue;
            }

            int res = resolution.AsInt;
            if (res < 2 || BundleScene.Array(heightmap, "m_Heights") is not { } heights
                || heights.Children.Count < res * res)
            {
                continue;
            }

            var grid = new short[res * res];
            for (int i = 0; i < grid.Length; i++)
            {
                grid[i] = (short)heights.Children[i].AsInt;
            }

            AssetTypeValueField scale = heightmap["m_Scale"];
            (double tileX, double tileY, double tileZ) = transform.Translation;
            tiles.Add((
                new CoursePoint(tileX, tileY, tileZ),
                res,
                new CoursePoint(scale["x"].AsFloat, scale["y"].AsFloat, scale["z"].AsFloat),
                grid));
        }

        return tiles;
    }

    /// <summary>
    /// The terrain surface at a world position, or null where no tile covers it.
    /// </summary>
    internal static double? GroundHeight(List<(CoursePoint Position, int Resolution, CoursePoint Scale, short[] Heights)> tiles, double x, double z)
    {
        foreach ((CoursePoint tile, int res, CoursePoint scale, short[] heights) in tiles)
        {
            if (scale.X == 0 || scale.Z == 0)
            {
                continue;
            }

            double u = (x - tile.X) / scale.X;
            double v = (z - tile.Z) / scale.Z;
            if (u < 0 || v < 0 || u > res - 1 || v > res - 1)
            {
                continue;
            }

            int x0 = (int)Math.Min(u, res - 2);
            int z0 = (int)Math.Min(v, res - 2);
            double fx = u - x0, fz = v - z0;
            double value =
                heights[z0 * res + x0] * (1 - fx) * (1 - fz) +
                heights[z0 * res + x0 + 1] * fx * (1 - fz) +
                heights[(z0 + 1) * res + x0] * (1 - fx) * fz +
                heights[(z0 + 1) * res + x0 + 1] * fx * fz;

            return tile.Y + value / short.MaxValue * scale.Y;
        }

        return null;
    }

    /// <summary>
    /// The waypoints the game aims at, thinned to what the plugin describes.
    /// </summary>
    internal static List<CoursePoint> PickAimPoints(IReadOnlyList<CoursePoint> line, int count = 2)
    {
        var picked = new List<CoursePoint>();
        if (line.Count <= 2)
        {
            return picked;
        }

        // xgtool drops the first waypoint, which sits on the tee.
        List<CoursePoint> fairway = line.Skip(1).Take(line.Count - 2).ToList();
        if (fairway.Count <= count)
        {
            return fairway;
        }

        double step = count > 1 ? (double)(fairway.Count - 1) / (count - 1) : 0;
        for (int i = 0; i < count; i++)
        {
            int index = (int)Math.Round(i * step, MidpointRounding.AwayFromZero);
            picked.Add(fairway[index]);
        }

        return picked;
    }

    /// <summary>
    /// Projects a point onto the tee-to-green segment.
    /// </summary>
    internal static double? InterpolateHeight(CoursePoint? tee, CoursePoint? centre, CoursePoint point)
    {
        if (tee is null || centre is null)
        {
            return null;
        }

        double dx = centre.X - tee.X, dz = centre.Z - tee.Z;
        double length = dx * dx + dz * dz;
        if (length <= 0)
        {
            return null;
        }

        double t = Math.Clamp(((point.X - tee.X) * dx + (point.Z - tee.Z) * dz) / length, 0, 1);
        return tee.Y + t * (centre.Y - tee.Y);
    }

    /// <summary>
    /// The 2022 schema's `TeePositions`, which keep their own names.
    /// </summary>
    private static Dictionary<string, CoursePoint> SchemaTeePositions(JsonElement hole)
    {
        var tees = new Dictionary<string, CoursePoint>(StringComparer.Ordinal);
        if (!hole.TryGetProperty("TeePositions", out JsonElement positions) ||
            positions.ValueKind != JsonValueKind.Object)
        {
            return tees;
        }

        foreach (JsonProperty tee in positions.EnumerateObject())
        {
            if (ReadPoint(tee.Value, "Position") is { } point)
            {
                tees[tee.Name] = point;
            }
        }

        return tees;
    }

    private static CoursePoint? ReadPoint(JsonElement parent, string property)
    {
        if (parent.ValueKind != JsonValueKind.Object ||
            !parent.TryGetProperty(property, out JsonElement obj) ||
            obj.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!obj.TryGetProperty("x", out JsonElement x) ||
            !obj.TryGetProperty("y", out JsonElement y) ||
            !obj.TryGetProperty("z", out JsonElement z))
        {
            return null;
        }

        return new CoursePoint(x.GetDouble(), y.GetDouble(), z.GetDouble());
    }

    private static bool IsZero(CoursePoint p) => p.X == 0 && p.Y == 0 && p.Z == 0;

    private static float Distance(CoursePoint from, CoursePoint? to)
    {
        if (to is null)
        {
            return 0;
        }

        double dx = from.X - to.X, dy = from.Y - to.Y, dz = from.Z - to.Z;
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    private static int? TryInt(JsonElement parent, string property)
    {
        return parent.ValueKind == JsonValueKind.Object &&
               parent.TryGetProperty(property, out JsonElement prop) &&
               prop.TryGetInt32(out int v)
            ? v
            : null;
    }

    private static string? TryString(JsonElement parent, string property)
    {
        return parent.ValueKind == JsonValueKind.Object &&
               parent.TryGetProperty(property, out JsonElement prop) &&
               prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
    }
}
