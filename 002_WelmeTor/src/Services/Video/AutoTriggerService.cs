using System.Windows.Threading;
using WelmeTor.Dialogs;
using WelmeTor.Models;
using WelmeTor.Services.Sharing.Api;
using WelmeTor.Services.Jallelia;
using WelmeTor.Services.ZaltaRia;

namespace WelmeTor.Services.Video;

/// <summary>
/// The silent-game path. When any bound round service fires a
/// trigger, capture the configured pre/post-roll from every
/// active video service, package the files, upload to the cloud
/// (which emails the user with the clip + receipt), and flash a
/// small countdown toast on the screen.
///
/// Each round service is always observed, in every mode. A trigger that
/// carries a trigger code also shows the toast so the operator can discard
/// a false positive.
/// </summary>
public sealed class AutoTriggerService : IAsyncDisposable
{
    // How many recent shot ids are remembered to suppress duplicate triggers.
    private const int CapturedShotHistory = 512;

    private readonly VideoRecordingManager _videoManager;
    private readonly Dispatcher _dispatcher;
    private readonly HashSet<string> _capturedShotIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<string> _capturedShotOrder = new();
    private readonly object _capturedLock = new();

    private volatile IRoundService[] _roundServices = Array.Empty<IRoundService>();
    private Func<RoundUploadService?>? _resolveRoundUpload;
    private PracticeSessionService? _practiceSession;
    private ApiSharingService? _apiSharing;
    private string? _lastRulesLogged;
    private int _capturesPending;
    public JalleliaIngestService? JalleliaIngest { get; set; }
    public ZaltaRiaCaptureCollector? ZaltaRiaCaptures { get; set; }
    private bool _enabled = true;
    private TimeSpan _preRoll = TimeSpan.FromSeconds(3);
    private TimeSpan _postRoll = TimeSpan.FromSeconds(3);
    private TimeSpan _toastAutoClose = TimeSpan.FromSeconds(30);
    private readonly Dictionary<IRoundService, Action<ShotTriggerContext>> _triggerHandlers = new();

    /// <summary>
    /// How far back from the moment of impact the silent clip starts. The
    /// detector reports a shot when the stroke settles (ball at rest, or arrival
    /// at the cup), so the clip must reach back across the swing. When that
    /// shot's <c>time_to_rest</c> can't be read, this stands in for it.
    /// </summary>
    private static readonly TimeSpan TimeToRestFallback = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How far back a clip may reach, whatever <c>time_to_rest</c> claims. A
    /// multi-second roll can be real, but an OCR misread would otherwise drag
    /// in unrelated footage.
    /// </summary>
    private static readonly TimeSpan MaxTimeToRest = TimeSpan.FromSeconds(15);

    public AutoTriggerService(VideoRecordingManager videoManager, Dispatcher dispatcher)
    {
        _videoManager = videoManager;
        _dispatcher = dispatcher;
    }

    /// <summary>Window-owned resolver for the active round-upload service.</summary>
    public Func<RoundUploadService?>? RoundUploadResolver
    {
        get => _resolveRoundUpload;
        set => _resolveRoundUpload = value;
    }

    private RoundUploadService? ActiveRoundUpload => _resolveRoundUpload?.Invoke();

    /// <summary>
    /// The foreground practice session. While it's live, a practice shot is
    /// stamped with the practice round's id and roster instead of the
    /// detector's round. Null in GSPro-only installs.
    /// </summary>
    public PracticeSessionService? PracticeSession
    {
        get => _practiceSession;
        set => _practiceSession = value;
    }

    /// <summary>
    /// Owning <c>ApiSharingService</c>, the sole holder of the extension token.
    /// Silent uploads go through it.
    /// </summary>
    public ApiSharingService? ApiSharing
    {
        get => _apiSharing;
        set => _apiSharing = value;
    }

    public void ApplySettings(AutoTriggerOptions options)
    {
        // Across an off → on toggle, don't spend whatever throttle is left for this
        // reason window: a retry that's already burned must not mask the first shot
        // after enabling.
        if (options.Enabled && !_enabled)
            BayEventOutbox.ResetThrottle("shot_skipped:trigger_disabled");

        _enabled = options.Enabled;
        _preRoll = TimeSpan.FromSeconds(options.PreRollSeconds);
        _postRoll = TimeSpan.FromSeconds(options.PostRollSeconds);
        foreach (var s in _roundServices)
            s.ApplyTriggerOptions(options);

        var rules = $"{_roundServices.Length} round service(s): {DescribeRules(options)}";
        if (rules != _lastRulesLogged)
        {
            App.Log("AutoTrigger", "Rule options applied to " + rules);
            _lastRulesLogged = rules;
        }
    }

    private static string DescribeRules(AutoTriggerOptions o)
        => $"ChipIn={On(o.ChipIn)} WrongWay={On(o.WrongWay)}/{o.WrongWay.ThresholdMeters?.ToString() ?? "default"}m " +
           $"LongPutt={On(o.LongPutt)}/{o.LongPutt.ThresholdMeters?.ToString() ?? "default"}m " +
           $"GimmeApproach={On(o.GimmeApproach)}/{o.GimmeApproach.ThresholdMeters?.ToString() ?? "default"}m " +
           $"Eagle={On(o.Eagle)}/{o.Eagle.VsParThreshold?.ToString() ?? "default"}";

    private static string On(TriggerRuleOptions r) => r.Enabled ? "on" : "off";

    public async Task StartAsync(IRoundService roundService, AutoTriggerOptions? triggerOptions = null)
    {
        // Add first, every mode, then hook the trigger before the service starts
        // so no early trigger is missed.
        _roundServices = [.. _roundServices, roundService];
        Action<ShotTriggerContext> handler = ctx => OnTriggerFired(roundService, ctx);
        _triggerHandlers[roundService] = handler;
        roundService.TriggerFired += handler;
        await roundService.StartAsync(triggerOptions).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves the RoundUploadService for the sender's mode; if null,
    /// falls back to <see cref="ActiveRoundUpload"/>. Wired by
    /// <see cref="WelmeTor.MultiGameCoordinator"/> so each service
    /// stamps its own shots.
    /// </summary>
    public Func<IRoundService, RoundUploadService?>? RoundUploadForService { get; set; }

    /// <summary>
    /// Set by <c>MultiGameCoordinator</c>: the round service in practice mode.
    /// Only that service's shots are stamped against the practice session
    /// (see <see cref="PracticeFor"/>). Null = no coordinator arbitration.
    /// </summary>
    public IRoundService? PracticeOwner { get; set; }

    /// <summary>
    /// True while at least one silent capture is in flight: raised when the
    /// capture starts and lowered once its clips have been cut and encoded, or
    /// when the capture ends early.
    /// </summary>
    public bool HasCapturePending => Volatile.Read(ref _capturesPending) > 0;

    private void OnTriggerFired(IRoundService sender, ShotTriggerContext ctx)
    {
        // Crash-recovery hold takes precedence over everything: a shot that
        // survives the stand-down must not trigger a capture either. The skip
        // is only reported while recording is configured.
        if (RecordingStandDown.Held)
        {
            if (VideoRecordingManager.ConfiguredToRecord(AppConfigurationService.GetSettings().Video))
                RecordingStandDown.ReportCaptureSkipped(ctx.ShotId);
            return;
        }

        if (!_enabled)
        {
            EmitShotSkipped(ctx, "trigger_disabled");
            return;
        }

        if (!_videoManager.IsRecording)
        {
            EmitShotSkipped(ctx, "not_recording");
            // Nothing to cut a clip from — but artifact-only producers (Jallelia,
            // ZaltaRia) may still hold this shot's data, so it is uploaded alone.
            if (HasLiveArtifactProducer && _apiSharing is not null && TryClaimCapture(ctx))
                RunSilentCaptureAsync(sender, ctx);
            return;
        }

        if (_apiSharing is null && string.IsNullOrEmpty(ctx.TriggerCode))
        {
            EmitShotSkipped(ctx, "no_api_service");
            SilentCaptureFlow.NoteUnregisteredShot(ctx.ShotId, "no_api_service");
            return;
        }
        // A nonempty ShotId can arrive more than once — detector restart, or a server
        // supersede that re-reports a still-live shot. Recapturing would upload the
        // same shot twice, so a repeat trigger does not capture again (the toast
        // still shows).
        if (TryClaimCapture(ctx))
            RunSilentCaptureAsync(sender, ctx);
        else
        {
            App.Log("AutoTrigger", $"duplicate trigger for shot {ctx.ShotId} (hole {ctx.Hole} shot {ctx.HoleShot}, " +
                $"rules=[{string.Join(", ", ctx.MatchedRules)}]) — clip already captured, skipping re-capture");

            // Re-tag on a repeat trigger so a tag that failed to send at capture
            // time recovers on the next report.
            if (ctx.MatchedRules.Count > 0 && !ctx.ShotUnbound && UploadFor(sender) is { } senderUpload)
                senderUpload.QueueShotTags(ctx.ShotId, ctx.MatchedRules, senderUpload.SourceRoundId);
        }

        if (!string.IsNullOrEmpty(ctx.TriggerCode))
            _ = _dispatcher.InvokeAsync(() => ShowToast(sender, ctx));
    }

    /// <summary>
    /// True while a live producer that can yield a per-shot artifact claim is active:
    /// the Jallelia ingest or the ZaltaRia collector.
    /// </summary>
    private bool HasLiveArtifactProducer =>
        JalleliaIngest is { IsActive: true } || ZaltaRiaCaptures is { IsActive: true };

    /// <summary>
    /// The upload service a given source's shots ride: the sender's
    /// mode's service, else the active round upload.</summary>
    private RoundUploadService? UploadFor(IRoundService sender) =>
        RoundUploadForService?.Invoke(sender) ?? ActiveRoundUpload;

    /// <summary>
    /// The live practice session when this sender's shots should be stamped
    /// against it — practice is up and <paramref name="sender"/> is its service
    /// (or there's no coordinator). Null otherwise.
    /// </summary>
    private PracticeSessionService? PracticeFor(IRoundService sender)
    {
        var s = _practiceSession;
        return s is { IsActive: true } && (PracticeOwner is null || ReferenceEquals(PracticeOwner, sender)) ? s : null;
    }

    /// <summary>
    /// A rules-matched shot that can NOT be captured — triggers disabled, no
    /// service recording, or no sharing service — is reported to the bay
    /// event log instead of vanishing.
    /// </summary>
    private void EmitShotSkipped(ShotTriggerContext ctx, string reason)
    {
        if (!CaptureNarrationRules.NarratesShotSkipped(_videoManager.HasActiveServices, _videoManager.UnresolvedSourceCount))
            return;

        var meta = new Dictionary<string, object?> { ["reason"] = reason };
        if (!string.IsNullOrEmpty(ctx.ShotId))
            meta["shot_id"] = ctx.ShotId;

        BayEventOutbox.EmitThrottled("capture.shot_skipped",
            "shot_skipped:" + reason, BayEventOutbox.StandingFaultWindow, meta);
    }

    /// <returns>False when this shot is already captured.</returns>
    private bool TryClaimCapture(ShotTriggerContext ctx)
    {
        // Unbound shots are keyed on their own capture key, bound ones on the
        // ShotId. A shot with no key always captures.
        var key = ctx.ShotUnbound ? ctx.UnboundCaptureKey : ctx.ShotId;
        if (string.IsNullOrEmpty(key))
            return true;

        lock (_capturedLock)
        {
            if (!_capturedShotIds.Add(key))
                return false;

            _capturedShotOrder.Enqueue(key);
            while (_capturedShotOrder.Count > CapturedShotHistory)
                _capturedShotIds.Remove(_capturedShotOrder.Dequeue());
            return true;
        }
    }

    /// <summary>
    /// Pops the TriggerToast on every connected display, so a player peeking
    /// from any tee/bay monitor gets the countdown feedback. The sender's own
    /// upload service is handed to the toast. This runs under invoke-async, so
    /// any failure is swallowed here.
    /// </summary>
    private void ShowToast(IRoundService sender, ShotTriggerContext ctx)
    {
        try
        {
            App.Log("AutoTrigger", $"toast shot={ctx.ShotId} reason={ctx.TriggerReason} slot={ctx.PlayerSlot?.ToString() ?? "null"}");
            TriggerToast.ShowOnAllScreens(ctx, UploadFor(sender), _toastAutoClose);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Silent-game capture: waits out the post-roll, captures the configured
    /// pre/post-roll from every active video service and uploads it with the
    /// shot's artifacts to the cloud (which emails the buyer the clip +
    /// receipt) — all without showing a UI modal.
    /// </summary>
    private async Task RunSilentCaptureAsync(IRoundService sender, ShotTriggerContext ctx)
    {
        var uploadService = UploadFor(sender);
        int? serverRoundId;
        string? sourceRoundId;
        IReadOnlyList<RoundPlayerSlot> currentSlots;
        var practice = PracticeFor(sender);
        if (practice is not null)
        {
            // Practice shots carry the practice round's own round id and roster.
            serverRoundId = practice.ServerRoundId;
            sourceRoundId = practice.SourceRoundId;
            currentSlots = practice.CurrentSlots;
        }
        else
        {
            serverRoundId = uploadService?.ServerRoundId;
            sourceRoundId = uploadService?.SourceRoundId;
            currentSlots = uploadService?.CurrentPlayerSlots ?? Array.Empty<RoundPlayerSlot>();
        }

        // Round context for the receipt title: the first round service that has one.
        var roundContext = _roundServices
            .Select(s => s.GetCurrentContext())
            .FirstOrDefault(c => c is not null);

        Interlocked.Increment(ref _capturesPending);
        bool capturePending = true;
        try
        {
            // Let the post-roll be recorded before the clip is cut.
            await Task.Delay(_postRoll).ConfigureAwait(false);

            // Fixed lead-in (pre-roll) plus a variable hold-back for the time the
            // ball took to come to rest, measured back from the reported event.
            var delay = ClampTimeToRest(ctx.TimeToRest);
            var captureStartUtc = ctx.EventTimeUtc - _preRoll - delay;
            var captureDuration = _preRoll + delay + _postRoll;
            App.Log("AutoTrigger", $"silent capture shot={ctx.ShotId} eventUtc={ctx.EventTimeUtc:yyyy-MM-ddTHH:mm:ss.fffZ} " +
                $"preRoll={_preRoll.TotalSeconds:F3}s timeToRest={ctx.TimeToRest:F3}s clamped={delay.TotalSeconds:F3}s " +
                $"postRoll={_postRoll.TotalSeconds:F3}s captureDuration={captureDuration.TotalSeconds:F3}s");
            // One result per active service, or null when nothing is
            // recording any more.
            var captures = await _dispatcher.InvokeAsync(() =>
                !_videoManager.IsRecording
                    ? null
                    : _videoManager.CaptureVideo(captureStartUtc, captureDuration, ctx.ShotId)
            ).Task.ConfigureAwait(false);

            // Wait for the clips to finish encoding before building the request.
            var encoded = captures is { Count: > 0 }
                ? await SilentCaptureFlow.AwaitEncodesAsync(
                    captures, LogTag.AutoTrigger, $"silent capture shot {ctx.ShotId}",
                    string.IsNullOrEmpty(ctx.ShotId) ? null : ctx.ShotId).ConfigureAwait(false)
                : new List<(VideoFile, bool)>();

            Interlocked.Decrement(ref _capturesPending); capturePending = false;

            // Ball/club data from the launch monitors rides the silent sync too.
            var artifacts = ClaimShotArtifacts(ctx, out var clubDataJson);
            if (clubDataJson is not null)
                uploadService?.QueueClubData(ctx.ShotId, clubDataJson, sourceRoundId);

            if (encoded.Count > 0 || artifacts.Count > 0)
            {
                var request = new ShareRequest
                {
                    HoleNumber = ctx.Hole,
                    ShotNumber = ctx.HoleShot,
                    ActivePlayerName = ctx.Player,
                    // Practice shots sit outside the course slot space: the
                    // coordinator already stamped the slot against the
                    // practice roster, so don't re-resolve it here.
                    ActivePlayerSlot = practice is not null
                        ? practice.StampedPlayerSlot(ctx.ShotId)
                        : PlayerSlotGuard.Resolve(ctx.PlayerSlot, ctx.Player, currentSlots, $"shot {ctx.ShotId}"),
                    ShotId = ctx.ShotUnbound ? null : ctx.ShotId,
                    ShotUnbound = ctx.ShotUnbound,
                    GuestIds = ctx.ShotUnbound
                        ? (uploadService?.LinkedGuestIdForSlot(sourceRoundId, ctx.PlayerSlot) is { } currentGuestId
                            ? new List<int> { currentGuestId }
                            : new List<int>())
                        : new List<int>(),
                    GlobalShot = ctx.ShotUnbound && ctx.GlobalShot <= 0 ? null : ctx.GlobalShot,
                    RoundOrder = ctx.ShotUnbound ? null : ctx.RoundOrder,
                    MatchedRules = ctx.MatchedRules,
                    ShotTitle = ctx.Title,
                    TriggerCode = ctx.TriggerCode,
                    TriggerReason = ctx.TriggerReason,
                    RoundId = serverRoundId,
                    SourceRoundId = sourceRoundId,
                    GameType = roundContext?.GameType,
                    CourseName = roundContext?.CourseName,
                    PlayerNames = roundContext?.PlayerNames is { Count: > 0 } names
                        ? string.Join(", ", names)
                        : null,
                    VideoFiles = encoded.Where(f => f.Item2)
                                        .Select(f => f.Item1)
                                        .ToList(),
                    Artifacts = artifacts
                };

                // A shot with no clip files rides the launch-monitor data
                // alone instead of being dropped.
                if (encoded.Count > 0 && request.VideoFiles.Count == 0)
                    App.Log("AutoTrigger", $"shot {ctx.ShotId}: {encoded.Count} clip(s) captured, none share-by-default — no clip uploaded" +
                        (artifacts.Count > 0 ? $" ({artifacts.Count} artifact(s) still go)" : ""));
                else if (encoded.Count == 0)
                    App.Log("AutoTrigger", $"shot {ctx.ShotId}: no clip, uploading {artifacts.Count} artifact(s) alone");

                var record = LastCaptureService.RecordVideo(LastCaptureKind.AutoSilent, encoded, request);

                await SilentCaptureFlow.UploadAsync(request, record, _apiSharing, LogTag.AutoTrigger,
                    $"Silent shot upload (shot {ctx.ShotId})").ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            App.Log("AutoTrigger", $"Silent capture failed for shot {ctx.ShotId}: {ex.Message}");
        }
        finally
        {
            if (capturePending)
                Interlocked.Decrement(ref _capturesPending);
        }
    }

    /// <summary>
    /// Collects this shot's artifacts from the Jallelia ingest and the ZaltaRia
    /// collector.
    /// </summary>
    private List<ArtifactFile> ClaimShotArtifacts(ShotTriggerContext ctx, out string? clubDataJson)
    {
        clubDataJson = null;
        var artifacts = JalleliaIngest is null
            ? new List<ArtifactFile>()
            : JalleliaIngest.ClaimFor(ctx.ShotId, ctx.ArtifactAnchorUtc, out clubDataJson);
        if (ZaltaRiaCaptures is { } zaltaria)
            artifacts.AddRange(zaltaria.ClaimFor(ctx.ShotId, ctx.ArtifactAnchorUtc,
                ctx.BallSpeedMps, ctx.ClubSpeedMps));
        return artifacts;
    }

    /// <summary>
    /// Clamps a <c>time_to_rest</c> reading to a usable clip hold-back.
    /// </summary>
    private static TimeSpan ClampTimeToRest(double timeToRestSeconds)
    {
        if (timeToRestSeconds <= 0)
            return TimeToRestFallback;

        var measured = TimeSpan.FromSeconds(timeToRestSeconds);
        return measured > MaxTimeToRest ? MaxTimeToRest : measured;
    }

    public async Task DetachRoundServicesAsync()
    {
        var services = _roundServices;
        _roundServices = Array.Empty<IRoundService>();

        foreach (var service in services)
        {
            if (_triggerHandlers.Remove(service, out var handler))
                service.TriggerFired -= handler;

            await service.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DetachRoundServicesAsync().ConfigureAwait(false);
    }
}
