using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GspTools.Core.Configuration;
using Microsoft.Win32;
using SelraVik.Core;

namespace WelmeTor.Services.DiskUsage;

/// <summary>
/// What the screen can clean, and how. One row per on-disk location.
///
/// Everything is enumerated per user profile, because one host PC can
/// serve several users, and each profile carries its own data.
/// </summary>
public static class DiskTargetCatalog
{
    public static List<DiskTargetSpec> Discover(Func<bool> isViewRunning)
    {
        var list = new List<DiskTargetSpec>();

        foreach (var (profile, profileRoot) in Profiles())
        {
            var data = Path.Combine(profileRoot, @"AppData\LocalLow\JALLELIA\VIEW\ShotData");
            switch (Probe(data))
            {
                case Presence.Present:
                    // Only shot folders are items. Filtering is per item,
                    // not per directory.
                    list.Add(new DiskTargetSpec(
                        "jallelia_shotdata", data, profile, true,
                        IsItem: e => e is DirectoryInfo d && JalleliaShotData.IsShotFolder(d),
                        Detail: () => new()
                        {
                            ["view_running"] = isViewRunning()
                        }));
                    break;

                // A folder that cannot be read is still reported, marked as denied.
                case Presence.Denied:
                    list.Add(new DiskTargetSpec(
                        "jallelia_shotdata", data, profile, false, AccessDenied: true));
                    break;
            }

            // The vendor's folder is totaled, shot data left out, and is
            // never cleanable.
            var vendor = Path.Combine(profileRoot, @"AppData\LocalLow\JALLELIA");
            switch (Probe(vendor))
            {
                case Presence.Present:
                    list.Add(new DiskTargetSpec(
                        "jallelia_localdata", vendor, profile, false,
                        Exclude: new[] { data }));
                    break;
                case Presence.Denied:
                    list.Add(new DiskTargetSpec(
                        "jallelia_localdata", vendor, profile, false, AccessDenied: true));
                    break;
            }

            var gsPro = Path.Combine(profileRoot, @"AppData\LocalLow\GSPro");
            switch (Probe(gsPro))
            {
                case Presence.Present:
                    list.Add(new DiskTargetSpec(
                        "gspro_localdata", gsPro, profile, false));
                    break;
                case Presence.Denied:
                    list.Add(new DiskTargetSpec(
                        "gspro_localdata", gsPro, profile, false, AccessDenied: true));
                    break;
            }
        }

        // GSP Connect's own output. The live log counts toward the size,
        // but only the archived logs are items.
        var gspc = GspConnectLog.Folder;
        if (Probe(gspc) == Presence.Present)
        {
            list.Add(new DiskTargetSpec(
                "gspconnect_logs", gspc, null, true,
                Include: e => e is FileInfo f &&
                    (f.Name.Equals("ConnectDebug.txt", StringComparison.OrdinalIgnoreCase)
                     || GspConnectLog.IsArchiveFileName(f.Name)),
                IsItem: e => e is FileInfo f && GspConnectLog.IsArchiveFileName(f.Name),
                Detail: () => new()
                {
                    ["log_level"] = GspConnectLog.ReadInstalledRootLevel(),

                    // What ConnectDebug.txt has grown to right now.
                    ["live_bytes"] = LiveLogBytes(gspc)
                }));
        }

        var courses = GsProPaths.GetCourseFolderPath();
        if (courses is not null)
        {
            list.Add(new DiskTargetSpec(
                "gspro_courses", courses, null, false));
        }

        foreach (var dir in new[]
        {
            Path.Combine(Path.GetTempPath(), "WelmeTor"),
            Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "WelmeTor")
        })
        {
            if (Probe(dir) == Presence.Present)
            {
                list.Add(new(
                    "welmetor", Path.GetFullPath(dir), null, false));
            }
        }

        return list;
    }

    /// <summary>
    /// Every user profile on the machine, as listed in the registry.
    /// The directory it names may already be gone.
    /// </summary>
    private static IEnumerable<(string Name, string Path)> Profiles()
    {
        var list = new List<(string, string)>();
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (root is null)
            {
                return list;
            }

            foreach (var sid in root.GetSubKeyNames().Where(s => UserSid.IsMatch(s)))
            {
                using var key = root.OpenSubKey(sid);
                if (key?.GetValue("ProfileImagePath") is not string raw)
                {
                    continue;
                }

                var path = Environment.ExpandEnvironmentVariables(raw);
                list.Add((System.IO.Path.GetFileName(path.TrimEnd(
                    System.IO.Path.DirectorySeparatorChar)), path));
            }
        }
        catch (Exception ex)
        {
            App.Log("DiskCleanup", "profile list unreadable: " + ex.Message);
        }

        return list;
    }

    private static readonly Regex UserSid = new(
        @"^S-1-5-21-\d+-\d+-\d+-\d+$", RegexOptions.Compiled);

    /// <summary>
    /// Three answers: absent, present, or present but unreadable.
    /// </summary>
    private enum Presence { Absent, Present, Denied }
    private static Presence Probe(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                return Presence.Present;
            }

            // Directory.Exists swallows denial (returns false), so checking
            // again through something that throws keeps the two states apart.
            File.GetAttributes(path);
            return Presence.Absent;
        }
        catch (UnauthorizedAccessException)
        {
            return Presence.Denied;
        }
        catch
        {
            return Presence.Absent;
        }
    }

    /// <summary>Bytes currently in the live log, or null when there is none.</summary>
    private static long? LiveLogBytes(string folder)
    {
        try
        {
            var file = new FileInfo(Path.Combine(folder, "ConnectDebug.txt"));
            return file.Exists ? file.Length : null;
        }
        catch
        {
            return null;
        }
    }
}
