using System.Text.Json;

namespace CourseTools.Pipeline.IO;

/// <summary>
/// The version stamp kept beside a cached collider stream: the stream is reused only while the
/// course's versions are those it was extracted from.
/// </summary>
public static class CacheSidecar
{
    public static bool Matches(string path, CourseSourceVersions versions)
    {
        if (!File.Exists(path)) return false;
        try
        {
            return JsonSerializer.Deserialize<CourseSourceVersions>(File.ReadAllText(path)) == versions;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static void Write(string path, CourseSourceVersions versions) =>
        File.WriteAllText(path, JsonSerializer.Serialize(versions));
}
