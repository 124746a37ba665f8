/*
 * Mirrors a simulator round to the server API. Snapshot events from the subscribed source decide
 * which source round is tracked, and each change schedules a single-runner upload loop. The loop
 * POSTs the round to /api/rounds, posts the shots still owed, then PATCHes queued shot tags and
 * club-data sidecars against the returned server round id. Completion and abandonment events park
 * a terminal snapshot under _uploadLock; the loop takes it ahead of in-progress flushes and then
 * resets per-round state. A persisted round record lets a restart either continue the live round
 * or close the earlier one as a detached upload. Repeated identical rejections trip backstops that
 * block the source round or skip shots, and identical failures are logged once per streak.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// The API upload path: the tracked round is posted to <c>/api/rounds</c>, followed by its owed shot tail,
/// pending shot tags and club-data sidecars. The only gate is a confirmed API subscription
/// (<c>IsSubscriptionEnrolled</c>). Implements <c>IDisposable</c> to unhook the source it subscribed to.
/// </summary>
public sealed class RoundUploadService : IDisposable
{
    /// <summary>
    /// Supplies the enrollment check at the top of UploadRoundAsync, the HttpClient created for
    /// each request, and the API base URL used to build every endpoint path.
    /// </summary>
    private readonly SubscriptionService _subscription;
    /// <summary>
    /// Optional guest registry. When null, GuestForSlot answers SlotGuest.Unknown,
    /// LinkedGuestIdForSlot answers null, and the BeginRound and EndRound calls are skipped.
    /// </summary>
    private readonly RoundGuestRegistry? _registry;
    /// <summary>
    /// Set by Subscribe and cleared by Dispose. While null, UploadRoundAsync and
    /// UploadShotsTailAsync return early and ReconcilePersistedRoundAsync does nothing.
    /// </summary>
    private IRoundUploadSource? _source;

    /// <summary>
    /// Observe supplies the OpeningGameTypeIndex stamped onto every accepted snapshot. Seed
    /// restores the value from a persisted record when a round resumes after a restart, so the
    /// index sent and saved stays tied to the round.
    /// </summary>
    private readonly OpeningKindLatch _openingKind = new();
    /// <summary>
    /// Guards the runner flags, the parked-completion fields and the tag and sidecar queues, which
    /// are touched both from source events and from the async upload loop.
    /// </summary>
    private readonly object _uploadLock = new();
    /// <summary>
    /// The loop reads this only when _completePending is set, and both paths that set that flag
    /// write the status first, so this initial value is never what gets sent.
    /// </summary>
    private string _pendingCompleteStatus = "complete";

    public RoundUploadService(SubscriptionService subscription, RoundGuestRegistry? registry = null)
    {
        _subscription = subscription;
        _registry = registry;
    }

    /// <summary>Server round id once the round POST has succeeded, else null; null while the round is settled.</summary>
    public int? ServerRoundId => IsRoundSettled ? null : _serverRoundId;

    /// <summary>True once uploads for the tracked source round have been suspended.</summary>
    public bool IsRoundSettled => _blockedRoundId is not null && _blockedRoundId == _trackedRoundId;

    /// <summary>The source round id currently being tracked.</summary>
    public string? SourceRoundId => _trackedRoundId;

    /// <summary>The monitor (HMONITOR, as a decimal string) the active round is played on, when
    /// the host knows it; windows opened for the round fall back to the primary otherwise.</summary>
    public string? CurrentScreenHandle { get; set; }

    /// <summary>
    /// The local roster of the round currently being uploaded.
    /// </summary>
    public IReadOnlyList<RoundPlayerSlot> CurrentPlayerSlots => _latestSnapshot?.Players ?? [];

    // Snapshot tracking
    private UploadRoundState? _latestSnapshot;
    /// <summary>
    /// The snapshot before the latest one. QueueTerminalUpload falls back to it when the latest is
    /// null.
    /// </summary>
    private UploadRoundState? _previousSnapshot;
    /// <summary>
    /// Source round currently tracked. A change in OnSnapshotChanged resets per-round state.
    /// IsStaleRound compares against it, and while it is null no round counts as stale.
    /// </summary>
    private string? _trackedRoundId;
    /// <summary>
    /// Keeps RoundResolved to one firing per tracked round. It is cleared on a round switch or
    /// reset and is saved as part of the persisted tracked pair.
    /// </summary>
    private bool _roundResolvedFired;
    /// <summary>
    /// The roster as last announced through RoundResolved or RosterChanged. Later snapshots are
    /// compared with it through SharedPlayerNames.SameRoster.
    /// </summary>
    private IReadOnlyList<RoundPlayerSlot>? _announcedPlayers;
    /// <summary>
    /// Written only by a non-detached successful round POST whose round is still tracked. It is
    /// cleared on a round switch, on a reset, or when a shots POST gets a genuine 404.
    /// </summary>
    private int? _serverRoundId;

    // Upload loop state
    private bool _uploadInFlight;
    /// <summary>
    /// Set when an upload is requested while a pass is running. The running loop then does one more
    /// pass instead of a second runner starting, so several requests during one pass collapse into
    /// a single extra pass.
    /// </summary>
    private bool _uploadPending;
    /// <summary>
    /// Together with the fields below, describes one parked terminal upload. RunUploadsAsync checks
    /// it before every in-progress pass.
    /// </summary>
    private bool _completePending;
    /// <summary>
    /// The snapshot to close with. It comes from the live round, or from the simulator's stored
    /// state for a round reconciled after a restart.
    /// </summary>
    private UploadRoundState? _pendingCompleteSnapshot;
    private string? _pendingCompleteRoundId;
    /// <summary>
    /// Detached marks a round from before this process started. Its server id comes from the
    /// persisted record rather than _serverRoundId, and closing it leaves live per-round state
    /// untouched.
    /// </summary>
    private bool _pendingCompleteDetached;
    private int? _pendingCompleteDetachedServerId;

    /// <summary>
    /// Counts Wait outcomes of reconciliation. It is passed to RoundReconcileRules.Decide with a
    /// limit of 3 and shown in the log as n/3.
    /// </summary>
    private int _reconcileTicksWaited;
    /// <summary>
    /// The last "source|server|resolved|opening" string written to TrackedRoundStore. An equal
    /// string skips the write, so the store is saved only when one of those four values changes.
    /// </summary>
    private string? _persistedTrackedPair;
    /// <summary>
    /// True only when the persisted record names the round now being tracked and was saved as
    /// resolved. It feeds RoundResolveRules.WasCreated.
    /// </summary>
    private bool _priorResolved;
    /// <summary>
    /// Once the server has answered a POST carrying resumed: true, the flag is not sent again for
    /// this tracked round.
    /// </summary>
    private bool _resumeAcknowledged;
    /// <summary>
    /// Source round whose uploads are suspended, after a 409, a server-settled status, or the
    /// round-POST backstop. It is compared by id, so it stops matching once another round is
    /// tracked, and ResetRoundState clears it.
    /// </summary>
    private string? _blockedRoundId;

    // 422 backstop: the same shot batch rejected again and again.
    private HashSet<string>? _last422Batch;
    /// <summary>
    /// How many times in a row the same set of shot ids was rejected with 422. Handle422Backstop
    /// acts when this reaches Max422RetriesOnSameBatch.
    /// </summary>
    private int _consecutive422Count;
    private const int Max422RetriesOnSameBatch = 5;
    /// <summary>
    /// Largest number of shots per POST. For example, 1203 owed shots go out as chunks of 500, 500
    /// and 203.
    /// </summary>
    private const int ShotBatchCap = 500;

    // Round POST backstop: the same 400/422 rejection again and again.
    private string? _lastRoundPostRejection;
    /// <summary>
    /// Fingerprint of the last 400 or 422 round rejection (round id, code and body). Any change of
    /// fingerprint restarts the count at 1.
    /// </summary>
    private int _consecutiveRoundPostRejections;
    private DateTime _firstRoundPostRejectionUtc;
    private const int MaxRoundPostRejections = 5;

    /// <summary>
    /// Set by a 429 on the shots endpoint. Until it passes, UploadShotsTailAsync returns before
    /// reading shots; after that it is cleared.
    /// </summary>
    private DateTime? _shotsRetryNotBeforeUtc;

    /// <summary>Fires once, on the tick the round POST succeeds with a non-empty roster;
    /// by the time this fires <c>ServerRoundId</c> is set.</summary>
    public event EventHandler<RoundResolvedEventArgs>? RoundResolved;

    /// <summary>
    /// The roster of an already-announced round changed. Carries the source round id, the roster as announced
    /// by the last <see cref="RoundResolved"/> or roster change, and the corrected roster.
    /// </summary>
    public event Action<string, IReadOnlyList<RoundPlayerSlot>, IReadOnlyList<RoundPlayerSlot>>? RosterChanged;

    // Deduper: shot id → last uploaded revision.
    private readonly Dictionary<string, int> _uploaded = new();

    // Deferred per-shot tags — keyed by shot id, accumulating rule ids.
    private readonly Dictionary<string, HashSet<string>> _pendingTags = new(StringComparer.OrdinalIgnoreCase);

    // Deferred per-shot sidecar payloads. Keys are (kind, shotId); values are (payloadJson, sourceRoundId).
    private readonly Dictionary<(string Kind, string ShotId), (string Payload, string? SourceRoundId)> _pendingSidecars =
        new(SidecarKeyComparer.Instance);

    /// <summary>
    /// Limits the number of distinct shots queued for tags, not the number of rules per shot. Rules
    /// for a shot already queued are still accepted when the cap is reached.
    /// </summary>
    private const int MaxPendingTagShots = 64;
    private const string ClubDataKind = "club-data";
    private const int MaxPendingClubDataShots = 64;

    /// <summary>
    /// Static, so reconciliation runs at most once per source name per process, across all
    /// instances. Access goes through ReconcileLock.
    /// </summary>
    private static readonly HashSet<string> ReconciledSources = new(StringComparer.Ordinal);
    private static readonly object ReconcileLock = new();
    /// <summary>
    /// Ceiling for a server-requested shots backoff. For example, a Retry-After of 900 seconds is
    /// cut to 300.
    /// </summary>
    private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Queues a shot's club data for delivery after the next successful round upload.
    /// </summary>
    public void QueueClubData(string shotId, string payloadJson, string? sourceRoundId = null) =>
        QueueSidecar(ClubDataKind, shotId, payloadJson, sourceRoundId);

    // Round-upload failure reporting: only the first failure within a streak is logged; repeats are
    // counted and the count is flushed when a different failure (or a success) comes along.
    private string? _lastFailureFingerprint;
    private int _suppressedFailureCount;

    /// <summary>
    /// Collapses repeats by fingerprint. For example, three "rounds:500" failures log once and
    /// count two; a following "shots:429" first writes "(above error repeated 2 more times)" and
    /// then logs itself.
    /// </summary>
    private void LogFailure(string fingerprint, string message)
    {
        if (fingerprint == _lastFailureFingerprint)
        {
            _suppressedFailureCount++;
            return; // already logged this exact failure streak
        }
        FlushSuppressedFailures();
        App.LogError("RoundUpload", message);
        _lastFailureFingerprint = fingerprint;
    }

    /// <summary>
    /// Also forgets the fingerprint, so after a success or a round change the same failure is
    /// logged again in full rather than counted.
    /// </summary>
    private void FlushSuppressedFailures()
    {
        if (_suppressedFailureCount > 0)
        {
            string s = _suppressedFailureCount == 1 ? "" : "s";
            App.Log("RoundUpload", $"(above error repeated {_suppressedFailureCount} more time{s})");
            _suppressedFailureCount = 0;
        }
        _lastFailureFingerprint = null;
    }

    /// <summary>
    /// Wires this service to its session-data source, subscribing to the source's backend-agnostic
    /// events. Must be called before the snapshot events can fire meaningfully.
    /// </summary>
    public void Subscribe(IRoundUploadSource source)
    {
        // Dispose removes these same three handlers and calls Detach on the source.
        _source = source;
        _source.StateChanged       += OnSnapshotChanged;
        _source.RoundCompleted += OnRoundCompleted;
        _source.RoundLeft      += OnRoundLeft;
    }

    // ── Snapshot orchestration ───────────────────────────────────────────────────

    private void OnSnapshotChanged(UploadRoundState snapshot)
    {
        // A null snapshot means nothing is live; keep the previous state.
        if (snapshot is null) return;
        // A suppressed source drops the snapshot entirely: it is neither stored nor scheduled.
        if (_source?.UploadsSuppressed == true) return;
        // Practice and driving-range snapshots are ignored unless the source opts in.
        // UploadRoundAsync repeats this check for snapshots parked as completions.
        if ((snapshot.IsPractice || snapshot.IsDrivingRange) && _source?.UploadsPracticeSessions != true) return;

        string? incomingRoundId = snapshot.SourceRoundId;
        // A new source round id starts fresh per-round state. The shot dedupe map, both backstops,
        // roster announcement and resume acknowledgement all belong to one round.
        if (_trackedRoundId != incomingRoundId)
        {
            FlushSuppressedFailures();
            _serverRoundId = null;
            _trackedRoundId = incomingRoundId;
            _uploaded.Clear();
            _last422Batch = null;
            _consecutive422Count = 0;
            _lastRoundPostRejection = null;
            _consecutiveRoundPostRejections = 0;
            _roundResolvedFired = false;
            _announcedPlayers = null;
            _resumeAcknowledged = false;
            _registry?.BeginRound(incomingRoundId);

            // A persisted record for this same round (a restart mid-round) carries its resolve state
            // and opening game type.
            TrackedRoundStore.Record? persisted = _source is not null ? TrackedRoundStore.Load(_source.Source) : null;
            // Only a persisted record naming this same round carries over its resolved flag; a
            // record for any other round yields false.
            _priorResolved = persisted?.SourceRoundId == incomingRoundId && persisted.Resolved;
            if (persisted?.SourceRoundId == incomingRoundId && persisted.OpeningGameTypeIndex is int opening)
                _openingKind.Seed(incomingRoundId, opening);
        }

        // The with expression builds a copy stamped with the latched opening game type, and that
        // copy is stored and uploaded in place of the incoming snapshot.
        snapshot = snapshot with { OpeningGameTypeIndex = _openingKind.Observe(incomingRoundId, snapshot.GameTypeIndex) };
        // The old latest is promoted before it is overwritten, so QueueTerminalUpload still has
        // the prior snapshot to fall back on.
        _previousSnapshot = _latestSnapshot; // promote the old one for round-completion handoff
        _latestSnapshot = snapshot;

        ScheduleUpload();
    }

    private void OnRoundCompleted() => QueueTerminalUpload("complete");

    /// <summary>
    /// The source observed the round being abandoned: close it <c>incomplete</c> rather than leaving it
    /// as an in-progress row.
    /// </summary>
    private void OnRoundLeft() => QueueTerminalUpload("incomplete");

    /// <summary>
    /// Closes the tracked round with its terminal status, using the last snapshot (or the one before it).
    /// With no snapshot at all, only the per-round state is reset.
    /// </summary>
    /// <param name="status">
    /// <c>"complete"</c> for a round that was played to its end, <c>"incomplete"</c> for one abandoned mid-round.
    /// </param>
    private void QueueTerminalUpload(string status)
    {
        // Terminal uploads reuse the last known round state. No separate end-of-round state is
        // read from the source here.
        UploadRoundState? wake = _latestSnapshot ?? _previousSnapshot;
        if (status == "incomplete" && wake is not null)
            App.Log("Sources", "Round " + wake.SourceRoundId + " left unfinished in the simulator — closing it incomplete");
        if (wake is not null)
        {
            bool startNow = false;
            // The parked fields and the runner claim are set in one critical section. A loop that
            // is already running finds _completePending at its next check and continues into the
            // completion instead of exiting.
            lock (_uploadLock)
            {
                _pendingCompleteSnapshot = wake;
                _pendingCompleteRoundId = _trackedRoundId;
                _pendingCompleteStatus = status;
                _completePending = true;
                if (!_uploadInFlight) { _uploadInFlight = true; startNow = true; }
            }
            // The loop is started outside the lock and not awaited; it keeps running on its own
            // until its pass completes.
            if (startNow) RunUploadsAsync();
        }
        else
        {
            // With no snapshot there is nothing to send, so the round is only forgotten locally,
            // including its persisted record.
            ResetRoundState();
        }
    }

    /// <summary>
    /// Clears every per-round field, the tag and sidecar queues, the block marker and the persisted
    /// record. The registry round is ended only when it is still the round being reset.
    /// </summary>
    private void ResetRoundState()
    {
        // The id is captured before it is nulled so the registry check below compares against the
        // round being reset.
        string? trackedCtrId = _trackedRoundId;
        _latestSnapshot = null;
        _previousSnapshot = null;
        _trackedRoundId = null;
        _serverRoundId = null;
        _blockedRoundId = null;
        _uploaded.Clear();
        // The queues are cleared under the lock because QueueShotTags and QueueSidecar change them
        // under that same lock.
        lock (_uploadLock) { _pendingTags.Clear(); _pendingSidecars.Clear(); }
        _last422Batch = null;
        _consecutive422Count = 0;
        _lastRoundPostRejection = null;
        _consecutiveRoundPostRejections = 0;
        _roundResolvedFired = false;
        _announcedPlayers = null;
        _resumeAcknowledged = false;
        FlushSuppressedFailures();
        _persistedTrackedPair = null;
        if (_source is not null) TrackedRoundStore.Clear(_source.Source);
        if (_registry is not null && _registry.CurrentRoundId == trackedCtrId) _registry.EndRound();
    }

    /// <summary>
    /// Best-effort retry for a round completion that has not been uploaded yet.
    /// </summary>
    public void RetryPendingUploads()
    {
        // Does nothing unless a completion is parked, for example one held by the plan gate or
        // recording stand-down. Otherwise it starts or extends the loop, which takes the
        // completion first.
        lock (_uploadLock)
        {
            if (!_completePending) return;
        }
        ScheduleUpload();
    }

    // ── Upload ───────────────────────────────────────────────────────────────────

    private void ScheduleUpload()
    {
        // Keeps one runner at a time. If a pass is in flight the request only sets _uploadPending.
        // For example, three state changes during one pass produce one more pass.
        lock (_uploadLock)
        {
            if (_uploadInFlight)
            {
                _uploadPending = true;
                return;
            }
            _uploadInFlight = true;
        }
        RunUploadsAsync();
    }

    /// <summary>
    /// Each iteration either sends the parked completion and ends the runner, or does one
    /// in-progress pass. It repeats while a completion or another pass was requested meanwhile, and
    /// releases _uploadInFlight on every exit.
    /// </summary>
    private async Task RunUploadsAsync()
    {
        while (true)
        {
            UploadRoundState? completeSnapshot;
            string? completeRoundId;
            string status;
            bool completeDetached;
            int? completeDetachedServerId;
            lock (_uploadLock)
            {
                // The parked fields are copied to locals under the lock so the awaited upload
                // works on one consistent set.
                completeSnapshot = _completePending ? _pendingCompleteSnapshot : null;
                completeRoundId = _pendingCompleteRoundId;
                status = _pendingCompleteStatus;
                completeDetached = _pendingCompleteDetached;
                completeDetachedServerId = _pendingCompleteDetachedServerId;
            }
            if (completeSnapshot is not null)
            {
                // Returning leaves _completePending set and releases the runner, so
                // RetryPendingUploads or the next snapshot can resume the completion once the gate
                // opens.
                if (PlanGateService.IsPaused(out var cReason))
                {
                    LogFailure("plan-gate-complete", "Round completion upload held — " + cReason);
                    lock (_uploadLock) { _uploadInFlight = false; }
                    return;
                }
                // A stand-down holds the completion in the same way: it stays parked and the
                // runner flag is released.
                if (RecordingStandDown.Held)
                {
                    App.Log("RoundUpload", "Round completion upload held: recording is stood down");
                    lock (_uploadLock) { _uploadInFlight = false; }
                    return;
                }

                // A null result here can mean skipped, blocked, rejected, a no-op or an exception.
                // Only a plan pause keeps the completion parked.
                int? completedServerId = await UploadRoundAsync(completeSnapshot, status, completeDetached, completeDetachedServerId);

                // A plan lapse mid-upload must keep holding — the pending completion stays set so
                // RetryPendingUploads resumes it later.
                if (completedServerId is null && PlanGateService.IsPaused(out var holdReason))
                {
                    LogFailure("gate-hold-complete", "Round completion upload held after failure — " + holdReason);
                    lock (_uploadLock) { _uploadInFlight = false; }
                    return;
                }

                // Every other outcome, a null result included, clears the parked completion and
                // any pending in-progress pass. The completion is therefore not sent again.
                bool wasTracked;
                lock (_uploadLock)
                {
                    _completePending = false;
                    _pendingCompleteSnapshot = null;
                    _pendingCompleteRoundId = null;
                    _pendingCompleteDetached = false;
                    _pendingCompleteDetachedServerId = null;
                    _uploadPending = false;
                    _uploadInFlight = false;
                    // A detached close never resets live state. A live close resets only if no
                    // newer round has started tracking meanwhile.
                    wasTracked = !completeDetached && (_trackedRoundId is null || _trackedRoundId == completeRoundId);
                }

                // The persisted record is dropped only after the reconciled round's close has run,
                // so it is not reconciled again after a later restart.
                if (completeDetached && _source is not null)
                    TrackedRoundStore.Clear(_source.Source);

                // Reset per-round state only if the tick loop hasn't already detected the next round.
                if (wasTracked)
                    ResetRoundState();
                // The runner ends here. An in-progress request cleared above will only run again
                // when a later snapshot or retry schedules the loop.
                return;
            }

            // Regular shot-flush path — only if we have a live round.
            var snap = _latestSnapshot;
            if (snap is not null && !RecordingStandDown.Held)
                await UploadRoundAsync(snap, "in_progress");

            lock (_uploadLock)
            {
                // A completion parked during this pass takes over the runner rather than a new
                // runner being started.
                if (_completePending) continue;
                // The flag is released inside the lock, so a ScheduleUpload that follows sees no
                // runner and starts its own.
                if (!_uploadPending) { _uploadInFlight = false; break; }
                _uploadPending = false;
            }
        }
    }

    /// <summary>
    /// Reconciles a round whose identity was persisted before this process started, once per source per
    /// process: a round that is still live is continued, one the simulator has finished or left is closed
    /// with that status, one that still reads in progress is looked at again on a later tick, and one that
    /// cannot be read is forgotten.
    /// </summary>
    public async Task ReconcilePersistedRoundAsync()
    {
        // These early returns do not mark the source reconciled, so a later call tries again once
        // the subscription is enrolled and recording is back.
        if (_source is null || !_subscription.IsSubscriptionEnrolled || RecordingStandDown.Held)
            return;

        var source = _source.Source;
        lock (ReconcileLock)
        {
            if (ReconciledSources.Contains(source))
                return;
        }

        var persisted = TrackedRoundStore.Load(source);
        // No persisted record means nothing to reconcile, and the source is marked done.
        if (persisted is null) { MarkReconciled(source); return; }

        var liveSource = _trackedRoundId;
        // The live source is already on the persisted round, so the normal upload path continues
        // it and keeps its record.
        if (liveSource == persisted.SourceRoundId)
        {
            App.Log("Sources", $"Round {persisted.SourceRoundId} from before this start is still live — continuing it");
            MarkReconciled(source);
            return;
        }

        DetachedRound? round = null;
        // A read failure is only logged. The round stays null and Decide receives finished as
        // null.
        try { round = await _source!.ReadRoundByIdAsync(persisted.SourceRoundId).ConfigureAwait(false); }
        catch (Exception ex)
        {
            App.Log("Sources", $"Could not read round {persisted.SourceRoundId} from before this start: {ex.Message}");
        }

        // "Simulator running" is taken as the source not suppressing uploads. maxWaitTicks bounds
        // how many Wait outcomes come back before Decide must settle the round.
        RoundReconcileAction action = RoundReconcileRules.Decide(
            persisted.SourceRoundId,
            liveSource,
            simulatorRunning: !_source!.UploadsSuppressed,
            finished: round?.Finished,
            ticksWaited: _reconcileTicksWaited,
            maxWaitTicks: 3);

        switch (action)
        {
            // The source is left unmarked, so the next call reads the round again. The counter
            // shows progress in the log as 1/3, 2/3, 3/3.
            case RoundReconcileAction.Wait:
                _reconcileTicksWaited++;
                App.Log("Sources",
                    $"Round {persisted.SourceRoundId} from before this start still reads in progress and the simulator is "
                    + $"attached to nothing yet — looking again next tick ({_reconcileTicksWaited}/3)");
                return;

            // The record is dropped and no close is sent; the server round is left as it stands.
            case RoundReconcileAction.Forget:
                App.Log("Sources", $"Round {persisted.SourceRoundId} from before this start cannot be read — leaving it to the server");
                TrackedRoundStore.Clear(source);
                MarkReconciled(source);
                return;

            // The source is marked before queuing, so the round is not closed twice in this
            // process even if the live path wins the race below.
            case RoundReconcileAction.Complete:
            case RoundReconcileAction.Incomplete:
            {
                string status = action == RoundReconcileAction.Complete ? "complete" : "incomplete";
                App.Log("Sources",
                    $"Round {persisted.SourceRoundId} from before this start was {(action == RoundReconcileAction.Complete ? "finished by the simulator" : "left")} "
                    + $"while the app was down — closing server round {persisted.ServerRoundId} {status}");
                MarkReconciled(source);

                bool startNow = false;
                lock (_uploadLock)
                {
                    // break leaves the switch with the live completion untouched. The source is
                    // already marked, so this persisted round is not tried again in this process.
                    if (_completePending) break; // the live path beat us — don't clobber it
                    // The simulator's stored state becomes the terminal snapshot. It is re-stamped
                    // with the persisted opening game type when the record has one.
                    _pendingCompleteSnapshot = persisted.OpeningGameTypeIndex is int opening
                        ? round!.State with { OpeningGameTypeIndex = opening }
                        : round!.State;
                    _pendingCompleteRoundId = persisted.SourceRoundId;
                    _pendingCompleteStatus = status;
                    // Detached with the persisted server id: UploadRoundAsync posts the owed shots
                    // to that server round, closes it, and returns its id without touching
                    // _serverRoundId or firing events.
                    _pendingCompleteDetached = true;
                    _pendingCompleteDetachedServerId = persisted.ServerRoundId;
                    _completePending = true;
                    if (!_uploadInFlight) { _uploadInFlight = true; startNow = true; }
                }
                if (startNow) RunUploadsAsync();
                break;
            }

            // Any other action counts as settled for this process.
            default:
                MarkReconciled(source);
                break;
        }
    }

    /// <summary>
    /// Shares ReconcileLock with the check at the top of ReconcilePersistedRoundAsync, since the
    /// set is static and shared across instances.
    /// </summary>
    private static void MarkReconciled(string source)
    {
        lock (ReconcileLock)
        {
            ReconciledSources.Add(source);
        }
    }

    /// <summary>
    /// Uploads the latest snapshot as an in-progress round and returns its server id; with no snapshot,
    /// returns the server id already known.
    /// </summary>
    public async Task<int?> UploadCurrentAsync()
    {
        // The snapshot is read without the upload lock. The upload goes through the same path as
        // the loop's in-progress pass, and a null result means skipped or failed.
        UploadRoundState? snap = _latestSnapshot;
        if (snap is null) return _serverRoundId;
        return await UploadRoundAsync(snap, "in_progress");
    }

    /// <summary>
    /// Order: gates, course, owed-shots pre-send for a terminal close, round POST, response checks,
    /// events, persistence, then shots, tags and sidecars. The result is the server round id, or
    /// null; a plan pause instead returns the id already known.
    /// </summary>
    private async Task<int?> UploadRoundAsync(UploadRoundState snap, string status, bool detached = false, int? detachedServerRoundId = null)
    {
        if (!_subscription.IsSubscriptionEnrolled) return null;
        if (_source is null) return null;

        bool isPracticeKind = snap.IsDrivingRange || snap.IsPractice;
        if (isPracticeKind && !_source.UploadsPracticeSessions) return null;

        if (PlanGateService.IsPaused(out var pauseReason))
        {
            LogFailure("plan-gate", "Round upload skipped — " + pauseReason);
            // The plan pause returns the cached server id rather than null, so UploadCurrentAsync
            // callers still get the known id while nothing is sent.
            return _serverRoundId;
        }

        // The server settled or refused this source round — don't keep re-POSTing it.
        string snapRoundId = snap.SourceRoundId;
        // A blocked round returns before the course is resolved or anything is sent, for both
        // in-progress and terminal uploads.
        if (_blockedRoundId is not null && _blockedRoundId == snapRoundId) return null;

        UploadCourse? course;
        try { course = await _source.ResolveCourseAsync(snap); }
        catch (Exception ex)
        {
            LogFailure("course-ex:" + ex.GetType().Name, "course resolution failed: " + ex.Message);
            return null;
        }
        // A missing course ends a normal round's upload quietly, while practice and range sessions
        // continue with a null course.
        if (course is null && !isPracticeKind) return null;

        // A terminal close first sends the shots still owed to the round it is closing.
        if (status != "in_progress" && (detached ? detachedServerRoundId : _serverRoundId) is int closingRoundId)
            await UploadShotsTailAsync(closingRoundId, snap, weJustCompleted: false, detached);

        try
        {
            // The source builds the wire body. Each player slot's guest is looked up in the
            // registry under this snapshot's round id.
            Dictionary<string, object> body = _source.BuildRoundBody(snap, course, status, slot => GuestForSlot(snapRoundId, slot));
            // The resume flag rides only on in-progress POSTs of a resumed snapshot, and only
            // until the server has acknowledged it once.
            bool sendsResume = status == "in_progress" && snap.IsResumed && !_resumeAcknowledged;
            if (sendsResume) body["resumed"] = true;

            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using HttpClient client = _subscription.CreateClient();
            HttpResponseMessage response = await client.PostAsync(_subscription.ApiBaseUrl + "/api/rounds", content);
            // The body is read before the status check because the failure log and the success
            // parse both need it.
            string responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                int code = (int)response.StatusCode;
                LogFailure($"rounds:{code}", $"POST /rounds failed: HTTP {code}: {responseBody}");
                // Every non-success code reaches the plan gate before this method decides what the
                // code means for the round.
                PlanGateService.NotifyDenied(code, responseBody);
                // A 409 blocks the round on the first occurrence, while 400 and 422 need five
                // identical rejections in a row.
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    _blockedRoundId = snapRoundId;
                    App.LogError("RoundUpload", "POST /rounds returned 409 for source round " + snapRoundId + " — suspending uploads for this round");
                }
                else
                {
                    // Codes other than 400 and 422 reset the backstop count inside this call.
                    HandleRoundPostBackstop(code, snapRoundId, responseBody);
                }
                return null;
            }

            // Any successful round POST restarts the rejection streak.
            PlanGateService.NotifySuccess();
            _lastRoundPostRejection = null;
            _consecutiveRoundPostRejections = 0;

            using JsonDocument doc = JsonDocument.Parse(responseBody);
            // A response without a "round" member throws KeyNotFoundException from GetProperty,
            // which the outer catch turns into a logged failure and a null result.
            JsonElement round = doc.RootElement.GetProperty("round");
            // A null round is a server-side no-op. Nothing is recorded, no shots or tags are sent,
            // and the optional "noop" text is only logged.
            if (round.ValueKind == JsonValueKind.Null)
            {
                string? noop = doc.RootElement.TryGetProperty("noop", out var noopElement) ? noopElement.GetString() : null;
                App.Log("Sources", $"Round {snapRoundId} {status} upload settled nothing server-side ({noop ?? "no round"})");
                return null;
            }

            int roundId = round.GetProperty("id").GetInt32();
            if (round.TryGetProperty("status", out var statusElement) && statusElement.ValueKind == JsonValueKind.String)
            {
                string? serverStatus = statusElement.GetString();
                // The server reports the round settled while this side still sends in_progress.
                // Terminal uploads are exempt, since a finished status is what they ask for.
                if (serverStatus is not null && serverStatus != "in_progress" && status == "in_progress")
                {
                    // The error is logged only when the block is first set, and the null result
                    // follows in either case.
                    if (_blockedRoundId != snapRoundId)
                    {
                        _blockedRoundId = snapRoundId;
                        App.LogError("RoundUpload", $"Server round {roundId} reports status '{serverStatus}' while source round {snapRoundId} "
                            + "is still live — round was settled server-side; suspending uploads and routing captures to orphan"
                            + (sendsResume ? " (the upload carried resumed: true)" : ""));
                    }
                    return null;
                }
            }

            // Acknowledges the resume once. round_order_base is taken only when it is a JSON
            // number that fits an int; otherwise RoundOrder receives null.
            if (sendsResume)
            {
                _resumeAcknowledged = true;
                int? orderBase = round.TryGetProperty("round_order_base", out var baseElement)
                    && baseElement.ValueKind == JsonValueKind.Number
                    && baseElement.TryGetInt32(out int parsedBase)
                        ? parsedBase
                        : null;
                RoundOrder.ResumeAcknowledged(_source.Source, snapRoundId, orderBase);
                App.Log("Sources", $"Server round {roundId} accepted the resume of source round {snapRoundId} "
                    + $"(round_order_base {orderBase?.ToString() ?? "none"})");
            }

            // A detached close stops here. No live id, event, persisted pair, post-POST shots,
            // tags or sidecars are touched; its owed shots were already posted before the round
            // POST.
            if (detached)
            {
                App.Log("Sources", $"Round {snapRoundId} from before this start closed {status} as server round {roundId}");
                FlushSuppressedFailures();
                return roundId;
            }

            // The tracked round may have switched during the awaits. The id is then not stored
            // under the newer round.
            if (!IsStaleRound(snapRoundId)) _serverRoundId = roundId;
            FlushSuppressedFailures();

            // RoundResolved fires only once the roster is non-empty. A POST with no players leaves
            // the flag clear, so a later POST can still announce.
            if (!_roundResolvedFired && !IsStaleRound(snapRoundId) && snap.Players.Count > 0)
            {
                _roundResolvedFired = true;
                int statusCode = (int)response.StatusCode;
                // An age is computed only for a 200 with a parseable created_at. For example, a
                // created_at 90 seconds ago gives an age of 1.5 minutes; any other code or a
                // missing value gives null.
                TimeSpan? age = statusCode == 200
                    && round.TryGetProperty("created_at", out var createdElement)
                    && createdElement.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(createdElement.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime createdAt)
                        ? DateTime.UtcNow - createdAt.ToUniversalTime()
                        : null;
                bool wasCreated = RoundResolveRules.WasCreated(statusCode, age, _priorResolved);
                App.Log("RoundStart", $"RoundResolved server={roundId} status={statusCode} wasCreated={wasCreated}");
                // The roster is copied to a list so the announced roster is held as its own list,
                // separate from the snapshot.
                _announcedPlayers = snap.Players.ToList();
                // A throwing handler is logged and swallowed, so the upload goes on to persistence
                // and shots.
                try
                {
                    RoundResolved?.Invoke(this, new RoundResolvedEventArgs(snapRoundId, snap.Players, wasCreated, roundId));
                }
                catch (Exception ex)
                {
                    App.Log("RoundUpload", "RoundResolved handler threw: " + ex.Message);
                }
            }
            else if (_roundResolvedFired
                && _announcedPlayers is { } announced
                && !IsStaleRound(snapRoundId)
                && snap.Players.Count > 0
                && !SharedPlayerNames.SameRoster(announced, snap.Players))
            {
                // A non-empty roster that differs from the announced one becomes the new announced
                // roster, and handlers receive both rosters, old first.
                List<RoundPlayerSlot> corrected = snap.Players.ToList();
                _announcedPlayers = corrected;
                App.Log("RoundStart", $"Round {snapRoundId} players changed: {string.Join(", ", announced.Select(s => $"{s.Name}@slot{s.Slot}"))} -> "
                    + string.Join(", ", corrected.Select(s => $"{s.Name}@slot{s.Slot}")));
                try
                {
                    RosterChanged?.Invoke(snapRoundId, announced, corrected);
                }
                catch (Exception ex)
                {
                    App.Log("RoundUpload", "RosterChanged handler threw: " + ex.Message);
                }
            }

            // Persist the tracked pair so a restart can reconcile this round.
            if (status == "in_progress" && !IsStaleRound(snapRoundId))
            {
                // Example pair: "r7|42|True|2". A resolve, a new server id or a new opening type
                // changes the string and causes one save.
                string pair = $"{snapRoundId}|{roundId}|{_roundResolvedFired}|{snap.OpeningGameTypeIndex}";
                if (pair != _persistedTrackedPair)
                {
                    _persistedTrackedPair = pair;
                    TrackedRoundStore.Save(_source.Source, snapRoundId, roundId, _roundResolvedFired, snap.OpeningGameTypeIndex);
                }
            }

            // The source sees the accepted round before the shots are posted.
            _source.OnRoundAccepted(course, round);
            // For a terminal close this is the second tail call after the pre-POST one, and it
            // posts only shots still owed. weJustCompleted is true here, so a 409 round_not_active
            // caused by this close does not block the round.
            await UploadShotsTailAsync(roundId, snap, status != "in_progress");
            await FlushPendingTagsAsync(roundId, snap.SourceRoundId);
            await FlushPendingSidecarsAsync(ClubDataKind, roundId, snap.SourceRoundId);
            return roundId;
        }
        catch (Exception ex)
        {
            // Network, serialization and JSON-shape exceptions all end up here and make the method
            // return null.
            PlanGateService.NotifyFailure(ex);
            LogFailure("rounds-ex:" + ex.GetType().Name, $"failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Posts owed shots in chunks. A live round sends only rows ShotTailRules.Owed picks against
    /// the revisions already sent; a detached round sends its whole tail. The first failing chunk
    /// ends the call, and chunks already accepted stay recorded.
    /// </summary>
    private async Task UploadShotsTailAsync(int serverRoundId, UploadRoundState state, bool weJustCompleted = false, bool detached = false)
    {
        if (_source is null) return;

        string sourceRoundIdStr = state.SourceRoundId;
        // The stale check runs both before and after the shot read, because the tracked round can
        // switch during the await.
        if (!detached && IsStaleRound(sourceRoundIdStr)) return;

        // Inside the 429 window nothing is read or sent. Once the window has passed it is cleared
        // before this call's requests.
        if (_shotsRetryNotBeforeUtc is DateTime notBefore && DateTime.UtcNow < notBefore) return;
        _shotsRetryNotBeforeUtc = null;
        if (RecordingStandDown.Held) return;

        IReadOnlyList<UploadShotRow> tail;
        try
        {
            tail = await _source.GetShotTailAsync(state);
        }
        catch (Exception ex)
        {
            LogFailure("get-shots-ex:" + ex.GetType().Name, "shot read failed: " + ex.Message);
            return;
        }
        if (!detached && IsStaleRound(sourceRoundIdStr)) return;

        // _uploaded belongs to the live round, so a detached round cannot be deduped against it
        // and sends every row in its tail.
        List<UploadShotRow> owed = detached ? tail.ToList() : ShotTailRules.Owed(tail, _uploaded);
        if (owed.Count == 0) return;

        // The chunks go out in order. For example, if the second of three chunks fails, the first
        // stays recorded and the second and third are retried on a later pass.
        foreach (UploadShotRow[] chunk in owed.Chunk(ShotBatchCap))
        {
            IReadOnlyList<UploadShotRow> batch = chunk;
            try
            {
                var content = new StringContent(
                    JsonSerializer.Serialize(new Dictionary<string, object> { ["shots"] = batch.Select(s => s.Body).ToList() }),
                    Encoding.UTF8, "application/json");
                using HttpClient client = _subscription.CreateClient();
                HttpResponseMessage response = await client.PostAsync($"{_subscription.ApiBaseUrl}/api/rounds/{serverRoundId}/shots", content);
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.TooManyRequests)
                    {
                        // With no Retry-After header the wait is 30 seconds. The value is clamped
                        // to 0 through 5 minutes, because an HTTP date already in the past yields
                        // a negative span.
                        TimeSpan wait = ParseRetryAfter(response) ?? TimeSpan.FromSeconds(30);
                        if (wait > MaxRetryAfter) wait = MaxRetryAfter;
                        if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
                        _shotsRetryNotBeforeUtc = DateTime.UtcNow + wait;
                        LogFailure("shots:429", $"POST /rounds/{serverRoundId}/shots rate-limited (HTTP 429); backing off {wait.TotalSeconds:F0}s");
                        return;
                    }

                    if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
                    {
                        string rejection = await response.Content.ReadAsStringAsync();
                        LogFailure("shots:422", $"POST /rounds/{serverRoundId}/shots failed: HTTP 422: {rejection}");
                        // Only the live round counts toward the 422 backstop; a detached close
                        // just logs the rejection.
                        if (!detached) Handle422Backstop(batch, serverRoundId, rejection);
                    }
                    else
                    {
                        string failure = await response.Content.ReadAsStringAsync();
                        int code = (int)response.StatusCode;
                        LogFailure($"shots:{code}", $"POST /rounds/{serverRoundId}/shots failed: HTTP {code}: {failure}");
                        PlanGateService.NotifyDenied(code, failure);

                        // A genuine 404 clears the server id only when it is still the id for the
                        // same live round. The next in-progress pass then POSTs the round again
                        // and gets a fresh id.
                        if (response.StatusCode == HttpStatusCode.NotFound
                            && !PlanGateService.IsRouterNotFound(404, failure)
                            && _serverRoundId == serverRoundId
                            && !IsStaleRound(sourceRoundIdStr))
                        {
                            _serverRoundId = null;
                            App.LogError("RoundUpload", $"POST /rounds/{serverRoundId}/shots returned 404 for source round {sourceRoundIdStr} — "
                                + "server round no longer exists; clearing the id so the next tick re-resolves it");
                        }

                        // A round_not_active 409 blocks the round unless this very pass just sent
                        // a terminal status, in which case the 409 is expected.
                        if (response.StatusCode == HttpStatusCode.Conflict
                            && failure.Contains("round_not_active", StringComparison.Ordinal)
                            && !weJustCompleted
                            && _blockedRoundId != sourceRoundIdStr)
                        {
                            _blockedRoundId = sourceRoundIdStr;
                            App.LogError("RoundUpload", $"POST /rounds/{serverRoundId}/shots returned 409 round_not_active for source round {sourceRoundIdStr} — suspending uploads for this round");
                        }
                    }
                    return;
                }

                string accepted = await response.Content.ReadAsStringAsync();
                LogRejectedTrajectories(accepted, serverRoundId);
                // Accepted ids are claimed for both live and detached rounds.
                ShotClaimRegistry.RecordClaimed(batch.Select(s => s.ShotId));
                // A detached close keeps no revision bookkeeping and goes straight to the next
                // chunk.
                if (detached) continue;
                if (IsStaleRound(sourceRoundIdStr)) return;

                foreach (UploadShotRow row in batch)
                {
                    // The stored revision lets ShotTailRules.Owed resend a shot whose revision
                    // changes. Club data queued here goes out in this same pass when the tail runs
                    // after the round POST.
                    _uploaded[row.ShotId] = row.Revision;
                    if (row.ClubDataJson is not null)
                        QueueClubData(row.ShotId, row.ClubDataJson, sourceRoundIdStr);
                }
                // A successful chunk ends any 422 streak and the current failure-log streak.
                _last422Batch = null;
                _consecutive422Count = 0;
                FlushSuppressedFailures();
            }
            catch (Exception ex)
            {
                PlanGateService.NotifyFailure(ex);
                LogFailure("shots-ex:" + ex.GetType().Name, "Shot upload failed: " + ex.Message);
                return;
            }
        }
    }

    /// <summary>
    /// Queues rule tags for a shot; they are sent after the next successful round upload.
    /// </summary>
    public void QueueShotTags(string shotId, IReadOnlyList<string> rules, string? sourceRoundId = null)
    {
        // An empty shot id or empty rule list is ignored before the lock is taken.
        if (string.IsNullOrEmpty(shotId) || rules.Count == 0) return;

        lock (_uploadLock)
        {
            // Tags naming a round other than the tracked one are dropped. Tags with no round id
            // are always accepted.
            if (sourceRoundId is not null && IsStaleRound(sourceRoundId)) return;

            if (!_pendingTags.TryGetValue(shotId, out var tags))
            {
                // When the cap is reached only new shots are refused; a shot already in the queue
                // still gains rules.
                if (_pendingTags.Count >= MaxPendingTagShots)
                {
                    App.Log("RoundUpload", $"tag queue full ({MaxPendingTagShots} shots) — dropping tags for shot {shotId}");
                    return;
                }
                _pendingTags[shotId] = tags = new HashSet<string>(StringComparer.Ordinal);
            }
            foreach (string rule in rules)
            {
                // Rules are trimmed, blanks are skipped, and duplicates are merged ordinally. For
                // example, ["OB ", "OB", " "] becomes {"OB"}.
                if (!string.IsNullOrWhiteSpace(rule)) tags.Add(rule.Trim());
            }
        }
    }

    /// <summary>
    /// The queue is copied under the lock and sent outside it. Each shot gets its own PATCH with
    /// add_rules, and entries are pruned only after a send counts as done.
    /// </summary>
    private async Task FlushPendingTagsAsync(int serverRoundId, string sourceRoundId)
    {
        List<(string ShotId, List<string> Rules)> owed;
        lock (_uploadLock)
        {
            if (_pendingTags.Count == 0) return;
            owed = _pendingTags.Select(kv => (kv.Key, kv.Value.ToList())).ToList();
        }

        // A paused plan keeps the whole queue for a later round upload.
        if (PlanGateService.IsPaused(out _)) return;

        foreach (var (shotId, rules) in owed)
        {
            // The stale check runs on each shot because the tracked round can switch between
            // PATCHes.
            if (IsStaleRound(sourceRoundId)) return;

            bool sent;
            try
            {
                string json = JsonSerializer.Serialize(new Dictionary<string, object> { ["add_rules"] = rules });
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using HttpClient client = _subscription.CreateClient();
                HttpResponseMessage response = await client.PatchAsync($"{_subscription.ApiBaseUrl}/api/rounds/{serverRoundId}/shots/{shotId}/tags", content);
                int status = (int)response.StatusCode;
                if (response.IsSuccessStatusCode)
                {
                    sent = true;
                    App.Log("RoundUpload", $"tagged shot {shotId} with [{string.Join(", ", rules)}] on round {serverRoundId}");
                    FlushSuppressedFailures();
                }
                else if (status is 403 or 422)
                {
                    // A permanent rejection: retrying would only repeat it.
                    sent = true;
                    string body = await response.Content.ReadAsStringAsync();
                    LogFailure($"tags:{status}", $"PATCH /rounds/{serverRoundId}/shots/{shotId}/tags rejected: HTTP {status}: {body}");
                    PlanGateService.NotifyDenied(status, body);
                }
                else
                {
                    // Any other status, and any exception, keeps the rules queued. The next
                    // successful round POST sends them again.
                    sent = false;
                    LogFailure($"tags:{status}", $"PATCH /rounds/{serverRoundId}/shots/{shotId}/tags failed: HTTP {status} — retrying next tick");
                }
            }
            catch (Exception ex)
            {
                sent = false;
                PlanGateService.NotifyFailure(ex);
                LogFailure("tags-ex:" + ex.GetType().Name, "Shot tag PATCH failed (shot " + shotId + "): " + ex.Message);
            }

            if (sent)
            {
                lock (_uploadLock)
                {
                    if (_pendingTags.TryGetValue(shotId, out var remaining))
                    {
                        // Only the rules that were sent are removed. For example, if {A} was sent
                        // while B was added meanwhile, {B} stays queued.
                        remaining.ExceptWith(rules);
                        if (remaining.Count == 0) _pendingTags.Remove(shotId);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only logs trajectory rejections from an accepted shots response: the count, plus the first
    /// entry's shot id and errors, cut to 300 characters. Shots stay accepted, and a body that is
    /// not valid JSON is ignored.
    /// </summary>
    private void LogRejectedTrajectories(string responseBody, int serverRoundId)
    {
        // The substring test avoids parsing every accepted response.
        if (!responseBody.Contains("trajectory_rejected", StringComparison.Ordinal)) return;

        try
        {
            using JsonDocument doc = JsonDocument.Parse(responseBody);
            if (!doc.RootElement.TryGetProperty("trajectory_rejected", out var rejected)
                || rejected.ValueKind != JsonValueKind.Array
                || rejected.GetArrayLength() == 0)
            {
                return;
            }

            JsonElement first = rejected[0];
            string shotId = first.TryGetProperty("shot_id", out var shotIdElement) ? shotIdElement.ToString() : "?";
            string errors = first.TryGetProperty("errors", out var errorsElement) ? errorsElement.GetRawText() : "{}";
            LogFailure("shots:trajectory_rejected",
                $"POST /rounds/{serverRoundId}/shots stored {rejected.GetArrayLength()} row(s) without their path; "
                + $"first: shot {shotId} {(errors.Length > 300 ? errors.Substring(0, 300) + "…" : errors)}");
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Latest payload wins per (kind, shot). The cap counts distinct shots per kind, and replacing
    /// a queued shot's payload is never refused.
    /// </summary>
    private void QueueSidecar(string kind, string shotId, string payloadJson, string? sourceRoundId)
    {
        if (string.IsNullOrEmpty(shotId) || string.IsNullOrEmpty(payloadJson)) return;

        int cap = MaxPendingClubDataShots;
        lock (_uploadLock)
        {
            if (sourceRoundId is not null && IsStaleRound(sourceRoundId)) return;

            var key = (kind, shotId);
            // The count scans every queued key, so the cap applies to this kind alone.
            if (!_pendingSidecars.ContainsKey(key) && _pendingSidecars.Keys.Count(k => k.Kind == kind) >= cap)
            {
                App.Log("RoundUpload", $"{kind} queue full ({cap} shots) — dropping shot {shotId}");
                return;
            }
            // A replaced payload takes the round id of the newest call.
            _pendingSidecars[key] = (payloadJson, sourceRoundId);
        }
    }

    /// <summary>
    /// Sends only entries of this kind whose round id is null or equals the round just uploaded.
    /// Other rounds' entries stay queued until a reset clears them.
    /// </summary>
    private async Task FlushPendingSidecarsAsync(string kind, int serverRoundId, string sourceRoundId)
    {
        List<(string ShotId, string Payload)> owed;
        lock (_uploadLock)
        {
            if (_pendingSidecars.Count == 0) return;
            // The list is copied under the lock, and each PATCH is sent outside it.
            owed = _pendingSidecars
                .Where(kv => kv.Key.Kind == kind && (kv.Value.SourceRoundId is null || kv.Value.SourceRoundId == sourceRoundId))
                .Select(kv => (kv.Key.ShotId, kv.Value.Payload))
                .ToList();
        }
        // An empty list for this kind means no plan check and no request.
        if (owed.Count == 0) return;

        if (PlanGateService.IsPaused(out _)) return;

        foreach (var (shotId, payloadJson) in owed)
        {
            // A round switch between PATCHes stops the flush and leaves the remaining entries
            // queued.
            if (IsStaleRound(sourceRoundId)) return;

            bool sent;
            try
            {
                using var content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
                using HttpClient client = _subscription.CreateClient();
                HttpResponseMessage response = await client.PatchAsync($"{_subscription.ApiBaseUrl}/api/rounds/{serverRoundId}/shots/{shotId}/{kind}", content);
                int status = (int)response.StatusCode;
                if (response.IsSuccessStatusCode)
                {
                    sent = true;
                    if (kind == ClubDataKind)
                        App.Log("RoundUpload", $"club data landed for shot {shotId} on round {serverRoundId}");
                    FlushSuppressedFailures();
                }
                else if (status is 403 or 422)
                {
                    // A permanent rejection: retrying would only repeat it.
                    sent = true;
                    string body = await response.Content.ReadAsStringAsync();
                    LogFailure($"{kind}:{status}", $"PATCH /rounds/{serverRoundId}/shots/{shotId}/{kind} rejected: HTTP {status}: {body}");
                    PlanGateService.NotifyDenied(status, body);
                }
                else
                {
                    sent = false;
                    LogFailure($"{kind}:{status}", $"PATCH /rounds/{serverRoundId}/shots/{shotId}/{kind} failed: HTTP {status} — retrying next tick");
                }
            }
            catch (Exception ex)
            {
                sent = false;
                PlanGateService.NotifyFailure(ex);
                LogFailure(kind + "-ex:" + ex.GetType().Name, $"{kind} PATCH failed (shot {shotId}): {ex.Message}");
            }

            if (sent)
            {
                lock (_uploadLock)
                {
                    // Only drop the entry if it was not replaced by a newer payload meanwhile.
                    if (_pendingSidecars.TryGetValue((kind, shotId), out var pending) && pending.Payload == payloadJson)
                        _pendingSidecars.Remove((kind, shotId));
                }
            }
        }
    }

    /// <summary>
    /// Example: tracked "B" makes "A" stale. While nothing is tracked, no id is stale.
    /// </summary>
    private bool IsStaleRound(string sourceRoundId) =>
        _trackedRoundId is not null && _trackedRoundId != sourceRoundId;

    /// <summary>
    /// Counts identical 400 or 422 rejections of the same source round. A different body, code or
    /// round restarts the count at 1; any other status clears the streak.
    /// </summary>
    private void HandleRoundPostBackstop(int statusCode, string snapRoundId, string responseBody)
    {
        if (statusCode is not (400 or 422))
        {
            _lastRoundPostRejection = null;
            _consecutiveRoundPostRejections = 0;
            return;
        }

        // The whole response body is part of the fingerprint, so a server message that changes
        // between attempts never trips the block.
        string fingerprint = $"{snapRoundId}|{statusCode}|{responseBody}";
        if (fingerprint == _lastRoundPostRejection)
        {
            _consecutiveRoundPostRejections++;
        }
        else
        {
            _lastRoundPostRejection = fingerprint;
            _consecutiveRoundPostRejections = 1;
            _firstRoundPostRejectionUtc = DateTime.UtcNow;
            return;
        }
        // Example: the first rejection sets the count to 1, and the fifth identical one reaches 5
        // and blocks the round.
        if (_consecutiveRoundPostRejections < MaxRoundPostRejections) return;

        _blockedRoundId = snapRoundId;
        App.LogError("RoundUpload", $"POST /rounds rejected source round {snapRoundId} with HTTP {statusCode} {MaxRoundPostRejections} times running and the response never changed — the payload cannot be "
            + "accepted, so retrying it is a loop. Suspending uploads for this round; captures route to the orphan path and keep their shot_id + source_round_id. Last body: "
            + responseBody);

        // Falls back to "http_" plus the status code when the body names no error.
        string errorKey = ExtractErrorKey(responseBody) ?? $"http_{statusCode}";
        // Reports the block with the streak length and the time of the first rejection in the
        // streak.
        BayEventOutbox.Emit("round.upload_blocked", null, errorKey, null, _consecutiveRoundPostRejections, null,
            new Dictionary<string, object>
            {
                ["source_round_id"] = snapRoundId,
                ["status_code"] = statusCode,
                ["first_rejection_at"] = WireTime.Iso(_firstRoundPostRejectionUtc),
                ["captures_preserved"] = true,
            });
    }

    /// <summary>
    /// Returns the "error" member only when the body is a JSON object and that member is a string.
    /// For example, {"error":"x"} gives "x"; blank, malformed or differently shaped bodies give
    /// null.
    /// </summary>
    private static string? ExtractErrorKey(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody)) return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(responseBody);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("error", out var error)
                || error.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            return error.GetString();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A batch is identified by its set of shot ids, so order does not matter. On the fifth
    /// identical rejection, the rows the 422 names are marked sent; if it names none, the whole
    /// batch is. Marking them in _uploaded and ShotClaimRegistry stops Owed from offering them
    /// again.
    /// </summary>
    private void Handle422Backstop(IReadOnlyList<UploadShotRow> tail, int serverRoundId, string responseBody)
    {
        var batchIds = new HashSet<string>(tail.Select(s => s.ShotId));
        // A batch of different shots restarts the count at 1.
        if (_last422Batch is not null && _last422Batch.SetEquals(batchIds))
        {
            _consecutive422Count++;
        }
        else
        {
            _last422Batch = batchIds;
            _consecutive422Count = 1;
        }
        if (_consecutive422Count < Max422RetriesOnSameBatch) return;

        // Example: in a batch of 10 where the 422 names rows 2 and 7, only those two are skipped
        // and the other eight are retried.
        IReadOnlyList<int>? rejectedRows = ShotBatchRejection.RejectedRows(responseBody, tail.Count);
        List<UploadShotRow> skipped = rejectedRows?.Select(i => tail[i]).ToList() ?? tail.ToList();
        var skippedIds = new HashSet<string>(skipped.Select(s => s.ShotId));
        string sample = string.Join(",", skipped.Take(3).Select(s => $"{s.ShotId}@gs{s.GlobalShot}"));
        App.LogError("RoundUpload",
            $"422 backstop tripped: same batch rejected {_consecutive422Count}x by /rounds/{serverRoundId}/shots; "
            + $"advancing cursor past {skipped.Count} of {tail.Count} shot(s) "
            + $"({(rejectedRows is not null ? "the rows the 422 named" : "the whole batch — the 422 named no rows")}) "
            + $"[sample: {sample}]; last response: {responseBody}");

        // The current revision is recorded for each skipped row, so a later revision of the same
        // shot is owed again.
        foreach (UploadShotRow row in skipped)
            _uploaded[row.ShotId] = row.Revision;
        ShotClaimRegistry.RecordClaimed(skippedIds);
        _last422Batch = null;
        _consecutive422Count = 0;
    }

    /// <summary>
    /// Handles both Retry-After forms: a delay in seconds, or an HTTP date turned into time from
    /// now. A date in the past gives a negative span, and no header gives null.
    /// </summary>
    internal static TimeSpan? ParseRetryAfter(HttpResponseMessage response)
    {
        RetryConditionHeaderValue? retryAfter = response.Headers.RetryAfter;
        if (retryAfter is null) return null;
        if (retryAfter.Delta.HasValue) return retryAfter.Delta.Value;
        if (retryAfter.Date.HasValue) return retryAfter.Date.Value.UtcDateTime - DateTime.UtcNow;
        return null;
    }

    /// <summary>The asserted guest id linked to a slot of the given round, if any.</summary>
    public int? LinkedGuestIdForSlot(string sourceRoundId, int? slot) =>
        slot is int s && _registry?.GuestFor(sourceRoundId, s) is { Asserted: true, GuestId: int guestId } ? guestId : null;

    /// <summary>
    /// Shots the registry has no guest for are sent as SlotGuest.Unknown.
    /// </summary>
    private SlotGuest GuestForSlot(string snapRoundId, int slot) =>
        _registry?.GuestFor(snapRoundId, slot) ?? SlotGuest.Unknown;

    /// <summary>
    /// Unhooks all three source events, detaches the source and drops it. A second call finds
    /// _source null and does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_source is not null)
        {
            _source.StateChanged   -= OnSnapshotChanged;
            _source.RoundCompleted -= OnRoundCompleted;
            _source.RoundLeft      -= OnRoundLeft;
            _source.Detach();
            _source = null;
        }
    }

    /// <summary>
    /// The kind compares ordinally and the shot id case-insensitively. For example, ("club-data",
    /// "AB12") and ("club-data", "ab12") are the same key, matching the comparer _pendingTags uses
    /// for shot ids.
    /// </summary>
    private sealed class SidecarKeyComparer : IEqualityComparer<(string, string)>
    {
        public static readonly SidecarKeyComparer Instance = new();

        public bool Equals((string, string) a, (string, string) b) =>
            string.Equals(a.Item1, b.Item1, StringComparison.Ordinal)
            && string.Equals(a.Item2, b.Item2, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The kind hashes with the default ordinal string hash and the shot id with the
        /// case-insensitive hash, so keys that Equals treats as equal get equal hashes.
        /// </summary>
        public int GetHashCode((string, string) k) =>
            HashCode.Combine(k.Item1, StringComparer.OrdinalIgnoreCase.GetHashCode(k.Item2));
    }
}
