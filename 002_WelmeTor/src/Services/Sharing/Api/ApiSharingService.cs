/*
 * Uploads captured screenshots, video clips and artifacts to a media API, either attached to a
 * round's shot or as an orphan capture, and holds them in a bounded queue mirrored on a disk spool
 * while the plan gate is paused or the app is exiting. Each file is first created as a row with a
 * POST to /api/media; the response names a direct upload URL, the bytes go there, and /complete or
 * /failed is reported afterwards. UploadRecordingAsync is the batch entry point: it uploads,
 * defers the whole request, or defers only the parts that did not land, and
 * DrainDeferredUploadsAsync replays queued entries through that same path. The queue, the counters
 * and the exit token are static, so every instance shares them. Call RestoreQueueFromSpool at
 * start to refill the queue; at shutdown, call BeginExit and then WaitForExitSpoolAsync, which
 * cancel in-flight requests and wait for them. CreateAndShareAsync returns a share link at once
 * and finishes the bytes in background tasks.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Windows;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// Instance members need the subscription for clients and the base URL, while the deferred queue,
/// the exit token and the throttle state are static, so two instances read and write the same
/// queue.
/// </summary>
public class ApiSharingService
{
    /// <summary>
    /// Supplies the HttpClient for each API call (created and disposed per call) and the ApiBaseUrl
    /// that every route below is built on.
    /// </summary>
    private readonly SubscriptionService _subscription;
    /// <summary>
    /// Optional; when null, RoundUpload is null, so ResolveAttachment has no live round to fall
    /// back on and orphan metadata gets no live source_round_id.
    /// </summary>
    private readonly Func<RoundUploadService>? _resolveRoundUpload;
    /// <summary>
    /// Optional; when null, ResolveAttachment skips the practice-session step and goes straight to
    /// the live round upload.
    /// </summary>
    private readonly Func<PracticeSessionService>? _resolvePracticeSession;

    // Ceiling on the deferred queue. The queue is also the durable mirror of the spool, so the
    // overflow path decides capture loss: the oldest entry's files are deleted and its folder
    // goes with it.
    private const int MaxDeferredUploads = 200;

    /// <summary>
    /// Both resolvers may be omitted; the service then attaches uploads to a round only when the
    /// request carries its own RoundId and SourceRoundId.
    /// </summary>
    public ApiSharingService(
        SubscriptionService subscription,
        Func<RoundUploadService>? roundUpload = null,
        Func<PracticeSessionService>? practiceSession = null)
    {
        _subscription = subscription;
        _resolveRoundUpload = roundUpload;
        _resolvePracticeSession = practiceSession;
    }

    // Resolved live (not captured at construction): a round's upload snapshot is per-round state,
    // and a captured reference would go stale across rounds.
    private RoundUploadService? RoundUpload => _resolveRoundUpload?.Invoke();

    /// <summary>
    /// A property despite the field-style name: it invokes the resolver on every read, so each call
    /// sees the current practice session or null.
    /// </summary>
    private PracticeSessionService? _practiceSession => _resolvePracticeSession?.Invoke();

    /// <summary>
    /// FIFO queue of deferred entries, shared by every instance. Only DeferUpload sheds entries
    /// down to MaxDeferredUploads; RestoreQueueFromSpool and the spooled branch of DeferRemainder
    /// enqueue without that check.
    /// </summary>
    private static readonly ConcurrentQueue<DeferredUploadEntry> DeferredUploads = new();

    /// <summary>
    /// Used only to find and delete the old file at start-up; nothing in this class writes it.
    /// </summary>
    private const string LegacyQueueDepthFileName = "deferred-uploads.json";

    /// <summary>
    /// Base throttle key for queue_full events; each label gets its own key, so for label "A" the
    /// key is this value plus ":A", and NotifyGateResumedForReporting resets both the base key and
    /// every per-label key.
    /// </summary>
    private const string StandingFaultKey = "upload_failed:queue_full";

    // Delete the prior build's depth file once, then reload the spooled queue.
    public static void RestoreQueueFromSpool()
    {
        // A failed delete is only logged, so it never stops the spool reload below.
        try
        {
            var legacy = Path.Combine(AppConfigurationService.SettingsDir, LegacyQueueDepthFileName);
            if (File.Exists(legacy))
            {
                File.Delete(legacy);
            }
        }
        catch (Exception ex)
        {
            App.Log("PlanGate", $"Could not remove the legacy deferred-queue depth file: {ex.Message}");
        }

        DeferredUploadSpool.LoadResult loaded;
        try
        {
            // The current UTC time is passed so Load can sort entries by age; the summary log
            // below reports the expired ones as older than DeferredUploadRules.MaxAge.
            loaded = DeferredUploadSpool.Load(DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            // On a failed load the queue stays empty and no expiry or loss events go out; later
            // deferrals still work.
            App.LogError("PlanGate", $"Failed to reload the deferred-upload spool: {ex.Message}");
            return;
        }

        // Restored entries go back in the order Load returns them, ahead of anything deferred in
        // this run.
        foreach (var entry in loaded.Restored)
        {
            DeferredUploads.Enqueue(entry);
        }

        // Expired entries emit one upload_failed event per video descriptor with reason
        // queue_expired; their screenshots are counted in the summary log but emit no event.
        foreach (var expired in loaded.Expired)
        {
            foreach (var descriptor in expired.Videos)
            {
                EmitUploadFailed(descriptor.Label, descriptor.SourceType, expired.ShotId,
                    reason: "queue_expired");
            }
        }

        // LossSummary gives the lost entry and file counts; unreadable manifests then add to the
        // entry count only, so lostFiles never includes them.
        var (lostEntries, lostFiles) = DeferredUploadRules.LossSummary(loaded.Lost);
        lostEntries += loaded.Unreadable;
        if (lostEntries > 0)
        {
            // Losses produce one aggregate event carrying counts, instead of one event per clip as
            // for expired entries.
            BayEventOutbox.Emit("capture.upload_failed", context: new Dictionary<string, object?>
            {
                ["reason"] = "queue_lost_on_restart",
                ["count"] = lostEntries,
                ["clip_count"] = lostFiles,
            });
        }

        // Counts videos plus screenshots across expired entries, for the log line only; for
        // example, one expired entry with 2 videos and 1 screenshot gives 3.
        var resurfaced = loaded.Expired.Sum(m => m.Videos.Count + m.Screenshots.Count);
        // The short "empty" line is written only when nothing was restored, expired, lost or found
        // half-written; any one of these produces the full summary.
        if (loaded.Restored.Count == 0 && loaded.Expired.Count == 0
            && lostEntries == 0 && loaded.Incomplete == 0)
        {
            App.Log("PlanGate", "Deferred-upload spool is empty");
            return;
        }

        App.LogAlways("PlanGate",
            $"Deferred-upload spool: {loaded.Restored.Count} upload(s) restored to the queue, "
            + $"{loaded.Expired.Count} expired ({resurfaced} file(s), older than "
            + $"{DeferredUploadRules.MaxAge.TotalDays:F0} days), {lostEntries} lost "
            + $"({lostFiles} file(s) missing or manifest unreadable)"
            + (loaded.Incomplete > 0 ? $", {loaded.Incomplete} half-written folder(s) removed" : ""));
    }

    // A process exit with a non-empty queue is the spool doing its job, not a failure.
    public static void NoteDeferredQueueAtExit()
    {
        // A snapshot count; the memory-only count below is taken separately, so with concurrent
        // activity the two may come from slightly different moments.
        var queued = DeferredUploads.Count;
        if (queued == 0)
        {
            return;
        }

        // Entries that SpoolOrHold could not write to disk have IsSpooled false and exist only in
        // this process's queue.
        var memoryOnly = DeferredUploads.Count(e => !e.IsSpooled);
        App.LogAlways("Exit",
            $"{queued} deferred upload(s) still queued behind the plan gate — spooled on disk, "
            + $"resuming on next start"
            + (memoryOnly > 0
                ? $" ({memoryOnly} held in memory only because the spool failed; those are lost with this exit)"
                : ""));
    }

    // ---- Exit-drain registry ------------------------------------------------
    //
    // BeginExit flips Exiting (no new POST or PUT) and cancels the in-flight requests. A request
    // that was cancelled before it landed spools instead, so its files upload on the next start.

    private static int _uploadsInFlight;

    /// <summary>
    /// Counts only the network phase of UploadRecordingGuardedAsync; deferred requests, interactive
    /// shares and share-link calls do not raise it.
    /// </summary>
    public static bool HasUploadInFlight => Volatile.Read(ref _uploadsInFlight) > 0;

    // ---- Plan gate ----------------------------------------------------------
    //
    // Every entry point below carries its own IsPaused check, so a paused plan defers or
    // refuses the upload before any request goes out.

    private static readonly CancellationTokenSource ExitCts = new();

    /// <summary>
    /// True from the first BeginExit for the rest of the process; a cancelled
    /// CancellationTokenSource cannot be reset, and nothing here replaces it.
    /// </summary>
    public static bool Exiting => ExitCts.IsCancellationRequested;

    /// <summary>
    /// A second call returns early. Cancelling ExitCts aborts the media-row POSTs and direct
    /// uploads, which pass its token; share-link, /complete and /failed calls take no token and run
    /// to their end.
    /// </summary>
    public static void BeginExit()
    {
        if (Exiting)
        {
            return;
        }

        // Cancelling first means any UploadRecordingGuardedAsync call that starts after this point
        // sees Exiting and spools instead of POSTing.
        ExitCts.Cancel();

        // This count includes calls that are only deferring, because UploadRecordingAsync
        // registers before the gate checks.
        var requests = Volatile.Read(ref _requestsInFlight);
        if (requests > 0)
        {
            App.LogAlways("Exit", $"{requests} upload(s) in flight — spooling what has not landed");
        }
    }

    // Waits up to the timeout for the cancelled requests to settle; whatever is still
    // registered after it is left behind when the process exits.
    public static async Task WaitForExitSpoolAsync(TimeSpan timeout)
    {
        // Polls every 50 ms and returns as soon as the count reaches zero; a 5-second timeout
        // allows about 100 polls at most.
        var deadline = DateTime.UtcNow + timeout;
        while (Volatile.Read(ref _requestsInFlight) > 0 && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50).ConfigureAwait(false);
        }

        // A second read after the loop tells a deadline exit apart from a clean drain; the log
        // names the timeout rounded to whole seconds.
        var inFlight = Volatile.Read(ref _requestsInFlight);
        if (inFlight > 0)
        {
            App.LogAlways("Exit", $"{inFlight} upload(s) still in flight after {timeout.TotalSeconds:F0}s — exiting without them");
        }
    }

    /// <summary>
    /// A 0/1 flag set with Interlocked.Exchange so that only one DrainDeferredUploadsAsync pass
    /// runs at a time.
    /// </summary>
    private static int _drainInFlight;

    /// <summary>
    /// The public form has no spool entry, so a deferral writes a fresh spool entry for the
    /// request.
    /// </summary>
    public Task<UploadResult> UploadRecordingAsync(ShareRequest request, IProgress<string>? progress = null)
        => UploadRecordingAsync(request, null, progress);

    /// <summary>
    /// The counter wraps the whole guarded path, deferrals included, so WaitForExitSpoolAsync also
    /// waits for a spool write made while exiting.
    /// </summary>
    internal async Task<UploadResult> UploadRecordingAsync(
        ShareRequest request, DeferredUploadEntry? spooled, IProgress<string>? progress)
    {
        Interlocked.Increment(ref _requestsInFlight);
        try
        {
            return await UploadRecordingGuardedAsync(request, spooled, progress);
        }
        finally
        {
            Interlocked.Decrement(ref _requestsInFlight);
        }
    }

    /// <summary>
    /// Checks run in a fixed order: exit and pause are tested before any network call; afterwards,
    /// exit outcomes are tested before pause outcomes, so a request hit by the exit spools with
    /// ExitReason even if the gate also paused.
    /// </summary>
    private async Task<UploadResult> UploadRecordingGuardedAsync(
        ShareRequest request, DeferredUploadEntry? spooled, IProgress<string>? progress)
    {
        // A request that arrives once the app is exiting must not POST: it spools like any
        // other gate-paused upload.
        if (Exiting)
        {
            // Passing the spooled entry through makes a drain replay re-queue its existing disk
            // entry instead of writing a duplicate.
            return DeferUpload(request, ExitReason, spooled);
        }

        // The out reason becomes the deferral reason, which is logged and returned as the result's
        // Error.
        if (PlanGateService.IsPaused(out var reason))
        {
            return DeferUpload(request, reason, spooled);
        }

        // Raised only around the actual upload, after both gate checks have passed.
        Interlocked.Increment(ref _uploadsInFlight);
        UploadResult result;
        try
        {
            result = await UploadRecordingCoreAsync(request, progress);
        }
        finally
        {
            Interlocked.Decrement(ref _uploadsInFlight);
        }

        // Cancelled by the exit: a spooled attempt is the same request written to disk,
        // so the shot's files upload for real on the next start.
        if (Exiting && !result.Success)
        {
            // While exiting, any failure is spooled whole, whatever the error was.
            return DeferUpload(request, ExitReason, spooled);
        }

        // Parts that had not landed when the exit cancelled the upload spool on their own.
        if (Exiting && result.Success && result.Failed is { IsEmpty: false } exitUnplaced)
        {
            // Example: a shot with 2 screenshots and 3 videos where the exit hit after the first
            // video; Failed lists video indices 1 and 2, and only those two are re-queued while
            // the landed result is returned.
            return DeferRemainder(request, exitUnplaced, result, ExitReason, spooled);
        }

        // A failure may have paused the gate during the upload: the request then defers whole,
        // or only its unplaced parts when the rest landed.
        if (!result.Success && PlanGateService.IsPaused(out reason))
        {
            return DeferUpload(request, reason, spooled);
        }

        if (result.Success && result.Failed is { IsEmpty: false } unplaced
            && PlanGateService.IsPaused(out reason))
        {
            return DeferRemainder(request, unplaced, result, reason, spooled);
        }

        // Reached only when nothing was deferred: one upload_failed event per failed video label,
        // none for screenshots or artifacts. The source type comes from the first VideoFile with
        // that label; if none matches, source_type is left out.
        if (result.FailedVideoLabels is { Count: > 0 } failedLabels)
        {
            foreach (var label in failedLabels)
            {
                var source = request.VideoFiles.FirstOrDefault(v => v.Label == label);
                EmitUploadFailed(label, source?.SourceType, request.ShotId);
            }
        }

        return result;
    }

    // ---- Flow ----------------------------------------------------------------
    //
    // Shot-attached when there is a round AND a shot, orphan otherwise. A round that stops
    // accepting media before anything landed re-routes the clips to the orphan path.

    private async Task<UploadResult> UploadRecordingCoreAsync(
        ShareRequest request, IProgress<string>? progress)
    {
        // ResolveAttachment returns either all three values or all nulls.
        var (roundId, sourceRoundId, shotId) = ResolveAttachment(request);
        try
        {
            if (roundId.HasValue && !string.IsNullOrEmpty(sourceRoundId) && shotId != null)
            {
                // Computed before uploading so that AllFailed compares the failure count against
                // the number of files the rules count as attempted for this request.
                var attempted = ShotUploadRules.AttemptedFileCount(request, jalleliaWireOpen: SelraVik.Core.JalleliaArtifactContract.WireEnabled);
                (List<string> Failed, List<string> FailedVideo, FailedParts Parts) shot;
                try
                {
                    shot = await UploadShotAttachedAllAsync(roundId.Value, sourceRoundId, shotId,
                        request, progress);
                }
                catch (RoundNotActiveException ex)
                {
                    App.LogError("ApiSharing",
                        $"Shot-attached upload rejected — round {roundId} is no longer active ({ex.Message}); "
                        + $"re-routing shot {shotId} to the orphan path");

                    // No guests on this re-route: the round already stamped its own.
                    var rerouted = await UploadOrphanAllAsync(request, progress, guestIds: null);
                    return OrphanResult(rerouted);
                }

                // For example, 3 attempted and 3 failed gives a failure with no FailedParts, so
                // the guarded caller defers it whole or reports it; 1 failed of 3 gives a success
                // carrying the parts for DeferRemainder.
                if (ShotUploadRules.AllFailed(attempted, shot.Failed.Count))
                {
                    return new UploadResult(false, "All uploads failed: " + string.Join(", ", shot.Failed),
                        null, false, shot.FailedVideo);
                }

                if (shot.Failed.Count > 0)
                {
                    return new UploadResult(true, "Some uploads failed: " + string.Join(", ", shot.Failed),
                        null, false, shot.FailedVideo, shot.Parts);
                }

                // No CaptureId is set on shot-attached results; only OrphanResult carries one.
                return new UploadResult(true, null, null);
            }

            // A per-shot clip that could not be attached to a round: log both the snapshot
            // round and the live round so the miss can be traced.
            if (!string.IsNullOrEmpty(request.ShotId))
            {
                // Read again here only for the log, so it shows the live round at this moment next
                // to the request's snapshot.
                var slot = RoundUpload;
                App.LogError("ApiSharing",
                    $"Per-shot clip routed to orphan path (shot {request.ShotId}): "
                    + $"snapshotRound={request.RoundId?.ToString() ?? "null"}/{request.SourceRoundId ?? "null"} "
                    + $"liveRound={slot?.ServerRoundId?.ToString() ?? "null"}/{slot?.SourceRoundId ?? "null"} "
                    + $"course={request.CourseName ?? "unknown"}");
            }

            // Artifacts (GSP previews) only ride shot-attached rows, so with no round to attach
            // to they are dropped with the request, visibly.
            if (ShotUploadRules.IsArtifactsOnly(request))
            {
                // The result is a plain failure, not a deferral, unless the gate happens to be
                // paused; a drain then logs it as permanent and deletes the entry.
                App.LogError("ApiSharing",
                    $"Artifacts-only upload for shot {request.ShotId ?? "?"} has no round to attach to — "
                    + $"{request.Artifacts.Count} artifact(s) dropped (artifacts are shot-attached only)");
                return new UploadResult(false, "No round to attach the artifacts to", null);
            }

            // An unbound shot carries its guests onto the orphan row.
            var orphan = await UploadOrphanAllAsync(request, progress,
                request.ShotUnbound && request.GuestIds.Count > 0 ? request.GuestIds : null);
            return OrphanResult(orphan);
        }
        catch (ApiException ex)
        {
            // Every video label is reported as failed, so the guarded caller emits one
            // upload_failed event for each clip in the request.
            return new UploadResult(false, ex.Message, null, false,
                request.VideoFiles.Select(v => v.Label).ToList());
        }
    }

    /// <summary>
    /// Three cases: no row landed and some failed gives a failure whose Error is the first failed
    /// label; some landed and some failed gives a partial success with FailedParts and the
    /// CaptureId, so a remainder joins the same capture; otherwise success. With no files at all,
    /// this is success with a null media id.
    /// </summary>
    private static UploadResult OrphanResult(OrphanUploadOutcome o) => o.PrimaryMediaId == null && o.Failed.Count > 0
        ? new UploadResult(false, o.Failed.FirstOrDefault() ?? "Upload failed", null, false, o.FailedVideo)
        : o.Failed.Count > 0
            ? new UploadResult(true, "Some uploads failed: " + string.Join(", ", o.Failed), o.PrimaryMediaId, false, o.FailedVideo, o.Parts, o.CaptureId)
            : new UploadResult(true, null, o.PrimaryMediaId);

    // Gate back now: turns the drop tally into one labeled line. The counters reset with the
    // gate, so a repeat recovery reports honestly instead of compounding old drops.
    internal static void NotifyGateResumedForReporting()
    {
        // Reads and zeroes the drop count in one atomic step, so a drop counted concurrently goes
        // to either this report or the next one, never to both.
        var drops = Interlocked.Exchange(ref _queueFullDrops, 0);
        // Resetting to MinValue makes the first queue-full drop after a later pause log at once,
        // without waiting out the old window.
        _lastQueueFullLogUtc = DateTime.MinValue;
        BayEventOutbox.ResetThrottle(StandingFaultKey);
        foreach (var label in _queueFullLabels.Keys)
        {
            BayEventOutbox.ResetThrottle(StandingFaultKey + ":" + label);
        }
        _queueFullLabels.Clear();
        if (drops > 0)
        {
            App.LogError("PlanGate", $"Uploads resumed; {drops} capture(s) were dropped while paused");
        }
    }

    /// <summary>
    /// Number of entries shed since the last resume; DeferUpload adds to it and the resume report
    /// reads it and clears it.
    /// </summary>
    private static int _queueFullDrops;

    /// <summary>
    /// Always returns a Deferred result. When the queue is at the ceiling, it first sheds the
    /// oldest entries: at 200 queued, one is shed (199 left) and the new entry brings it back to
    /// 200.
    /// </summary>
    private static UploadResult DeferUpload(
        ShareRequest request, string reason, DeferredUploadEntry? spooled = null)
    {
        var dropped = 0;
        // The count is checked before each TryDequeue, so if a concurrent drain empties the queue
        // the loop just ends.
        while (DeferredUploads.Count >= MaxDeferredUploads && DeferredUploads.TryDequeue(out var shed))
        {
            dropped++;

            // The spooled manifest's labels are the only record of the clips that were lost.
            foreach (var descriptor in shed.Manifest.Videos)
            {
                // Only the shed entry's videos emit events; its screenshots are lost without an
                // event, counted only in the drop tally.
                EmitUploadFailed(descriptor.Label, descriptor.SourceType, shed.ShotId, reason: "queue_full");
            }

            // The folder leaves with the entry, so a restart cannot resurrect it.
            DeferredUploadSpool.Delete(shed);
        }

        if (dropped > 0)
        {
            // Interlocked.Add returns the running total since the last resume, and that total is
            // what the log line reports.
            var totalDrops = Interlocked.Add(ref _queueFullDrops, dropped);
            var now = DateTime.UtcNow;
            // Starting from MinValue, the first drop logs at once; drops at minute 0, 5 and 16 log
            // at 0 and 16 only, with the totals counted so far.
            if (now - _lastQueueFullLogUtc >= QueueFullLogInterval)
            {
                // At most one line per window; the gate's resume resets the throttle.
                _lastQueueFullLogUtc = now;
                App.LogError("PlanGate",
                    $"Deferred upload queue full ({MaxDeferredUploads}) — {totalDrops} capture(s) dropped "
                    + $"so far while uploads are paused: {reason}");
            }
        }

        // A spooled entry already exists on disk and is queued again as it is. Otherwise the
        // request is spooled, or held in memory with a warning when the disk refuses.
        var entry = spooled ?? SpoolOrHold(request, reason);
        // The entry goes to the tail, so an entry re-deferred by a drain moves behind anything
        // queued meanwhile.
        DeferredUploads.Enqueue(entry);
        App.Log("PlanGate", $"Upload queued (shot {request.ShotId ?? "orphan"}, "
                            + $"{DeferredUploads.Count} waiting, {(entry.IsSpooled ? "spooled" : "in memory")}): {reason}");
        // DrainDeferredUploadsAsync checks the Deferred flag to stop its pass instead of deleting
        // the entry.
        return new UploadResult(false, reason, null, Deferred: true);
    }

    // A partial result: only the parts that did not land are re-queued. A spooled entry is cut
    // down to its unlanded files so a restart keeps the landed prefix too.
    private static UploadResult DeferRemainder(
        ShareRequest request, FailedParts parts, UploadResult landed,
        string reason, DeferredUploadEntry? spooled)
    {
        // Builds a request holding only the failed screenshots, videos and artifacts, carrying the
        // landed CaptureId so an orphan remainder uploads under the same capture.
        var retry = ShotUploadRules.Remainder(request, parts, landed.CaptureId);
        if (spooled is null)
        {
            // A live request's remainder goes through DeferUpload, so the ceiling and spooling
            // apply; its result is discarded because the landed result is what gets returned.
            DeferUpload(retry, reason);
        }
        else
        {
            DeferredUploadEntry shrunk;
            try
            {
                // Rewrites the entry's own manifest to just the missing files, with the
                // remainder request kept beside it.
                shrunk = DeferredUploadSpool.Shrink(
                    spooled, DeferredUploadRules.Subset(spooled.Manifest, parts, landed.CaptureId), retry);
            }
            catch (Exception ex)
            {
                // Disk refused the rewrite: keep the entry whole and say so.
                App.LogError("PlanGate", $"Could not cut deferred upload {spooled.Id} down to its "
                                         + $"unlanded files — it will replay whole: {ex.Message}");
                shrunk = spooled;
            }

            // Re-enqueued at the tail without the shed loop, so this path can leave the queue one
            // entry above the ceiling.
            DeferredUploads.Enqueue(shrunk);
            App.Log("PlanGate", $"Upload partly landed (shot {request.ShotId ?? "orphan"}); "
                                + $"{retry.VideoFiles.Count + retry.Screenshots.Count + retry.Artifacts.Count} "
                                + $"file(s) re-queued, {DeferredUploads.Count} waiting: {reason}");
        }

        // The with-expression keeps Success, MediaId and CaptureId from the landed result and sets
        // RemainderDeferred, which ends a drain pass.
        return landed with
        {
            // The unlanded parts are queued, so they are not reported as failures here.
            FailedVideoLabels = null,
            Failed = null,
            RemainderDeferred = true,
        };
    }

    // A disk failure at spool time must not lose the capture: the entry holds the in-memory
    // request and is marked unspooled so the drain does not try deleting what was never written.
    private static DeferredUploadEntry SpoolOrHold(ShareRequest request, string reason)
    {
        // One timestamp is used both for the spool write and for the fallback manifest, so both
        // describe the same queue time.
        var queuedAt = DateTime.UtcNow;
        try
        {
            return DeferredUploadSpool.Spool(request, reason, queuedAt);
        }
        catch (Exception ex)
        {
            // Only the first spool failure logs at error level.
            var line = $"Could not spool a deferred upload to disk (shot {request.ShotId ?? "orphan"}) — "
                       + $"holding it in memory, where a restart loses it: {ex.Message}";
            // The flag is set once and never cleared, so later spool failures in this process log
            // at normal level.
            if (Interlocked.Exchange(ref _spoolFailureLogged, 1) == 0)
            {
                App.LogError("PlanGate", line);
            }
            else
            {
                App.Log("PlanGate", line);
            }

            // The fallback gets a manifest built the same way as a spooled one, so the shed, drain
            // and exit paths can read Manifest.Videos and labels from it as from any other entry.
            var manifest = DeferredUploadRules.ToManifest(
                request, DeferredUploadRules.AssignFileNames(request), queuedAt, reason);
            // A fresh GUID in "N" format (32 hex digits, no hyphens) is the entry id used in logs.
            return new DeferredUploadEntry(Guid.NewGuid().ToString("N"), null, manifest, request);
        }
    }

    private static int _spoolFailureLogged;

    // One label of a multi-file shot failing to upload. Identity fields come from the request's
    // own VideoFile so a shot can't be double-counted by misreading the label.
    private static void EmitUploadFailed(
        string label, string? sourceType, string? shotId, string reason = "upload_error")
    {
        // The label and reason are always sent; source type and shot id are added only when
        // non-empty, so events for unknown sources omit those keys.
        var details = new Dictionary<string, object?>
        {
            ["source_label"] = label,
            ["reason"] = reason,
        };
        if (!string.IsNullOrEmpty(sourceType))
        {
            details["source_type"] = sourceType;
        }
        if (!string.IsNullOrEmpty(shotId))
        {
            details["shot_id"] = shotId;
        }

        // Queue-full events are throttled per label within StandingFaultWindow. Recording the
        // label lets the resume report reset that label's throttle; every other reason emits
        // without a throttle.
        if (reason == "queue_full")
        {
            // A repeated drop of the same label is throttled, so the ledger carries it once.
            _queueFullLabels.TryAdd(label, 0);
            BayEventOutbox.EmitThrottled("capture.upload_failed", StandingFaultKey + ":" + label,
                BayEventOutbox.StandingFaultWindow, details);
            return;
        }

        BayEventOutbox.Emit("capture.upload_failed", context: details);
    }

    /// <summary>
    /// The IsEmpty check is made before taking the flag, so an empty queue costs no interlocked
    /// write.
    /// </summary>
    public async Task DrainDeferredUploadsAsync()
    {
        // Drains are serialized: a second caller returns immediately and counts on the
        // in-flight pass to empty the queue.
        if (DeferredUploads.IsEmpty)
        {
            return;
        }

        if (Interlocked.Exchange(ref _drainInFlight, 1) == 1)
        {
            return;
        }

        try
        {
            var drained = 0;
            // A pass stops on exit, on a paused gate, or on an empty queue. Each entry is dequeued
            // before its upload, so DeferUpload's ceiling check does not count the entry being
            // replayed.
            while (!Exiting && !PlanGateService.IsPaused(out _) && DeferredUploads.TryDequeue(out var entry))
            {
                ShareRequest request;
                try
                {
                    // Rebuilds a ShareRequest from the entry, either from its spooled files or
                    // from the request it holds in memory.
                    request = DeferredUploadSpool.Materialize(entry);
                }
                catch (Exception ex)
                {
                    // Entries that cannot be read still count as drained, since they leave the
                    // queue for good.
                    drained++;

                    // A spooled entry whose files are gone cannot replay.
                    App.LogError("PlanGate",
                        $"Deferred upload {entry.Id} cannot be replayed (shot {entry.ShotId ?? "orphan"}) — "
                        + $"spooled files unreadable: {ex.Message}");
                    foreach (var descriptor in entry.Manifest.Videos)
                    {
                        EmitUploadFailed(descriptor.Label, descriptor.SourceType, entry.ShotId,
                            reason: "file_missing");
                    }

                    // The files are already gone; only the record is left to close.
                    DeferredUploadSpool.Delete(entry);
                    continue;
                }

                // Calls the internal overload with the entry, so it is counted in
                // _requestsInFlight and any deferral re-queues this same entry instead of spooling
                // a copy.
                var result = await UploadRecordingAsync(request, entry, null).ConfigureAwait(false);
                // A deferral has already put the entry back at the queue's tail, so the pass stops
                // instead of looping on it.
                if (result.Deferred)
                {
                    break; // paused again mid-drain; the entry stays spooled for the next pass
                }

                drained++;
                if (result.RemainderDeferred)
                {
                    break; // partial over a pause: the shrunk entry stays queued/spooled
                }

                // A failure that was not deferred is final: the entry is deleted below like a
                // success, with no further retry.
                if (!result.Success)
                {
                    App.LogError("PlanGate",
                        $"Deferred upload failed permanently (shot {request.ShotId ?? "orphan"}): {result.Error}");
                }

                // Runs after a success and after a final failure, so the spool folder goes once
                // the queue no longer holds the entry.
                DeferredUploadSpool.Delete(entry);
            }

            if (drained > 0)
            {
                App.Log("PlanGate", $"Drained {drained} deferred upload(s); {DeferredUploads.Count} remaining");
            }
        }
        finally
        {
            // Released in finally so that a throw from Materialize's error path or from Delete
            // cannot block all later drains.
            Interlocked.Exchange(ref _drainInFlight, 0);
        }
    }

    // ---- Interactive share ---------------------------------------------------

    public async Task<ShareImmediateResult> CreateAndShareAsync(ShareRequest request, List<int>? guestIds = null)
    {
        // A paused gate refuses here without queuing anything. This path also neither checks
        // Exiting nor counts in _requestsInFlight.
        if (PlanGateService.IsPaused(out var reason))
        {
            return new ShareImmediateResult(false, reason, null, null);
        }

        var (roundId, sourceRoundId, shotId) = ResolveAttachment(request);
        try
        {
            if (roundId.HasValue && sourceRoundId != null && shotId != null)
            {
                try
                {
                    // RoundNotActiveException can only come from the first row's creation, before
                    // any row exists, so the orphan fallback below starts clean.
                    return await CreateAndShareShotAsync(roundId.Value, sourceRoundId, shotId, request, guestIds);
                }
                catch (RoundNotActiveException ex)
                {
                    App.LogError("ApiSharing",
                        $"Interactive shot share rejected — round {roundId} is no longer active ({ex.Message}); sharing as orphan");
                }
            }

            // Also reached straight away when ResolveAttachment found no round or no shot id.
            return await CreateAndShareOrphanAsync(request, guestIds);
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught; file-read errors from GetFirstFile and transport or
            // cancellation errors from the POST reach the caller.
            return new ShareImmediateResult(false, ex.Message, null, null);
        }
    }

    // The request's own round snapshot wins; otherwise an active practice session, then the
    // live round upload. Without a shot id there is nothing to attach to.
    private (int? RoundId, string? SourceRoundId, string? ShotId) ResolveAttachment(ShareRequest request)
    {
        // Example: a request with no RoundId during an active practice session with ServerRoundId
        // 42 resolves to round 42 with the practice's source id; if the session has no server
        // round, the source id is null and all three results are null.
        var roundId = request.RoundId;
        var sourceRoundId = request.SourceRoundId;
        if (!roundId.HasValue || string.IsNullOrEmpty(sourceRoundId))
        {
            var practice = _practiceSession;
            // An active practice session blocks the live round fallback even when the session has
            // no server round yet.
            if (practice != null && practice.IsActive)
            {
                roundId = practice.ServerRoundId;
                sourceRoundId = roundId.HasValue ? practice.SourceRoundId : null;
            }
            else
            {
                var slot = RoundUpload;
                roundId = slot?.ServerRoundId;
                sourceRoundId = slot?.SourceRoundId;
            }
        }

        // Even with a resolved round, a request without a ShotId gets all nulls and goes to the
        // orphan path.
        if (!roundId.HasValue || string.IsNullOrEmpty(sourceRoundId) || string.IsNullOrEmpty(request.ShotId))
        {
            return (null, null, null);
        }

        return (roundId.Value, sourceRoundId, request.ShotId);
    }

    private async Task<ShareImmediateResult> CreateAndShareShotAsync(
        int roundId, string sourceRoundId, string shotId, ShareRequest request, List<int>? guestIds)
    {
        // The first file is the first screenshot, or else the first video; a request holding only
        // artifacts gets "No media to upload".
        var firstFile = GetFirstFile(request);
        if (firstFile is null)
        {
            return new ShareImmediateResult(false, "No media to upload", null, null);
        }

        // Both calls are awaited before any background work starts; if the row creation throws, no
        // link is requested and nothing runs in the background.
        var firstResp = await CreateShotMediaRowAsync(roundId, sourceRoundId, shotId, request, firstFile);
        var link = await CreateShotShareLinkAsync(roundId, shotId, guestIds);

        // The link is returned right away; the bytes follow in the background, link or not,
        // so a refused link does not strand the created row and the shot's other files.
        _ = Task.Run(async () =>
        {
            try
            {
                await PutAndCompleteAsync(firstResp, firstFile.Bytes);
                var failed = await UploadShotAttachedRemainingAsync(roundId, sourceRoundId, shotId, request, firstFile);
                if (failed.Count > 0)
                {
                    App.LogError("ApiSharing", $"Background shot upload: {failed.Count} media failed for shot {shotId}");
                }
            }
            catch (Exception ex)
            {
                App.LogError("ApiSharing", $"Background shot upload failed for shot {shotId}: {ex.Message}");
            }
        });

        // A refused link is reported as failure to the caller even though the row exists and its
        // bytes are still uploading.
        if (!link.Success)
        {
            return new ShareImmediateResult(false, link.Error, null, null);
        }

        return new ShareImmediateResult(true, null, link.Url, null);
    }

    // ---- Shot-attached media upload ----------------------------------------

    private async Task<(List<string> Failed, List<string> FailedVideo, FailedParts Parts)> UploadShotAttachedAllAsync(
        int roundId, string sourceRoundId, string shotId, ShareRequest request, IProgress<string>? progress)
    {
        // Three kinds of result: failed collects display names (labels and artifact kinds) for the
        // message, failedVideo collects video labels for events, and the index lists build
        // FailedParts so a remainder can be cut from the request.
        var failed = new List<string>();
        var failedVideo = new List<string>();
        var failedScreenshots = new List<int>();
        var failedVideos = new List<int>();

        // Once something landed, a closed round no longer re-routes the whole shot.
        var landed = false;

        for (var i = 0; i < request.Screenshots.Count; i++)
        {
            var s = request.Screenshots[i];
            var display = request.Screenshots.Count > 1 ? s.Label : "Screenshot";
            // After an exit, every remaining file is marked failed without a request, so the exit
            // remainder covers exactly those files.
            if (Exiting)
            {
                failed.Add(s.Label);
                failedScreenshots.Add(i);
                continue;
            }

            progress?.Report($"Uploading {display}...");
            try
            {
                var file = BuildScreenshotFile(s, request.Screenshots.Count);
                await UploadShotMediaAsync(roundId, sourceRoundId, shotId, request, file);
                landed = true;
            }
            catch (RoundNotActiveException) when (!landed)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Each failure is passed to the plan gate, which is how a gate can be paused by
                // the time UploadRecordingGuardedAsync checks it again.
                PlanGateService.NotifyFailure(ex);
                App.LogError("ApiSharing", $"Shot screenshot upload failed ({s.Label}): {ex.Message}");
                failed.Add(s.Label);
                failedScreenshots.Add(i);
            }
        }

        // Videos run after every screenshot, so one landed screenshot is enough to stop a later
        // closed round from re-routing the shot.
        for (var i = 0; i < request.VideoFiles.Count; i++)
        {
            var v = request.VideoFiles[i];
            if (Exiting)
            {
                failed.Add(v.Label);
                failedVideo.Add(v.Label);
                failedVideos.Add(i);
                continue;
            }

            progress?.Report($"Uploading {v.Label}...");
            try
            {
                // The file read is inside the try, so a missing clip file counts as that label's
                // failure instead of aborting the loop.
                var file = await BuildVideoFileAsync(v);
                await UploadShotMediaAsync(roundId, sourceRoundId, shotId, request, file);
                landed = true;
            }
            catch (RoundNotActiveException) when (!landed)
            {
                throw;
            }
            catch (Exception ex)
            {
                PlanGateService.NotifyFailure(ex);
                App.LogError("ApiSharing", $"Shot video upload failed ({v.Label}): {ex.Message}");
                failed.Add(v.Label);
                failedVideo.Add(v.Label);
                failedVideos.Add(i);
            }
        }

        // Artifacts go last; their errors, RoundNotActiveException included, never propagate, and
        // they appear in failed under their kind.
        var failedArtifacts = await UploadShotArtifactsAsync(roundId, sourceRoundId, shotId, request);
        failed.AddRange(failedArtifacts.Select(index => request.Artifacts[index].Kind));

        return (failed, failedVideo, new FailedParts(failedScreenshots, failedVideos, failedArtifacts));
    }

    // Each artifact (GSP preview) lands as its own image media row carrying its kind.
    private async Task<List<int>> UploadShotArtifactsAsync(
        int roundId, string sourceRoundId, string shotId, ShareRequest request)
    {
        // Returns the indices of failed artifacts in request.Artifacts, which is the form
        // FailedParts and the display names both need.
        var failed = new List<int>();
        if (request.Artifacts.Count == 0)
        {
            return failed;
        }

        for (var i = 0; i < request.Artifacts.Count; i++)
        {
            var artifact = request.Artifacts[i];
            if (Exiting)
            {
                failed.Add(i);
                continue;
            }

            try
            {
                await UploadShotMediaAsync(roundId, sourceRoundId, shotId, request, BuildArtifactFile(artifact));
            }
            catch (Exception ex)
            {
                PlanGateService.NotifyFailure(ex);
                App.LogError("ApiSharing", $"Shot artifact upload failed ({artifact.Kind}): {ex.Message}");
                failed.Add(i);
            }
        }

        return failed;
    }

    /// <summary>
    /// The background remainder of an interactive shot share skips the file already sent, matched
    /// by type and SourceLabel. It neither checks Exiting nor notifies the gate; failed videos emit
    /// events, failed screenshots are only logged.
    /// </summary>
    private async Task<List<string>> UploadShotAttachedRemainingAsync(
        int roundId, string sourceRoundId, string shotId, ShareRequest request, MediaFile firstFile)
    {
        var failed = new List<string>();

        foreach (var s in request.Screenshots)
        {
            if (firstFile.Type == "screenshot" && firstFile.SourceLabel == s.Label)
            {
                continue;
            }

            try
            {
                var file = BuildScreenshotFile(s, request.Screenshots.Count);
                await UploadShotMediaAsync(roundId, sourceRoundId, shotId, request, file);
            }
            catch (Exception ex)
            {
                App.LogError("ApiSharing", $"Background shot screenshot upload failed ({s.Label}): {ex.Message}");
                failed.Add(s.Label);
            }
        }

        foreach (var v in request.VideoFiles)
        {
            if (firstFile.Type == "video" && firstFile.SourceLabel == v.Label)
            {
                continue;
            }

            try
            {
                var file = await BuildVideoFileAsync(v);
                await UploadShotMediaAsync(roundId, sourceRoundId, shotId, request, file);
            }
            catch (Exception ex)
            {
                App.LogError("ApiSharing", $"Background shot video upload failed ({v.Label}): {ex.Message}");
                failed.Add(v.Label);
                EmitUploadFailed(v.Label, v.SourceType, shotId);
            }
        }

        var failedArtifacts = await UploadShotArtifactsAsync(roundId, sourceRoundId, shotId, request);
        failed.AddRange(failedArtifacts.Select(index => request.Artifacts[index].Kind));
        return failed;
    }

    private async Task UploadShotMediaAsync(
        int roundId, string sourceRoundId, string shotId, ShareRequest request, MediaFile file)
    {
        // Creating the row and moving its bytes are one step here; if the create throws, no PUT is
        // tried.
        var resp = await CreateShotMediaRowAsync(roundId, sourceRoundId, shotId, request, file);
        await PutAndCompleteAsync(resp, file.Bytes);
    }

    private async Task<UploadUrlResp> CreateShotMediaRowAsync(
        int roundId, string sourceRoundId, string shotId, ShareRequest request, MediaFile file)
    {
        // Values that are null here are still written to the body as JSON nulls, while the
        // optional keys below are only added when they are present.
        var shot = new Dictionary<string, object?>
        {
            ["round_id"] = roundId,
            ["source_round_id"] = sourceRoundId,
            ["shot_id"] = shotId,
            ["global_shot"] = request.GlobalShot,
            ["round_order"] = request.RoundOrder,
            ["hole"] = request.HoleNumber,
            ["hole_shot"] = request.ShotNumber,
            ["player"] = request.ActivePlayerName,
        };
        if (request.ActivePlayerSlot is { } playerSlot)
        {
            shot["player_slot"] = playerSlot;
        }
        if (request.MatchedRules is { Count: > 0 })
        {
            shot["matched_rules"] = request.MatchedRules;
        }
        if (!string.IsNullOrEmpty(request.ShotTitle))
        {
            shot["title"] = request.ShotTitle;
        }

        var body = new Dictionary<string, object?>
        {
            ["type"] = file.Type,
            ["file_name"] = file.FileName,
            ["mime_type"] = file.MimeType,
            ["file_size_bytes"] = file.Bytes.Length,
            ["client_media_id"] = file.ClientMediaId,
            ["shot"] = shot,
        };
        AddSourceFields(body, file);
        AddArtifactFields(body, file);

        // A fresh client per call; the using disposes it when the method returns.
        using var client = _subscription.CreateClient();
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        // The exit token cancels this POST; the cancellation exception then reaches the per-file
        // catch and counts that file as failed.
        var response = await client.PostAsync($"{_subscription.ApiBaseUrl}/api/media", content, ExitCts.Token);
        // The body is read in both cases: on success it holds the upload ticket, on failure the
        // error text.
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            App.LogError("ApiSharing",
                $"Shot media POST /api/media failed (round {roundId}, shot {shotId}): HTTP {status}: {responseBody}");
            // The gate learns of the denial before the throw, so a plan or limit refusal can pause
            // later uploads.
            PlanGateService.NotifyDenied(status, responseBody);
            // Only a 409 whose body contains "round_not_active" (ordinal match) becomes
            // RoundNotActiveException; every other failure is an ApiException using
            // TryParseError's text or a generic message with the status.
            if (response.StatusCode == HttpStatusCode.Conflict
                && responseBody.Contains("round_not_active", StringComparison.Ordinal))
            {
                throw new RoundNotActiveException(
                    TryParseError(responseBody) ?? "The round is no longer accepting media.");
            }

            throw new ApiException(TryParseError(responseBody) ?? $"Failed to create shot media ({status})");
        }

        PlanGateService.NotifySuccess();
        return ParseUploadUrlResponse(responseBody);
    }

    /// <summary>
    /// Never throws: HTTP failures, parse errors and transport errors all become a failed
    /// ShareLinkResult. It takes no exit token, and with no guests it sends an empty JSON object.
    /// </summary>
    public async Task<ShareLinkResult> CreateShotShareLinkAsync(int roundId, string shotId, List<int>? guestIds = null)
    {
        if (PlanGateService.IsPaused(out var reason))
        {
            return new ShareLinkResult(false, reason, null);
        }

        var payload = new Dictionary<string, object>();
        if (guestIds is { Count: > 0 })
        {
            payload["guest_ids"] = guestIds;
        }

        try
        {
            using var client = _subscription.CreateClient();
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await client.PostAsync(
                $"{_subscription.ApiBaseUrl}/api/rounds/{roundId}/shots/{shotId}/share", content);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                App.LogError("ApiSharing", $"Shot share link creation failed: HTTP {status}: {body}");
                PlanGateService.NotifyDenied(status, body);
                return new ShareLinkResult(false, TryParseError(body) ?? $"Failed to create share link ({status})", null);
            }

            // GetProperty throws if url is missing; the catch below turns that into a failed
            // result.
            using var doc = JsonDocument.Parse(body);
            return new ShareLinkResult(true, null, doc.RootElement.GetProperty("url").GetString());
        }
        catch (Exception ex)
        {
            App.LogError("ApiSharing", $"Shot share link creation failed: {ex.Message}");
            return new ShareLinkResult(false, ex.Message, null);
        }
    }

    // ---- Orphan media upload -----------------------------------------------

    private async Task<ShareImmediateResult> CreateAndShareOrphanAsync(ShareRequest request, List<int>? guestIds)
    {
        var firstFile = GetFirstFile(request);
        if (firstFile is null)
        {
            return new ShareImmediateResult(false, "No media to upload", null, null);
        }

        // Each interactive share makes a new capture id and ignores request.CaptureId, unlike
        // UploadOrphanAllAsync.
        var captureId = Guid.NewGuid().ToString();
        // Guests ride only this first row; the background rows are created with null guests.
        var createResp = await CreateOrphanMediaRowAsync(firstFile, guestIds, request, captureId);

        _ = Task.Run(async () =>
        {
            try
            {
                await PutAndCompleteAsync(createResp, firstFile.Bytes);
                await UploadRemainingOrphansAsync(request, firstFile, captureId);
            }
            catch (Exception ex)
            {
                App.LogError("ApiSharing", $"Background orphan upload failed for media {createResp.MediaId}: {ex.Message}");
            }
        });

        // The inline link from the create response wins; a separate link is requested only when
        // none came back and guests exist, and a failed request leaves the URL null while the
        // share still reports success.
        var shareUrl = createResp.InlineShareUrl;
        if (shareUrl == null && guestIds is { Count: > 0 })
        {
            var link = await CreateMediaShareLinkAsync(createResp.MediaId, guestIds);
            if (link.Success)
            {
                shareUrl = link.Url;
            }
        }

        // Success here means the first row exists; its bytes may still be uploading or may fail in
        // the background task.
        return new ShareImmediateResult(true, null, shareUrl, createResp.MediaId);
    }

    private async Task<OrphanUploadOutcome> UploadOrphanAllAsync(
        ShareRequest request, IProgress<string>? progress, List<int>? guestIds)
    {
        var failed = new List<string>();
        var failedVideo = new List<string>();
        var failedScreenshots = new List<int>();
        var failedVideos = new List<int>();
        int? primaryMediaId = null;

        // Guests ride only the first row of the capture.
        var first = true;
        // Reusing the request's CaptureId lets a remainder replay add its files to the capture
        // whose other files already landed.
        var captureId = request.CaptureId ?? Guid.NewGuid().ToString();

        for (var i = 0; i < request.Screenshots.Count; i++)
        {
            var s = request.Screenshots[i];
            var display = request.Screenshots.Count > 1 ? s.Label : "Screenshot";
            if (Exiting)
            {
                failed.Add(s.Label);
                failedScreenshots.Add(i);
                continue;
            }

            progress?.Report($"Uploading {display}...");
            try
            {
                var file = BuildScreenshotFile(s, request.Screenshots.Count);
                // The first flag is cleared only after a create succeeds, so if the first
                // screenshot's row fails the next file still carries the guests.
                var resp = await CreateOrphanMediaRowAsync(file, first ? guestIds : null, request, captureId);
                first = false;
                await PutAndCompleteAsync(resp, s.Bytes);
                // The primary media id is the first row whose bytes went up; ??= keeps that
                // earliest one.
                primaryMediaId ??= resp.MediaId;
            }
            catch (Exception ex)
            {
                PlanGateService.NotifyFailure(ex);
                App.LogError("ApiSharing", $"Orphan screenshot upload failed ({s.Label}): {ex.Message}");
                failed.Add(s.Label);
                failedScreenshots.Add(i);
            }
        }

        for (var i = 0; i < request.VideoFiles.Count; i++)
        {
            var v = request.VideoFiles[i];
            if (Exiting)
            {
                failed.Add(v.Label);
                failedVideo.Add(v.Label);
                failedVideos.Add(i);
                continue;
            }

            progress?.Report($"Uploading {v.Label}...");
            try
            {
                var orphanFile = await BuildVideoFileAsync(v);
                var resp = await CreateOrphanMediaRowAsync(orphanFile, first ? guestIds : null, request, captureId);
                first = false;
                await PutAndCompleteAsync(resp, orphanFile.Bytes);
                primaryMediaId ??= resp.MediaId;
            }
            catch (Exception ex)
            {
                PlanGateService.NotifyFailure(ex);
                App.LogError("ApiSharing", $"Orphan video upload failed ({v.Label}): {ex.Message}");
                failed.Add(v.Label);
                failedVideo.Add(v.Label);
                failedVideos.Add(i);
            }
        }

        // The artifact list is always empty because this path uploads only screenshots and videos.
        return new OrphanUploadOutcome(failed, failedVideo, primaryMediaId,
            new FailedParts(failedScreenshots, failedVideos, Array.Empty<int>()), captureId);
    }

    private async Task UploadRemainingOrphansAsync(ShareRequest request, MediaFile firstFile, string captureId)
    {
        foreach (var s in request.Screenshots)
        {
            if (firstFile.Type == "screenshot" && firstFile.SourceLabel == s.Label)
            {
                continue;
            }

            try
            {
                var file = BuildScreenshotFile(s, request.Screenshots.Count);
                var resp = await CreateOrphanMediaRowAsync(file, null, request, captureId);
                await PutAndCompleteAsync(resp, s.Bytes);
            }
            catch (Exception ex)
            {
                App.LogError("ApiSharing", $"Background orphan screenshot upload failed ({s.Label}): {ex.Message}");
            }
        }

        foreach (var v in request.VideoFiles)
        {
            if (firstFile.Type == "video" && firstFile.SourceLabel == v.Label)
            {
                continue;
            }

            try
            {
                var orphanFile = await BuildVideoFileAsync(v);
                var resp = await CreateOrphanMediaRowAsync(orphanFile, null, request, captureId);
                await PutAndCompleteAsync(resp, orphanFile.Bytes);
            }
            catch (Exception ex)
            {
                App.LogError("ApiSharing", $"Background orphan video upload failed ({v.Label}): {ex.Message}");
                EmitUploadFailed(v.Label, v.SourceType, request.ShotId);
            }
        }
    }

    private async Task<OrphanCreateResp> CreateOrphanMediaRowAsync(
        MediaFile file, List<int>? guestIds, ShareRequest request, string captureId)
    {
        // recorded_at is the time of this POST, not the capture time, so a replayed deferral
        // carries its replay time.
        var body = new Dictionary<string, object?>
        {
            ["hardware_id"] = SubscriptionService.GetHardwareId(),
            ["capture_id"] = captureId,
            ["type"] = file.Type,
            ["file_name"] = file.FileName,
            ["mime_type"] = file.MimeType,
            ["file_size_bytes"] = file.Bytes.Length,
            ["client_media_id"] = file.ClientMediaId,
            ["recorded_at"] = WireTime.Iso(DateTime.UtcNow),
        };
        AddSourceFields(body, file);

        if (guestIds is { Count: > 0 })
        {
            body["guest_ids"] = guestIds;
        }

        // The round object comes only from the request's own snapshot, never from the practice
        // session or live round.
        if (request.RoundId is { } roundId && !string.IsNullOrEmpty(request.SourceRoundId))
        {
            body["round"] = new Dictionary<string, object>
            {
                ["round_id"] = roundId,
                ["source_round_id"] = request.SourceRoundId,
            };
        }

        // Precedence: a TriggerCode wins; otherwise an unbound shot is "shot_unbound", a shot id
        // without a round is "shot_no_round", and anything else is "manual".
        body["trigger_reason"] = !string.IsNullOrWhiteSpace(request.TriggerCode)
            ? request.TriggerCode
            : request.ShotUnbound
                ? "shot_unbound"
                : !string.IsNullOrEmpty(request.ShotId) ? "shot_no_round" : "manual";

        // TriggerReason text wins as the title; otherwise BuildOrphanTitle gives, say, "Stroke -
        // Pines" for game type Stroke and course Pines, or null, in which case no title key is
        // sent.
        var title = !string.IsNullOrWhiteSpace(request.TriggerReason) ? request.TriggerReason : BuildOrphanTitle(request);
        if (!string.IsNullOrWhiteSpace(title))
        {
            body["title"] = title;
        }

        // Only non-blank fields go into metadata; app_version is the one key always present.
        var metadata = new Dictionary<string, object>();
        if (!string.IsNullOrWhiteSpace(request.GameType))
        {
            metadata["game_type"] = request.GameType;
        }
        if (!string.IsNullOrWhiteSpace(request.LeagueNight))
        {
            metadata["league_night"] = request.LeagueNight;
        }
        if (!string.IsNullOrWhiteSpace(request.CourseName))
        {
            metadata["course_name"] = request.CourseName;
        }
        if (!string.IsNullOrWhiteSpace(request.PlayerNames))
        {
            metadata["player_names"] = request.PlayerNames;
        }
        if (!string.IsNullOrWhiteSpace(request.Notes))
        {
            metadata["notes"] = request.Notes;
        }
        if (!string.IsNullOrWhiteSpace(request.TriggerReason))
        {
            metadata["trigger_description"] = request.TriggerReason;
        }
        metadata["app_version"] = AppConfigurationService.AppVersion;
        if (!string.IsNullOrEmpty(request.ShotId))
        {
            metadata["shot_id"] = request.ShotId;
        }
        if (request.HoleNumber is { } hole)
        {
            metadata["hole"] = hole;
        }
        if (!string.IsNullOrWhiteSpace(request.ActivePlayerName))
        {
            metadata["player"] = request.ActivePlayerName;
        }

        // Unlike the round object, metadata falls back to the live round's source id when the
        // request has none.
        var sourceRoundId = !string.IsNullOrEmpty(request.SourceRoundId)
            ? request.SourceRoundId
            : RoundUpload?.SourceRoundId;
        if (!string.IsNullOrEmpty(sourceRoundId))
        {
            metadata["source_round_id"] = sourceRoundId;
        }

        // An unbound shot keeps its shot identity in the metadata.
        if (request.ShotUnbound)
        {
            if (request.ActivePlayerSlot is { } playerSlot)
            {
                metadata["player_slot"] = playerSlot;
            }
            if (request.ShotNumber is { } holeShot)
            {
                metadata["hole_shot"] = holeShot;
            }
            if (request.GlobalShot is { } globalShot)
            {
                metadata["global_shot"] = globalShot;
            }
            if (request.MatchedRules is { Count: > 0 } matchedRules)
            {
                metadata["matched_rules"] = matchedRules;
            }
        }

        body["metadata"] = metadata;

        using var client = _subscription.CreateClient();
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{_subscription.ApiBaseUrl}/api/media", content, ExitCts.Token);
        var responseBody = await response.Content.ReadAsStringAsync();

        // A round the server refuses (gone, closed or invalid) does not sink the upload: the
        // row is created again without the round.
        if (!response.IsSuccessStatusCode && body.ContainsKey("round")
            && (int)response.StatusCode is 404 or 409 or 422)
        {
            App.Log("ApiSharing",
                $"Round-attached media POST rejected (HTTP {(int)response.StatusCode}) — retrying as plain orphan: {responseBody}");
            body.Remove("round");
            using var retryContent = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            // The retry uses the same client and exit token, and its response replaces the first
            // one for every check that follows.
            response = await client.PostAsync($"{_subscription.ApiBaseUrl}/api/media", retryContent, ExitCts.Token);
            responseBody = await response.Content.ReadAsStringAsync();
        }

        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            App.LogError("ApiSharing", $"POST /api/media (orphan) failed: HTTP {status}: {responseBody}");
            PlanGateService.NotifyDenied(status, responseBody);
            throw new ApiException(TryParseError(responseBody) ?? $"Failed to create orphan media ({status})");
        }

        PlanGateService.NotifySuccess();
        // The body is parsed twice: once for the upload ticket and once more for the optional
        // inline share link.
        var upload = ParseUploadUrlResponse(responseBody);

        string? inlineShareUrl = null;
        using var doc = JsonDocument.Parse(responseBody);
        // The inline link counts only when share_link is an object holding a string url; any other
        // shape leaves it null.
        if (doc.RootElement.TryGetProperty("share_link", out var shareLink)
            && shareLink.ValueKind == JsonValueKind.Object
            && shareLink.TryGetProperty("url", out var urlProp)
            && urlProp.ValueKind == JsonValueKind.String)
        {
            inlineShareUrl = urlProp.GetString();
        }

        return new OrphanCreateResp(upload.MediaId, upload.UploadUrl, upload.Method, upload.Headers,
            inlineShareUrl, upload.Replayed, upload.Status);
    }

    /// <summary>
    /// Same contract as CreateShotShareLinkAsync: gate-checked, never throws, and takes no exit
    /// token.
    /// </summary>
    public async Task<ShareLinkResult> CreateMediaShareLinkAsync(int mediaId, List<int>? guestIds = null)
    {
        if (PlanGateService.IsPaused(out var reason))
        {
            return new ShareLinkResult(false, reason, null);
        }

        var payload = new Dictionary<string, object>();
        if (guestIds is { Count: > 0 })
        {
            payload["guest_ids"] = guestIds;
        }

        try
        {
            using var client = _subscription.CreateClient();
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await client.PostAsync($"{_subscription.ApiBaseUrl}/api/media/{mediaId}/share", content);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                App.LogError("ApiSharing", $"Media share link creation failed (media {mediaId}): HTTP {status}: {body}");
                PlanGateService.NotifyDenied(status, body);
                return new ShareLinkResult(false, TryParseError(body) ?? $"Failed to create share link ({status})", null);
            }

            using var doc = JsonDocument.Parse(body);
            return new ShareLinkResult(true, null, doc.RootElement.GetProperty("url").GetString());
        }
        catch (Exception ex)
        {
            App.LogError("ApiSharing", $"Media share link creation failed (media {mediaId}): {ex.Message}");
            return new ShareLinkResult(false, ex.Message, null);
        }
    }

    /// <summary>
    /// Set to MinValue so the first queue-full drop logs immediately.
    /// </summary>
    private static DateTime _lastQueueFullLogUtc = DateTime.MinValue;
    /// <summary>
    /// One queue-full log line at most per 15-minute window while paused.
    /// </summary>
    private static readonly TimeSpan QueueFullLogInterval = TimeSpan.FromMinutes(15);

    // Labels this session dropped, so each dropped clip's throttle can be reset on resume.
    private static readonly ConcurrentDictionary<string, byte> _queueFullLabels = new();

    // Waits between /complete attempts.
    private static readonly TimeSpan[] CompleteRetryDelays = [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
    ];

    // Outcome of the orphan multi-file loop. Failed carries display labels for the failure
    // dialog.
    private sealed record OrphanUploadOutcome(
        List<string> Failed,
        List<string> FailedVideo,
        int? PrimaryMediaId,
        FailedParts Parts,
        string CaptureId);

    /// <summary>
    /// Parsed from every create response; Replayed and Status only shape the log lines in
    /// PutAndCompleteAsync.
    /// </summary>
    internal sealed record UploadUrlResp(
        int MediaId, string? UploadUrl, string Method, Dictionary<string, string> Headers,
        bool Replayed = false, string? Status = null)
    {
        // A null UploadUrl is a ticket the server refused to re-open (settled row) — nothing
        // to PUT; the bytes already landed under the capture.
        public bool Landed => UploadUrl == null;
    }

    // Same PUT-then-confirm shape as the attached leg, plus the share link the orphan POST
    // may return inline.
    private sealed record OrphanCreateResp(
        int MediaId, string? UploadUrl, string Method, Dictionary<string, string> Headers,
        string? InlineShareUrl, bool Replayed, string? Status)
    {
        public bool Landed => UploadUrl == null;
    }

    /// <summary>
    /// Type is "screenshot", "video" or "image" (artifacts); SourceLabel is what the background
    /// loops compare to skip the file already sent first.
    /// </summary>
    private sealed record MediaFile(
        string Type,
        string FileName,
        string MimeType,
        byte[] Bytes,
        string? SourceType,
        string? SourceLabel,
        string? ClientMediaId,
        IReadOnlyList<string>? SourceStableIds = null,
        string? SourceDeviceName = null,
        string? ArtifactKind = null,
        IReadOnlyList<string>? ExpectedArtifactKinds = null,
        double? DurationSeconds = null,
        int? Width = null,
        int? Height = null);

    /// <summary>
    /// The catches in UploadRecordingCoreAsync and CreateAndShareAsync also receive
    /// RoundNotActiveException, since it derives from this type.
    /// </summary>
    private class ApiException : Exception
    {
        public ApiException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown only by CreateShotMediaRowAsync, for a 409 with round_not_active in the body.
    /// </summary>
    private sealed class RoundNotActiveException : ApiException
    {
        public RoundNotActiveException(string message) : base(message)
        {
        }
    }

    // ---- Direct upload: PUT → complete -------------------------------------
    //
    // Every create returns a media_id plus a direct upload URL (or none, for a ticket the
    // server refused to re-open). The bytes go straight to storage, then /complete confirms
    // the row; a failed transfer is reported to /failed and rethrown.

    private Task PutAndCompleteAsync(UploadUrlResp resp, byte[] fileBytes)
        => PutAndCompleteAsync(
            resp.MediaId, resp.UploadUrl, resp.Method, resp.Headers, fileBytes,
            resp.Replayed, resp.Status);

    private Task PutAndCompleteAsync(OrphanCreateResp resp, byte[] fileBytes)
        => PutAndCompleteAsync(
            resp.MediaId, resp.UploadUrl, resp.Method, resp.Headers, fileBytes,
            resp.Replayed, resp.Status);

    /// <summary>
    /// A null URL returns early with no transfer and no /complete; otherwise it transfers, then
    /// confirms, reporting /failed and rethrowing when the transfer fails.
    /// </summary>
    private async Task PutAndCompleteAsync(
        int mediaId, string? uploadUrl, string method, Dictionary<string, string> extraHeaders,
        byte[] fileBytes, bool replayed, string? status)
    {
        if (uploadUrl is null)
        {
            // A ticket the server refused to re-open: the row is settled and the bytes
            // already landed under this capture. Nothing to PUT and nothing to confirm.
            App.Log("ApiSharing", $"Media {mediaId} already on the server ({status ?? "landed"}; "
                                  + "replayed create) — nothing to upload");
            return;
        }

        // Replay only changes the log line; the upload below runs the same way.
        if (replayed)
        {
            // The create returned an existing row under this clip's key: the PUT below lands
            // on that same row.
            App.Log("ApiSharing", $"Media {mediaId} re-created by key ({status ?? "pending_upload"}) — "
                                  + "uploading onto the same row");
        }

        try
        {
            // A dedicated client with a long timeout: a multi-MB upload outlasts the shared
            // client's default.
            using var uploadClient = HttpClientFactory.Create(TimeSpan.FromMinutes(10));
            using var uploadContent = new ByteArrayContent(fileBytes);
            // Server-given headers go onto the content headers without validation; a name that is
            // not a content header is refused by TryAddWithoutValidation and silently left off.
            foreach (var header in extraHeaders)
            {
                uploadContent.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            // Any method other than PUT (case-insensitive) is sent as POST.
            var response = method.Equals("PUT", StringComparison.OrdinalIgnoreCase)
                ? await uploadClient.PutAsync(uploadUrl, uploadContent, ExitCts.Token)
                : await uploadClient.PostAsync(uploadUrl, uploadContent, ExitCts.Token);
            // A non-success status throws here, so it takes the same /failed-and-rethrow path as a
            // transport error.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            // The exit cancellation also lands here; the /failed report takes no exit token, so it
            // is still sent before the rethrow.
            App.LogError("ApiSharing", $"Direct upload failed for media {mediaId}: {ex.Message}");
            await ReportMediaFailedAsync(mediaId, ex.Message);
            throw;
        }

        // Reached only after a successful transfer; a /complete failure is logged and never
        // rethrown.
        await ReportMediaCompleteAsync(mediaId);
    }

    // Bounded retry around the /complete call. /complete is idempotent server-side, so a few
    // seconds of retry plus a labeled line closes most transient misses.
    private async Task ReportMediaCompleteAsync(int mediaId)
    {
        // Attempts are counted from zero; with two delays, there are three attempts at most.
        var attempt = 0;
        while (true)
        {
            string failure;
            try
            {
                using var client = _subscription.CreateClient();
                using var content = new StringContent("{}", Encoding.UTF8, "application/json");
                var response = await client.PostAsync(
                    $"{_subscription.ApiBaseUrl}/api/media/{mediaId}/complete", content);
                if (response.IsSuccessStatusCode)
                {
                    return;
                }

                var body = await response.Content.ReadAsStringAsync();
                var status = (int)response.StatusCode;
                failure = $"HTTP {status}: {body}";

                // 4xx are client faults: a retry sends the same payload and draws the same
                // answer, so report the first one and stop. A router-level not-found is
                // retried like a server fault.
                if (status < 500 && !PlanGateService.IsRouterNotFound(status, body))
                {
                    App.LogError("ApiSharing", $"Media complete report failed for {mediaId}: {failure}");
                    return;
                }
            }
            catch (Exception ex) when (PlanGateService.IsTransportFailure(ex))
            {
                failure = ex.Message;
            }
            catch (Exception ex)
            {
                App.LogError("ApiSharing", $"Media complete report failed for {mediaId}: {ex.Message}");
                return;
            }

            // Attempt 0 fails, then wait 2s; attempt 1 fails, then wait 5s; attempt 2 fails, and 2
            // reaches the delay count, so it logs "after 3 attempts" and stops. Exiting stops
            // retries early.
            if (attempt >= CompleteRetryDelays.Length || Exiting)
            {
                // The bytes are on storage; re-uploading them on a confirm miss is not worth it.
                App.LogError("ApiSharing", $"Media complete report failed for {mediaId} after "
                                           + $"{attempt + 1} attempts — the bytes are on storage; "
                                           + $"not re-uploading: {failure}");
                return;
            }

            App.Log("ApiSharing", $"Media complete report for {mediaId} failed ({failure}); "
                                  + $"retrying in {CompleteRetryDelays[attempt].TotalSeconds:F0}s");
            // The delay takes no exit token, so a pending wait is not cut short by BeginExit; the
            // Exiting check runs after it.
            await Task.Delay(CompleteRetryDelays[attempt]);
            attempt++;
        }
    }

    /// <summary>
    /// Best effort: the response status is ignored and exceptions are logged and swallowed, so the
    /// caller's rethrow of the original error goes ahead.
    /// </summary>
    private async Task ReportMediaFailedAsync(int mediaId, string reason)
    {
        try
        {
            using var client = _subscription.CreateClient();
            var body = JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["reason"] = reason
            });
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            await client.PostAsync(
                $"{_subscription.ApiBaseUrl}/api/media/{mediaId}/failed", content);
        }
        catch (Exception ex)
        {
            App.LogError("ApiSharing", $"Failed to report media failure for {mediaId}: {ex.Message}");
        }
    }

    /// <summary>
    /// media_id is required: if it is missing or not a number, an exception propagates. The other
    /// fields have defaults: no upload URL, method PUT, replayed only on JSON true, no status, and
    /// only string header values.
    /// </summary>
    internal static UploadUrlResp ParseUploadUrlResponse(string responseBody)
    {
        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;

        // A missing or non-string upload_url gives null, which marks the ticket as already landed.
        string? uploadUrl = root.TryGetProperty("upload_url", out var urlProp)
                            && urlProp.ValueKind == JsonValueKind.String
            ? urlProp.GetString()
            : null;
        var mediaId = root.GetProperty("media_id").GetInt32();
        var method = root.TryGetProperty("method", out var methodProp)
                     && methodProp.ValueKind == JsonValueKind.String
            ? methodProp.GetString() ?? "PUT"
            : "PUT";
        var replayed = root.TryGetProperty("replayed", out var replayedProp)
                       && replayedProp.ValueKind == JsonValueKind.True;
        var status = root.TryGetProperty("status", out var statusProp)
                     && statusProp.ValueKind == JsonValueKind.String
            ? statusProp.GetString()
            : null;

        var headers = new Dictionary<string, string>();
        if (root.TryGetProperty("headers", out var headersProp)
            && headersProp.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in headersProp.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.String)
                {
                    headers[property.Name] = property.Value.GetString() ?? "";
                }
            }
        }

        return new UploadUrlResp(mediaId, uploadUrl, method, headers, replayed, status);
    }

    // ---- Request bodies and files --------------------------------------------

    private static void AddSourceFields(Dictionary<string, object?> body, MediaFile file)
    {
        // Null fields are left out of the body; the device name is also left out when empty.
        if (file.SourceType != null)
        {
            body["source_type"] = file.SourceType;
        }
        if (file.SourceLabel != null)
        {
            body["source_label"] = file.SourceLabel;
        }
        if (file.SourceStableIds != null)
        {
            body["source_stable_ids"] = file.SourceStableIds;
        }
        if (!string.IsNullOrEmpty(file.SourceDeviceName))
        {
            body["source_device_name"] = file.SourceDeviceName;
        }
    }

    /// <summary>
    /// Called only from the shot-attached create, so orphan rows never carry artifact fields.
    /// </summary>
    private static void AddArtifactFields(Dictionary<string, object?> body, MediaFile file)
    {
        if (file.ArtifactKind != null)
        {
            body["artifact_kind"] = file.ArtifactKind;
        }
        if (file.ExpectedArtifactKinds != null)
        {
            body["expected_artifact_kinds"] = file.ExpectedArtifactKinds;
        }
        if (file.DurationSeconds is { } durationSeconds)
        {
            body["duration_seconds"] = durationSeconds;
        }
        if (file.Width is { } width)
        {
            body["width"] = width;
        }
        if (file.Height is { } height)
        {
            body["height"] = height;
        }
    }

    /// <summary>
    /// Artifacts upload as "image" rows with no source type, label or stable ids; their kind and
    /// expected kinds travel in the artifact fields.
    /// </summary>
    private static MediaFile BuildArtifactFile(ArtifactFile artifact)
        => new("image", artifact.FileName, artifact.MimeType, artifact.Bytes, null, null, artifact.ClientMediaId,
            null, null, artifact.Kind, artifact.ExpectedKinds, artifact.DurationSeconds, artifact.Width, artifact.Height);

    /// <summary>
    /// The first video is read synchronously on the caller's thread; a read error propagates to
    /// CreateAndShareAsync's caller.
    /// </summary>
    private static MediaFile? GetFirstFile(ShareRequest request)
    {
        if (request.Screenshots.Count > 0)
        {
            return BuildScreenshotFile(request.Screenshots[0], request.Screenshots.Count);
        }

        if (request.VideoFiles.Count > 0)
        {
            var v = request.VideoFiles[0];
            var bytes = File.ReadAllBytes(v.FilePath);
            var fileName = FileNameHelper.SanitizeFileName(v.Label + ".mp4");
            return new MediaFile("video", fileName, "video/mp4", bytes, v.SourceType, v.Label, v.ClientMediaId,
                v.SourceStableIds, v.SourceDeviceName);
        }

        return null;
    }

    private static MediaFile BuildScreenshotFile(ScreenshotFile s, int totalScreenshotCount)
    {
        // Format "jpg" or "jpeg" gives a jpg file with image/jpeg; any other Format value maps to
        // png with image/png.
        var extension = s.Format is "jpg" or "jpeg" ? "jpg" : "png";
        var mimeType = extension == "jpg" ? "image/jpeg" : "image/png";
        // A lone screenshot is named "screenshot.<ext>"; with several, each gets its sanitized
        // label, as in "screenshot_<label>.png".
        var fileName = totalScreenshotCount > 1
            ? $"screenshot_{FileNameHelper.SanitizeFileName(s.Label)}.{extension}"
            : $"screenshot.{extension}";
        return new MediaFile("screenshot", fileName, mimeType, s.Bytes, null, s.Label, s.ClientMediaId,
            s.SourceStableIds, s.SourceDeviceName);
    }

    private static async Task<MediaFile> BuildVideoFileAsync(VideoFile v)
    {
        var bytes = await File.ReadAllBytesAsync(v.FilePath);
        var fileName = FileNameHelper.SanitizeFileName(v.Label + ".mp4");
        return new MediaFile("video", fileName, "video/mp4", bytes, v.SourceType, v.Label, v.ClientMediaId,
            v.SourceStableIds, v.SourceDeviceName);
    }

    /// <summary>
    /// Without a game type there is no title; the course name is appended only when present.
    /// </summary>
    private static string? BuildOrphanTitle(ShareRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.GameType))
        {
            return null;
        }

        var parts = new List<string> { request.GameType };
        if (!string.IsNullOrWhiteSpace(request.CourseName))
        {
            parts.Add(request.CourseName);
        }

        return string.Join(" - ", parts);
    }

    /// <summary>
    /// Checks in order: a known error code maps to fixed text; an unknown code uses "message" if
    /// present or else the code itself; then guest fields under "errors"; then a top-level
    /// "message". An unparsable body, or a non-string error, gives null and callers fall back to a
    /// status-based message.
    /// </summary>
    private static string? TryParseError(string responseBody)
    {
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var errorProp))
            {
                var code = errorProp.GetString();
                return code switch
                {
                    "computer_not_assigned" => "This computer must be assigned to a bay before uploading recordings.",
                    "guest_required" => "A guest must be identified before sharing a recording.",
                    "limit_reached" => FormatLimitError(root),
                    "plan_expired" => "The facility's plan has expired. Renew it on the portal to resume uploads.",
                    "round_not_found" => "The round is no longer available on the server.",
                    "round_not_active" => "The round has been completed and is no longer accepting media.",
                    _ => root.TryGetProperty("message", out var message) ? message.GetString() : code,
                };
            }

            if (root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Object)
            {
                if (errors.TryGetProperty("guest_ids", out _) || errors.TryGetProperty("guest_id", out _))
                {
                    return "A guest must be identified before sharing a recording.";
                }
            }

            if (root.TryGetProperty("message", out var fallback))
            {
                return fallback.GetString();
            }
        }
        catch
        {
            // Not a readable error body.
        }

        return null;
    }

    /// <summary>
    /// A missing dimension reads as "usage" and gets the generic limit text, like any dimension not
    /// listed.
    /// </summary>
    private static string FormatLimitError(JsonElement root)
    {
        var dimension = root.TryGetProperty("dimension", out var dimensionProp) ? dimensionProp.GetString() : "usage";
        return dimension switch
        {
            "recordings" => "Monthly recording limit reached. Please upgrade your plan.",
            "video_minutes" => "Video minutes limit reached. Please upgrade your plan.",
            "storage" => "Storage limit reached. Please upgrade your plan.",
            "share_links" => "Monthly share-link limit reached. Please upgrade your plan.",
            _ => "Usage limit reached. Please upgrade your plan.",
        };
    }

    /// <summary>
    /// The deferral reason for exit-time spooling; it appears in the queue log and as the deferred
    /// result's Error.
    /// </summary>
    private const string ExitReason = "the app is exiting";

    /// <summary>
    /// Counts UploadRecordingAsync calls from entry to return, deferrals included; BeginExit
    /// reports it and WaitForExitSpoolAsync polls it down to zero.
    /// </summary>
    private static int _requestsInFlight;
}
