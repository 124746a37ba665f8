/*
 * Finds the collider stream stored beside a surface cache file, keeps tree instances inside a
 * world rectangle, and formats RGB colours as CSS rgb() strings; a path from ResolveStreamPath can
 * feed the path-based tree filter, which reads trees and delegates to the enumerable overload.
 */
using CourseTools.Pipeline.IO;
using CourseTools.Pipeline.Models;

namespace CourseTools.Pipeline.Output;

/// <summary>Filesystem + colour helpers shared across all writer formats.</summary>
public static class OutputCommon
{
    public static string? ResolveStreamPath(string? surfaceCachePath)
    {
        if (surfaceCachePath == null) return null;
        var dir  = Path.GetDirectoryName(surfaceCachePath) ?? "";
        var name = Path.GetFileNameWithoutExtension(surfaceCachePath);
        // For example, caches/course.surf gives caches/course.colliders.stream, and null is
        // returned when that file does not exist.
        var path = Path.Combine(dir, name + ".colliders.stream");
        return File.Exists(path) ? path : null;
    }

    public static List<TreeInstance> FilterTreesByBounds(string streamPath, WorldBounds bounds)
        => FilterTreesByBounds(ColliderStreamReader.ExtractTreeInstances(streamPath), bounds);

    public static List<TreeInstance> FilterTreesByBounds(IEnumerable<TreeInstance> trees, WorldBounds bounds)
        => trees.Where(t => t.X >= bounds.Xmin && t.X <= bounds.Xmax &&
                            t.Z >= bounds.Zmin && t.Z <= bounds.Zmax).ToList();

    /// <summary>Convert a 0–1 float RGB triple to a CSS rgb() string.</summary>
    public static string RgbCss((float r, float g, float b) rgb)
    {
        // A component of 0.5 scales to 127.5, which MathF.Round's default to-even rounding turns
        // into 128; inputs outside 0–1 are not clamped.
        int r = (int)MathF.Round(rgb.r * 255);
        int g = (int)MathF.Round(rgb.g * 255);
        int b = (int)MathF.Round(rgb.b * 255);
        return $"rgb({r},{g},{b})";
    }

    /// <summary>Convert a byte RGB triple to a CSS rgb() string.</summary>
    public static string RgbCss((byte r, byte g, byte b) rgb)
        => $"rgb({rgb.r},{rgb.g},{rgb.b})";
}
