namespace CourseTools.Core;

/// <summary>
/// Finds a course's gameplay bundle. A course folder holds either a plain <c>.unity3d</c> bundle
/// or one of the encrypted containers (<c>.gspcrse</c>, <c>.gsprou6</c>). The patterns are tried
/// in order.
/// </summary>
public static class BundleFiles
{
    /// <summary>The glob patterns, in search order: plain bundle first.</summary>
    public static readonly string[] Patterns = ["*.unity3d", "*.gspcrse", "*.gsprou6"];

    /// <summary>The extensions of the encrypted game-asset containers.</summary>
    public static readonly string[] EncryptedExtensions = [".gspcrse", ".gsprou6"];

    /// <summary>
    /// The first gameplay bundle under <paramref name="courseDir"/>, or <see langword="null"/> when
    /// there is none.
    /// </summary>
    public static string? Find(string courseDir)
    {
        foreach (var pattern in Patterns)
            if (Directory.GetFiles(courseDir, pattern).FirstOrDefault() is { } found)
                return found;
        return null;
    }

    /// <summary>True when <paramref name="courseDir"/> holds a gameplay bundle in any layout.</summary>
    public static bool Exists(string courseDir) =>
        Patterns.Any(pattern => Directory.EnumerateFiles(courseDir, pattern).Any());

    /// <summary>
    /// True when the bundle is an encrypted game-asset container, judged by its extension.
    /// </summary>
    public static bool IsEncrypted(string bundlePath) =>
        EncryptedExtensions.Any(extension => bundlePath.EndsWith(extension, StringComparison.OrdinalIgnoreCase));
}
