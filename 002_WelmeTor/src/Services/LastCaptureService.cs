using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services.Video;

namespace WelmeTor.Services;

/// <summary>
/// Retains the most recently captured shot/round so a staff member can re-assign its selected
/// screenshots and videos to a different customer. ONE record at a time, in a single
/// <c>lastshot</c> folder under the OS temp dir that is wiped on every capture.
/// <see cref="LoadPersisted"/> re-adopts an intact record across restarts and
/// <see cref="Clear"/> tears it down.
/// </summary>
public static class LastCaptureService
{
    /// <summary>The single clean retention folder, wiped on every capture.</summary>
    public const string FolderName = "lastshot";

    /// <summary>Root the retention folder lives under — the OS temp dir.</summary>
    public static string Dir => Path.Combine(Path.GetTempPath(), "WelmeTor", FolderName);

    private static string ManifestPath => Path.Combine(Dir, "lastshot.json");

    /// <summary>The current record, or null when nothing is retained.</summary>
    public static LastCaptureRecord? Current { get; private set; }

    /// <summary>Fires after Current changes (captured / marked / cleared) so the dock can refresh.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Re-adopts a persisted record on launch, or wipes the folder when there is none or any file the
    /// manifest names is gone.
    /// </summary>
    public static void LoadPersisted()
    {
        lock (Lock)
        {
            try
            {
                if (!File.Exists(ManifestPath)) { WipeFolder(); return; }

                var record = JsonSerializer.Deserialize<LastCaptureRecord>(File.ReadAllText(ManifestPath));
                if (record is null) { WipeFolder(); return; }

                // A record whose any named file is missing is garbage: wipe rather than half-adopt.
                var names = record.IsVideoMode
                    ? record.Videos.Select(v => v.FileName)
                    : record.Screenshots.Select(s => s.FileName);
                if (!names.Any() || names.Any(f => !File.Exists(Path.Combine(Dir, f))))
                {
                    WipeFolder();
                    return;
                }

                // An 'in_flight' manifest survived a crash before the upload outcome committed;
                // settle it as failed.
                if (record.UploadState == "in_flight")
                {
                    record.UploadState = "failed";
                    TryWriteManifest(record);
                }

                Current = record;
            }
            catch
            {
                WipeFolder();
            }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Snapshot the just-saved video set into the retention folder and record it. Returns the record,
    /// or null when there is nothing to retain or retention failed.
    /// </summary>
    public static LastCaptureRecord? RecordVideo(
        LastCaptureKind kind,
        IReadOnlyList<(VideoFile File, bool ShareByDefault)> files,
        ShareRequest context)
    {
        if (files.Count == 0) return null;
        LastCaptureRecord? record;
        lock (Lock)
        {
            try
            {
                WipeFolder();
                Directory.CreateDirectory(Dir);
                record = NewRecord(kind, context);
                record.IsVideoMode = true;

                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (file, defaultChecked) in files)
                {
                    var leaf = UniqueName(used, FileNameHelper.SanitizeFileName(file.Label), ".mp4");
                    // Copied, not moved, so the source file stays where the caller left it.
                    File.Copy(file.FilePath, Path.Combine(Dir, leaf), overwrite: true);
                    record.Videos.Add(new LastCaptureVideoItem
                    {
                        Label = file.Label, FileName = leaf, SourceType = file.SourceType,
                        ShareByDefault = defaultChecked,
                    });
                }

                TryWriteManifest(record);
                Current = record;
            }
            catch (Exception ex)
            {
                App.Log("Share", $"Last-capture retention failed: {ex.Message}");
                Current = null;
                record = null;
            }
        }
        Changed?.Invoke();
        return record;
    }

    /// <summary>Snapshot the just-copied screenshot set into the retention folder and record it.</summary>
    public static LastCaptureRecord? RecordScreenshots(
        LastCaptureKind kind,
        IReadOnlyList<(ScreenshotFile File, int OutputQuality, bool ShareByDefault)> files,
        ShareRequest context)
    {
        if (files.Count == 0) return null;
        LastCaptureRecord? record;
        lock (Lock)
        {
            try
            {
                WipeFolder();
                Directory.CreateDirectory(Dir);
                record = NewRecord(kind, context);
                record.IsVideoMode = false;

                var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (file, quality, defaultChecked) in files)
                {
                    // Written from the in-memory bytes; the extension follows the screenshot's format.
                    var ext = file.Format is "jpg" or "jpeg" ? ".jpg" : ".png";
                    var leaf = UniqueName(used, FileNameHelper.SanitizeFileName(file.Label), ext);
                    File.WriteAllBytes(Path.Combine(Dir, leaf), file.Bytes);
                    record.Screenshots.Add(new LastCaptureScreenshotItem
                    {
                        Label = file.Label, FileName = leaf, Format = file.Format,
                        ContentType = file.ContentType, OutputQuality = quality, ShareByDefault = defaultChecked,
                    });
                }

                TryWriteManifest(record);
                Current = record;
            }
            catch (Exception ex)
            {
                App.Log("Share", $"Last-capture retention failed: {ex.Message}");
                Current = null;
                record = null;
            }
        }
        Changed?.Invoke();
        return record;
    }

    /// <summary>Marks the retained record's upload as in flight.</summary>
    public static void MarkUploadInFlight(LastCaptureRecord record, bool shotAttached)
        => Update(record, r => { r.UploadState = "in_flight"; r.ShotAttached = shotAttached; });

    /// <summary>
    /// Records the upload's outcome, keeping the previous media id when none is given.
    /// </summary>
    public static void SetUploadOutcome(LastCaptureRecord record, bool uploaded, int? primaryMediaId)
        => Update(record, r =>
        {
            r.UploadState = uploaded ? "uploaded" : "failed";
            r.PrimaryMediaId = primaryMediaId ?? r.PrimaryMediaId;
        });

    /// <summary>
    /// Tear the retention down: forget the record and wipe the folder.
    /// </summary>
    public static void Clear()
    {
        lock (Lock)
        {
            Current = null;
            WipeFolder();
        }
        Changed?.Invoke();
    }

    /// <summary>Project the record's applicable video set as capture results the staff window understands.</summary>
    public static List<CaptureResult> ToCaptureResults(LastCaptureRecord record)
        => record.Videos.Select(v => new CaptureResult(v.Label,
                Task.FromResult(new VideoCaptureOutcome(Path.Combine(Dir, v.FileName), null)),
                v.ShareByDefault, v.SourceType, null, null))
            .ToList();

    /// <summary>
    /// Project the record's applicable screenshot set as screenshot results, decoding each retained
    /// file back into the BitmapSource the preview/download strip renders from. A file missing from
    /// the folder is skipped rather than failing the whole set.
    /// </summary>
    public static List<ScreenshotResult> ToScreenshotResults(LastCaptureRecord record)
    {
        var results = new List<ScreenshotResult>();
        foreach (var s in record.Screenshots)
        {
            var path = Path.Combine(Dir, s.FileName);
            if (!File.Exists(path)) continue;
            var bitmap = new BitmapImage();
            using (var stream = File.OpenRead(path))
            {
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
            }
            bitmap.Freeze();
            results.Add(new ScreenshotResult(s.Label, bitmap, s.Format, s.OutputQuality, s.ShareByDefault));
        }
        return results;
    }

    /// <summary>Rebuild the round identity the retained record carries.</summary>
    public static RoundContext ToRoundContext(LastCaptureRecord record) => new(
        GameType: record.GameType,
        CourseName: record.CourseName,
        PlayerNames: string.IsNullOrWhiteSpace(record.PlayerNames)
            ? Array.Empty<string>()
            : record.PlayerNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
        TriggerReason: record.TriggerReason,
        CurrentHole: record.HoleNumber,
        CurrentShotNumber: record.ShotNumber,
        ActivePlayerName: record.ActivePlayerName,
        ShotId: record.ShotId,
        ActivePlayerSlot: record.ActivePlayerSlot);

    private static LastCaptureRecord NewRecord(LastCaptureKind kind, ShareRequest context) => new()
    {
        Kind = kind == LastCaptureKind.AutoSilent ? "auto_silent" : "manual",
        CapturedAtUtc = DateTime.UtcNow,
        GameType = context.GameType,
        CourseName = context.CourseName,
        PlayerNames = context.PlayerNames,
        TriggerReason = context.TriggerReason,
        HoleNumber = context.HoleNumber,
        ShotNumber = context.ShotNumber,
        ActivePlayerName = context.ActivePlayerName,
        ActivePlayerSlot = context.ActivePlayerSlot,
        ShotId = context.ShotId,
        RoundId = context.RoundId,
        SourceRoundId = context.SourceRoundId,
    };

    private static void Update(LastCaptureRecord record, Action<LastCaptureRecord> mutate)
    {
        lock (Lock)
        {
            if (!ReferenceEquals(Current, record)) return; // already torn down / replaced
            mutate(record);
            TryWriteManifest(record);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// A unique leaf filename within the folder; repeated labels get a numeric suffix.
    /// </summary>
    private static string UniqueName(HashSet<string> used, string baseName, string ext)
    {
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "capture";
        var leaf = baseName + ext;
        var n = 2;
        while (!used.Add(leaf)) leaf = $"{baseName}_{n++}{ext}";
        return leaf;
    }

    private static void TryWriteManifest(LastCaptureRecord record)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(ManifestPath, JsonSerializer.Serialize(record));
        }
        catch { }
    }

    private static void WipeFolder()
    {
        try
        {
            if (!Directory.Exists(Dir)) return;
            foreach (var path in Directory.EnumerateFiles(Dir))
            {
                try { File.Delete(path); } catch { }
            }
        }
        catch { }
    }

    private static readonly object Lock = new();
}
