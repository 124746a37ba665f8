using System.Diagnostics;

namespace SelraVik.Host;

/// <summary>The installed version of a product exe, as its file version in three parts.</summary>
public static class JalleliaInstalledVersion
{
    /// <summary>The exe's file version (e.g. <c>1.4.2</c>), or null when the file is absent or has none.</summary>
    public static string? Read(string exePath)
    {
        try
        {
            if (!File.Exists(exePath)) return null;
            var info = FileVersionInfo.GetVersionInfo(exePath);
            return JalleliaVersions.Normalize(info.FileVersion ?? info.ProductVersion);
        }
        catch { return null; }
    }
}
