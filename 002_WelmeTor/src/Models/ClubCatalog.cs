/*
 * Holds a fixed, ordered table of clubs and answers lookups over it. Each entry pairs a stable key
 * and labels with a category and a GSPro club index. All is built first, and ByKey is then indexed
 * from it so Find can look up a key. InCategory filters All by category. WireValue and DisplayName
 * turn a category into its lowercase wire string and its plural heading without touching the
 * table.
 */
using GspTools.Core.Models;

namespace WelmeTor.Models;

public static class ClubCatalog
{
    /// <summary>
    /// Callers see clubs in the order listed here, and InCategory keeps it. Several entries share a
    /// GSPro index, so the degree wedges fold onto the four named wedges: 46° and 48° map to
    /// pitching, 50° and 52° to gap, 54° to 58° to sand, and 60° to 64° to lob. Keys must stay
    /// unique, because ByKey is built from them.
    /// </summary>
    public static IReadOnlyList<ClubDefinition> All { get; } = new[]
    {
        new ClubDefinition("driver",   "Driver",          "Dr",  ClubCategory.Driver, GSProClubIndex.Driver),
        new ClubDefinition("wood-2",   "2 Wood",          "2w",  ClubCategory.Wood,   GSProClubIndex.Wood2),
        new ClubDefinition("wood-3",   "3 Wood",          "3w",  ClubCategory.Wood,   GSProClubIndex.Wood3),
        new ClubDefinition("wood-4",   "4 Wood",          "4w",  ClubCategory.Wood,   GSProClubIndex.Wood4),
        new ClubDefinition("wood-5",   "5 Wood",          "5w",  ClubCategory.Wood,   GSProClubIndex.Wood5),
        new ClubDefinition("wood-7",   "7 Wood",          "7w",  ClubCategory.Wood,   GSProClubIndex.Wood7),
        new ClubDefinition("wood-9",   "9 Wood",          "9w",  ClubCategory.Wood,   GSProClubIndex.Wood7),
        new ClubDefinition("hybrid-2", "2 Hybrid",        "2h",  ClubCategory.Hybrid, GSProClubIndex.Hybrid2),
        new ClubDefinition("hybrid-3", "3 Hybrid",        "3h",  ClubCategory.Hybrid, GSProClubIndex.Hybrid3),
        new ClubDefinition("hybrid-4", "4 Hybrid",        "4h",  ClubCategory.Hybrid, GSProClubIndex.Hybrid4),
        new ClubDefinition("hybrid-5", "5 Hybrid",        "5h",  ClubCategory.Hybrid, GSProClubIndex.Hybrid5),
        new ClubDefinition("hybrid-6", "6 Hybrid",        "6h",  ClubCategory.Hybrid, GSProClubIndex.Hybrid6),
        new ClubDefinition("hybrid-7", "7 Hybrid",        "7h",  ClubCategory.Hybrid, GSProClubIndex.Hybrid7),
        new ClubDefinition("iron-1",   "1 Iron",          "1i",  ClubCategory.Iron,   GSProClubIndex.Iron1),
        new ClubDefinition("iron-2",   "2 Iron",          "2i",  ClubCategory.Iron,   GSProClubIndex.Iron2),
        new ClubDefinition("iron-3",   "3 Iron",          "3i",  ClubCategory.Iron,   GSProClubIndex.Iron3),
        new ClubDefinition("iron-4",   "4 Iron",          "4i",  ClubCategory.Iron,   GSProClubIndex.Iron4),
        new ClubDefinition("iron-5",   "5 Iron",          "5i",  ClubCategory.Iron,   GSProClubIndex.Iron5),
        new ClubDefinition("iron-6",   "6 Iron",          "6i",  ClubCategory.Iron,   GSProClubIndex.Iron6),
        new ClubDefinition("iron-7",   "7 Iron",          "7i",  ClubCategory.Iron,   GSProClubIndex.Iron7),
        new ClubDefinition("iron-8",   "8 Iron",          "8i",  ClubCategory.Iron,   GSProClubIndex.Iron8),
        new ClubDefinition("iron-9",   "9 Iron",          "9i",  ClubCategory.Iron,   GSProClubIndex.Iron9),
        new ClubDefinition("wedge-pw", "Pitching Wedge",  "PW",  ClubCategory.Wedge,  GSProClubIndex.PWedge),
        new ClubDefinition("wedge-gw", "Gap Wedge",       "GW",  ClubCategory.Wedge,  GSProClubIndex.GWedge),
        new ClubDefinition("wedge-sw", "Sand Wedge",      "SW",  ClubCategory.Wedge,  GSProClubIndex.SWedge),
        new ClubDefinition("wedge-lw", "Lob Wedge",       "LW",  ClubCategory.Wedge,  GSProClubIndex.LWedge),
        new ClubDefinition("wedge-46", "46° Wedge",       "46°", ClubCategory.Wedge,  GSProClubIndex.PWedge),
        new ClubDefinition("wedge-48", "48° Wedge",       "48°", ClubCategory.Wedge,  GSProClubIndex.PWedge),
        new ClubDefinition("wedge-50", "50° Wedge",       "50°", ClubCategory.Wedge,  GSProClubIndex.GWedge),
        new ClubDefinition("wedge-52", "52° Wedge",       "52°", ClubCategory.Wedge,  GSProClubIndex.GWedge),
        new ClubDefinition("wedge-54", "54° Wedge",       "54°", ClubCategory.Wedge,  GSProClubIndex.SWedge),
        new ClubDefinition("wedge-56", "56° Wedge",       "56°", ClubCategory.Wedge,  GSProClubIndex.SWedge),
        new ClubDefinition("wedge-58", "58° Wedge",       "58°", ClubCategory.Wedge,  GSProClubIndex.SWedge),
        new ClubDefinition("wedge-60", "60° Wedge",       "60°", ClubCategory.Wedge,  GSProClubIndex.LWedge),
        new ClubDefinition("wedge-62", "62° Wedge",       "62°", ClubCategory.Wedge,  GSProClubIndex.LWedge),
        new ClubDefinition("wedge-64", "64° Wedge",       "64°", ClubCategory.Wedge,  GSProClubIndex.LWedge),
        new ClubDefinition("putter",   "Putter",          "P",   ClubCategory.Putter, GSProClubIndex.Putter),
    };

    /// <summary>
    /// Lists every ClubCategory value in ascending numeric order, including any category that has
    /// no clubs in All.
    /// </summary>
    public static IReadOnlyList<ClubCategory> Categories { get; } =
        Enum.GetValues<ClubCategory>().ToArray();

    /// <summary>
    /// Static initializers run in text order, so this must stay below All, or All would still be
    /// null here. A duplicate Key makes ToDictionary throw, and then the whole class fails to
    /// initialize. Ordinal comparison means "Driver" does not find "driver".
    /// </summary>
    private static readonly Dictionary<string, ClubDefinition> ByKey =
        All.ToDictionary(c => c.Key, StringComparer.Ordinal);

    /// <summary>
    /// Returns a fresh array on each call in catalog order. For example, Wood yields six entries,
    /// the 2 through 9 woods, and a category with no clubs yields an empty list.
    /// </summary>
    public static IReadOnlyList<ClubDefinition> InCategory(ClubCategory category) =>
        [.. All.Where(c => c.Category == category)];

    /// <summary>
    /// A null or unknown key returns null instead of throwing, so callers must handle a missing
    /// club.
    /// </summary>
    public static ClubDefinition? Find(string? key) =>
        key is not null && ByKey.TryGetValue(key, out var def) ? def : null;

    /// <summary>
    /// Any value outside the six named categories, such as an integer cast to ClubCategory, throws
    /// rather than send an unknown string.
    /// </summary>
    public static string WireValue(ClubCategory category) => category switch
    {
        ClubCategory.Driver => "driver",
        ClubCategory.Wood   => "wood",
        ClubCategory.Hybrid => "hybrid",
        ClubCategory.Iron   => "iron",
        ClubCategory.Wedge  => "wedge",
        ClubCategory.Putter => "putter",
        _                   => throw new ArgumentOutOfRangeException(nameof(category), category, "No wire value for this category.")
    };

    /// <summary>
    /// Unlike WireValue, an unnamed value never throws: (ClubCategory)99 falls back to its
    /// ToString, "99".
    /// </summary>
    public static string DisplayName(ClubCategory category) => category switch
    {
        ClubCategory.Driver => "Driver",
        ClubCategory.Wood   => "Woods",
        ClubCategory.Hybrid => "Hybrids",
        ClubCategory.Iron   => "Irons",
        ClubCategory.Wedge  => "Wedges",
        ClubCategory.Putter => "Putter",
        _                   => category.ToString()
    };
}
