namespace SelraVik.Core;

/// <summary>
/// Path derivations for the capture tree and the staging directory.
/// </summary>
public static class JalleliaPaths
{
    /// <summary>The last component of <see cref="StageRoot"/>.</summary>
    public const string StageFolderName = "jallelia";

    /// <summary>
    /// Resolves the capture root. It first tries the <c>SCAMIMG</c> beside the
    /// executable, unless the executable's directory is VIEW. It then tries the
    /// first <c>Launcher\SCAMIMG</c> found while walking up the executable's
    /// ancestors. On success <paramref name="reason"/> is empty. When nothing is
    /// found, it returns <c>null</c> and <paramref name="reason"/> lists the
    /// probed paths.
    /// </summary>
    public static string ResolveScamImgRoot(string jalleliaExePath, out string reason)
    {
        if (string.IsNullOrWhiteSpace(jalleliaExePath))
        {
            reason = "no Jallelia install resolved on this bay";
            return null;
        }

        var probed = new List<string>();
        var exeDir = System.IO.Path.GetDirectoryName(jalleliaExePath);
        if (!string.IsNullOrEmpty(exeDir))
        {
            var beside = System.IO.Path.Combine(exeDir, "SCAMIMG");
            if (IsViewDirectory(exeDir))
                probed.Add("beside-exe:" + beside + "=skipped (VIEW's tree is stale by design)");
            else if (SafeDirectoryExists(beside))
            {
                reason = "";
                return beside;
            }
            else
                probed.Add("beside-exe:" + beside + "=miss");
        }

        for (var dir = exeDir; !string.IsNullOrEmpty(dir); dir = System.IO.Path.GetDirectoryName(dir))
        {
            var candidate = System.IO.Path.Combine(dir, "Launcher", "SCAMIMG");
            if (SafeDirectoryExists(candidate))
            {
                reason = "";
                return candidate;
            }
            probed.Add("ancestor:" + candidate + "=miss");
            if (probed.Count > 8) break;
        }

        reason = "no Launcher\\SCAMIMG found from " + jalleliaExePath
                 + ". Probed: " + string.Join("; ", probed);
        return null;
    }

    /// <summary>
    /// True when the directory's own name is <c>VIEW</c>, ignoring case.
    /// </summary>
    public static bool IsViewDirectory(string directory)
        => string.Equals(
            System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(directory)),
            "VIEW", StringComparison.OrdinalIgnoreCase);

    /// <summary>The staging root, under the platform temp directory.</summary>
    public static string StageRoot => System.IO.Path.Combine(
        System.IO.Path.GetTempPath(), "WelmeTor", StageFolderName);

    /// <summary>
    /// Treats a vanished or unreadable path as absent instead of throwing.
    /// </summary>
    private static bool SafeDirectoryExists(string path)
    {
        try { return System.IO.Directory.Exists(path); }
        catch { return false; }
    }
}
