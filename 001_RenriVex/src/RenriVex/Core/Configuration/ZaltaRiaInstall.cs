/*
 * Locates the ZaltaRia release folder by testing candidate directories in order for ZaltaRia.exe
 * and returning the first that has it. The first candidate is the folder of a running ZaltaRia
 * process. Then come XGALauncher\App\Release under the 32-bit and the native Program Files
 * folders. FindExecutable, FindVersionFile and IsInstalled each repeat the full search, including
 * the process scan, on every call.
 */
namespace RenriVex.Core.Configuration;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

public static class ZaltaRiaInstall
{
    public const string ProcessName = "ZaltaRia";
    public const string ExecutableName = "ZaltaRia.exe";
    public const string VersionFileName = "App_version.data";

    public static string? FindReleaseDirectory()
    {
        foreach (var candidate in CandidateReleaseDirectories())
            if (File.Exists(Path.Combine(candidate, ExecutableName)))
                return candidate;

        return null;
    }

    public static IEnumerable<string> CandidateReleaseDirectories() =>
        CandidateReleaseDirectories(
            RunningExecutablePath,
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

    public static string? FindExecutable() =>
        FindReleaseDirectory() is { } directory ? Path.Combine(directory, ExecutableName) : null;

    public static string? FindVersionFile() =>
        FindReleaseDirectory() is { } directory ? Path.Combine(directory, VersionFileName) : null;

    public static bool IsInstalled() => FindExecutable() is not null;

    /// <summary>
    /// Yields lazily, so runningExecutable runs only once enumeration begins. Any exception from it
    /// or from taking its directory is swallowed, and the running-process candidate is then
    /// skipped. Null or empty Program Files roots are skipped too.
    /// </summary>
    internal static IEnumerable<string> CandidateReleaseDirectories(
        Func<string?> runningExecutable, string? programFilesX86, string? programFiles)
    {
        string? running = null;
        try
        {
            if (runningExecutable() is { Length: > 0 } path)
                running = Path.GetDirectoryName(path);
        }
        catch
        {
        }

        if (!string.IsNullOrEmpty(running))
            yield return running;

        foreach (var root in new[] { programFilesX86, programFiles })
        {
            if (string.IsNullOrEmpty(root))
                continue;

            yield return Path.Combine(root, "XGALauncher", "App", "Release");
        }
    }

    /// <summary>
    /// Returns the first process whose module path can be read. Reading MainModule can throw for a
    /// process that cannot be inspected, and such a process is passed over. Each inspected process
    /// is disposed after its check.
    /// </summary>
    private static string? RunningExecutablePath()
    {
        foreach (var process in Process.GetProcessesByName(ProcessName))
        {
            using (process)
            {
                try
                {
                    if (process.MainModule?.FileName is { Length: > 0 } path)
                        return path;
                }
                catch
                {
                }
            }
        }

        return null;
    }
}
