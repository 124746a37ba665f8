using WelmeTor.Models;
using WelmeTor.Services.Sharing.Api;
using WelmeTor.Windows;

namespace WelmeTor.Services.Video;

/// <summary>
/// Shared handling for the passive capture -> encode -> upload flow, used when
/// a shot's media needs no manual tagging.
/// </summary>
public static class SilentCaptureFlow
{
    // Accounting for shots captured while no upload path exists. At most one
    // event per standing-fault window, carrying the totals since the episode
    // began.
    private static readonly object _unregisteredLock = new();
    private static DateTime? _unregisteredSinceUtc;
    private static DateTime _unregisteredLastEmitUtc = DateTime.MinValue;
    private static readonly HashSet<string> _unregisteredShots = new();
    private static int _unregisteredClips;

    /// <summary>
    /// Await every result's encode task once, in capture order, logging and
    /// reporting each clip that failed. Returns the clips that produced a file,
    /// tagged with whether to default-share.
    /// A failed task or a missing file just drops that clip from the list.
    /// </summary>
    public static async Task<List<(VideoFile File, bool ShareByDefault)>> AwaitEncodesAsync(
        List<CaptureResult> captureResults, string logSource, string logTag, string? shotId = null)
    {
        var files = new List<(VideoFile, bool)>();
        foreach (var captureResult in captureResults)
        {
            VideoCaptureOutcome outcome;
            try
            {
                outcome = await captureResult.Task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                App.Log(logSource, $"{logTag}: encode failed for {captureResult.Label}: {ex.Message}");
                EmitClipFailed(captureResult, "encode_failed", shotId);
                continue;
            }
            var path = outcome.Path;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                // `capture_in_flight` is not a clip failure, so it is neither
                // logged nor reported.
                var reason = outcome.FailureReason ?? "file_missing";
                if (reason != "capture_in_flight")
                {
                    App.Log(logSource, $"{logTag}: no clip from {captureResult.Label} ({reason})");
                    EmitClipFailed(captureResult, reason, shotId);
                }
                continue;
            }
            files.Add((new VideoFile(captureResult.Label, path, captureResult.SourceType,
                captureResult.SourceStableIds, captureResult.SourceDeviceName), captureResult.ShareByDefault));
        }
        return files;
    }

    // Reports a capture that ended without a clip file.
    private static void EmitClipFailed(CaptureResult result, string reason, string? shotId)
    {
        var data = new Dictionary<string, object?>
        {
            ["source_label"] = result.Label,
            ["source_type"] = result.SourceType,
            ["reason"] = reason,
        };
        if (!string.IsNullOrEmpty(shotId)) data["shot_id"] = shotId;
        BayEventOutbox.Emit("capture.clip_failed", context: data);
    }

    /// <summary>
    /// Upload the request's media and record the outcome on the last-capture
    /// record. A request without uploadable media is skipped. A deferred upload
    /// still gets its outcome recorded but is not logged as a failure.
    /// </summary>
    public static async Task UploadAsync(ShareRequest request, LastCaptureRecord? record,
        ApiSharingService? apiSharing, string logSource, string logTag)
    {
        try
        {
            if (!ShotUploadRules.HasUploadableMedia(request)) return;
            if (apiSharing == null)
            {
                App.Log(logSource, $"{logTag}: media captured but ApiSharingService is unavailable — upload skipped");
                EmitUploadFailed(request, "no_api_service");
                NoteUnregisteredSession(request, "no_api_service");
                return;
            }

            // A shot is online when it carries a round id, a source round id
            // and a shot id.
            var online = request.RoundId is not null
                && !string.IsNullOrEmpty(request.SourceRoundId)
                && !string.IsNullOrEmpty(request.ShotId);
            if (record != null) LastCaptureService.MarkUploadInFlight(record, online);

            var uploadResult = await apiSharing.UploadRecordingAsync(request).ConfigureAwait(false);
            if (record != null) LastCaptureService.SetUploadOutcome(record, uploadResult.Success && !uploadResult.Deferred, uploadResult.RecordingId);
            if (uploadResult.Deferred)
            {
                App.Log(logSource, $"{logTag}: upload deferred: {uploadResult.Error}");
                return;
            }
            if (!uploadResult.Success)
                App.Log(logSource, $"{logTag}: upload failed: {uploadResult.Error}");
        }
        catch (Exception ex)
        {
            App.Log(logSource, $"{logTag}: upload failed: {ex.Message}");
            EmitUploadFailed(request, "upload_error");
            if (record != null) LastCaptureService.SetUploadOutcome(record, false, null);
        }
    }

    // Counts the request's clips and screenshots as lost for the open
    // unregistered episode.
    private static void NoteUnregisteredSession(ShareRequest request, string reason)
        => NoteUnregistered(request.ShotId, request.VideoFiles.Count + request.Screenshots.Count, reason);

    /// <summary>
    /// Record a shot captured with no upload path. At most one event is emitted
    /// per standing-fault window; the episode is closed by
    /// <see cref="NotifyUploadPathAvailable"/>.
    /// </summary>
    public static void NoteUnregisteredShot(string shotId, string reason)
        => NoteUnregistered(shotId, 0, reason);

    private static void NoteUnregistered(string? shotId, int lostClips, string reason)
    {
        DateTime since;
        int shots, clips;
        lock (_unregisteredLock)
        {
            var now = DateTime.UtcNow;
            since = _unregisteredSinceUtc ??= now;
            if (!string.IsNullOrEmpty(shotId)) _unregisteredShots.Add(shotId);
            _unregisteredClips += lostClips;
            if (_unregisteredLastEmitUtc != DateTime.MinValue
                && now - _unregisteredLastEmitUtc < BayEventOutbox.StandingFaultWindow)
                return;
            _unregisteredLastEmitUtc = now;
            since = _unregisteredSinceUtc.Value;
            shots = _unregisteredShots.Count;
            clips = _unregisteredClips;
        }
        var data = new Dictionary<string, object?>
        {
            ["reason"] = reason,
            ["since"] = WireTime.Iso(since),
            ["shot_count"] = shots,
            ["clip_count"] = clips,
        };
        BayEventOutbox.Emit("capture.session_unregistered", context: data);
    }

    /// <summary>
    /// The bay has an upload path again: close any open unregistered-episode
    /// accounting with one logger line stating how many shots were captured
    /// with nowhere to send them.
    /// </summary>
    public static void NotifyUploadPathAvailable()
    {
        int shots;
        lock (_unregisteredLock)
        {
            if (_unregisteredSinceUtc == null) return;
            shots = _unregisteredShots.Count;
            _unregisteredSinceUtc = null;
            _unregisteredLastEmitUtc = DateTime.MinValue;
            _unregisteredShots.Clear();
            _unregisteredClips = 0;
        }
        App.LogError("Sources", $"Upload path restored after an unregistered session ({shots} shot(s) captured with nowhere to send them)");
    }

    private static void EmitUploadFailed(ShareRequest request, string reason)
    {
        foreach (var vf in request.VideoFiles)
        {
            var data = new Dictionary<string, object?>
            {
                ["source_label"] = vf.Label,
                ["source_type"] = vf.SourceType,
                ["reason"] = reason,
            };
            if (!string.IsNullOrEmpty(request.ShotId)) data["shot_id"] = request.ShotId;
            BayEventOutbox.EmitThrottled("capture.upload_failed", $"upload_failed:{reason}:{vf.Label}", BayEventOutbox.StandingFaultWindow, data);
        }
    }
}
