/*
 * Gathers diagnostic files into one zip. Build makes a fresh temp staging folder, and each TryAdd
 * helper adds to a shared entry list: it either points at an existing file on disk or first writes
 * or copies a file into staging. Each entry holds a path in the zip, a source path and a size. The
 * helpers log and skip most of their own failures, so an unavailable source only shortens the
 * list. Build then zips every entry into the staging folder and checks the result against
 * HardLimitBytes. On any failure it deletes staging and rethrows; on success the caller gets the
 * staging path and removes it later with CleanupStagingDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Builds a diagnostic zip for support tickets. Best-effort per source:
/// disk failures are treated as "file not present" and logged to app.log,
/// but never abort the build.
/// </summary>
public static class SupportBundleBuilder
{
    /// <summary>
    /// 50 MiB, which is 52,428,800 bytes.
    /// </summary>
    public const long SoftWarnBytes = 50L * 1024 * 1024;
    /// <summary>
    /// 300 MiB, which is 314,572,800 bytes. Build compares this against the finished, compressed
    /// zip, not against the sum of the entry sizes.
    /// </summary>
    public const long HardLimitBytes = 300L * 1024 * 1024;

    /// <summary>
    /// 81920 bytes, the same as the default buffer size Stream.CopyTo uses.
    /// </summary>
    private const int CopyBufferSize = 81920;

    /// <summary>
    /// A null naming policy keeps C# property names as declared instead of camel-casing them, so
    /// settings.json shows the model's own names.
    /// </summary>
    private static readonly JsonSerializerOptions SettingsSnapshotOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = null,
    };

    /// <summary>
    /// Synchronous (blocking) build. Callers must invoke from a background thread.
    /// </summary>
    public static SupportBundleResult Build(
        AppConfiguration? currentSettings,
        string hardwareId,
        IProgress<string>? progress = null)
    {
        // The "N" format gives 32 hex digits with no hyphens, so each build gets its own folder
        // and two builds never share staging.
        var guid = Guid.NewGuid().ToString("N");
        var stagingDir = Path.Combine(Path.GetTempPath(), "WelmeTor", "support-bundle", guid);
        // CreateDirectory also creates the WelmeTor and support-bundle parent folders if they are
        // missing.
        Directory.CreateDirectory(stagingDir);

        try
        {
            // The list order is the order in which files are written into the zip.
            var entries = new List<SupportBundleEntry>();

            // ── Logs (from disk) ─────────────────────────────────────────
            progress?.Report("Collecting logs…");
            // Log files are referenced in place, not copied, so they are read only at compress
            // time and the size recorded now can differ from what gets zipped.
            TryAddDiskFile(entries, "app.log",        Path.Combine(AppConfigurationService.SettingsDir, "app.log"));
            TryAddDiskFile(entries, "app.log.1",      Path.Combine(AppConfigurationService.SettingsDir, "app.log.1"));
            TryAddDiskFile(entries, "restart-history.json", Path.Combine(AppConfigurationService.SettingsDir, "restart-history.json"));

            // ── Windows event log ────────────────────────────────────────
            progress?.Report("Reading Windows event log…");
            // Generated reports are written into staging before they are listed, because an entry
            // only carries a source path to read later.
            TryAddWindowsEvents(entries, stagingDir);

            // ── Install-suite snapshot (install folder: ffmpeg, fonts) ──
            TryAddInstallFiles(entries, stagingDir);

            // ── Pending crash reports ────────────────────────────────────
            TryAddCrashReports(entries);

            // ── Sponsored-holes diagnostics snapshot ────────────────────
            TryAddSponsoredHoles(entries, stagingDir);

            // ── Settings snapshot ────────────────────────────────────────
            if (currentSettings is not null)
                TryAddSettingsSnapshot(entries, currentSettings, stagingDir);
            else
                App.Log("SupportTicket", "settings snapshot omitted (not enrolled / no current settings)");

            // ── GSPro additive (only when GSPro is the selected sim) ─────
            if (IsGsproSelected(currentSettings))
            {
                // These files are copied into staging first (see TryAddGsproFile) rather than
                // referenced in place.
                progress?.Report("Reading GSPro files…");
                TryAddGsproFile(entries, "currentRound.dat",  stagingDir);
                TryAddGsproFile(entries, "GSPro.db",          stagingDir);
                TryAddGsproFile(entries, "output_log.txt",    stagingDir);
                TryAddGsproFile(entries, "Player.log",        stagingDir);
                TryAddGsproFile(entries, "Player-prev.log",   stagingDir);
                TryAddGsproFile(entries, "Settings.vgs",      stagingDir);
                TryAddGsproFile(entries, "dpsV2x3.gss",       stagingDir);
            }

            // Throwing here goes through the catch below, so the otherwise empty staging folder is
            // still deleted.
            if (entries.Count == 0)
                throw new InvalidOperationException("No diagnostic files were available to bundle.");

            // ── Zip ─────────────────────────────────────────────────────
            var hardwareIdShort = NormalizeHardwareIdShort(hardwareId);
            // UTC in a form safe for filenames. With an eight-character id this gives a name like
            // support-bundle-ABCDEF12-yyyyMMdd-HHmmss.zip.
            var timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            var zipFilename = $"support-bundle-{hardwareIdShort}-{timestamp}.zip";
            // The zip sits inside the staging folder, so CleanupStagingDir deletes it too; the
            // caller must finish with the file before cleanup.
            var zipPath = Path.Combine(stagingDir, zipFilename);

            progress?.Report("Compressing bundle…");
            using (var zipFs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(zipFs, ZipArchiveMode.Create, leaveOpen: false))
            {
                foreach (var entry in entries)
                {
                    // Slashes in PathInZip, such as "diagnostics/", become folders inside the
                    // archive.
                    var zipEntry = zip.CreateEntry(entry.PathInZip, CompressionLevel.Optimal);
                    // An exception from opening a source here is not caught per entry, so it
                    // aborts the whole build through the outer catch.
                    using var src = new FileStream(entry.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize);
                    using var dst = zipEntry.Open();
                    src.CopyTo(dst);
                }
            }

            // The size is read only after both using blocks have disposed the archive, because the
            // zip's central directory is written on dispose.
            var zipSize = new FileInfo(zipPath).Length;
            if (zipSize > HardLimitBytes)
                throw new InvalidOperationException(
                    $"Bundle is {FormatBytes(zipSize)}, over the {FormatBytes(HardLimitBytes)} limit. " +
                    "Try clearing app.log or skipping the GSPro DB.");

            return new SupportBundleResult(zipPath, zipFilename, zipSize, entries, stagingDir);
        }
        catch
        {
            // A bare throw rethrows the original exception with its stack trace after staging is
            // removed.
            CleanupStagingDir(stagingDir);
            throw;
        }
    }

    /// <summary>Best-effort delete of the staging dir. Safe to call on cancel.</summary>
    public static void CleanupStagingDir(string stagingDir)
    {
        try
        {
            // The existence check lets this run twice, or after a failed build has already removed
            // the folder, without logging an error.
            if (Directory.Exists(stagingDir))
                Directory.Delete(stagingDir, recursive: true);
        }
        catch (Exception ex)
        {
            App.Log("SupportTicket", $"staging cleanup failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Units are powers of 1024. For example, 314,572,800 gives "300 MB", 1,500 gives 1.46 and
    /// shows as "1 KB", and 1,023 gives "1023 B".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
            return $"{bytes / 1024d / 1024d / 1024d:0.##} GB";
        if (bytes >= 1024L * 1024)
            return $"{bytes / 1024d / 1024d:0.#} MB";
        if (bytes >= 1024L)
            return $"{bytes / 1024d:0} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// A null settings object or any null link in the chain yields false, so GSPro files are
    /// skipped.
    /// </summary>
    private static bool IsGsproSelected(AppConfiguration? settings)
        => settings?.GameSetup?.Simulator == SimulatorType.GSPro;

    private static void TryAddDiskFile(List<SupportBundleEntry> entries, string pathInZip, string sourcePath)
    {
        // A missing file is skipped silently, whereas GSPro files log when they are missing.
        if (!File.Exists(sourcePath))
            return;

        try
        {
            var info = new FileInfo(sourcePath);
            // The length is captured at listing time and is not refreshed before zipping.
            entries.Add(new SupportBundleEntry(pathInZip, sourcePath, info.Length));
        }
        catch (Exception ex)
        {
            App.Log("SupportTicket", $"skipping '{pathInZip}': {ex.Message}");
        }
    }

    private static void TryAddWindowsEvents(List<SupportBundleEntry> entries, string stagingDir)
    {
        try
        {
            var txt = WindowsEventDiagnostics.BuildReport();
            var outPath = Path.Combine(stagingDir, "windows-events.txt");
            File.WriteAllText(outPath, txt);
            var info = new FileInfo(outPath);
            entries.Add(new SupportBundleEntry("diagnostics/windows-events.txt", outPath, info.Length));
        }
        catch (Exception ex)
        {
            App.Log("SupportTicket", $"skipping windows-events.txt: {ex.Message}");
        }
    }

    /// <summary>
    /// Snapshot of the install folder's dependency surface (ffmpeg, fonts):
    /// each file's size, last write time and SHA-256 of its contents on disk.
    /// </summary>
    private static void TryAddInstallFiles(List<SupportBundleEntry> entries, string stagingDir)
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine($"install folder: {AppContext.BaseDirectory}");
            // If the assembly has no version, the interpolation leaves the value blank.
            sb.AppendLine($"app: {typeof(SupportBundleBuilder).Assembly.GetName().Version}");

            foreach (var dir in new[] { "ffmpeg", "fonts" })
            {
                var folder = Path.Combine(AppContext.BaseDirectory, dir);
                sb.AppendLine();
                // A present folder prints an empty marker, and a missing one prints MISSING and is
                // then skipped.
                sb.AppendLine($"[{dir}\\] {(Directory.Exists(folder) ? "" : "MISSING")}");
                if (!Directory.Exists(folder))
                    continue;

                // Files are sorted case-insensitively so that two bundles list them in the same
                // order for comparison.
                foreach (var file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    var info = new FileInfo(file);

                    string sha;
                    try
                    {
                        using var fs = File.OpenRead(file);
                        // The hash is taken by streaming the file and is written as lowercase hex,
                        // 64 characters long.
                        sha = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
                    }
                    catch (Exception ex)
                    {
                        // A file that can't be read still gets its line, with the exception type
                        // in place of the hash, so one locked file doesn't drop the whole report.
                        sha = $"unreadable: {ex.GetType().Name}";
                    }

                    sb.AppendLine($"  {info.Name}  {info.Length} bytes" +
                                  $"  modified {info.LastWriteTimeUtc:yyyy-MM-ddTHH:mm:ssZ}  sha256 {sha}");
                }
            }

            var outPath = Path.Combine(stagingDir, "install-files.txt");
            File.WriteAllText(outPath, sb.ToString());
            var size = new FileInfo(outPath).Length;
            entries.Add(new SupportBundleEntry("diagnostics/install-files.txt", outPath, size));
        }
        catch (Exception ex)
        {
            App.Log("SupportTicket", $"skipping install-files.txt: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds the pending crash report files to the bundle.
    /// </summary>
    private static void TryAddCrashReports(List<SupportBundleEntry> entries)
    {
        try
        {
            // Each pending report comes with its own path inside the zip, and each one goes
            // through the silent missing-file check in TryAddDiskFile.
            foreach (var (pathInZip, sourcePath) in CrashReporter.PendingReportFiles())
                TryAddDiskFile(entries, pathInZip, sourcePath);
        }
        catch (Exception ex)
        {
            App.Log("SupportTicket", $"skipping crash reports: {ex.Message}");
        }
    }

    private static void TryAddSponsoredHoles(List<SupportBundleEntry> entries, string stagingDir)
    {
        // With no current data the section is left out without logging.
        var data = SponsoredHoleService.Current;
        if (data == null)
            return;

        try
        {
            var outPath = Path.Combine(stagingDir, "sponsored-holes.txt");
            var txt = data.BuildDiagnosticsReport();
            File.WriteAllText(outPath, txt);
            var info = new FileInfo(outPath);
            entries.Add(new SupportBundleEntry("diagnostics/sponsored-holes.txt", outPath, info.Length));
        }
        catch (Exception ex)
        {
            App.Log("SupportTicket", $"skipping sponsored-holes.txt: {ex.Message}");
        }
    }

    private static void TryAddSettingsSnapshot(
        List<SupportBundleEntry> entries,
        AppConfiguration settings,
        string stagingDir)
    {
        try
        {
            // The whole configuration object is serialized as it stands in memory.
            var json = JsonSerializer.Serialize(settings, SettingsSnapshotOptions);
            var outPath = Path.Combine(stagingDir, "settings.json");
            File.WriteAllText(outPath, json);
            var info = new FileInfo(outPath);
            entries.Add(new SupportBundleEntry("settings.json", outPath, info.Length));
        }
        catch (Exception ex)
        {
            App.Log("SupportTicket", $"skipping settings snapshot: {ex.Message}");
        }
    }

    private static void TryAddGsproFile(List<SupportBundleEntry> entries, string filename, string stagingDir)
    {
        try
        {
            var sourcePath = Path.Combine(GetGsproSettingsDirectory(), filename);
            if (!File.Exists(sourcePath))
            {
                App.Log("SupportTicket", $"GSPro file missing: {filename}");
                return;
            }

            // A "gspro-" prefix keeps these copies apart from other files written into staging.
            var stagingPath = Path.Combine(stagingDir, $"gspro-{filename}");
            // The source sharing mode also allows write and delete, so the file can be opened even
            // while another process holds it for writing. The copy is a point-in-time snapshot.
            using (var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, CopyBufferSize))
            using (var dst = new FileStream(stagingPath, FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferSize))
            {
                src.CopyTo(dst);
            }

            var info = new FileInfo(stagingPath);
            entries.Add(new SupportBundleEntry($"gspro/{filename}", stagingPath, info.Length));
        }
        catch (IOException ex)
        {
            App.Log("SupportTicket", $"GSPro file '{filename}' read failed: {ex.Message}");
        }
        catch (UnauthorizedAccessException ex)
        {
            App.Log("SupportTicket", $"GSPro file '{filename}' access denied: {ex.Message}");
        }
        catch (Exception ex)
        {
            App.Log("SupportTicket", $"GSPro file '{filename}' unexpected error: {ex.Message}");
        }
    }

    /// <summary>
    /// Windows doesn't expose %LOCALAPPDATA%Low through Environment.SpecialFolder
    /// cleanly, so we go up one level from Roaming and descend into LocalLow.
    /// </summary>
    private static string GetGsproSettingsDirectory()
    {
        var roamingFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The ".." is left in the string and resolved by the file APIs. For example,
        // C:\Users\x\AppData\Roaming\..\LocalLow becomes C:\Users\x\AppData\LocalLow.
        return Path.Combine(roamingFolder, "..", "LocalLow", "GSPro", "GSPro");
    }

    internal static string NormalizeHardwareIdShort(string? hardwareId)
    {
        // For example, "ab-cd ef12-3456" becomes "ABCDEF123456" and is cut to "ABCDEF12". A null
        // id becomes empty, which leaves two hyphens together in the zip name.
        var normalized = (hardwareId ?? string.Empty)
            .ToUpperInvariant()
            .Replace("-", "")
            .Replace(" ", "");
        return normalized.Length < 8 ? normalized : normalized.Substring(0, 8);
    }
}

/// <summary>
/// SizeBytes is the source length when the entry was added, not the compressed size.
/// </summary>
public sealed record SupportBundleEntry(string PathInZip, string SourcePath, long SizeBytes);

/// <summary>
/// StagingDir is returned so that the caller can delete the folder, zip included, once it is done.
/// </summary>
public sealed record SupportBundleResult(
    string ZipPath,
    string ZipFilename,
    long ZipSizeBytes,
    IReadOnlyList<SupportBundleEntry> Entries,
    string StagingDir
);
