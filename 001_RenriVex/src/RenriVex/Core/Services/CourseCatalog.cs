using System.Text.Json;
using RenriVex.Core.Configuration;

namespace RenriVex.Core.Services;

/// <summary>One installed course: its folder name, the number sessions name it by,
/// its display name and its content version.</summary>
public sealed record ZaltaRiaCourse(string Key, int? Code, string Name, string? Version);

/// <summary>
/// The courses the install has downloaded: one folder per course under
/// DownloadedContents\Courses, each described by its index.json
/// (<c>id</c>, <c>name</c>, <c>version</c>). Read-only; a folder without a
/// readable index.json is listed under its folder name alone.
/// </summary>
public sealed class CourseCatalog
{
    private IReadOnlyList<ZaltaRiaCourse> _courses;

    public CourseCatalog(string coursesDirectory)
    {
        Directory = coursesDirectory;
        _courses = Load();
    }

    /// <summary>The Courses folder of the installed release, or null when no install is found.</summary>
    public static CourseCatalog? ForCurrentInstall() =>
        ZaltaRiaInstall.FindReleaseDirectory() is { } release
            ? new CourseCatalog(new ZaltaRiaReleaseLayout(release).Courses)
            : null;

    public string Directory { get; }

    /// <summary>The course a session's CourseId names. A miss re-reads the folder
    /// once, so a course downloaded since is found.</summary>
    public ZaltaRiaCourse? ByCode(int courseId) => Find(c => c.Code == courseId);

    /// <summary>The course in the folder of that name (case-insensitive).</summary>
    public ZaltaRiaCourse? ByKey(string key) =>
        Find(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));

    private ZaltaRiaCourse? Find(Func<ZaltaRiaCourse, bool> match)
    {
        ZaltaRiaCourse? course = _courses.FirstOrDefault(match);
        if (course is null)
        {
            _courses = Load();
            course = _courses.FirstOrDefault(match);
        }
        return course;
    }

    private List<ZaltaRiaCourse> Load()
    {
        if (!System.IO.Directory.Exists(Directory))
            return [];

        var courses = new List<ZaltaRiaCourse>();
        foreach (string folder in System.IO.Directory.EnumerateDirectories(Directory).Order(StringComparer.Ordinal))
        {
            string key = Path.GetFileName(folder);
            int? code = null;
            string name = key;
            string? version = null;
            string index = Path.Combine(folder, "index.json");
            try
            {
                if (File.Exists(index))
                {
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(index));
                    JsonElement root = doc.RootElement;
                    code = Int(root, "id");
                    name = Text(root, "name") ?? key;
                    version = Text(root, "version");
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException)
            {
                // An unreadable description leaves the folder name alone.
            }
            courses.Add(new ZaltaRiaCourse(key, code, name, version));
        }
        return courses;
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText())
            : null;

    private static int? Int(JsonElement e, string name) =>
        int.TryParse(Text(e, name), out int n) ? n : null;
}
