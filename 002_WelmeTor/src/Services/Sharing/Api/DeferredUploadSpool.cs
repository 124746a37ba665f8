using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelmeTor.Models;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// Durable spool for deferred share uploads. Each deferred share gets its own
/// folder under the temp root, with the videos moved off their capture temp
/// paths, the screenshots/artifacts written to disk, and a manifest carrying
/// the display fields.
/// </summary>
public static class DeferredUploadSpool
{
    /// <summary>Subfolder under the temp root holding the per-upload folders.</summary>
    public const string FolderName = "deferred-uploads";

    /// <summary>Manifest file name inside each per-upload folder.</summary>
    public const string ManifestFileName = "request.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Absolute spool root, <c>%TEMP%\WelmeTor\deferred-uploads</c>.</summary>
    public static string Root => Path.Combine(Path.GetTempPath(), "WelmeTor", FolderName);

    /// <summary>
    /// Spool a captured share request so its upload can run later.
    /// Video captures are moved; screenshots and artifacts are written to disk.
    /// On failure the moved videos are put back and the folder is removed.
    /// </summary>
    public static DeferredUploadEntry Spool(ShareRequest request, string reason, DateTime nowUtc)
    {
        string id = Guid.NewGuid().ToString("N");
        string dir = Path.Combine(Root, id);
        DeferredFileNames names = DeferredUploadRules.AssignFileNames(request);
        var moved = new List<(string From, string To)>();
        try
        {
            Directory.CreateDirectory(dir);
            for (int i = 0; i < request.VideoFiles.Count; i++)
            {
                string src = request.VideoFiles[i].FilePath;
                string dst = Path.Combine(dir, names.Videos[i]);
                File.Move(src, dst);
                moved.Add((src, dst));
            }
            for (int i = 0; i < request.Screenshots.Count; i++)
                File.WriteAllBytes(Path.Combine(dir, names.Screenshots[i]), request.Screenshots[i].Bytes);
            for (int i = 0; i < request.Artifacts.Count; i++)
                File.WriteAllBytes(Path.Combine(dir, names.Artifacts[i]), request.Artifacts[i].Bytes);

            var manifest = DeferredUploadRules.ToManifest(request, names, nowUtc, reason);
            WriteManifest(dir, manifest);
            return new DeferredUploadEntry(id, dir, manifest, inMemory: null);
        }
        catch
        {
            for (int i = moved.Count - 1; i >= 0; i--)
            {
                try { File.Move(moved[i].To, moved[i].From); }
                catch { }
            }
            TryDeleteDir(dir);
            throw;
        }
    }

    /// <summary>
    /// Rebuild the upload request from a spooled entry. Fails (rather than
    /// uploading a partial request) when a file is gone.
    /// </summary>
    public static ShareRequest Materialize(DeferredUploadEntry entry)
    {
        if (entry.InMemory != null)
            return entry.InMemory;
        string dir = entry.Dir!;
        var missing = DeferredUploadRules.MissingFiles(entry.Manifest, f => File.Exists(Path.Combine(dir, f)));
        if (missing.Count > 0)
            throw new FileNotFoundException($"Spooled upload {entry.Id} is missing {string.Join(", ", missing)}");
        return DeferredUploadRules.ToRequest(entry.Manifest, dir, File.ReadAllBytes);
    }

    /// <summary>
    /// Record a partial transmit outcome on the entry itself: persist the
    /// subset manifest and drop the files the subset has landed, so a restart
    /// carries on from the leftover instead of re-uploading what landed.
    /// </summary>
    public static DeferredUploadEntry Shrink(DeferredUploadEntry entry, DeferredUploadManifest subset, ShareRequest remainder)
    {
        if (entry.Dir == null)
            return new DeferredUploadEntry(entry.Id, null, subset, remainder);
        WriteManifest(entry.Dir, subset);
        foreach (var file in DeferredUploadRules.LandedFiles(entry.Manifest, subset))
        {
            try { File.Delete(Path.Combine(entry.Dir, file)); }
            catch (Exception ex) { App.Log("PlanGate", $"Could not remove landed spool file {file} of {entry.Id}: {ex.Message}"); }
        }
        return new DeferredUploadEntry(entry.Id, entry.Dir, subset, inMemory: null);
    }

    /// <summary>Remove the spool folder after a successful upload or an expiry.</summary>
    public static void Delete(DeferredUploadEntry entry)
    {
        if (entry.Dir != null)
            TryDeleteDir(entry.Dir);
    }

    /// <summary>
    /// Load the surviving spool for the queue, deleting what it cannot show:
    /// folders with an unreadable manifest, expired entries, and orphans whose
    /// files are already gone.
    /// </summary>
    public static LoadResult Load(DateTime nowUtc)
    {
        var restored = new List<DeferredUploadEntry>();
        var expired = new List<DeferredUploadManifest>();
        var lost = new List<DeferredUploadManifest>();
        int unreadable = 0, incomplete = 0;

        if (Directory.Exists(Root))
        {
            foreach (var dir in Directory.EnumerateDirectories(Root))
            {
                string manifestPath = Path.Combine(dir, ManifestFileName);
                if (!File.Exists(manifestPath))
                {
                    incomplete++; // a spool crashed before its manifest landed; nothing to resend
                    TryDeleteDir(dir);
                    continue;
                }
                DeferredUploadManifest? manifest = null;
                try { manifest = JsonSerializer.Deserialize<DeferredUploadManifest>(File.ReadAllText(manifestPath), JsonOptions); }
                catch (Exception ex) { App.Log("PlanGate", $"Spooled upload {Path.GetFileName(dir)} has an unreadable manifest: {ex.Message}"); }
                if (manifest == null)
                {
                    unreadable++;
                    TryDeleteDir(dir);
                    continue;
                }
                manifest.EnqueuedAtUtc = manifest.EnqueuedAtUtc.Kind switch
                {
                    DateTimeKind.Utc => manifest.EnqueuedAtUtc,
                    DateTimeKind.Local => manifest.EnqueuedAtUtc.ToUniversalTime(),
                    _ => DateTime.SpecifyKind(manifest.EnqueuedAtUtc, DateTimeKind.Utc),
                };
                if (DeferredUploadRules.MissingFiles(manifest, f => File.Exists(Path.Combine(dir, f))).Count > 0)
                {
                    lost.Add(manifest);
                    TryDeleteDir(dir);
                    continue;
                }
                if (DeferredUploadRules.IsExpired(manifest.EnqueuedAtUtc, nowUtc))
                {
                    expired.Add(manifest);
                    TryDeleteDir(dir);
                    continue;
                }
                restored.Add(new DeferredUploadEntry(Path.GetFileName(dir), dir, manifest, inMemory: null));
            }
        }
        return new LoadResult(DeferredUploadRules.Order(restored), expired, lost, unreadable, incomplete);
    }

    private static void WriteManifest(string dir, DeferredUploadManifest manifest)
    {
        string path = Path.Combine(dir, ManifestFileName);
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(manifest, JsonOptions));
        File.Move(tmp, path, overwrite: true);
    }

    private static void TryDeleteDir(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex) { App.Log("PlanGate", $"Could not remove spooled upload folder {dir}: {ex.Message}"); }
    }

    /// <summary>What <see cref="Load"/> found in the spool.</summary>
    public sealed record LoadResult(
        IReadOnlyList<DeferredUploadEntry> Restored,
        IReadOnlyList<DeferredUploadManifest> Expired,
        IReadOnlyList<DeferredUploadManifest> Lost,
        int Unreadable,
        int Incomplete);
}
