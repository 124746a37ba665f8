namespace SelraVik.Core;

/// <summary>
/// Where shot data lives relative to a user profile, and how a shot folder is
/// recognized.
/// </summary>
public static class JalleliaShotData
{
    /// <summary>The shot-data folder, relative to a user profile.</summary>
    public const string ShotDataRelativeToProfile = @"AppData\LocalLow\JALLELIA\VIEW\ShotData";

    public const string LocalDataRelativeToProfile = @"AppData\LocalLow\JALLELIA";

    public const string ShotInfoFileName = "shotinfo.json";

    /// <summary>The VIEW process name.</summary>
    public const string ViewProcessName = "VIEW";

    /// <summary>
    /// A shot folder's name has at most 19 characters, contains only digits,
    /// and has no leading zero.
    /// </summary>
    public static bool IsShotFolderName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 19 || name[0] == '0') return false;
        foreach (var c in name)
            if (c is < '0' or > '9') return false;
        return true;
    }

    /// <summary>A directory with a shot-folder name that holds
    /// <c>shotinfo.json</c>. An unreadable directory counts as not a shot
    /// folder.</summary>
    public static bool IsShotFolder(DirectoryInfo dir)
    {
        if (!IsShotFolderName(dir.Name)) return false;
        try { return File.Exists(Path.Combine(dir.FullName, ShotInfoFileName)); }
        catch { return false; }
    }
}
