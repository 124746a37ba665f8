using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GspTools.Core.Configuration;

// GSPro's own settings file, sitting beside GSPro.exe. Each field is an entry in "Fields"
// whose "IntValues"[0] holds its value.
public sealed record GsProSettingsFileValues(
    int? WindowMode,
    int? QualityLevel,
    int? MonitorIndex,
    int? ResolutionIndex)
{
    public bool? Windowed => WindowMode is { } mode ? mode == GsProSettingsFile.WindowModeWindow : null;
}

public sealed record GsProSettingsFileTarget(
    bool? Windowed = null,
    int? QualityLevel = null,
    int? MonitorIndex = null);

// The registry value GSPro stores its selected monitor under, and the display order that
// value indexes: position order, left then top, with the display at the origin (the
// primary) moved to the front.
public static class UnityScreenSelector
{
    public const string SubKey = @"Software\GSPro\GSPro";
    public const string SelectMonitorValue = "UnitySelectMonitor_h17969598";
    public const int MaxDisplays = 8;

    public static global::System.Collections.Generic.IReadOnlyList<int> Order(
        global::System.Collections.Generic.IReadOnlyList<Rectangle> displays)
    {
        // No displays, or more than can be selected, give no order at all.
        if (displays.Count == 0 || displays.Count > MaxDisplays)
        {
            return null;
        }

        // Sorted left then top; the first entry at (0,0) - the primary - moves to the front.
        List<int> sorted = [.. global::System.Linq.Enumerable.Range(0, displays.Count).OrderBy(i => displays[i].Left).ThenBy(i => displays[i].Top)];
        int home = sorted.FindIndex(i => displays[i].Left == 0 && displays[i].Top == 0);
        if (home > 0)
        {
            var swapped = sorted[home];
            sorted.RemoveAt(home);
            sorted.Insert(0, swapped);
        }

        return sorted;
    }

    // The index of the target rectangle in that order, only when exactly one display has it.
    public static int? IndexOf(
        global::System.Collections.Generic.IReadOnlyList<Rectangle> displays,
        Rectangle target)
    {
        global::System.Collections.Generic.IReadOnlyList<int> sorted = Order(displays);
        if (sorted is null)
        {
            return null;
        }

        List<int> matches = [.. global::System.Linq.Enumerable.Where(
            global::System.Linq.Enumerable.Range(0, displays.Count),
            i => displays[i] == target)];
        if (matches.Count != 1)
        {
            return null;
        }

        for (int index = 0; index < sorted.Count; index++)
        {
            if (sorted[index] == matches[0])
            {
                return index;
            }
        }

        return null;
    }

    // A readable label for the display at an index in that order, marking the outer ones
    // left or right.
    public static string Label(
        global::System.Collections.Generic.IReadOnlyList<Rectangle> displays,
        int index)
    {
        global::System.Collections.Generic.IReadOnlyList<int> sorted = Order(displays);
        if (sorted is null || index < 0 || index >= sorted.Count)
        {
            return null;
        }

        string suffix = "";
        if (sorted.Count > 1 && (index == 0 || index == sorted.Count - 1))
        {
            int home = Math.Min(0, global::System.Linq.Enumerable.Min(displays, d => d.Left));
            suffix = displays[sorted[index]].Left > home ? " (Right)" : " (Left)";
        }

        return $"Display {index + 1}{suffix}";
    }

    // The display a stored index ends up on: negative falls back to the first, too large
    // to the last.
    public static int EffectiveIndex(int stored, int displayCount)
    {
        if (displayCount <= 0 || stored < 0)
        {
            return 0;
        }

        return stored < displayCount ? stored : displayCount - 1;
    }
}

public static class GsProSettingsFile
{
    public const string FileName = "Settings.GSPro.json";
    public const string LibraryFileName = "Kamgam.SettingsGenerator.dll";
    public const string WindowModeField = "windowMode";
    public const string QualityField = "gfxQuality";
    public const string MonitorField = "monitor";
    public const string ResolutionField = "resolution";

    // The values the "windowMode" field holds.
    public const int WindowModeFullScreen = 0;
    public const int WindowModeWindow = 1;

    public static GsProSettingsFileValues Read(string path)
    {
        JsonObject root = Load(path);
        return root is null
            ? null
            : new GsProSettingsFileValues(Int(root, WindowModeField), Int(root, QualityField), Int(root, MonitorField), Int(root, ResolutionField));
    }

    // Only the fields the caller is asking about, and only the ones that are not already
    // what's asked for: a file already holding every desired value is not written at all.
    public static global::System.Collections.Generic.IReadOnlyDictionary<string, int> Plan(
        GsProSettingsFileValues current, GsProSettingsFileTarget target)
    {
        Dictionary<string, int> writes = new(StringComparer.Ordinal);
        if (target.Windowed is { } windowed && current.Windowed != windowed)
        {
            writes[WindowModeField] = windowed ? WindowModeWindow : WindowModeFullScreen;
        }

        if (target.QualityLevel is { } quality && current.QualityLevel != quality)
        {
            writes[QualityField] = quality;
        }

        if (target.MonitorIndex is { } monitor && current.MonitorIndex != monitor)
        {
            writes[MonitorField] = monitor;
        }

        return writes;
    }

    // Replaces the "IntValues" of each requested field that the file holds with the single
    // new value and returns the fields written. Nothing is saved when none was found; the
    // file is written to a temporary file first and then moved over the original.
    public static global::System.Collections.Generic.IReadOnlyList<string> Write(
        string path, global::System.Collections.Generic.IReadOnlyDictionary<string, int> writes)
    {
        JsonObject root = Load(path)
            ?? throw new InvalidOperationException(path + " is missing or is not GSPro's settings file");

        List<string> written = [];
        foreach ((string id, int value) in writes)
        {
            if (Field(root, id) is not { } field)
            {
                continue;
            }

            field["IntValues"] = new JsonArray(value);
            written.Add(id);
        }

        if (written.Count == 0)
        {
            return written;
        }
        string temporary = path + ".welmetor.tmp";
        File.WriteAllText(temporary, root.ToJsonString(), new global::System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        File.Move(temporary, path, overwrite: true);
        return written;
    }

    private static JsonObject Load(string path)
    {
        try
        {
            return !File.Exists(path)
                ? null
                : JsonNode.Parse(File.ReadAllText(path)) is JsonObject root && root["Fields"] is JsonArray
                    ? root
                    : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static JsonObject Field(JsonObject root, string id)
    {
        foreach (JsonNode field in root["Fields"] as JsonArray)
        {
            if (field is JsonObject holder
                && holder["ID"] is JsonValue name
                && name.TryGetValue(out string content)
                && content == id)
            {
                return holder;
            }
        }

        return null;
    }

    private static int? Int(JsonObject root, string id) =>
        Field(root, id)?["IntValues"] is JsonArray values
        && values.Count > 0
        && values[0] is JsonValue value
        && value.TryGetValue(out int content)
            ? content
            : null;
}
