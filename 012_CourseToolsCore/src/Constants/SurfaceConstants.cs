namespace CourseTools.Core.Constants;

/// <summary>
/// Surface IDs for the 2D raster output of course decoding.
/// <para>
/// One byte per pixel of the raster. <see cref="NoData"/> (255) marks
/// cells where nothing was unprojected.
/// </para>
/// </summary>
public static class SurfaceConstants
{
    public const byte Ball = 0;
    public const byte Rough = 1;
    public const byte Fairway = 2;
    public const byte DeepRough = 3;
    public const byte Concrete = 4;
    public const byte Green = 5;
    public const byte Earth = 6;
    public const byte DropZone = 7;
    public const byte HoleCup = 8;
    public const byte HoleLip = 9;
    public const byte Pin = 10;
    public const byte Sand = 11;
    public const byte SemiRough = 12;
    public const byte Stone = 13;
    public const byte Wood = 14;
    public const byte Water = 15;
    public const byte PineStraw = 16;
    public const byte Leaves = 17;
    public const byte Tee = 18;
    public const byte None = 19;
    public const byte TeeMarker = 20;
    public const byte Tree = 21;
    public const byte Timber = 22;
    public const byte Building = 23;
    public const byte Terrain = 24;
    public const byte NoData = 255;

    public const int Count = 23;

    /// <summary>
    /// Indexed by surface id: short name.
    /// </summary>
    public static readonly string[] Names =
    {
        "Ball",        // 0
        "Rough",       // 1
        "Fairway",     // 2
        "Deep_Rough",  // 3
        "Concrete",    // 4
        "Green",       // 5
        "Earth",       // 6
        "Drop_Zone",   // 7
        "Hole_Cup",    // 8
        "Hole_Lip",    // 9
        "Pin",         // 10
        "Sand",        // 11
        "Semi_Rough",  // 12
        "Stone",       // 13
        "Wood",        // 14
        "Water",       // 15
        "Pine_Straw",  // 16
        "Leaves",      // 17
        "Tee",         // 18
        "None",        // 19
        "Tee_Marker",  // 20
        "Tree",        // 21
        "Timber",      // 22
        "Building",    // 23
        "Terrain"      // 24
    };

    /// <summary>
    /// Indexed by surface id: reference identification colour.
    /// </summary>
    public static readonly (byte R, byte G, byte B)[] Colors =
    {
        (255, 255, 255),
        ( 39, 132,  56),
        ( 67, 229,  97),
        ( 22,  75,  32),
        (190, 190, 187),
        (188, 229, 164),
        (252, 163,  40),
        (255, 255,   0),
        ( 20,  20,  20),
        ( 56,  56,  56),
        (230,  13,  13),
        (229, 229, 170),
        ( 54, 183,  77),
        (140, 140, 153),
        ( 89,  46,  13),
        (  0,   0, 192),
        (184,  65,  39),
        ( 64,  46,  20),
        (160, 229, 184),
        (230, 230, 230),
        (190,   2, 170),
        ( 71,  46,  13),
        (107,  56,  20),
        (166, 158, 148),
        ( 39, 132,  56)
    };

    /// <summary>
    /// Paint priority when a pixel has more than one candidate surface:
    /// higher index in this list wins.
    /// </summary>
    public static readonly byte[] Priority =
    {
        Terrain, None, Earth, DeepRough, Rough, SemiRough, PineStraw, Wood,
        Timber, Fairway, Concrete, Stone, Tee, Sand, Green, HoleLip,
        HoleCup, Water, Leaves, Tree, DropZone, Pin, TeeMarker, Ball
    };

    /// <summary>
    /// Back-to-front layering for surface exports. This order differs from
    /// <see cref="Priority"/> (e.g. Water sits just above Terrain).
    /// </summary>
    public static readonly byte[] RenderOrder =
    {
        Terrain,
        Water,
        None,
        Earth,
        DeepRough,
        Rough,
        SemiRough,
        PineStraw,
        Wood,
        Timber,
        Fairway,
        Concrete,
        Stone,
        Tee,
        Sand,
        Green,
        HoleLip,
        HoleCup,
        Leaves,
        Tree,
        DropZone,
        Pin,
        TeeMarker,
        Ball,
    };

    /// <summary>
    /// Name-driven classification table. The surface ID is derived from the
    /// source collider's name. The table is searched in declaration order,
    /// and the first substring match against the lower-cased name wins.
    /// <para>
    /// Order is deliberate: more-specific substrings (e.g. "deeprough")
    /// must appear before shorter ones they would otherwise contain (e.g.
    /// "rough").
    /// </para>
    /// </summary>
    private static readonly (string Pattern, byte Id)[] ClassifyTable =
    {
        ("deeprough",  DeepRough),
        ("semirough",  SemiRough),
        ("pinestraw",  PineStraw),
        ("teemarker",  TeeMarker),
        ("holecup",    HoleCup),
        ("holelip",    HoleLip),
        ("dropzone",   DropZone),
        ("fairway",    Fairway),
        ("concrete",   Concrete),
        ("timber",     Timber),
        ("leaves",     Leaves),
        ("green",      Green),
        ("earth",      Earth),
        ("sand",       Sand),
        ("rough",      Rough),
        ("stone",      Stone),
        ("water",      Water),
        ("tree",       Tree),
        ("wood",       Wood),
        ("tee",        Tee),
        ("pin",        Pin),
        ("ball",       Ball),
        ("none",       None),
    };

    /// <summary>
    /// Surfaces left out by default.
    /// </summary>
    public static readonly IReadOnlyCollection<byte> DefaultSkip = [Ball, Pin, TeeMarker, Leaves, Tree];

    /// <summary>
    /// Tokens matched against collider names to flag foliage. A name such as
    /// "P_Fairway_Bush_6" still classifies as Fairway under the table, but
    /// <see cref="IsFoliage"/> lets the caller skip it.
    /// </summary>
    private static readonly string[] FoliageTokens =
    {
        "prefab",
        "bush",
        "flower",
        "grass",
        "weed",
        "shrub",
        "plant",
        "sign_",
        "name_sign",
        // Cosmetic divot overlay on vector tee paths (not turf mesh).
        "divot mix",
        "fountain",
    };

    /// <summary>
    /// Tokens for hole dressing / static geometry that should not rasterize as
    /// playable surface.
    /// </summary>
    private static readonly string[] BuildingTokens =
    {
        "split_",
        "roof",
        "railing",
        "porch",
        "chimney",
        "driveway",
        "deck_",
        "house",
        "townhome",
        "condo",
        "villa",
        "mansion",
        "clubhouse",
        "lodge",
        "shed",
        "cabin",
        "chalet",
        "tennis",
        "building",
        "apartment",
        "bathroom",
        "garage",
        "barn",
        "stonewall",
        "stone wall",
        "office",
        "connector",
        "gazebo",
        "bridge",
        "patio_",
        "maintenance",
        "maintenace",
        "cypressdr",
        "cypress_mesh",
        "stillwater",
        "palmeroway",
        "17mile",
        "whitman",
        "liveoak",
        "cube.",
        "fence",
        "rails merged",
        "posts merged",
        "subposts merged",
        // Decorative sculptures and plaques, not terrain.
        "bench",
        "plaque",
        // Pump house.
        "pump station",
    };

    /// <summary>
    /// Try to classify a (possibly mixed-case) collider or marker name into a
    /// surface ID. Returns true with the surface set to the first matching
    /// table entry. Returns false for a <see langword="null"/> or empty name,
    /// or when no entry matches.
    /// </summary>
    public static bool TryClassify(string name, out byte surface)
    {
        surface = 0;
        if (string.IsNullOrEmpty(name))
            return false;

        var lower = name.ToLowerInvariant();
        foreach (var (pattern, id) in ClassifyTable)
        {
            if (lower.Contains(pattern))
            {
                surface = id;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True for foliage names that should be skippable even though the
    /// classify table would otherwise map a substring to a real surface.
    /// </summary>
    public static bool IsFoliage(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        var lower = name.ToLowerInvariant();
        foreach (var token in FoliageTokens)
        {
            if (lower.Contains(token))
                return true;
        }
        return false;
    }

    /// <summary>
    /// True for hole dressing / building geometry.
    /// </summary>
    public static bool IsBuilding(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        var lower = name.ToLowerInvariant();
        foreach (var token in BuildingTokens)
        {
            if (lower.Contains(token))
                return true;
        }
        return false;
    }

    /// <summary>
    /// True for foliage or building geometry.
    /// </summary>
    public static bool IsDecoration(string name) =>
        IsFoliage(name) || IsBuilding(name);

}
