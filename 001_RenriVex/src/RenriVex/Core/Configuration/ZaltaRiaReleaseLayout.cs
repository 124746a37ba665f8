/*
 * Derives the folders and files of a release directory by path arithmetic alone, never checking
 * that they exist. LauncherRoot and ProgramFiles64 walk upward from Release. FromPluginsDirectory
 * walks upward from the plugins folder to rebuild the same layout.
 */
namespace RenriVex.Core.Configuration;

using System;
using System.Collections.Generic;
using System.IO;

public sealed class ZaltaRiaReleaseLayout(string releaseDirectory)
{
    public const string ReleaseSuffix = @"XGALauncher\App\Release";
    public const string SampleDriversSuffix = @"XGALauncher\Drivers\SAMPLE____x86_64";

    /// <summary>
    /// A null directory becomes empty, so every derived path becomes relative and the upward walks
    /// give empty strings.
    /// </summary>
    public string Release { get; } = releaseDirectory ?? string.Empty;

    public string DataDirectory => Path.Combine(Release, "ZaltaRia_Data");
    public string Managed => Path.Combine(DataDirectory, "Managed");
    public string Plugins => Path.Combine(DataDirectory, "Plugins", "x86_64");
    public string DownloadedContents => Path.Combine(Release, "DownloadedContents");
    public string Courses => Path.Combine(DownloadedContents, "Courses");

    public string PlayerExecutable => Path.Combine(Release, "ZaltaRia.exe");
    public string VersionFile => Path.Combine(Release, ZaltaRiaInstall.VersionFileName);

    public string BootConfig => Path.Combine(DataDirectory, "boot.config");
    public string ScriptingAssemblies => Path.Combine(DataDirectory, "ScriptingAssemblies.json");
    public string RuntimeInitializeOnLoads => Path.Combine(DataDirectory, "RuntimeInitializeOnLoads.json");

    public string LauncherRoot => Up(Release, 2);
    public string Drivers => Path.Combine(LauncherRoot, "Drivers");
    /// <summary>
    /// Example: Release C:\Program Files (x86)\XGALauncher\App\Release gives LauncherRoot
    /// C:\Program Files (x86)\XGALauncher. Two levels above that is C:\, which yields C:\Program
    /// Files. The result is empty when the walk passes the top.
    /// </summary>
    public string ProgramFiles64
    {
        get
        {
            var parent = Up(LauncherRoot, 2);
            return parent.Length == 0 ? string.Empty : Path.Combine(parent, "Program Files");
        }
    }

    /// <summary>
    /// Three levels up from ZaltaRia_Data\Plugins\x86_64 is the release folder.
    /// </summary>
    public static ZaltaRiaReleaseLayout FromPluginsDirectory(string pluginsDirectory) =>
        new(Up(pluginsDirectory, 3));

    public static IEnumerable<string> DefaultReleaseDirectories()
    {
        foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        }) if (!string.IsNullOrEmpty(root))
            yield return Path.Combine(root, ReleaseSuffix);
    }

    /// <summary>
    /// Stops early once the path is empty. A null parent at a drive root becomes empty, so walking
    /// past the top yields an empty string.
    /// </summary>
    private static string Up(string path, int levels)
    {
        for (var i = 0; i < levels && !string.IsNullOrEmpty(path); i++)
            path = Path.GetDirectoryName(path) ?? string.Empty;
        return path ?? string.Empty;
    }
}
