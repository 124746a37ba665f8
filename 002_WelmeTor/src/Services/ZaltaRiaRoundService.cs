using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GspTools.Core.Models.Round;
using WelmeTor.Models;
using WelmeTor.Services.Sharing.Api;
using RenriVex.Core.Models;
using RenriVex.Core.Models.Round;
using RenriVex.Core.Services;
using RenriVex.Host;
using ZaltaRiaRoundSession = RenriVex.Host.ZaltaRiaRoundSession;

namespace WelmeTor.Services;

public sealed class ZaltaRiaRoundService : IRoundService, IAsyncDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly ZaltaRiaRoundSession _session;
    private ZaltaRiaRoundSnapshot? _latestSnapshot;
    private string? _courseName;
    private string? _lastViolationKey;
    private bool _violationActive;
    private BookingRules? _activeBookingRules;

    public ZaltaRiaRoundService(ZaltaRiaRoundSession? session = null)
    {
        _session = session ?? new ZaltaRiaRoundSession();
    }

    /// <summary>The session driving this service.</summary>
    public ZaltaRiaRoundSession Session => _session;

    public event Action<ShotTriggerContext>? TriggerFired;
    /// <summary>Fires only on a CHANGE into a violation, never per poll — a re-arrival
    /// with the same key is debounced.</summary>
    public event Action<BookingViolationArgs>? BookingViolation;

    /// <summary>Fires once when <see cref="ActiveBookingRules"/> is assigned while a
    /// violation is still in effect but its players are now covered — so the caller can
    /// clear the on-screen banner, which is otherwise only re-raised from a new snapshot
    /// or shot, not from a rules change.</summary>
    public event Action<int>? BookingViolationCleared;
    public event Action<ShotRetaggedContext>? ShotRetagged;
    public event Action<HolePopup>? PopupRequested;
    public event Action<WelmeTor.Models.HoleStrokesToastContent>? StrokesPopupRequested;

    public BookingRules? ActiveBookingRules
    {
        get => _activeBookingRules;
        set
        {
            _activeBookingRules = value;
            // A roster swap (or a wildcard grant) can resolve a violation that's
            // still standing on screen — Recompute what it now is against the new
            // rules; if it's resolved, report the clear so the banner disappears
            // now instead of lingering until some other snapshot/shot arrives.
            if (_violationActive && value is not null
                && _latestSnapshot is { } snap
                && ComputeUnauthorized(snap, value).Count <= value.WildcardSlots)
            {
                _violationActive = false;
                _lastViolationKey = null;
                BookingViolationCleared?.Invoke(value.BookingId);
            }
        }
    }

    private AutoTriggerOptions _triggerOptions = new();

    /// <summary>Puts a trigger configuration in effect.</summary>
    public void ApplyTriggerOptions(AutoTriggerOptions options) => _triggerOptions = options;

    public Task StartAsync(AutoTriggerOptions? triggerOptions = null)
    {
        _triggerOptions = triggerOptions ?? new();
        try
        {
            _session.EventOccurred += OnEventOccurred;
            _session.SnapshotChanged += OnSnapshotChanged;
            // Recording stand-down: don't read the bay at all.
            lock (_readingLock)
            {
                _started = true;
                if (RecordingStandDown.Held)
                {
                    _readingStopped = true;
                    App.LogAlways("ZaltaRiaRoundService",
                        "Recording is stood down: the X-Golf round reader is not reading. It starts when the stand-down ends.");
                }
                else
                {
                    _session.StartAsync(PollInterval);
                }
            }
        }
        catch (Exception ex)
        {
            App.LogError("ZaltaRiaRoundService", $"Failed to start — X-Golf round detection is OFF: {ex}");
        }
        return Task.CompletedTask;
    }

    public void Stop()
    {
        _session.EventOccurred -= OnEventOccurred;
        _session.SnapshotChanged -= OnSnapshotChanged;
        lock (_readingLock)
        {
            _started = false;
            _readingStopped = false;
            _session.Stop();
        }
    }

    private bool _started;
    private bool _readingStopped;
    private readonly object _readingLock = new();

    /// <summary>Stands the X-Golf round reader down or restarts it (the recording
    /// stand-down). Idempotent per state. On stand-down it waits a bounded time for the
    /// reader to stop.</summary>
    public async Task SetReadingHeldAsync(bool held)
    {
        lock (_readingLock)
        {
            if (!_started) return;
            if (held)
            {
                if (_readingStopped) return;
                _readingStopped = true;
                _session.Stop();
                App.LogAlways("ZaltaRiaRoundService", "Recording stood down: X-Golf round reader stopping");
                // Let any in-flight tick finish before returning to the caller.
            }
            else
            {
                if (!_readingStopped) return;
                _readingStopped = false;
                _session.StartAsync(PollInterval);
                App.LogAlways("ZaltaRiaRoundService",
                    "Recording no longer stood down: X-Golf round reader started. A session in progress is picked up as X-Golf's files describe it.");
                return;
            }
        }
        // Bounded wait OUTSIDE the lock.
        var waited = System.Diagnostics.Stopwatch.StartNew();
        while (_session.IsRunning && waited.Elapsed < TimeSpan.FromSeconds(10))
            await Task.Delay(100).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        _session.EventOccurred -= OnEventOccurred;
        _session.SnapshotChanged -= OnSnapshotChanged;
        await _session.DisposeAsync().ConfigureAwait(false);
    }

    public RoundContext? GetCurrentContext(
        string? triggerReason = null,
        string? triggerCode = null,
        string? shotId = null)
    {
        if (_latestSnapshot is not { } snap)
            return null;

        var roundType = snap.IsDrivingRange
            ? "Driving Range"
            : snap.GameType == GameType.Practice ? "Practice Round" : "Regular Round";

        var playerNames = snap.IsDrivingRange ? new List<string>() : snap.Players.Select(p => p.Name).Where(n => !string.IsNullOrEmpty(n)).ToList();
        int? holeNumber = snap.IsDrivingRange ? null : snap.CurrentHole;
        int? currentStroke = null;
        string? currentPlayer = null;
        int? currentPlayerNumber = null;

        if (!snap.IsDrivingRange)
        {
            var active = ActivePlayer(snap);
            if (active != null)
            {
                currentPlayer = string.IsNullOrEmpty(active.Name) ? null : active.Name;
                currentPlayerNumber = active.Slot;
                if (holeNumber is int hole)
                    currentStroke = snap.Shots.Count(s => s.PlayerId == active.Id && s.HoleNumber == hole && s.CountsForScore);
            }
        }

        return new RoundContext(
            roundType,
            _courseName,
            playerNames,
            triggerReason,
            triggerCode,
            holeNumber,
            currentStroke,
            currentPlayer,
            shotId,
            null,
            null,
            null,
            currentPlayerNumber);
    }

    // The player whose ball is in play: X-Golf's own current player, or, while that
    // is not written yet, whoever hit the last shot.
    private static ZaltaRiaPlayerSnapshot? ActivePlayer(ZaltaRiaRoundSnapshot snap)
    {
        var id = snap.CurrentPlayerId;
        if (string.IsNullOrEmpty(id) && snap.Shots.Count > 0)
            id = snap.Shots[^1].PlayerId;
        return string.IsNullOrEmpty(id) ? null : snap.Players.FirstOrDefault(p => p.Id == id);
    }

    private void OnSnapshotChanged(object? sender, ZaltaRiaRoundSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            _latestSnapshot = null;
            _courseName = null;
            _lastViolationKey = null;
            _violationActive = false;
            return;
        }
        _latestSnapshot = snapshot;
        CheckBookingViolations(snapshot, "snapshot");
    }

    private void OnEventOccurred(object? sender, ZaltaRiaRoundEventArgs e)
    {
        switch (e.Type)
        {
            case ZaltaRiaRoundEventType.ShotRecorded:
                if (e.Shot is { } shot && e.Snapshot is { } snap2)
                {
                    if (!shot.CountsForScore || shot.IsConcede) return;
                    var matches = ZaltaRiaShotRules.Match(shot, snap2, _triggerOptions);
                    var trigger = GetTrigger(shot, snap2, matches);
                    TriggerFired?.Invoke(BuildTriggerContext(shot, snap2, matches, trigger));
                }
                break;
            case ZaltaRiaRoundEventType.NewRoundStarted:
                _courseName = _session.LastDiscovery?.AppState?.Course;
                if (e.Snapshot is not null)
                {
                    _lastViolationKey = null;
                    _violationActive = false;
                    CheckBookingViolations(e.Snapshot, "new_round");
                }
                break;
        }
    }

    /// <summary>
    /// When the ball comes to rest, on X-Golf's own clock: the shot's rest stamp, or else
    /// a projection from its creation time and time to rest. The flight length adds the
    /// bay's impact lead; 0 when the bay gave no timing.
    /// </summary>
    public static (DateTime ReferenceUtc, double FlightSec) CaptureWindow(ZaltaRiaShot shot)
    {
        var flightSec = (double)(shot.TimeToRestSec ?? 0);
        var restAt = shot.RestAtUtc ?? RenriVex.Core.Services.ShotTiming.RestAt(shot.CreatedAtUtc, (float)flightSec);
        return (restAt.UtcDateTime,
            flightSec > 0 ? flightSec + RenriVex.Core.Services.ShotTiming.BayImpactLead.TotalSeconds : 0);
    }

    private static ShotTriggerContext BuildTriggerContext(
        ZaltaRiaShot shot,
        ZaltaRiaRoundSnapshot snapshot,
        IReadOnlyList<string> matchedRules,
        (string ReactionKind, string? Word)? trigger)
    {
        var (restAt, flightSec) = CaptureWindow(shot);
        return new ShotTriggerContext(
            ZaltaRiaShotMapper.WireShotId(shot.Id),
            restAt,
            flightSec,
            matchedRules,
            shot.PlayerName,
            shot.HoleNumber,
            shot.ShotNumber,
            GlobalShotNumber(shot, snapshot),
            trigger?.Word,
            trigger?.ReactionKind,
            trigger?.Word,
            shot.PlayerSlot,
            DateTime.UtcNow,
            shot.Ball?.BallSpeedMps,
            shot.ClubData?.ClubSpeedMps,
            false,
            RoundOrder.ForZaltaRia(GlobalShotNumber(shot, snapshot)));
    }

    /// <summary>
    /// The shot's 1-based position in the round, in the order it was recorded.
    /// 0 when the shot can't be located.
    /// </summary>
    private static int GlobalShotNumber(ZaltaRiaShot shot, ZaltaRiaRoundSnapshot snapshot)
    {
        for (var i = 0; i < snapshot.Shots.Count; i++)
        {
            if (snapshot.Shots[i].Id == shot.Id)
                return i + 1;
        }
        return 0;
    }

    // Which reaction this shot earned: its kind and the message for it.
    private (string ReactionKind, string Word)? GetTrigger(
        ZaltaRiaShot shot, ZaltaRiaRoundSnapshot snapshot,
        IReadOnlyList<string> matchedRules)
    {
        var who = string.IsNullOrEmpty(shot.PlayerName) ? "Someone" : shot.PlayerName;
        int? hole = snapshot.IsDrivingRange ? null : shot.HoleNumber;

        if (matchedRules.Count > 0) // a matched rule outranks the eagle read
        {
            return matchedRules[0] switch
            {
                "ChipIn"      => ("chip_in", Format($"{who} chipped in", hole)),
                "WrongWay"    => ("wrong_way", Format($"{who} went the wrong way", hole)),
                "LongPutt"    => ("long_putt", Format($"{who} sank a long putt", hole)),
                _             => null,
            };
        }

        // Eagle off the finished hole's own score against par — HoleResult.ToPar.
        if (_triggerOptions.Eagle.Enabled && VsParIfHoleFinished(shot, snapshot) is { } vsPar && vsPar <= (_triggerOptions.Eagle.VsParThreshold ?? -2))
        {
            var name = RoundLabels.ScoreName(vsPar).ToLower();
            return (name, Format($"{who} made {name}", hole));
        }

        return null;
    }

    /// <summary>
    /// The player's score against par on the shot's hole once the ball is holed —
    /// null while the hole is in play.
    /// </summary>
    private static int? VsParIfHoleFinished(ZaltaRiaShot shot, ZaltaRiaRoundSnapshot snapshot)
    {
        if (!shot.HoleIn) return null;
        var player = snapshot.Players.FirstOrDefault(p => p.Id == shot.PlayerId);
        var hole = player?.Holes.FirstOrDefault(h => h.HoleNumber == shot.HoleNumber);
        return hole?.ToPar;
    }

    private static string Format(string phrase, int? hole)
        => hole is int h ? $"{phrase} on hole {h}!" : $"{phrase}!";

    private void CheckBookingViolations(ZaltaRiaRoundSnapshot snapshot, string stage)
    {
        var rules = ActiveBookingRules;
        if (rules is null) return;

        var unauthorized = ComputeUnauthorized(snapshot, rules);

        if (unauthorized.Count <= rules.WildcardSlots)
        {
            _lastViolationKey = null;
            return;
        }

        var key = string.Join("|", unauthorized.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        if (key == _lastViolationKey) return;
        _lastViolationKey = key;
        _violationActive = true;

        BookingViolation?.Invoke(new BookingViolationArgs(rules.BookingId, unauthorized, stage));
    }

    private static List<string> ComputeUnauthorized(ZaltaRiaRoundSnapshot snapshot, BookingRules rules)
    {
        if (rules.AllowedPlayerNames.Count == 0)
            return new List<string>(); // no names → no check

        // Bookings never govern the driving range.
        if (snapshot.IsDrivingRange)
            return new List<string>();

        var allowed = new HashSet<string>(
            rules.AllowedPlayerNames.Select(PlayerNameNormalizer.Normalize),
            StringComparer.OrdinalIgnoreCase);

        return snapshot.Players
            .Select(p => p.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Where(n => !allowed.Contains(PlayerNameNormalizer.Normalize(n)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
