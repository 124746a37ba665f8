namespace WelmeTor.Services.Sharing.Api;

using WelmeTor.Models;

/// <summary>
/// Pure rules of the off-hole upload spool: ordering, expiry, and the manifest codec. No disk I/O, no
/// network - the drainer and the queue own effects; this is what their tests dominate.
/// </summary>
public static class DeferredUploadRules
{
    /// <summary>A spooled upload older than this is dropped rather than retried - 14 days, the spec's ceiling.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);

    /// <summary>True when an entry has waited longer than <see cref="MaxAge"/>.</summary>
    public static bool IsExpired(DateTime enqueuedAtUtc, DateTime nowUtc)
    {
        return nowUtc - enqueuedAtUtc > MaxAge;
    }

    /// <summary>Drain order: oldest first, tie-broken by spool id for determinism across launches.</summary>
    public static IReadOnlyList<DeferredUploadEntry> Order(IEnumerable<DeferredUploadEntry> entries)
    {
        return entries.OrderBy(e => e.EnqueuedAtUtc).ThenBy(e => e.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>Spool files a manifest references that are not on disk - an entry with any is unreadable.</summary>
    public static IReadOnlyList<string> MissingFiles(DeferredUploadManifest manifest, Func<string, bool> exists)
    {
        return manifest.AllSpoolFiles().Where(f => !exists(f)).ToList();
    }

    /// <summary>Summarizes what the age sweep dropped, for the "dropped N uploads" balloon: count + files.</summary>
    public static (int Entries, int Files) LossSummary(IEnumerable<DeferredUploadManifest> dropped)
    {
        var entries = 0;
        var files = 0;
        foreach (var d in dropped)
        {
            entries++;
            files += d.Videos.Count + d.Screenshots.Count + d.Artifacts.Count;
        }

        return (entries, files);
    }

    /// <summary>
    /// The enqueue-time assignment of collision-free spool names, one per body. These names flow into the
    /// queued request's file names, which is how the drainer knows a body landed on the API.
    /// </summary>
    public static DeferredFileNames AssignFileNames(ShareRequest request)
    {
        return new DeferredFileNames(
            request.VideoFiles.Select((_, i) => $"video-{i:00}.mp4").ToList(),
            request.Screenshots.Select((s, i) => $"screenshot-{i:00}.{ScreenshotExtension(s.Format)}").ToList(),
            request.Artifacts.Select((a, i) => $"artifact-{i:00}{Path.GetExtension(a.FileName)}").ToList());
    }

    private static string ScreenshotExtension(string? format)
    {
        return format is "jpg" or "jpeg" ? "jpg" : "png";
    }

    /// <summary>Builds the manifest for a request being spooled: everything except the body bytes.</summary>
    public static DeferredUploadManifest ToManifest(ShareRequest request, DeferredFileNames fileNames, DateTime enqueuedAtUtc, string reason)
    {
        if (fileNames.Videos.Count != request.VideoFiles.Count || fileNames.Screenshots.Count != request.Screenshots.Count || fileNames.Artifacts.Count != request.Artifacts.Count)
        {
            throw new ArgumentException("File names do not match the request's files one-to-one.", nameof(fileNames));
        }

        var manifest = new DeferredUploadManifest
        {
            EnqueuedAtUtc = enqueuedAtUtc,
            Reason = reason,
            GameType = request.GameType,
            LeagueNight = request.LeagueNight,
            CourseName = request.CourseName,
            PlayerNames = request.PlayerNames,
            Notes = request.Notes,
            GuestIds = request.GuestIds.ToList(),
            HoleNumber = request.HoleNumber,
            ShotNumber = request.ShotNumber,
            ActivePlayerName = request.ActivePlayerName,
            ActivePlayerSlot = request.ActivePlayerSlot,
            TriggerCode = request.TriggerCode,
            TriggerReason = request.TriggerReason,
            ShotId = request.ShotId,
            RoundId = request.RoundId,
            SourceRoundId = request.SourceRoundId,
            CaptureId = request.CaptureId,
            GlobalShot = request.GlobalShot,
            RoundOrder = request.RoundOrder,
            MatchedRules = request.MatchedRules?.ToList(),
            ShotTitle = request.ShotTitle,
            ShotUnbound = request.ShotUnbound,
            Videos = request.VideoFiles.Select((v, i) => new DeferredVideoDescriptor
            {
                Label = v.Label,
                File = fileNames.Videos[i],
                ClientMediaId = v.ClientMediaId,
                SourceType = v.SourceType,
                SourceStableIds = v.SourceStableIds?.ToList(),
                SourceDeviceName = v.SourceDeviceName,
            }).ToList(),
            Screenshots = request.Screenshots.Select((s, i) => new DeferredScreenshotDescriptor
            {
                Label = s.Label,
                File = fileNames.Screenshots[i],
                ClientMediaId = s.ClientMediaId,
                Format = s.Format,
                ContentType = s.ContentType,
                SourceStableIds = s.SourceStableIds?.ToList(),
                SourceDeviceName = s.SourceDeviceName,
            }).ToList(),
            Artifacts = request.Artifacts.Select((a, i) => new DeferredArtifactDescriptor
            {
                Kind = a.Kind,
                File = fileNames.Artifacts[i],
                ClientMediaId = a.ClientMediaId,
                FileName = a.FileName,
                MimeType = a.MimeType,
                Width = a.Width,
                Height = a.Height,
                DurationSeconds = a.DurationSeconds,
                ExpectedKinds = a.ExpectedKinds.ToList(),
            }).ToList(),
        };

        return manifest;
    }

    /// <summary>
    /// Rebuilds the request the drainer creates - with bodies read from the spool - and its file names.
    /// Bodies load through <paramref name="readBytes"/>, keyed by spool path (directory + manifest name).
    /// </summary>
    public static ShareRequest ToRequest(DeferredUploadManifest manifest, string dir, Func<string, byte[]> readBytes)
    {
        var request = new ShareRequest
        {
            GameType = manifest.GameType,
            LeagueNight = manifest.LeagueNight,
            CourseName = manifest.CourseName,
            PlayerNames = manifest.PlayerNames,
            Notes = manifest.Notes,
            GuestIds = manifest.GuestIds?.ToList() ?? new List<int>(),
            HoleNumber = manifest.HoleNumber,
            ShotNumber = manifest.ShotNumber,
            ActivePlayerName = manifest.ActivePlayerName,
            ActivePlayerSlot = manifest.ActivePlayerSlot,
            TriggerCode = manifest.TriggerCode,
            TriggerReason = manifest.TriggerReason,
            ShotId = manifest.ShotId,
            RoundId = manifest.RoundId,
            SourceRoundId = manifest.SourceRoundId,
            CaptureId = manifest.CaptureId,
            GlobalShot = manifest.GlobalShot,
            RoundOrder = manifest.RoundOrder,
            MatchedRules = manifest.MatchedRules,
            ShotTitle = manifest.ShotTitle,
            ShotUnbound = manifest.ShotUnbound,
            VideoFiles = manifest.Videos.Select(v => new VideoFile(v.Label, Path.Combine(dir, v.File), v.SourceType ?? "screen", v.SourceStableIds, v.SourceDeviceName) { ClientMediaId = v.ClientMediaId ?? Guid.NewGuid().ToString() }).ToList(),
            Screenshots = manifest.Screenshots.Select(s => new ScreenshotFile(s.Label, readBytes(Path.Combine(dir, s.File)), s.Format ?? "png", s.ContentType ?? "image/png", s.SourceStableIds, s.SourceDeviceName) { ClientMediaId = s.ClientMediaId ?? Guid.NewGuid().ToString() }).ToList(),
            Artifacts = manifest.Artifacts.Select(a => new ArtifactFile(a.Kind, a.FileName, a.MimeType, readBytes(Path.Combine(dir, a.File)), a.Width, a.Height, a.DurationSeconds, a.ExpectedKinds ?? new List<string>()) { ClientMediaId = a.ClientMediaId ?? Guid.NewGuid().ToString() }).ToList(),
        };

        return request;
    }

    /// <summary>
    /// The manifest holding only the listed failed parts, for the partial drain: a resend against the same
    /// ConsumedCapture must not repost parts that already landed. Used both as the drain's send manifest and
    /// as the rewritten on-disk manifest.
    /// </summary>
    public static DeferredUploadManifest Subset(DeferredUploadManifest manifest, FailedParts failed, string captureId)
    {
        var subset = manifest.MemberwiseCopy();
        subset.CaptureId = captureId ?? manifest.CaptureId;
        subset.Videos = failed.Videos.Select(i => manifest.Videos[i]).ToList();
        subset.Screenshots = failed.Screenshots.Select(i => manifest.Screenshots[i]).ToList();
        subset.Artifacts = failed.Artifacts.Select(i => manifest.Artifacts[i]).ToList();
        return subset;
    }

    /// <summary>
    /// The file names a partially-drained subset covers, derived from the manifest diff in collection order -
    /// exactly how Subset preserved order. The drainer unions this per attempt so WorkerEnqueueResult.LostParts
    /// accumulates the real losses instead of guessing from the last RECOVERED count (which a long outage
    /// erodes - the last recovery can arrive with zero recovered videos while every body already landed in
    /// an earlier attempt). Landed + still-failed = the original manifest, so losses aren't over- or
    /// under-counted either.
    /// </summary>
    public static IReadOnlyList<string> LandedFiles(DeferredUploadManifest before, DeferredUploadManifest subset)
    {
        return before.AllSpoolFiles()
            .Except(subset.AllSpoolFiles(), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/// <summary>The collision-free spool file names assigned at enqueue, one per file of the request.</summary>
public sealed record DeferredFileNames(
    IReadOnlyList<string> Videos,
    IReadOnlyList<string> Screenshots,
    IReadOnlyList<string> Artifacts);

/// <summary>
/// One queued deferral: a spool directory (null = still in memory only), its manifest, and the live
/// request when the process that enqueued it still holds the bytes.
/// </summary>
public sealed class DeferredUploadEntry
{
    public DeferredUploadEntry(string id, string? dir, DeferredUploadManifest manifest, ShareRequest? inMemory)
    {
        Id = id;
        Dir = dir;
        Manifest = manifest;
        InMemory = inMemory;
    }

    /// <summary>Stable id (ordering tie-break) for a spooled entry; null for memory-only entries.</summary>
    public string? Id { get; }

    /// <summary>Spool directory; null for a memory-only entry.</summary>
    public string? Dir { get; }

    public DeferredUploadManifest Manifest { get; }

    /// <summary>The in-memory request when the process that dismissed the sheet still holds the bytes.</summary>
    public ShareRequest? InMemory { get; }

    public bool IsSpooled => Dir is not null;

    public DateTime EnqueuedAtUtc => Manifest.EnqueuedAtUtc;

    public string? ShotId => Manifest.ShotId;
}
