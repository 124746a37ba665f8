using System.Runtime.CompilerServices;
using System.Text.Json;

namespace CourseTools.Pipeline.Config;

/// <summary>Reads committed per-course ocean-height overrides from the embedded <c>courses.json</c> resource. Unlisted courses return null, meaning no override.</summary>
public static class CourseConfig
{
    private static readonly Lazy<Dictionary<string, CourseEntry>> _data = new(Load);

    /// <summary>The ocean plane height for the given course folder, or null when courses.json has no override.</summary>
    public static float? GetOceanHeight(string courseFolder)
        => _data.Value.TryGetValue(courseFolder, out var entry) ? entry.OceanHeight : null;

    private static Dictionary<string, CourseEntry> Load()
    {
        using var stream = typeof(CourseConfig).Assembly.GetManifestResourceStream("CourseTools.Pipeline.Config.courses.json")
            ?? throw new FileNotFoundException("Embedded courses.json not found");
        using var doc = JsonDocument.Parse(stream);
        var dict = new Dictionary<string, CourseEntry>(StringComparer.OrdinalIgnoreCase);
        if (!doc.RootElement.TryGetProperty("courses", out var courses)) return dict;
        foreach (var prop in courses.EnumerateObject())
        {
            float? ocean = null;
            if (prop.Value.TryGetProperty("overrides", out var ov)
                && ov.TryGetProperty("ocean_height", out var oh) && oh.ValueKind == JsonValueKind.Number)
                ocean = oh.GetSingle();
            dict[prop.Name] = new CourseEntry(ocean);
        }
        return dict;
    }

    private sealed record CourseEntry(float? OceanHeight);
}
