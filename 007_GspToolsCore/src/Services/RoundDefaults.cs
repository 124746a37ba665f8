/*
 * Builds the settings object for GSPro's next round and renders the current fallback row as names
 * for a status display. Build picks a seed row, deep-clones its settings, and overwrites the
 * requested fields with indexes looked up in the name tables. It then resets the tee and fills any
 * missing keys with backstop values. Requested names that are unknown or out of range go into an
 * ignored list instead of failing. The layout argument switches the gimme table and the firmness
 * tables, keys and backstops between the two stored formats.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GspTools.Core.Services;

/// <summary>
/// Computes the GSPro NextRound defaults the user asked for, as a whole-document transform.
/// Keeps the managed row (or else the newest played Round row), so every unknown key rides
/// through verbatim, and stamps: gimmies, stimp, putting, wind, both firmnesses, pins,
/// mulligans; plus Tees 0 and backstops for fields an older row has never saved.
/// </summary>
public static class RoundDefaults
{
    /// <summary>Index-to-name tables for the stored settings values.</summary>
    public static readonly string[] GimmeNames =
        { "2ft", "4ft", "5ft", "6ft", "8ft", "10ft", "12ft", "16ft",
      "18ft", "20ft", "AutoPuttFixed", "AutoPuttAll", "PickYourPutt",
      "AutoPuttFixedWithChip" };

    /// <summary>
    /// The base table plus one extra name at index 14, so indexes 0–13 mean the same thing in both
    /// layouts.
    /// </summary>
    public static readonly string[] GimmeNamesV4 =
        GimmeNames.Concat(new[] { "PuttOut" }).ToArray();

    public static readonly string[] PuttingNames = { "Easy", "Medium", "Hard" };
    public static readonly string[] WindNames = { "Off", "Calm", "Breezy", "Gusty" };
    public static readonly string[] FirmnessNames =
        { "Normal", "Firm", "Hard", "Links", "Soft" };
    /// <summary>
    /// Three names stored under their own keys; Describe reads the old key when a row has no V4
    /// key.
    /// </summary>
    public static readonly string[] FirmnessNamesV4 = { "Soft", "Medium", "Firm" };

    public const string FairwayFirmnessKey = "FairwayFirmness";
    public const string GreenFirmnessKey = "GreenFirmness";
    public const string FairwayFirmnessKeyV4 = "FairwayFirmnessV4";
    public const string GreenFirmnessKeyV4 = "GreenFirmnessV4";
    public static readonly string[] PinNames =
        { "Thursday", "Friday", "Saturday", "Sunday" };

    /// <summary>Stimp range offered to the user; stored as the offset from StimpMin.</summary>
    public const int StimpMin = 6;
    /// <summary>
    /// Stimp 10 is stored as 4, and the backstop value 4 displays as 10.
    /// </summary>
    public const int StimpMax = 13;

    /// <summary>Backstop values written for keys missing from the row.</summary>
    private static readonly (string Key, JsonNode Node)[] RequiredKeys =
    {
    ("Gimmies", (JsonNode)3), ("Recipe", (JsonNode)0), ("Pins", (JsonNode)0),
    ("Elevation", (JsonNode)0), ("Stimp", (JsonNode)4), ("Concede", (JsonNode)0),
    ("Mulligans", (JsonNode)0), ("Tees", (JsonNode)0),
    (FairwayFirmnessKey, (JsonNode)0), (GreenFirmnessKey, (JsonNode)0),
    ("Wind", (JsonNode)0), ("PuttingHLA", JsonValue.Create(true)), ("BLI", JsonValue.Create(true)),
  };

    /// <summary>
    /// Unlike the older list, this one has no firmness backstops at all.
    /// </summary>
    private static readonly (string Key, JsonNode Node)[] RequiredKeysV4 =
    {
        ("Gimmies", (JsonNode)3), ("Recipe", (JsonNode)0), ("Pins", (JsonNode)0),
        ("Elevation", (JsonNode)0), ("Stimp", (JsonNode)4), ("Concede", (JsonNode)0),
        ("Mulligans", (JsonNode)0), ("Tees", (JsonNode)0), ("Wind", (JsonNode)0),
        ("PuttingHLA", JsonValue.Create(true)), ("BLI", JsonValue.Create(true)),
    };

    /// <summary>GSPro's NextRound fallback: the row with max(DateModified) compared as
    /// text.</summary>
    public static CourseRoundSettingsRow? GsproFallback(
        IReadOnlyList<CourseRoundSettingsRow> rows)
    {
        // A null DateModified compares as empty text and loses to any non-empty value; ties keep
        // the earlier row because the comparison is strictly greater. An empty list yields null.
        CourseRoundSettingsRow? best = null;
        foreach (var row in rows)
            if (best is null || string.CompareOrdinal(
                    row.DateModified ?? "", best.DateModified ?? "") > 0)
                best = row;
        return best;
    }

    /// <summary>Newest parseable DateModified.</summary>
    public static CourseRoundSettingsRow? NewestByDate(
        IEnumerable<CourseRoundSettingsRow> rows, CultureInfo culture)
    {
        CourseRoundSettingsRow? best = null;
        // Rows whose DateModified does not parse under the given culture are skipped; if none
        // parse the result is null, and ties keep the first row.
        var bestTime = DateTime.MinValue;
        foreach (var row in rows)
            if (DateTime.TryParse(row.DateModified, culture,
                    DateTimeStyles.None, out var when)
                && (best is null || when > bestTime))
            { best = row; bestTime = when; }
        return best;
    }

    /// <summary>Folds one desired state into the managed row (or else the newest played
    /// row) and decides between writing, no-op and wait.
    /// Returns the plan and a human diagnostic.</summary>
    public static RoundDefaultsPlan Build(
        RoundDefaultsDesired desired,
        IReadOnlyList<CourseRoundSettingsRow> rows,
        CultureInfo culture,
        RoundDefaultsLayout layout = RoundDefaultsLayout.Unity2018)
    {
        bool v4 = layout == RoundDefaultsLayout.V4;
        // Rows without Settings are never used as a seed.
        var played = rows
            .Where(row => row.Settings is not null)
            .ToList();
        // The row keyed "WelmeTor" is the managed row; the first match wins.
        var today = played.FirstOrDefault(row => row.CourseKey == "WelmeTor");
        var seed = today ?? NewestByDate(played, culture) ?? GsproFallback(played);
        // GsproFallback returns a row for any non-empty list, so this only waits when no row has
        // Settings.
        if (seed?.Settings is null)
            return new RoundDefaultsPlan(RoundDefaultsPlanKind.WaitingForFirstRound, null, null,
                Array.Empty<string>());

        // The clone leaves the seed untouched, so the DeepEquals check below compares against the
        // stored settings. The cast requires the settings to be a JSON object.
        var row = (JsonObject)seed.Settings.DeepClone();
        var ignored = new List<string>();

        // The ignored-list label is spelled "Gimmes" while the JSON key is "Gimmies".
        SetIndex(row, "Gimmies", v4 ? GimmeNamesV4 : GimmeNames, desired.Gimmes, "Gimmes", ignored);
        SetIndex(row, "Putting", PuttingNames, desired.Putting, "Putting", ignored);
        SetIndex(row, "Wind", WindNames, desired.Wind, "Wind", ignored);
        // In the V4 layout the value goes to the V4 key, but the ignored label still uses the old
        // key name.
        SetIndex(
            row,
            v4 ? FairwayFirmnessKeyV4 : FairwayFirmnessKey,
            v4 ? FirmnessNamesV4 : FirmnessNames,
            desired.FairwayFirmness,
            FairwayFirmnessKey,
            ignored);
        SetIndex(
            row,
            v4 ? GreenFirmnessKeyV4 : GreenFirmnessKey,
            v4 ? FirmnessNamesV4 : FirmnessNames,
            desired.GreenFirmness,
            GreenFirmnessKey,
            ignored);
        SetIndex(row, "Pins", PinNames, desired.Pins, "Pins", ignored);

        if (desired.Stimp is { } stimp)
        {
            // Example: 13 is stored as 7, while 14 leaves the value unchanged and records
            // "Stimp=14".
            if (stimp >= StimpMin && stimp <= StimpMax) row["Stimp"] = stimp - StimpMin;
            else ignored.Add($"Stimp={stimp}");
        }
        if (desired.Mulligans is { } mulligans) row["Mulligans"] = mulligans ? 1 : 0;

        // Tees always reset to the first tee.
        row["Tees"] = 0;
        row.Remove("TeesLabel");

        // Backstops only fill absent keys, so values set above survive. Each node is cloned
        // because a JsonNode can belong to only one parent.
        foreach (var (key, node) in v4 ? RequiredKeysV4 : RequiredKeys)
            if (!row.ContainsKey(key)) row[key] = node.DeepClone();

        var sourceKey = today is not null ? "managed row" : seed.CourseKey + " (" + seed.DateModified + ")";
        // UpToDate needs the table to hold exactly one row, counting rows without settings, and
        // that row must be the managed one and unchanged. Any other case is a Write, even when the
        // managed row would not change.
        if (rows.Count == 1 && today is not null && JsonNode.DeepEquals(today.Settings, row))
            return new RoundDefaultsPlan(RoundDefaultsPlanKind.UpToDate, null, sourceKey,
                ignored);
        return new RoundDefaultsPlan(RoundDefaultsPlanKind.Write, row, sourceKey, ignored);
    }

    /// <summary>GSPro's fallback row rendered as names, for the status display.</summary>
    public static RoundDefaultsFallback Describe(
        IReadOnlyList<CourseRoundSettingsRow> rows,
        RoundDefaultsLayout layout = RoundDefaultsLayout.Unity2018)
    {
        // Unlike Build, this looks at every row, including rows without settings.
        bool v4 = layout == RoundDefaultsLayout.V4;
        var fallback = GsproFallback(rows);
        bool usesToday = fallback?.CourseKey == "WelmeTor";
        int others = rows.Count(row => row.CourseKey != "WelmeTor");

        Dictionary<string, object?>? settings = null;
        // Settings stays null when there is no fallback row or it has no Settings.
        if (fallback?.Settings is { } s)
            settings = new Dictionary<string, object?>
            {
                ["gimmes"] = NameOrRaw(v4 ? GimmeNamesV4 : GimmeNames, s["Gimmies"]),
                ["stimp"] = TryInt(s["Stimp"], out var stimpIndex) ? stimpIndex + StimpMin : Raw(s["Stimp"]),
                ["putting"] = NameOrRaw(PuttingNames, s["Putting"]),
                ["wind"] = NameOrRaw(WindNames, s["Wind"]),
                ["fairway_firmness"] = v4
                    ? FirmnessV4(s, FairwayFirmnessKeyV4, FairwayFirmnessKey)
                    : NameOrRaw(FirmnessNames, s[FairwayFirmnessKey]),
                ["green_firmness"] = v4
                    ? FirmnessV4(s, GreenFirmnessKeyV4, GreenFirmnessKey)
                    : NameOrRaw(FirmnessNames, s[GreenFirmnessKey]),
                ["pins"] = NameOrRaw(PinNames, s["Pins"]),
                ["mulligans"] = TryInt(s["Mulligans"], out var m) ? (object)(m != 0) : Raw(s["Mulligans"]),
            };
        return new RoundDefaultsFallback(usesToday, settings, others, rows.Count);
    }

    private static object? FirmnessV4(JsonObject row, string v4Key, string oldKey)
    {
        // The V4 key wins if present, even when its value is null.
        var node = row.ContainsKey(v4Key) ? row[v4Key] : row[oldKey];
        // Indexes past the end clamp to the last name (5 gives "Firm"); negative or non-numeric
        // values show as raw JSON.
        if (TryInt(node, out var index) && index >= 0)
            return FirmnessNamesV4[Math.Min(index, FirmnessNamesV4.Length - 1)];
        return Raw(node);
    }

    private static void SetIndex(JsonObject row, string key, string[] names,
        string? name, string field, List<string> ignored)
    {
        // A null request leaves the field as it is. Matching is exact and case-sensitive, so
        // "calm" is ignored.
        if (name is null) return;
        var index = Array.IndexOf(names, name);
        if (index < 0) { ignored.Add($"{field}={name}"); return; }
        row[key] = index;
    }

    /// <summary>
    /// Out-of-range or non-numeric values fall back to their JSON text, so Wind 7 shows "7".
    /// </summary>
    private static object? NameOrRaw(string[] names, JsonNode? node) =>
        TryInt(node, out var i) && i >= 0 && i < names.Length ? names[i] : Raw(node);

    /// <summary>
    /// A missing node yields null rather than text.
    /// </summary>
    private static object? Raw(JsonNode? node) => node?.ToJsonString();

    /// <summary>JSON numbers lose integer-ness; read defensively.</summary>
    private static bool TryInt(JsonNode? node, out int value)
    {
        // Tried in order: int, then a whole double within int range (4.0 gives 4, 4.5 fails), then
        // an integer string ("3"), then a bool (true gives 1).
        value = 0;
        if (node is not JsonValue v) return false;
        if (v.TryGetValue<int>(out value)) return true;
        if (v.TryGetValue<double>(out var d) && d == Math.Floor(d)
            && d >= int.MinValue && d <= int.MaxValue)
        { value = (int)d; return true; }
        if (v.TryGetValue<string>(out var s) && int.TryParse(s,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            return true;
        if (v.TryGetValue<bool>(out var b)) { value = b ? 1 : 0; return true; }
        return false;
    }
}
