using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GspTools.Core.Services;
using WelmeTor.Models;
using WelmeTor.Services.Sharing.Api;

namespace WelmeTor.Services;

/// <summary>
/// Build-worker role. The advertisement tells this computer whether it is a worker; the computer then
/// claims work one task at a time, does the work, and reports back. Never more than one task per
/// drain pass.
/// </summary>
public sealed class WorkerService
{
    private readonly SubscriptionService _subscription;
    private readonly CourseRenderCoordinator _renderer;
    private readonly Func<bool> _isBusy;

    /// <summary>True when this computer must stand down from claiming build work.</summary>
    private readonly Func<bool> _claimsStoodDown;

    private volatile bool _enabled;
    private readonly SemaphoreSlim _drainGate = new(1, 1);

    private readonly object _lock = new();
    private readonly HashSet<string> _handled = new(StringComparer.Ordinal);

    public WorkerService(
        SubscriptionService subscription,
        CourseRenderCoordinator renderer,
        Func<bool> isBusy,
        Func<bool>? claimsStoodDown = null)
    {
        _subscription = subscription;
        _renderer = renderer;
        _isBusy = isBusy;
        _claimsStoodDown = claimsStoodDown ?? (() => false);
    }

    /// <summary>Whether the next claim would be taken, given the current busy and stand-down state.</summary>
    private bool MayClaim() =>
        RecordingStandDownRules.MayClaimBuildWork(_enabled, _isBusy(), _claimsStoodDown());

    /// <summary>Last advertised status, for UI.</summary>
    public bool IsWorker => _enabled;

    public void OnAdvertisement(BuildWorkerAdvertisement? ad)
    {
        _enabled = ad?.Enabled == true;
        if (ad?.TasksAvailable == true && MayClaim())
            _ = Task.Run(DrainAsync);
    }

    /// <summary>
    /// Cancels the in-flight task, if there is one, so that it is handed back to the pool.
    /// </summary>
    public void Relinquish(string reason)
    {
        CancellationTokenSource? cts;
        lock (_lock) cts = _taskCts;
        if (cts is null) return;

        App.Log("BuildWorker", $"relinquishing in-flight task: {reason}");
        try { cts.Cancel(); }
        catch { }
    }

    /// <summary>
    /// claim → handle → complete, in a loop, until the pool is empty or this computer may no longer
    /// claim. One task at a time.
    /// </summary>
    private async Task DrainAsync()
    {
        if (!await _drainGate.WaitAsync(0)) return;
        try
        {
            while (MayClaim())
            {
                var claim = await _subscription.ClaimBuildTaskAsync();
                if (!claim.Success)
                {
                    if (claim.Error == "not_a_build_worker")
                    {
                        // Role was disabled between advertisement and claim.
                        _enabled = false;
                        return;
                    }
                    App.Log("BuildWorker", $"claim failed: {claim.Error}");
                    return; // Retried on the next advertisement.
                }
                if (claim.Claim is null) return; // Pool empty — stop until the next advertisement.

                await HandleTaskAsync(claim.Claim);
            }
        }
        catch (Exception ex) { App.Log("BuildWorker", $"drain error: {ex.Message}"); }
        finally { _drainGate.Release(); }
    }

    private CancellationTokenSource? _taskCts;

    // Set when a lease extend comes back lost, so the catch further down can tell "aborted
    // because we lost it" apart from other aborts. A lost lease is not reported — the task
    // already belongs to someone else. Guarded by _lock.
    private string? _lostTaskId;

    // How often a claimed task's lease is renewed.
    private static readonly TimeSpan ExtendInterval = TimeSpan.FromSeconds(45);

    private async Task HandleTaskAsync(ClaimedBuildTask claim)
    {
        var task = claim.Task;
        lock (_lock) { if (!_handled.Add(task.Id)) return; }

        var cts = new CancellationTokenSource();
        lock (_lock) _taskCts = cts;
        var extended = RunExtendLoopAsync(task.Id, cts);

        App.Log("BuildWorker", $"handling task {task.Id} ({task.Type})");
        try
        {
            var ct = cts.Token;
            switch (task.Type)
            {
                case "course_render":
                    await HandleCourseRenderAsync(task, claim.Bundle, ct);
                    break;

                case "thumbnail_render":
                    await HandleThumbnailRenderAsync(task, claim.Bundle, ct);
                    break;

                case "pip_composite":
                    await HandlePipCompositeAsync(task, claim.Bundle, ct);
                    break;

                case "pip_sequence":
                    await HandlePipSequenceAsync(task, claim.Bundle, ct);
                    break;

                case "course_metadata":
                    await HandleCourseMetadataAsync(task, claim.Bundle, ct);
                    break;

                default:
                    await _subscription.FailBuildTaskAsync(task.Id, $"unknown task type '{task.Type}'");
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Relinquished or the lease was lost. A lost lease is not reported; otherwise the
            // task is handed back for a retry instead of being held until expiry.
            if (IsLost(task.Id))
            {
                App.Log("BuildWorker", $"task {task.Id} ({task.Type}) aborted — lease no longer held, nothing reported");
            }
            else
            {
                await _subscription.FailBuildTaskAsync(task.Id, "aborted", retry: true);
                lock (_lock) _handled.Remove(task.Id);
            }
        }
        catch (Exception ex)
        {
            App.Log("BuildWorker", $"task {task.Id} ({task.Type}) failed: {ex.Message}");
            if (!IsLost(task.Id))
            {
                await _subscription.FailBuildTaskAsync(task.Id, ex.Message, retry: true);
                lock (_lock) _handled.Remove(task.Id);
            }
        }
        finally
        {
            try { cts.Cancel(); } catch { }
            try { await extended; } catch { }

            lock (_lock)
            {
                if (ReferenceEquals(_taskCts, cts)) _taskCts = null;
                if (_lostTaskId == task.Id)
                {
                    _lostTaskId = null;
                    // Lease belongs to someone else now. Forget the task so it can be claimed
                    // again rather than skipped.
                    _handled.Remove(task.Id);
                }
            }
            cts.Dispose();
        }
    }

    private void MarkLost(string taskId)
    {
        lock (_lock) _lostTaskId = taskId;
    }

    private bool IsLost(string taskId)
    {
        lock (_lock) return _lostTaskId == taskId;
    }

    /// <summary>
    /// Renew and classify the lease on a fixed clock until the task ends. One loop per task, cancelled
    /// by <see cref="HandleTaskAsync"/> in its finally. Stops once the verdict says to abort.
    /// </summary>
    private async Task RunExtendLoopAsync(string taskId, CancellationTokenSource cts)
    {
        while (!cts.IsCancellationRequested)
        {
            try { await Task.Delay(ExtendInterval, cts.Token); }
            catch (OperationCanceledException) { break; }

            BuildLeaseExtendResult result;
            try { result = await _subscription.ExtendBuildTaskAsync(taskId); }
            catch (OperationCanceledException) { break; }

            if (ApplyLeaseVerdict(taskId, result, cts)) return;
        }
    }

    /// <summary>
    /// Act on a classified extend result: flag a lost lease (so the catch does not report it) and
    /// cancel the in-flight work. Returns true when the loop must stop.
    /// </summary>
    private bool ApplyLeaseVerdict(string taskId, BuildLeaseExtendResult result, CancellationTokenSource cts)
    {
        var verdict = BuildLeaseRules.Classify(result);
        if (!BuildLeaseRules.MustAbort(verdict)) return false;

        if (BuildLeaseRules.IsLost(verdict))
        {
            MarkLost(taskId);
            App.Log("BuildWorker", verdict != LeaseVerdict.NotHeld
                ? $"task {taskId} lease lapsed (extend answered '{result.Status ?? "?"}' with no lease_expires_at) — aborting in-flight work"
                : $"task {taskId} is no longer assigned to this computer (404 task_not_found) — aborting in-flight work");
        }
        else
        {
            App.Log("BuildWorker", $"task {taskId} is terminal server-side ({result.Status}) — aborting in-flight work");
        }
        try { cts.Cancel(); } catch { }
        return true;
    }

    private async Task HandleCourseRenderAsync(BuildTask task, JsonElement bundle, CancellationToken ct)
    {
        var courseSlug = GetString(bundle, "course_slug");
        if (string.IsNullOrEmpty(courseSlug))
        {
            // Malformed bundle. Retrying it would not help.
            await _subscription.FailBuildTaskAsync(task.Id, "missing course_slug");
            return;
        }

        var renderId = await _renderer.RenderForWorkOrderAsync(courseSlug, ct);
        ct.ThrowIfCancellationRequested();

        if (renderId is null)
        {
            // Retry: the blocker may yet clear.
            await _subscription.FailBuildTaskAsync(task.Id, "course render did not complete", retry: true);
            lock (_lock) _handled.Remove(task.Id);
            return;
        }

        await _subscription.CompleteBuildTaskAsync(task.Id, new Dictionary<string, object?>
        {
            ["render_id"] = renderId,
        });
    }

    private async Task HandleThumbnailRenderAsync(BuildTask task, JsonElement bundle, CancellationToken ct)
    {
        var courseSlug = GetString(bundle, "course_slug");
        var renderId = GetInt(bundle, "render_id");
        var urls = ParseAssetDownloadUrls(bundle);
        if (string.IsNullOrEmpty(courseSlug) || renderId is null || urls.Count == 0)
        {
            await _subscription.FailBuildTaskAsync(task.Id, "incomplete thumbnail_render bundle");
            return;
        }

        var configRaw = GetRawJson(bundle, "config", "{}");
        var holesRaw = GetRawJson(bundle, "holes", "[]");

        await _renderer.ThumbnailRenderForWorkOrderAsync(
            courseSlug, renderId.Value, urls, configRaw, holesRaw, ct);
        ct.ThrowIfCancellationRequested();

        await _subscription.CompleteBuildTaskAsync(task.Id, new Dictionary<string, object?>
        {
            ["render_id"] = renderId.Value,
        });
    }

    /// <summary>
    /// Derive the hole metadata for each installed course in the bundle and upload it under the
    /// course slug.
    /// </summary>
    private async Task HandleCourseMetadataAsync(BuildTask task, JsonElement bundle, CancellationToken ct)
    {
        // Refuse a schema newer than the one this worker produces.
        var target = GetInt(bundle, "target_schema_version") ?? 2;
        if (target > 2)
        {
            await _subscription.FailBuildTaskAsync(task.Id,
                $"worker produces metadata schema v{2}, task wants v{target}",
                retry: true);
            lock (_lock) _handled.Remove(task.Id);
            return;
        }

        if (bundle.ValueKind != JsonValueKind.Object
            || !bundle.TryGetProperty("courses", out var courses)
            || courses.ValueKind != JsonValueKind.Array)
        {
            await _subscription.FailBuildTaskAsync(task.Id, "incomplete course_metadata bundle");
            return;
        }

        var uploader = new CourseMetadataUploader(_subscription);
        var updated = 0;
        var skipped = 0;
        var failed = new List<string>();

        foreach (var course in courses.EnumerateArray())
        {
            ct.ThrowIfCancellationRequested();

            var slug = GetString(course, "course_slug");
            if (string.IsNullOrEmpty(slug)) { skipped++; continue; }

            // Only derive what is actually on disk.
            if (!IsCourseInstalled(slug)) { skipped++; continue; }

            if (await uploader.UploadAsync(slug, ct)) updated++;
            else failed.Add(slug);
        }

        App.Log("BuildWorker", $"course_metadata {task.Id}: {updated} updated, {skipped} skipped, {failed.Count} failed");
        ct.ThrowIfCancellationRequested();

        await _subscription.CompleteBuildTaskAsync(task.Id, new Dictionary<string, object?>
        {
            ["updated"] = updated,
            ["skipped"] = skipped,
            ["failed"] = failed,
        });
    }

    private static bool IsCourseInstalled(string courseFolder)
    {
        try { return new CourseDetailService(null).GetCoursePath(courseFolder) is not null; }
        catch { return false; }
    }

    /// <summary>
    /// The bundle's <c>assets</c> map object-slug → signed URL. Entries without a URL are left out
    /// rather than passed along as empty strings.
    /// </summary>
    private static Dictionary<string, string> ParseAssetDownloadUrls(JsonElement bundle)
    {
        var urls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (bundle.ValueKind != JsonValueKind.Object) return urls;
        if (!bundle.TryGetProperty("assets", out var assets) || assets.ValueKind != JsonValueKind.Object) return urls;

        foreach (var prop in assets.EnumerateObject())
        {
            if (prop.Value.ValueKind != JsonValueKind.Object) continue;
            if (!prop.Value.TryGetProperty("download_url", out var url)
                || url.ValueKind != JsonValueKind.String) continue;
            var value = url.GetString();
            if (!string.IsNullOrEmpty(value)) urls[prop.Name] = value;
        }
        return urls;
    }

    /// <summary>One main source with its inset, composed and uploaded as one file.</summary>
    private async Task HandlePipCompositeAsync(BuildTask task, JsonElement bundle, CancellationToken ct)
    {
        var segment = ReadPipSegment(bundle);
        var uploadUrl = ReadUploadUrl(bundle);
        if (segment is null || segment.Inset is null || string.IsNullOrEmpty(uploadUrl))
        {
            await _subscription.FailBuildTaskAsync(task.Id, "incomplete pip_composite bundle");
            return;
        }

        var result = await PipCompositeBuilder.BuildAsync(
            segment.Main, segment.Inset, segment.XFraction, segment.YFraction, segment.Scale, segment.Caption, ct);
        await UploadPipAsync(task, uploadUrl, result, ct);
    }

    /// <summary>
    /// Read one segment: the main source, an optional inset with its position and scale, the
    /// caption and the hole shot. Returns null when there is no main source, or when an inset has
    /// no position.
    /// </summary>
    private static PipCompositeBuilder.SegmentSpec? ReadPipSegment(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;

        PipCompositeBuilder.PipSource? main = null, inset = null;
        if (el.TryGetProperty("sources", out var sources) && sources.ValueKind == JsonValueKind.Array)
        {
            foreach (var source in sources.EnumerateArray())
            {
                var role = GetString(source, "role");
                var hlsUrl = GetString(source, "hls_url");
                if (string.IsNullOrEmpty(hlsUrl)) continue;
                var mp4Url = GetString(source, "mp4_url");
                var spec = new PipCompositeBuilder.PipSource(hlsUrl, string.IsNullOrEmpty(mp4Url) ? null : mp4Url);
                if (role == "main") main = spec;
                else if (role == "inset") inset = spec;
            }
        }
        if (main is null) return null;

        double x = 0, y = 0, scale = 0;
        var positioned = false;
        if (el.TryGetProperty("layout", out var layout) && layout.ValueKind == JsonValueKind.Object)
        {
            if (layout.TryGetProperty("scale", out var s) && s.ValueKind == JsonValueKind.Number)
                scale = s.GetDouble();
            if (layout.TryGetProperty("position", out var pos) && pos.ValueKind == JsonValueKind.Object
                && pos.TryGetProperty("XFraction", out var xf) && xf.ValueKind == JsonValueKind.Number
                && pos.TryGetProperty("YFraction", out var yf) && yf.ValueKind == JsonValueKind.Number)
            { x = xf.GetDouble(); y = yf.GetDouble(); positioned = true; }
        }
        if (inset is not null && !positioned) return null;

        var caption = GetString(el, "caption");
        int? holeShot = el.TryGetProperty("hole_shot", out var hs)
                        && hs.ValueKind == JsonValueKind.Number
                        && hs.TryGetInt32(out var i)
            ? i : null;
        return new PipCompositeBuilder.SegmentSpec(main, inset, caption, x, y, scale, holeShot);
    }

    private static string? ReadUploadUrl(JsonElement bundle)
    {
        if (!bundle.TryGetProperty("upload", out var up) || up.ValueKind != JsonValueKind.Object)
            return null;
        return GetString(up, "upload_url");
    }

    /// <summary>
    /// Several segments of one hole, composed into one stitched MP4 and uploaded as one file.
    /// </summary>
    private async Task HandlePipSequenceAsync(BuildTask task, JsonElement bundle, CancellationToken ct)
    {
        var segments = new List<PipCompositeBuilder.SegmentSpec>();
        var malformed = false;
        if (bundle.TryGetProperty("segments", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in arr.EnumerateArray())
            {
                var s = ReadPipSegment(el);
                if (s is null) { malformed = true; break; }
                segments.Add(s);
            }
        }
        var uploadUrl = ReadUploadUrl(bundle);
        if (malformed || segments.Count == 0 || string.IsNullOrEmpty(uploadUrl))
        {
            await _subscription.FailBuildTaskAsync(task.Id, "incomplete pip_sequence bundle");
            return;
        }
        // Eight segments is the ceiling.
        if (segments.Count > 8)
        {
            await _subscription.FailBuildTaskAsync(task.Id,
                $"pip_sequence bundle carries {segments.Count} segments; the worker renders at most 8");
            return;
        }
        var holeNumber = bundle.TryGetProperty("hole", out var h) && h.ValueKind == JsonValueKind.Number
            ? h.GetInt32().ToString()
            : "?";
        App.Log("BuildWorker", $"pip_sequence {task.Id}: hole {holeNumber}, strokes " +
            $"[{string.Join(",", segments.Select(s => s.HoleShot?.ToString() ?? "?"))}], " +
            $"{segments.Count(s => s.Inset != null)}/{segments.Count} with inset, " +
            $"{segments.Count(s => s.Main.Mp4Url != null) + segments.Count(s => s.Inset?.Mp4Url != null)}/" +
            $"{segments.Count + segments.Count(s => s.Inset != null)} sources with mp4_url, " +
            $"{segments.Count(s => PipRenderRules.NormalizeCaption(s.Caption) != null)} captioned");
        var result = await PipCompositeBuilder.BuildSequenceAsync(segments, ct);
        await UploadPipAsync(task, uploadUrl, result, ct);
    }

    private async Task UploadPipAsync(
        BuildTask task, string uploadUrl, PipCompositeBuilder.PipResult result, CancellationToken ct)
    {
        try
        {
            // The lease extend also reports the uploading stage.
            var extended = await _subscription.ExtendBuildTaskAsync(task.Id, "uploading", ct);
            CancellationTokenSource? cts;
            lock (_lock) cts = _taskCts;
            if (cts is not null && ApplyLeaseVerdict(task.Id, extended, cts))
                throw new OperationCanceledException(); // Lease is gone — do not upload into a reassigned task.

            await PipCompositeBuilder.UploadAsync(uploadUrl, result.OutputPath, ct);

            await _subscription.CompleteBuildTaskAsync(task.Id, new Dictionary<string, object?>
            {
                ["file_name"] = Path.GetFileName(result.OutputPath),
                ["file_size_bytes"] = result.FileSizeBytes,
                ["duration_seconds"] = result.DurationSeconds,
                ["width"] = result.Width,
                ["height"] = result.Height,
            });
        }
        finally
        {
            try { File.Delete(result.OutputPath); } catch { }
        }
    }

    // ---- Bundle field access (all null-safe against missing fields) ----

    private static string? GetString(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object
            || !el.TryGetProperty(name, out var v)
            || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }

    private static int? GetInt(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object
            || !el.TryGetProperty(name, out var v)
            || v.ValueKind != JsonValueKind.Number)
            return null;
        return v.GetInt32();
    }

    /// <summary>Raw JSON text of an object/array property for re-serialization, else the fallback.</summary>
    private static string GetRawJson(JsonElement el, string name, string fallback)
    {
        return el.ValueKind == JsonValueKind.Object
               && el.TryGetProperty(name, out var v)
               && (v.ValueKind == JsonValueKind.Object || v.ValueKind == JsonValueKind.Array)
            ? v.GetRawText()
            : fallback;
    }
}
