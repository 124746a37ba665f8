using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GspTools.Core.Configuration;
using GspTools.Core.Models.Round;
using GspTools.Host;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// Uploads practice and driving-range sessions from GSPro as rows of the shared
/// <c>rounds</c> table. A session opens when GSPro shows practice or the driving range,
/// and closes when a real round starts, the mode or range epoch changes, GSPro exits or
/// returns to the menu, or nothing has been seen for the inactivity timeout.
/// </summary>
public sealed class PracticeSessionService : IDisposable
{
    /// <summary>First merged slot id for guests adopted while the practice session is live.</summary>
    public const int ExtraSlotBase = 100;

    private static readonly TimeSpan InactivityTimeout = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan TimerInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RotationGuardWindow = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan MaxRetryAfter = TimeSpan.FromMinutes(5);

    private readonly SubscriptionService _subscription;
    private readonly RoundGuestRegistry _registry;
    private readonly IGsProProcessMonitor _processMonitor;
    private readonly PracticeSelectionService? _selection;
    private readonly Timer _inactivityTimer;
    private readonly object _lock = new();
    private readonly OpeningKindLatch _openingKind = new();

    // Guarded by _lock.
    private IRoundSession? _session;
    private string? _sourceRoundId;
    private string? _kind;
    private int _gameTypeIndex;
    private int? _openingGameTypeIndex;
    private int? _simRoundId;
    private int _rangeLoadEpoch;
    // The range-exit latch: set when GSPro returns to the menu mid-session. The next session
    // may open on the same range epoch and round only once a row appears that was not live
    // at the exit. Tuple: (RangeLoadEpoch at exit, SimRoundId at exit, the row ids live then).
    private (int RangeLoadEpoch, int? SimRound, IReadOnlyCollection<string> FileIds)? _exitLatch;
    private int? _serverRoundId;
    private DateTime _lastSeenUtc;
    // GSPro's scene-log outcome (see GsProPaths.LastSceneLogDecision) — logged only when it changes.
    private string? _loggedSceneLogDecision;

    // Session-restart resume: the last-observed RoundExitEpoch, and whether this instance has
    // already been offered to resume a persisted session (only the first start attempt is).
    private int _roundExitEpoch;
    private bool _resumeChecked;
    private string? _persistedSignature;

    private IReadOnlyCollection<string> _lastFileIds = Array.Empty<string>();
    private string _courseSlug = "";
    private string _courseName = "";
    private readonly List<RoundPlayerSlot> _extraSlots = new();

    private int _tailInFlight;            // Interlocked guard so one tail POST is in flight at a time.
    // Rotation guard: a session that has never shown signs of life (no shot, no adopted guest)
    // may rotate at most MaxUnusedRotationsPerWindow times per RotationGuardWindow; further
    // rotations are suppressed and counted.
    private string? _blocked409SourceId;  // A 409 on this source id stops its uploads.
    private const int MaxUnusedRotationsPerWindow = 2;
    private readonly Queue<DateTime> _unusedRotationTimesUtc = new();
    private int _suppressedRotationCount;
    private string? _shotStateSourceId;   // The session shot-upload state spans.
    private readonly PracticeShotCursor _cursor = new();
    private readonly PracticeShotStamps _stamps = new();
    private bool _unstampedLogged;        // Logs the unstamped batch once per session.
    private bool _staleSuppressionLogged; // Logs the stale-set outcome once per session.
    private bool _shots409Blocked;        // A 409 on the shots POST for this session blocks its shot uploads.
    private HashSet<string>? _last422Batch;
    private int _consecutive422Count;
    private const int Max422RetriesOnSameBatch = 5;
    private const int ShotBatchCap = 500;
    private DateTime? _shotsRetryNotBeforeUtc;

    // Queued final upload: set while a plan pause refuses the session's completion POST,
    // so it can be attempted again once the pause lifts.
    private SessionUploadState? _heldFinal;

    // Set once the server reports this session's round settled (a response whose row status is
    // no longer in_progress). The shot tail is then no longer uploaded for that round.
    private string? _settledSourceId;

    // Single-flight + trailing-coalesce for the upload: while one upload runs, further
    // requests are folded into one more pass over a fresh capture.
    private bool _uploadInFlight;
    private bool _uploadPending;

    private sealed record SessionUploadState(
        string SourceRoundId,
        string Kind,
        int GameTypeIndex,
        int? OpeningGameTypeIndex,
        int? SimRoundId,
        string Status,
        int TotalShots,
        string CourseSlug,
        string CourseName,
        List<RoundPlayerSlot> Slots);

    public event EventHandler? SessionStarted;
    public event EventHandler? SlotsChanged;
    public event EventHandler? SessionEnded;

    public PracticeSessionService(
        SubscriptionService subscription,
        RoundGuestRegistry? registry = null,
        IGsProProcessMonitor? processMonitor = null,
        PracticeSelectionService? selection = null)
    {
        _subscription = subscription;
        _registry = registry;
        _processMonitor = processMonitor;
        if (_processMonitor != null)
        {
            _processMonitor.Stopped += OnGsProStopped;
        }
        _selection = selection;
        _inactivityTimer = new Timer(OnInactivityTick, null, TimerInterval, TimerInterval);
        if (_registry != null)
        {
            _registry.MappingsChanged += OnMappingsChanged;
        }
    }

    public bool IsActive { get { lock (_lock) return _sourceRoundId != null; } }

    public int? ServerRoundId
    {
        get
        {
            lock (_lock)
            {
                return _settledSourceId == null || _settledSourceId != _sourceRoundId
                    ? _serverRoundId
                    : null;
            }
        }
    }
    public string? SourceRoundId { get { lock (_lock) return _sourceRoundId; } }

    /// <summary>Current slot list: the session's extra slots, named after adopted guests where known.</summary>
    public IReadOnlyList<RoundPlayerSlot> CurrentSlots
    {
        get { lock (_lock) return BuildSlotsLocked(); }
    }

    public void Subscribe(IRoundSession session)
    {
        _session = session;
        _session.SnapshotChanged += OnSnapshotChanged;
        _session.EventOccurred += OnShotTaken;
        // Rows already in currentRound.dat at startup predate this launch and are treated as
        // already claimed, so no practice session uploads them.
        SeedPreexistingRowsAsync(session);
    }

    private async Task SeedPreexistingRowsAsync(IRoundSession session)
    {
        if (RecordingStandDown.Held)
        {
            return;
        }

        try
        {
            IReadOnlyList<NormalizedShot> shots =
                await session.Reader.GetShotsAsync(null, true, true, false).ConfigureAwait(false);
            lock (_lock)
            {
                // A session may have started during the await — its own first sight then seeded the cursor.
                if (_cursor.IsSeeded)
                {
                    return;
                }
                _cursor.SeedPreexisting(shots.Select(r => r.ShotId));
                ShotClaimRegistry.RecordClaimed(shots.Select(r => r.ShotId));
            }
            if (shots.Count > 0)
            {
                App.Log("Sources",
                    $"Practice: {shots.Count} currentRound.dat row(s) predate this app start — " +
                    "no practice or range session will upload or count them");
            }
        }
        catch (Exception ex)
        {
            App.Log("Sources",
                $"Practice: startup read of currentRound.dat failed ({ex.Message}) — the " +
                "first session seeds from its own first sight");
        }
    }

    /// <summary>Slot the session stamped at this shot's ShotTaken event; null if unstamped or practice inactive.</summary>
    public int? StampedPlayerSlot(string shotId)
    {
        if (string.IsNullOrEmpty(shotId)) return null;
        lock (_lock)
        {
            return _stamps.TryGet(shotId, out ShotStamp stamp) ? stamp.PlayerSlot : null;
        }
    }

    private void OnShotTaken(object? sender, RoundSessionEventArgs e)
    {
        try
        {
            // A real round exiting mid-session must not leave next-round shots stamped
            // with the practice selection.
            if (e.CustomEventType == "RoundExited")
            {
                OnRoundExited();
                return;
            }
            if (e.Event.Type != RoundEventType.ShotTaken)
            {
                return;
            }
            NormalizedShot? shot = e.Shot;
            if (shot == null || string.IsNullOrEmpty(shot.ShotId))
            {
                return;
            }
            PracticeSelection? captured = _selection?.Current;
            if (captured == null)
            {
                return;
            }
            // Stamp only shots of the session's confirmed sim round.
            lock (_lock)
            {
                if (_sourceRoundId == null)
                {
                    return;
                }
                if (_simRoundId != shot.RoundId)
                {
                    return;
                }
                _stamps.Record(shot.ShotId, BuildStamp(captured, BuildSlotsLocked()));
            }
        }
        catch (Exception ex)
        {
            App.Log("Sources", $"Practice shot stamp failed: {ex.Message}");
        }
    }

    private void OnSnapshotChanged(object? sender, RoundSnapshot? snapshot)
    {
        string? decision = GsProPaths.LastSceneLogDecision;
        if (decision != null && decision != _loggedSceneLogDecision)
        {
            _loggedSceneLogDecision = decision;
            App.Log("Sources",
                $"GSPro scene log resolved: {decision} — pre-shot range detection reads this file");
        }

        if (snapshot == null)
        {
            return;
        }

        // Require a live GSPro process before any snapshot-driven session.
        if (_processMonitor != null && !_processMonitor.IsRunning)
        {
            return;
        }

        if (!snapshot.IsPractice && !snapshot.IsDrivingRange)
        {
            lock (_lock) { _exitLatch = null; }  // nothing to honor: GSPro has left practice
            // A real round has started while we practiced.
            CloseSession(PracticeCloseReason.RealRoundStarted);
            return;
        }

        // The range-exit latch: on the same range epoch and round as at the exit, a session
        // may open only once a row appears that was not live at the exit.
        lock (_lock)
        {
            if (_exitLatch is (int latchEpoch, var latchRound, var latchIds) latch
                && _sourceRoundId == null
                && latchEpoch == snapshot.RangeLoadEpoch
                && latchRound == snapshot.RoundId)
            {
                string? novel = snapshot.ShotIds.FirstOrDefault(id => !latch.FileIds.Contains(id));
                if (novel == null)
                {
                    return;  // no new row: the remembered set stands
                }
                App.Log("Sources",
                    $"Practice: a new shot row ({novel}) with no range entry in GSPro's scene " +
                    "log since the last session ended; opening a session on it");
            }
            _exitLatch = null;
        }

        string kind = snapshot.IsDrivingRange ? "driving_range" : "practice";
        bool sessionStarted = false;
        bool slotsGrew = false;
        SessionUploadState? closeFromBefore = null;   // committed outside the lock
        lock (_lock)
        {
            // A new RangeLoadEpoch at the same kind is a fresh range session.
            bool epochRotatedInRange = kind == "driving_range"
                && _sourceRoundId != null
                && _kind == kind
                && snapshot.RangeLoadEpoch != _rangeLoadEpoch;
            // Rotation suppression for a session that has never been used.
            if (_sourceRoundId != null && (_kind != kind || epochRotatedInRange)
                && ShouldSuppressRotationLocked(kind, snapshot.RangeLoadEpoch))
            {
                _kind = kind;   // live kind tracks truth; the session identity stands
            }
            else if (_sourceRoundId == null || _kind != kind || epochRotatedInRange)
            {
                if (_sourceRoundId != null)
                {
                    CloseSessionLocked(epochRotatedInRange
                        ? "range re-entered"
                        : $"mode changed to {kind}");
                }
                // The first start attempt of this instance may resume a persisted session.
                if (_resumeChecked
                    || !TryResumePersistedLocked(kind, snapshot, out closeFromBefore))
                {
                    StartSessionLocked(kind, snapshot.ShotCount ?? 0, snapshot.ShotIds);
                    sessionStarted = true;
                }
            }

            _rangeLoadEpoch = snapshot.RangeLoadEpoch;
            _roundExitEpoch = snapshot.RoundExitEpoch;
            _gameTypeIndex = snapshot.GameTypeIndex;
            _openingGameTypeIndex = _openingKind.Observe(_sourceRoundId!, snapshot.GameTypeIndex);
            _simRoundId = snapshot.RoundId;
            _lastSeenUtc = DateTime.UtcNow;

            _cursor.ObserveShotCount(snapshot.ShotCount ?? 0, snapshot.ShotIds);
            if (!string.IsNullOrEmpty(snapshot.Course))
            {
                _courseSlug = snapshot.Course!.ToLowerInvariant();
            }
            if (!string.IsNullOrEmpty(snapshot.CourseName))
            {
                _courseName = snapshot.CourseName!;
            }

            slotsGrew = EnsureOpenSlotLocked();
            _lastFileIds = snapshot.ShotIds;
            PersistSessionLocked();
        }

        if (closeFromBefore is not null)
        {
            _ = CompleteWithHoldAsync(closeFromBefore);
        }
        if (sessionStarted)
        {
            App.Log("RoundStart", $"Practice session started: {SourceRoundId} ({kind})");
            try { SessionStarted?.Invoke(this, EventArgs.Empty); } catch { }
        }
        else if (slotsGrew)
        {
            try { SlotsChanged?.Invoke(this, EventArgs.Empty); } catch { }
        }

        ScheduleUpload();
    }

    /// <summary>
    /// Whether a proposed rotation of an unused session should be suppressed rather than
    /// acted on. Requires holding the lock. A session that has a shot or an adopted guest
    /// always rotates.
    /// </summary>
    private bool ShouldSuppressRotationLocked(string newKind, int newEpoch)
    {
        bool adopted = _registry != null && _registry.CurrentRoundId == _sourceRoundId &&
                       _registry.GetAllGuestIds().Count > 0;
        if (_cursor.TotalShots > 0 || adopted)
        {
            return false;   // the session has lived; its signals close it honestly
        }

        DateTime now = DateTime.UtcNow;
        while (_unusedRotationTimesUtc.Count > 0 &&
               now - _unusedRotationTimesUtc.Peek() > RotationGuardWindow)
        {
            _unusedRotationTimesUtc.Dequeue();
        }
        bool tripped = _unusedRotationTimesUtc.Count >= MaxUnusedRotationsPerWindow;
        _unusedRotationTimesUtc.Enqueue(now);
        if (tripped)
        {
            _suppressedRotationCount++;
            // One line for the first suppression and every ExtraSlotBase-th after it.
            if (_suppressedRotationCount == 1 || _suppressedRotationCount % ExtraSlotBase == 0)
            {
                App.LogError("RoundUpload",
                    $"Practice session rotation suppressed (x{_suppressedRotationCount}): keeping " +
                    $"{_sourceRoundId} — trigger kind {_kind}->{newKind}, epoch {_rangeLoadEpoch}->{newEpoch}; " +
                    "an unused session tried to rotate 3+ times in 10 min (flapping range/kind signal)");
            }
        }
        return tripped;
    }

    /// <summary>
    /// The restart-resume decision, called at most once per instance. Requires holding the
    /// lock. When the persisted session is over and still has something to report, its final
    /// upload is returned in <paramref name="closeFromBefore"/> for the caller to commit
    /// outside the lock.
    /// </summary>
    private bool TryResumePersistedLocked(
        string kind,
        RoundSnapshot snapshot,
        out SessionUploadState? closeFromBefore)
    {
        _resumeChecked = true;
        closeFromBefore = null;

        PracticeSessionStore.Record? loaded = PracticeSessionStore.Load();
        (PracticeResumeAction action, string? reason) =
            PracticeResumeRules.Decide(loaded, kind, snapshot.RangeLoadEpoch, snapshot.RoundExitEpoch, DateTime.UtcNow, InactivityTimeout);

        switch (action)
        {
            case PracticeResumeAction.Continue:
                ResumeSessionLocked(loaded!, snapshot);
                App.LogAlways("Sources",
                    $"Practice session {loaded!.SourceRoundId} continued from before this start ({reason}); " +
                    $"server round {loaded.ServerRoundId?.ToString() ?? "pending"}, total_shots={loaded.TotalShots}");
                return true;
            case PracticeResumeAction.CloseThenStart:
                PracticeSessionStore.Clear();
                bool hasSlots = loaded!.Slots.Count > 0;
                if (PracticeCloseRules.Decide(
                        PracticeCloseReason.InactivityTimeout, loaded.ServerRoundId.HasValue,
                        loaded.TotalShots, hasSlots) == PracticeFinalUpload.Upload)
                {
                    closeFromBefore = new SessionUploadState(
                        loaded.SourceRoundId, loaded.Kind, loaded.GameTypeIndex,
                        loaded.OpeningGameTypeIndex, loaded.SimRoundId,
                        "complete", loaded.TotalShots,
                        loaded.CourseSlug, loaded.CourseName,
                        loaded.Slots.Select(s => new RoundPlayerSlot(s.Slot, s.Name)).ToList());
                }
                App.LogAlways("Sources",
                    $"Practice session {loaded!.SourceRoundId} from before this start is over " +
                    $"({reason}) — {(closeFromBefore is not null ? "closing it complete" : "nothing to report")}; " +
                    "starting a new one");
                return false;
            default:
                return false;
        }
    }

    // Requires holding _lock. Rebuilds the session from the durable record under its
    // recorded identity.
    private void ResumeSessionLocked(PracticeSessionStore.Record record, RoundSnapshot snapshot)
    {
        _sourceRoundId = record.SourceRoundId;
        _suppressedRotationCount = 0;
        _kind = record.Kind;
        _simRoundId = record.SimRoundId;
        _serverRoundId = record.ServerRoundId;
        _blocked409SourceId = null;
        _settledSourceId = null;
        _shotStateSourceId = _sourceRoundId;
        _cursor.Import(new PracticeShotCursor.CursorState(
            record.Cursor.Preexisting,
            record.Cursor.Acked,
            record.Cursor.Seq,
            record.Cursor.LastRaw,
            record.Cursor.Banked,
            record.Cursor.StaleBaseline));
        if (record.OpeningGameTypeIndex is int openingGameTypeIndex)
        {
            _openingKind.Seed(_sourceRoundId, openingGameTypeIndex);
        }
        _staleSuppressionLogged = false;
        _unstampedLogged = false;
        _shots409Blocked = false;
        _last422Batch = null;
        _consecutive422Count = 0;
        _courseSlug = record.CourseSlug;
        _courseName = record.CourseName;
        _extraSlots.Clear();
        for (int n = 0; n < record.ExtraSlotCount; n++)
        {
            _extraSlots.Add(new RoundPlayerSlot(ExtraSlotBase + n, $"Guest {n + 1}"));
        }
        _registry?.BeginRound(_sourceRoundId);
    }

    // Requires holding _lock. Saves only when the signature of the persisted state changes.
    private void PersistSessionLocked()
    {
        if (_sourceRoundId is null)
        {
            return;
        }
        string signature =
            $"{_sourceRoundId}|{_serverRoundId}|{_rangeLoadEpoch}|{_roundExitEpoch}|{_cursor.AckedCount}|" +
            $"{_cursor.TotalShots}|{_extraSlots.Count}|{_lastSeenUtc:yyyyMMddHHmm}";
        if (signature == _persistedSignature)
        {
            return;
        }
        _persistedSignature = signature;
        PracticeShotCursor.CursorState state = _cursor.Export(_lastFileIds);
        PracticeSessionStore.Save(new PracticeSessionStore.Record
        {
            SourceRoundId = _sourceRoundId!,
            Kind = _kind ?? "",
            GameTypeIndex = _gameTypeIndex,
            OpeningGameTypeIndex = _openingGameTypeIndex,
            SimRoundId = _simRoundId,
            ServerRoundId = _serverRoundId,
            RangeLoadEpoch = _rangeLoadEpoch,
            RoundExitEpoch = _roundExitEpoch,
            CourseSlug = _courseSlug,
            CourseName = _courseName,
            Slots = BuildSlotsLocked()
                .Select(s => new PracticeSessionStore.SlotRecord { Slot = s.Slot, Name = s.Name })
                .ToList(),
            ExtraSlotCount = _extraSlots.Count,
            TotalShots = _cursor.TotalShots,
            LastSeenUtc = _lastSeenUtc,
            Cursor = new PracticeSessionStore.CursorRecord
            {
                Preexisting = state.Preexisting,
                Acked = state.Acked,
                Seq = state.Seq,
                LastRaw = state.LastRaw,
                Banked = state.Banked,
                StaleBaseline = state.StaleBaseline,
            },
        });
    }

    // Requires holding _lock. Opens a new session under a fresh identity; rows already
    // present when it opens are seeded into the cursor and not counted as its shots.
    private void StartSessionLocked(
        string kind,
        int lingeringShotCount,
        IReadOnlyCollection<string> lingeringShotIds)
    {
        string prefix = kind == "driving_range" ? "range" : "practice";
        _sourceRoundId = $"{prefix}-{Guid.NewGuid():N}";
        _suppressedRotationCount = 0;
        _kind = kind;
        _simRoundId = null;                 // Confirmed by the first matching snapshot.
        _serverRoundId = null;
        _blocked409SourceId = null;
        _settledSourceId = null;
        _shotStateSourceId = _sourceRoundId;
        _cursor.BeginSession(lingeringShotCount, lingeringShotIds);
        // Per-session stamping and upload state resets at every session birth.
        _staleSuppressionLogged = false;
        _unstampedLogged = false;
        _shots409Blocked = false;
        _last422Batch = null;
        _consecutive422Count = 0;
        _courseSlug = "";
        _courseName = "";
        _extraSlots.Clear();
        EnsureOpenSlotLocked();
        _registry?.BeginRound(_sourceRoundId);
    }

    /// <summary>
    /// Ensures the session has slots up to the highest adopted guest slot and always one
    /// slot not taken by an adopted guest. Returns whether a slot was added. Requires
    /// holding the lock.
    /// </summary>
    private bool EnsureOpenSlotLocked()
    {
        if (_registry == null)
        {
            return false;
        }
        bool added = false;
        if (_registry.CurrentRoundId == _sourceRoundId)
        {
            int highest = _registry.Snapshot().Keys
                .Where(s => s >= ExtraSlotBase)
                .DefaultIfEmpty(ExtraSlotBase - 1)
                .Max();
            while (ExtraSlotBase + _extraSlots.Count <= highest)
            {
                _extraSlots.Add(new RoundPlayerSlot(ExtraSlotBase + _extraSlots.Count,
                    $"Guest {_extraSlots.Count + 1}"));
                added = true;
            }
        }
        List<RoundPlayerSlot> slots = BuildSlotsLocked();
        bool hasOpenSlot = slots.Count > 0 && slots.Any(s => !_registry.TryGetGuest(s.Slot, out _));
        if (hasOpenSlot)
        {
            return added;
        }
        _extraSlots.Add(new RoundPlayerSlot(ExtraSlotBase + _extraSlots.Count,
            $"Guest {_extraSlots.Count + 1}"));
        return true;
    }

    // Requires holding _lock. The extra slots, each named after its adopted guest when known.
    private List<RoundPlayerSlot> BuildSlotsLocked()
    {
        List<RoundPlayerSlot> slots = new();
        foreach (RoundPlayerSlot slot in _extraSlots)
        {
            if (_registry != null && _registry.TryGetGuest(slot.Slot, out Models.GuestInfo info) &&
                !string.IsNullOrWhiteSpace(info.Name))
            {
                slots.Add(slot with { Name = info.Name });
            }
            else
            {
                slots.Add(slot);
            }
        }

        return slots;
    }

    private void OnMappingsChanged(object? sender, EventArgs e)
    {
        bool grew;
        lock (_lock)
        {
            if (_sourceRoundId == null || _registry?.CurrentRoundId != _sourceRoundId)
            {
                return;
            }
            grew = EnsureOpenSlotLocked();
        }

        if (grew)
        {
            try { SlotsChanged?.Invoke(this, EventArgs.Empty); } catch { }
        }

        ScheduleUpload();
    }

    /// <summary>
    /// GSPro itself went away: the session ends with its own reason, and the exit latch is
    /// forgotten.
    /// </summary>
    private void OnGsProStopped(object? sender, EventArgs e)
    {
        lock (_lock) { _exitLatch = null; }   // GSPro is gone: nothing left for it to honor
        CloseSession(PracticeCloseReason.GsProExited);
    }

    private void OnRoundExited()
    {
        // GSPro returned to the main menu mid-session: remember what was live at the exit so
        // the next session can only open on rows GSPro could not have struck before.
        bool hadSession;
        lock (_lock)
        {
            hadSession = _sourceRoundId != null;
            if (hadSession)
            {
                _exitLatch = (_rangeLoadEpoch, _simRoundId, _lastFileIds.ToHashSet());
            }
        }
        if (hadSession)
        {
            CloseSession(PracticeCloseReason.ReturnedToMenu);
        }
    }

    private void OnInactivityTick(object? state)
    {
        bool idle;
        lock (_lock)
        {
            idle = _sourceRoundId != null && DateTime.UtcNow - _lastSeenUtc > InactivityTimeout;
        }
        if (idle)
        {
            CloseSession(PracticeCloseReason.InactivityTimeout);
        }
    }

    // ---- outcome --------------------------------------------------------------------------

    private void CloseSession(PracticeCloseReason reason)
    {
        SessionUploadState? final = null;     // committed outside the lock
        bool closed = false;
        lock (_lock)
        {
            if (_sourceRoundId != null)
            {
                closed = true;
                final = PrepareCloseLocked(reason);
            }
        }
        if (closed)
        {
            try { SessionEnded?.Invoke(this, EventArgs.Empty); } catch { }
        }
        if (final != null)
        {
            _ = CompleteWithHoldAsync(final);
        }
    }

    // Requires holding _lock. Returns the final-upload state to commit, or null.
    private SessionUploadState? PrepareCloseLocked(PracticeCloseReason reason)
    {
        string why = PracticeCloseRules.Describe(reason);
        int shots = _cursor.TotalShots;
        bool adopted = _registry != null && _registry.CurrentRoundId == _sourceRoundId &&
                       _registry.GetAllGuestIds().Count > 0;
        switch (PracticeCloseRules.Decide(reason, _serverRoundId != null, shots, adopted))
        {
            // No shots, no server round, no roster: unreported by design.
            case PracticeFinalUpload.SkipNothingToReport:
                CloseSessionLocked($"{why}; no shots and no server round — final upload skipped");
                return null;
            // Handover target that was never used: a POST would create a 0-shot complete row.
            case PracticeFinalUpload.SkipHandoverUnused:
                CloseSessionLocked($"{why}; unused session handed over — final upload skipped so " +
                    "a phantom-deleted row is not re-created as a 0-shot complete round");
                return null;
            default:
                SessionUploadState complete = CaptureUploadStateLocked("complete");
                CloseSessionLocked(why);
                return complete;
        }
    }

    // Requires holding _lock.
    private void CloseSessionLocked(string reason)
    {
        App.Log("RoundUpload",
            $"Practice session {_sourceRoundId} closed ({reason}), total_shots={_cursor.TotalShots}");
        if (_registry != null && _registry.CurrentRoundId == _sourceRoundId)
        {
            _registry.EndRound();
        }
        _sourceRoundId = null;
        _kind = null;
        _openingGameTypeIndex = null;
        _simRoundId = null;
        _serverRoundId = null;
        _blocked409SourceId = null;
        _settledSourceId = null;
        _extraSlots.Clear();
        _persistedSignature = null;
        PracticeSessionStore.Clear();
    }

    // Requires holding _lock.
    private SessionUploadState CaptureUploadStateLocked(string status) =>
        new(_sourceRoundId!, _kind!, _gameTypeIndex, _openingGameTypeIndex, _simRoundId,
            status, _cursor.TotalShots,
            _courseSlug, _courseName, BuildSlotsLocked());

    // Serialized runner: the one upload in flight completes, then any notifications that
    // arrived meanwhile are folded into one more pass over a fresh capture.
    private void ScheduleUpload()
    {
        SessionUploadState state;
        lock (_lock)
        {
            if (_sourceRoundId == null)
            {
                return;
            }
            if (_uploadInFlight)
            {
                _uploadPending = true;
                return;
            }
            _uploadInFlight = true;
            state = CaptureUploadStateLocked("in_progress");
        }

        _ = RunUploadsAsync(state);
    }

    private async Task RunUploadsAsync(SessionUploadState state)
    {
        for (;;)
        {
            await UploadAsync(state);
            lock (_lock)
            {
                if (!_uploadPending || _sourceRoundId == null)
                {
                    _uploadInFlight = false;
                    return;
                }
                _uploadPending = false;
                state = CaptureUploadStateLocked("in_progress");
            }
        }
    }

    private async Task<bool> UploadAsync(SessionUploadState s)
    {
        if (!_subscription.IsSubscriptionEnrolled)
        {
            return false;
        }
        // A plan pause refuses the round POST: skip the attempt rather than send
        // what the server will refuse.
        if (PlanGateService.IsPaused(out _))
        {
            return false;
        }
        lock (_lock)
        {
            if (_blocked409SourceId == s.SourceRoundId)
            {
                return false; // The server refused this session's round for good; a re-upsert would fail again.
            }
        }

        try
        {
            Dictionary<string, object?> body = new Dictionary<string, object?>
            {
                ["hardware_id"] = SubscriptionService.GetHardwareId(),
                ["source"] = "gspro",
                ["source_round_id"] = s.SourceRoundId,
                ["kind"] = s.Kind,
                ["game_type"] = RoundKindWire.Label(s.GameTypeIndex),
                ["game_type_index"] = s.GameTypeIndex,
                ["opening_game_type_index"] = s.OpeningGameTypeIndex,
                ["is_stroke_scored"] = RoundKinds.IsStrokeScored(s.GameTypeIndex),
                ["status"] = s.Status,
                ["total_shots"] = s.TotalShots,
            };
            if (!string.IsNullOrEmpty(s.CourseSlug))
            {
                body["course_slug"] = s.CourseSlug;
            }
            if (!string.IsNullOrEmpty(s.CourseName))
            {
                body["course_name"] = s.CourseName;
            }

            List<Dictionary<string, object?>> playerList = new();
            foreach (RoundPlayerSlot p in s.Slots)
            {
                Dictionary<string, object?> entry = new Dictionary<string, object?>
                {
                    ["id"] = p.Slot,
                    ["name"] = p.Name,
                };
                SlotGuest guest = _registry?.GuestFor(s.SourceRoundId, p.Slot) ?? SlotGuest.Unknown;
                guest.WriteTo(entry);
                playerList.Add(entry);
            }
            body["players"] = playerList;

            string payload = JsonSerializer.Serialize(body);
            using StringContent content = new(payload, Encoding.UTF8, "application/json");
            using HttpClient http = _subscription.CreateClient();
            HttpResponseMessage response = await http.PostAsync($"{_subscription.ApiBaseUrl}/api/rounds", content).ConfigureAwait(false);
            string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                PlanGateService.NotifyDenied((int)response.StatusCode, responseBody);
                if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    lock (_lock)
                    {
                        _blocked409SourceId = s.SourceRoundId; // The server settled this session's round; stop re-POSTing it.
                    }
                }

                if (response.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
                {
                    // 422 = validation reject: permanent for this session, like 409.
                    lock (_lock)
                    {
                        _blocked409SourceId = s.SourceRoundId;
                    }
                }

                App.LogError("RoundUpload",
                    $"Practice round POST failed ({s.SourceRoundId}): HTTP {(int)response.StatusCode}: {responseBody}");
                return false;
            }
            PlanGateService.NotifySuccess();

            using JsonDocument doc = JsonDocument.Parse(responseBody);
            JsonElement round = doc.RootElement.GetProperty("round");
            int serverId = round.GetProperty("id").GetInt32();

            // An in_progress upsert answered with a row that is no longer in_progress means the
            // server has settled this session's round: the shot tail is suspended for it.
            bool settled = round.TryGetProperty("status", out JsonElement statusEl) &&
                statusEl.ValueKind == JsonValueKind.String &&
                statusEl.GetString() is { } rowStatus && rowStatus != "in_progress" &&
                s.Status == "in_progress";
            if (settled)
            {
                bool firstReport;
                lock (_lock)
                {
                    firstReport = _settledSourceId != s.SourceRoundId;
                    _settledSourceId = s.SourceRoundId;
                }
                if (firstReport)
                {
                    App.LogError("RoundUpload",
                        $"Practice round {serverId} ({s.SourceRoundId}) reports status '{statusEl.GetString()}' while " +
                        "the session is still live — settled server-side; shot tail suspended, captures route to orphan");
                }
            }

            lock (_lock)
            {
                if (_sourceRoundId == s.SourceRoundId)
                {
                    _serverRoundId = serverId;
                }
            }
            App.Log("RoundUpload", $"Practice round upserted: server={serverId} {s.SourceRoundId} status={s.Status} total_shots={s.TotalShots}");

            if (!settled)
            {
                await UploadShotsTailAsync(serverId, s).ConfigureAwait(false);
            }
            return true;
        }
        catch (Exception ex)
        {
            PlanGateService.NotifyFailure(ex);
            App.Log("RoundUpload", $"Practice round POST failed ({s.SourceRoundId}): {ex.Message}");
            return false;
        }
    }

    // Uploads the final state; a completion refused by a plan pause is held for RetryPendingUploads.
    private async Task CompleteWithHoldAsync(SessionUploadState final)
    {
        if (await UploadAsync(final).ConfigureAwait(false))
        {
            // Completed — release the retry state only if it still refers to
            // this session (a newer session may have captured a fresh one).
            lock (_lock)
            {
                if (ReferenceEquals(_heldFinal, final))
                {
                    _heldFinal = null;
                }
            }
            return;
        }

        if (!PlanGateService.IsPaused(out string pausedReason))
        {
            return;
        }

        lock (_lock)
        {
            _heldFinal = final;
        }
        App.Log("RoundUpload",
            $"Practice session {final.SourceRoundId} completion held ({final.TotalShots} shots) — {pausedReason}");
    }

    /// <summary>
    /// Retries a session completion that a plan pause held back, once the pause has lifted;
    /// no-op otherwise.
    /// </summary>
    public void RetryPendingUploads()
    {
        SessionUploadState? pending;
        lock (_lock)
        {
            pending = _heldFinal;
        }
        if (pending == null)
        {
            return;
        }
        if (PlanGateService.IsPaused(out _))
        {
            return;
        }

        // CompleteWithHoldAsync re-checks the plan and re-holds if a pause appeared meanwhile.
        _ = CompleteWithHoldAsync(pending);
    }

    /// <summary>
    /// Uploads the session's forwardable shots that the server has not acknowledged yet,
    /// in batches of at most <see cref="ShotBatchCap"/>.
    /// </summary>
    private async Task UploadShotsTailAsync(int serverRoundId, SessionUploadState s)
    {
        IRoundSession? session = _session;
        if (session == null)
        {
            return;
        }

        if (RecordingStandDown.Held)
        {
            return;
        }

        // A 429-throttled tail backs off until the server's retry time.
        if (_shotsRetryNotBeforeUtc is DateTime notBefore && DateTime.UtcNow < notBefore)
        {
            return;
        }
        _shotsRetryNotBeforeUtc = null;

        lock (_lock)
        {
            if (_shotStateSourceId != s.SourceRoundId)
            {
                return;
            }
            if (_shots409Blocked)
            {
                return;
            }
        }

        // One tail in flight at a time: a slow POST must not let the next event start a
        // second tail that would double-upload rows.
        if (Interlocked.Exchange(ref _tailInFlight, 1) == 1)
        {
            return;
        }
        try
        {
            IReadOnlyList<NormalizedShot> forwardable;
            try
            {
                forwardable = await session.GetForwardableShotsAsync(true, true, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                App.Log("RoundUpload", $"Practice shot fetch failed ({s.SourceRoundId}): {ex.Message}");
                return;
            }

            List<NormalizedShot> batch;
            lock (_lock)
            {
                if (_shotStateSourceId != s.SourceRoundId)
                {
                    return;
                }
                List<NormalizedShot> sessionRows = SelectSessionRows(forwardable, s.SimRoundId);
                var (picked, staleHidden, preSessionHidden) = _cursor.SelectTail(
                    sessionRows.Select(sh => sh.ShotId).ToList());
                if (!_staleSuppressionLogged)
                {
                    if (staleHidden > 0)
                    {
                        App.Log("Sources",
                            $"Practice session {s.SourceRoundId}: {staleHidden} stale acked row(s) " +
                            "from a prior session suppressed from re-upload");
                    }
                    if (preSessionHidden > 0)
                    {
                        App.Log("Sources",
                            $"Practice session {s.SourceRoundId}: {preSessionHidden} row(s) older than this app start " +
                            "left out (GSPro's earlier range history, never this session's)");
                    }
                    _staleSuppressionLogged = true;
                }
                HashSet<string> tailSet = new(picked);
                batch = sessionRows.Where(sh => tailSet.Contains(sh.ShotId)).ToList();
            }

            if (batch.Count == 0)
            {
                return;
            }

            // A backlog can exceed ShotBatchCap; send it in consecutive batches and stop
            // at the first one that fails.
            foreach (NormalizedShot[] shots in batch.Chunk(ShotBatchCap))
            {
                if (!await UploadShotBatchAsync(serverRoundId, s, shots.ToList()).ConfigureAwait(false))
                {
                    return;
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _tailInFlight, 0);
        }
    }

    /// <summary>
    /// Stamp for a shot from the current practice selection: the selected player slot when
    /// the session has it, and the selected club's key, label and wire category.
    /// </summary>
    public static ShotStamp BuildStamp(PracticeSelection selection, IReadOnlyList<RoundPlayerSlot> slots)
    {
        int? playerSlot = selection.PlayerSlot is int slot && slots.Any(p => p.Slot == slot)
            ? slot
            : null;
        Models.ClubDefinition? club = selection.Club;
        return new ShotStamp(
            playerSlot,
            club?.Key,
            club?.Label,
            club != null ? Models.ClubCatalog.WireValue(club.Category) : null);
    }

    /// <summary>The shots of the session's sim round that carry a shot id; none until the round is known.</summary>
    public static List<NormalizedShot> SelectSessionRows(IReadOnlyList<NormalizedShot> allShots, int? simRoundId)
    {
        if (simRoundId is not int roundId)
        {
            return new List<NormalizedShot>();
        }
        return allShots
            .Where(sh => sh.RoundId == roundId && !string.IsNullOrEmpty(sh.ShotId))
            .ToList();
    }

    /// <summary>Hole number uploaded for a shot: 0 on the driving range, else the shot's hole clamped to 0..18.</summary>
    public static int HoleFor(string kind, NormalizedShot shot)
    {
        if (kind == "driving_range")
        {
            return 0;
        }
        return Math.Clamp(shot.Hole, 0, 18);
    }

    private async Task<bool> UploadShotBatchAsync(
        int serverRoundId,
        SessionUploadState s,
        List<NormalizedShot> batch)
    {
        try
        {
            List<Dictionary<string, object?>> shotList = new(batch.Count);
            int unstamped = 0;
            lock (_lock)
            {
                foreach (NormalizedShot sh in batch)
                {
                    Dictionary<string, object?> entry = GspShotMapper.BuildShotBody(sh, 0);
                    entry["source_round_id"] = s.SourceRoundId;
                    entry["hole"] = HoleFor(s.Kind, sh);
                    entry["hole_shot"] = _cursor.SeqFor(sh.ShotId, sh.GlobalShot);
                    if (!_stamps.TryGet(sh.ShotId, out ShotStamp stamp))
                    {
                        unstamped++;
                    }
                    // The stamp carries the selection at the time of the shot.
                    entry["player_slot"] = stamp.PlayerSlot;
                    if (stamp.ClubKey != null)
                    {
                        entry["club_key"] = stamp.ClubKey;
                        entry["club_label"] = stamp.ClubLabel;
                        entry["club_category"] = stamp.ClubCategory;
                    }
                    shotList.Add(entry);
                }
            }

            if (unstamped > 0)
            {
                bool firstReport;
                lock (_lock)
                {
                    firstReport = !_unstampedLogged;
                    _unstampedLogged = true;
                }
                if (firstReport)
                {
                    App.Log(
                        "Sources",
                        $"Practice session {s.SourceRoundId}: {unstamped} row(s) in this batch had no chip " +
                        "selection stamped — uploading them with no club and no player (expected for rows " +
                        "adopted from before the session attached; on a row struck DURING the session it " +
                        "means no ShotTaken event reached the stamper)");
                }
            }

            string payload = JsonSerializer.Serialize(new Dictionary<string, object?> { ["shots"] = shotList });
            using StringContent content = new(payload, Encoding.UTF8, "application/json");
            using HttpClient http = _subscription.CreateClient();
            HttpResponseMessage response = await http.PostAsync(
                $"{_subscription.ApiBaseUrl}/api/rounds/{serverRoundId}/shots",
                content).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                int status = (int)response.StatusCode;
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (status == 409)
                {
                    lock (_lock)
                    {
                        _shots409Blocked = true; // The server settled this session's round; stop uploading its shots.
                    }
                    App.Log("RoundUpload",
                        $"Practice shots POST 409 for {s.SourceRoundId} — dropping this session's remaining tail");
                    return false;
                }

                if (status == 429)
                {
                    TimeSpan wait = RoundUploadService.ParseRetryAfter(response) ?? TimeSpan.FromSeconds(30);
                    if (wait > MaxRetryAfter)
                    {
                        wait = MaxRetryAfter;
                    }
                    if (wait < TimeSpan.Zero)
                    {
                        wait = TimeSpan.Zero;
                    }
                    _shotsRetryNotBeforeUtc = DateTime.UtcNow + wait;
                    App.Log(
                        "RoundUpload",
                        $"Practice shots POST rate-limited (HTTP 429); backing off {wait.TotalSeconds:F0}s"
                    );
                    return false;
                }

                if (status == 422)
                {
                    App.LogError(
                        "RoundUpload",
                        $"Practice shots POST failed ({s.SourceRoundId}): HTTP 422: {body}"
                    );
                    Handle422Backstop(batch, serverRoundId, body);
                    return false;
                }

                App.LogError("RoundUpload",
                    $"Practice shots POST failed ({s.SourceRoundId}): HTTP {status}: {body}");
                PlanGateService.NotifyDenied(status, body);
                if (status == 404 && !PlanGateService.IsRouterNotFound(404, body))
                {
                    // The server round no longer exists: clear the id so the next upsert
                    // resolves a new one.
                    lock (_lock)
                    {
                        if (_sourceRoundId == s.SourceRoundId && _serverRoundId == serverRoundId)
                        {
                            _serverRoundId = null;
                            App.LogError("RoundUpload",
                                $"Practice shots POST returned 404 for {s.SourceRoundId} — server round {serverRoundId} no longer exists; clearing the id so the next upsert re-resolves it");
                        }
                    }
                }
                return false;
            }

            bool ackedBounded;
            lock (_lock)
            {
                ackedBounded = _cursor.RecordAcked(batch.Select(sh => sh.ShotId));
                ShotClaimRegistry.RecordClaimed(batch.Select(sh => sh.ShotId));
                _last422Batch = null;
                _consecutive422Count = 0;
            }

            if (ackedBounded)
            {
                App.LogError(
                    "RoundUpload",
                    "Practice acked-shot set hit 100000 entries and was " +
                    "cleared — lingering rows may re-upload once (server stamps duplicate_of_round_id " +
                    "and hides them)");
            }

            List<string> clubsSent = batch
                .Select(sh => _stamps.TryGet(sh.ShotId, out ShotStamp stamp) && stamp.ClubKey != null ? stamp.ClubKey : "—")
                .ToList();
            App.Log("RoundUpload",
                $"Practice shots uploaded: {batch.Count} row(s) → round {serverRoundId} ({s.SourceRoundId}); " +
                $"clubs sent: {string.Join(", ", clubsSent)}");
            return true;
        }
        catch (Exception ex)
        {
            PlanGateService.NotifyFailure(ex);
            App.Log("RoundUpload", $"Practice shots POST failed ({s.SourceRoundId}): {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Counts consecutive 422 rejections of the same batch. After
    /// <see cref="Max422RetriesOnSameBatch"/> of them the batch is marked poisoned in the
    /// cursor and claimed, so the tail can advance past it.
    /// </summary>
    /// <param name="batch">The rejected batch, in POST order.</param>
    /// <param name="serverRoundId">The server round the rejected POST named.</param>
    /// <param name="responseBody">The service's 422 response body, verbatim.</param>
    private void Handle422Backstop(List<NormalizedShot> batch, int serverRoundId, string responseBody)
    {
        HashSet<string> ids = new(batch.Select(sh => sh.ShotId));
        lock (_lock)
        {
            if (_last422Batch != null && _last422Batch.SetEquals(ids))
            {
                _consecutive422Count++;
            }
            else
            {
                _last422Batch = ids;
                _consecutive422Count = 1;
            }
            if (_consecutive422Count < Max422RetriesOnSameBatch)
            {
                return;
            }
            App.LogError(
                "RoundUpload",
                $"Practice 422 backstop tripped: same batch rejected {_consecutive422Count}x by " +
                $"/rounds/{serverRoundId}/shots (source_round_id={_shotStateSourceId}); " +
                $"advancing cursor past {batch.Count} shot(s); last response: {responseBody}");
            _cursor.MarkPoisoned(ids);
            ShotClaimRegistry.RecordClaimed(ids);
            _last422Batch = null;
            _consecutive422Count = 0;
        }
    }

    public void Dispose()
    {
        _inactivityTimer.Dispose();
        if (_processMonitor != null)
        {
            _processMonitor.Stopped -= OnGsProStopped;
        }
        if (_registry != null)
        {
            _registry.MappingsChanged -= OnMappingsChanged;
        }
        if (_session != null)
        {
            _session.SnapshotChanged -= OnSnapshotChanged;
            _session.EventOccurred -= OnShotTaken;
            _session = null;
        }
        bool gameRunning;
        lock (_lock)
        {
            gameRunning = _sourceRoundId != null && _processMonitor?.IsRunning == true;
            if (gameRunning)
            {
                // GSPro is still running: the session outlives this instance, and the next
                // instance's resume decides by the persisted facts.
                _persistedSignature = null;
                PersistSessionLocked();
                App.LogAlways("RoundUpload",
                    $"Practice session {_sourceRoundId} left open for the next instance (GSPro still running), total_shots={_cursor.TotalShots}");
            }
        }
        if (!gameRunning)
        {
            CloseSession(PracticeCloseReason.Shutdown);
        }
    }
}
