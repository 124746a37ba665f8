using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GspTools.Core.Models.Round;
using GspTools.Host;

namespace WelmeTor.Services
{
    /// <summary>
    /// GSPro round detection service — a thin wrapper around GspTools.Host.RoundSession.
    ///
    /// Shot detection / QC / audio lifecycle live in RoundSession, so this wrapper:
    ///   1. Construct a RoundSession with auto-detected GSPro paths
    ///   2. Register trigger rules from AutoTriggerOptions
    ///   3. Subscribe RoundSession.EventOccurred → translate to ShotTriggerContext + popups
    ///   4. Subscribe RoundSession.SnapshotChanged → maintain _latestSnapshot for context building
    ///   5. On Start: kick off RoundSession. On Stop: unsubscribe and stop the session
    /// </summary>
    public sealed class GspRoundService : IRoundService, IAsyncDisposable
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan PollWindDownLimit = TimeSpan.FromSeconds(10);

        public GspRoundService(SponsoredHoleService? sponsoredHoleService = null)
        {
            _sponsoredHoleService = sponsoredHoleService;
            if (_sponsoredHoleService != null)
                _sponsoredHoleService.FiredKeysProvider = () => _shownPopups.ToList();
        }

        // ── Public surfaces ───────────────────────────────────────────────

        public IRoundSession? Session => _session;

        public IHandicapStrokesProvider? HandicapStrokes { get; set; }

        /// <summary>Shot detection fires <see cref="TriggerFired"/>.</summary>
        public event Action<ShotTriggerContext>? TriggerFired;
        public event Action<ShotRetaggedContext>? ShotRetagged;

        /// <summary>Feature-2 popups fire <see cref="PopupRequested"/>.</summary>
        public event Action<HolePopup>? PopupRequested;

        /// <summary>Slice C: per-hole stroke toast — pushed on each hole tee-up (advances, resume and
        /// corrections), only while handicap strokes are on.</summary>
        public event Action<WelmeTor.Models.HoleStrokesToastContent>? StrokesPopupRequested;

        /// <summary>
        /// The player-name roster to evaluate live off the round snapshot: drives the
        /// <see cref="BookingViolation"/> state at every new_round / snapshot stage instead of waiting
        /// for the next fast poll. Null = unadopted. Set once when the CTP sends the booking rules.
        /// </summary>
        public BookingRules? ActiveBookingRules
        {
            get => _activeBookingRules;
            set
            {
                _activeBookingRules = value;
                // A booking whose roster outgrew its wildcard budget may shrink back without the
                // snapshot ever flipping — apply that against the last snapshot instead of waiting.
                if (_violationActive && value != null
                    && _latestSnapshot is { } snap
                    && ComputeUnauthorized(snap, value).Count <= value.WildcardSlots)
                {
                    _violationActive = false;
                    _lastViolationKey = null;
                    BookingViolationCleared?.Invoke(value.BookingId);
                }
            }
        }

        /// <summary>
        /// Block 1: the active booking's roster has unauthorized players past the wildcard budget.
        /// Re-fires at each new_round / snapshot stage only when the player set changed; the dedup
        /// resets when the roster comes back within budget.
        /// </summary>
        public event Action<BookingViolationArgs>? BookingViolation;

        /// <summary>
        /// A violation episode ended because the booking rules were replaced by ones the last roster
        /// fits. The handler PATCHes the episode's `resolved_at` so the kiosk banner clears. Only
        /// fires when we had an active episode locally — no-op otherwise.
        /// </summary>
        public event Action<int>? BookingViolationCleared;

        // ── Configuration ─────────────────────────────────────────────────

        /// <summary>Read the toggles and rebuild rules. Safe to call before StartAsync.</summary>
        public void ApplyTriggerOptions(WelmeTor.Models.AutoTriggerOptions options)
        {
            _triggerOptions = options;
            if (_session != null) RegisterRules(_session, options);
        }

        private static void RegisterRules(IRoundSession session, WelmeTor.Models.AutoTriggerOptions o)
        {
            if (o.ChipIn.Enabled)          session.AddRule(ShotRules.ChipIn());
            else                           session.RemoveRule("ChipIn");

            if (o.WrongWay.Enabled)        session.AddRule(ShotRules.WrongWay(o.WrongWay.ThresholdMeters ?? 70));
            else                           session.RemoveRule("WrongWay");

            if (o.LongPutt.Enabled)        session.AddRule(ShotRules.LongPutt(o.LongPutt.ThresholdMeters ?? 9));
            else                           session.RemoveRule("LongPutt");

            if (o.GimmeApproach.Enabled)   session.AddRule(ShotRules.GimmeApproach(o.GimmeApproach.ThresholdMeters ?? 50));
            else                           session.RemoveRule("GimmeApproach");
        }

        // ── Lifecycle ─────────────────────────────────────────────────────

        private IRoundSession? _session;
        private RoundSnapshot? _latestSnapshot;
        private readonly SponsoredHoleService? _sponsoredHoleService;
        private WelmeTor.Models.AutoTriggerOptions _triggerOptions = new();

        private readonly HashSet<string> _shownPopups = new();
        private readonly HashSet<string> _shownStrokeToasts = new();
        private string? _lastPopupCourse;
        private List<HolePopup> _currentPopups = new();
        /// <summary>
        /// Sponsored-hole rules epoch that <see cref="_currentPopups"/> was built under; a change
        /// refreshes the popup cache.
        /// </summary>
        private int _currentPopupsEpoch = -1;
        private BookingRules? _activeBookingRules;
        /// <summary>Stable signature of the last announced roster state — re-fires only when it changes.</summary>
        private string? _lastViolationKey;
        private bool _violationActive;

        private readonly SemaphoreSlim _readingGate = new(1, 1);

        /// <summary>
        /// Recording standdown actuated the reader down (<see cref="SetReadingHeldAsync"/>) — NOT
        /// <c>IRoundSession.IsRunning</c> (that is "the poll loop is alive"). Set in
        /// <see cref="StartAsync"/> and <see cref="SetReadingHeldAsync"/>, under the reading gate.
        /// </summary>
        private bool _readingStopped;

        private bool _stopped;

        /// <summary>
        /// The held entry actually started the reader on release (<see cref="_readingStopped"/> was
        /// true). <see cref="OnEventOccurred"/> consumes the first NewRound after that as adoption,
        /// not a boundary — a different round still resets dedup/popup state.
        /// </summary>
        private volatile bool _startedAfterHold;

        /// <summary>The round that reader was following when the entry was held.</summary>
        private int? _heldRoundId;

        public async Task StartAsync(WelmeTor.Models.AutoTriggerOptions? triggerOptions = null)
        {
            _triggerOptions = triggerOptions ?? new WelmeTor.Models.AutoTriggerOptions();
            try
            {
                var courseLocator = new GspTools.Core.Services.CourseDetailService(null);
                if (!courseLocator.HasCourseFolder)
                {
                    // GSPro never ran on this bay (e.g. X-Golf) — detection runs without
                    // course detail. Diagnostic-only.
                    App.LogAlways("GspRoundService",
                        "No GSPro course folder found — round detection runs without course detail. " +
                        "Expected on a bay with no GSPro installed (e.g. X-Golf).");
                }
                var session = new RoundSession(
                    courseLocator: courseLocator,
                    audioCollisionDelay: true);

                // Register rules: threshold rules depend on toggles.
                RegisterRules(session, _triggerOptions);

                session.EventOccurred   += OnEventOccurred;
                session.SnapshotChanged += OnSnapshotChanged;

                // Under the gate, so a standdown flip can't land between publishing the session
                // and deciding whether to start reading.
                await _readingGate.WaitAsync();
                try
                {
                    _session = session;
                    _stopped = false;
                    // Built but reading stays off until the standdown ends, so a round entered during
                    // a test session isn't captured — the flip re-enables reading.
                    if (RecordingStandDown.Held)
                    {
                        _readingStopped = true;
                        App.LogAlways("GspRoundService",
                            "Recording is stood down: the round reader is built but not reading. It starts when the stand-down ends.");
                    }
                    else
                    {
                        await session.StartAsync(PollInterval);
                    }
                }
                finally { _readingGate.Release(); }
            }
            catch (Exception ex)
            {
                App.LogError("GspRoundService", $"Failed to start — round detection is OFF: {ex}");
            }
        }

        public void Stop()
        {
            if (_session != null)
            {
                _session.EventOccurred   -= OnEventOccurred;
                _session.SnapshotChanged -= OnSnapshotChanged;
                _session.Stop();
            }
            _stopped = true;
        }

        /// <summary>
        /// The recording standdown entered / ended — actuate the reader. Held: <b>stop</b> the reader
        /// (if not already stopped), reset it, and release GSPro.db's pooled connections so GSPro can
        /// write it. Released: restart only if held actually stopped it. Under the gate, so the
        /// transitions never interleave.
        /// </summary>
        public async Task SetReadingHeldAsync(bool held)
        {
            await _readingGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var session = _session;
                if (session == null || _stopped) return;
                if (held)
                {
                    if (!_readingStopped)
                    {
                        _readingStopped = true;
                        session.Stop();
                        // The wind-down above is requested-only; wait for the loop, bounded.
                        bool stopped = await WaitForPollLoopAsync(session).ConfigureAwait(false);
                        // ResetAsync, not Start: Reset also clears reader start-state so the
                        // resumed round is read afresh, as after an app restart.
                        await session.ResetAsync().ConfigureAwait(false);
                        if (!stopped)
                        {
                            // The poll outlived the window — stop again and wait that exit out.
                            session.Stop();
                            await WaitForPollLoopAsync(session).ConfigureAwait(false);
                            App.LogError("GspRoundService",
                                "The round poll took longer than expected to stop for the stand-down");
                        }
                        // The round the reader was following — a NewRound for it on release is adoption.
                        _heldRoundId = _latestSnapshot?.RoundId;
                        _latestSnapshot = null;
                        App.LogAlways("GspRoundService", "Recording stood down: round reader stopped");
                    }

                    // Release GSPro.db's pooled connections — on every held entry, even when the
                    // reader was already stopped.
                    try
                    {
                        GspTools.Core.Services.SqliteRoundDataSource.ReleasePooledConnections();
                    }
                    catch (Exception releaseEx)
                    {
                        App.Log("GspRoundService", "Could not release the GSPro.db connection pool: " + releaseEx.Message);
                    }
                }
                else if (_readingStopped)
                {
                    // Wait the loop out, then start fresh.
                    await WaitForPollLoopAsync(session).ConfigureAwait(false);
                    _startedAfterHold = true;
                    await session.StartAsync(PollInterval).ConfigureAwait(false);
                    _readingStopped = false;
                    App.LogAlways("GspRoundService",
                        "Recording no longer stood down: round reader started. A round in progress is picked up as GSPro's files describe it.");
                }
            }
            finally { _readingGate.Release(); }
        }

        /// <summary>
        /// Wait out the poll loop's wind-down, bounded. Returns false when the poll outlived the
        /// window.
        /// </summary>
        private static async Task<bool> WaitForPollLoopAsync(IRoundSession session)
        {
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (session.IsRunning)
            {
                if (waited.Elapsed >= PollWindDownLimit) return false;
                await Task.Delay(100).ConfigureAwait(false);
            }
            return true;
        }

        // ── Helpers ───────────────────────────────────────────────────────

        public RoundContext? GetCurrentContext(
            string? triggerReason = null,
            string? triggerCode = null,
            string? shotId = null)
        {
            var snap = _latestSnapshot;
            if (snap == null) return null;

            var sessionType = snap.IsDrivingRange ? "Driving Range"
                : snap.IsPractice ? "Practice Round"
                : "Regular Round";

            var players = (snap.IsPractice || snap.IsDrivingRange)
                ? new List<string>()
                : snap.Players.Select(p => p.Name).Where(n => !string.IsNullOrEmpty(n)).ToList();

            int? hole = snap.IsDrivingRange ? null : snap.CurrentHole;

            int? shotCount     = null;
            string? activePlayer = null;
            int? activeIdx = null;
            if (!snap.IsDrivingRange && !snap.IsPractice
                && snap.ActivePlayerIndex >= 0
                && snap.ActivePlayerIndex < snap.Players.Count)
            {
                var p = snap.Players[snap.ActivePlayerIndex];
                shotCount    = p.CurrentHoleStrokes;
                activePlayer = string.IsNullOrEmpty(p.Name) ? null : p.Name;
                activeIdx = p.Index;
            }

            return new RoundContext(
                GameType: sessionType,
                CourseName: snap.CourseName,
                PlayerNames: players,
                TriggerReason: triggerReason,
                TriggerCode: triggerCode,
                CurrentHole: hole,
                CurrentShotNumber: shotCount,
                ActivePlayerName: activePlayer,
                ShotId: shotId,
                ActivePlayerSlot: activeIdx);
        }

        // ── RoundSession callbacks ────────────────────────────────────────

        private void OnSnapshotChanged(object? sender, RoundSnapshot? snapshot)
        {
            if (snapshot == null)
            {
                _shownPopups.Clear();
                _shownStrokeToasts.Clear();
                _lastPopupCourse = null;
                _currentPopups   = new List<HolePopup>();
                _latestSnapshot  = null;
                // Block 1 — idle teardown is a fresh start: no prior episode for whatever boots next.
                _lastViolationKey = null;
                _violationActive = false;
                return;
            }

            _latestSnapshot = snapshot;

            _ = CheckHolePopupsAsync(snapshot);
            CheckHoleStrokesToast(snapshot);

            // Block 1 — evaluate the live roster off the snapshot: catches booking swaps, wildcard
            // spends, and unauthorized starters mid-round without waiting for the next fast poll.
            CheckBookingViolations(snapshot, stage: "snapshot");
        }

        /// <summary>
        /// Block 1 core. No-op without an active booking; an empty roster never makes
        /// "everyone unauthorized".
        /// </summary>
        private void CheckBookingViolations(RoundSnapshot snapshot, string stage)
        {
            if (ActiveBookingRules is not { } rules) return;

            var unauthorized = ComputeUnauthorized(snapshot, rules);
            if (unauthorized.Count <= rules.WildcardSlots)
            {
                _lastViolationKey = null; // roster back within budget — re-announce if it goes over again
                return;
            }

            var key = string.Join("|", unauthorized.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            if (key == _lastViolationKey) return; // same offenders — no per-snapshot-poll spam

            _lastViolationKey = key;
            _violationActive = true;
            BookingViolation?.Invoke(new BookingViolationArgs(rules.BookingId, unauthorized, stage));
        }

        /// <summary>
        /// The booking's roster-derived unauthorized players. Empty roster or a practice / range
        /// round → nobody is unauthorized.
        /// </summary>
        private static List<string> ComputeUnauthorized(RoundSnapshot snapshot, BookingRules rules)
        {
            if (rules.AllowedPlayerNames.Count == 0) return new List<string>();
            if (snapshot.IsDrivingRange || snapshot.IsPractice) return new List<string>();

            // Names compare in their normalized form.
            var allowed = new HashSet<string>(rules.AllowedPlayerNames.Select(PlayerNameNormalizer.Normalize), StringComparer.OrdinalIgnoreCase);
            return snapshot.Players
                .Select(p => p.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Where(n => !allowed.Contains(PlayerNameNormalizer.Normalize(n)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private async Task CheckHolePopupsAsync(RoundSnapshot snap)
        {
            if (snap.IsDrivingRange || snap.IsPractice) return;
            var courseName = snap.CourseName;
            if (string.IsNullOrEmpty(courseName)) return;

            // Refresh the cache on a course change — or whenever the pack rules changed (a new
            // rules epoch), so sponsors added after sign-on apply without a restart.
            var epoch = _sponsoredHoleService?.RulesEpoch ?? 0;
            if (!string.Equals(_lastPopupCourse, courseName, StringComparison.OrdinalIgnoreCase)
                || epoch != _currentPopupsEpoch)
            {
                _lastPopupCourse = courseName;
                _currentPopupsEpoch = epoch;
                _currentPopups = await GetPopupsForCourseAsync(courseName);
            }
            if (_currentPopups.Count == 0) return;

            int hole = snap.CurrentHole;
            string key = $"{courseName}:{hole}";
            if (_shownPopups.Contains(key)) return;

            // First shot of the hole: at least one player on the tee box.
            if (!snap.Players.Any(p => p.IsOnTee)) return;

            var popup = _currentPopups.FirstOrDefault(p => p.HoleNumber == hole);
            if (popup is null) return;

            _shownPopups.Add(key);
            PopupRequested?.Invoke(popup);
        }

        // ── Slice C: per-hole stroke toast ───────────────────────────────

        private void CheckHoleStrokesToast(RoundSnapshot snap)
        {
            if (snap.IsDrivingRange || snap.IsPractice) return;
            if (!AppConfigurationService.GetSettings().HandicapStrokes.HoleToastEnabled) return;
            var strokes = (HandicapStrokes ?? WelmeTor.Services.Sharing.Api.RoundHandicapStrokesService.Instance)?.Current;
            if (strokes == null || !strokes.HasPlayers) return;
            var courseName = snap.CourseName;
            if (string.IsNullOrEmpty(courseName)) return;

            int hole = snap.CurrentHole;
            string key = $"{courseName}:{hole}";
            if (_shownStrokeToasts.Contains(key)) return;

            // Same gate as sponsored holes: at least one player standing on the tee box. The memo is
            // set only once this gate passes — a hole whose tee-up snapshot has no one on it yet
            // still gets its toast when the first player steps up.
            if (!snap.Players.Any(p => p.IsOnTee)) return;

            var lines = new List<WelmeTor.Models.HoleStrokesLine>();
            foreach (var player in snap.Players)
            {
                var ph = strokes.ForSlot(player.Index);
                if (ph != null && ph.CanRenderFigures
                    && ph.StrokesByHole.TryGetValue(hole, out int s))
                    lines.Add(new WelmeTor.Models.HoleStrokesLine(player.Name, s, ph.IsTeamShape));
            }

            _shownStrokeToasts.Add(key); // one-shot regardless of content — the "once per hole" rule
            if (lines.Count == 0) return;
            StrokesPopupRequested?.Invoke(new WelmeTor.Models.HoleStrokesToastContent(
                hole, StrokeFormat.LeagueLine(strokes.League), lines, strokes.Notice ?? ""));
        }

        private async Task<List<HolePopup>> GetPopupsForCourseAsync(string courseName)
        {
            // SponsoredHoleService is the consolidated front (overlay + round_history packs).
            if (_sponsoredHoleService != null)
                return await _sponsoredHoleService.GetPopupsForCourseAsync(courseName);

            return new List<HolePopup>();
        }

        /// <summary>
        /// Translate a RoundEvent into a ShotTriggerContext for shot and holed events, a retag for
        /// ShotRetagged, and round-boundary state resets for NewRound.
        /// </summary>
        private void OnEventOccurred(object? sender, RoundSessionEventArgs e)
        {
            // NewRound: round-boundary state reset (popups, stroke toasts, violation dedup) —
            // state, never a record.
            if (e.Event.Type == RoundEventType.NewRound)
            {
                if (_startedAfterHold)
                {
                    _startedAfterHold = false;
                    if (e.Snapshot is { } snap && _heldRoundId == snap.RoundId)
                        return; // the entry's own round announcing itself — adoption, not a boundary
                }
                _shownPopups.Clear();
                _shownStrokeToasts.Clear();
                _lastPopupCourse = null;
                _currentPopups = new List<HolePopup>();
                _lastViolationKey = null;
                _violationActive = false;
                if (e.Snapshot != null)
                {
                    _ = CheckHolePopupsAsync(e.Snapshot);
                    CheckHoleStrokesToast(e.Snapshot);
                    CheckBookingViolations(e.Snapshot, stage: "new_round");
                }
                return;
            }
            if (e.Event.Type == RoundEventType.ShotTagged)
            {
                EmitShotRetagged(e);
                return;
            }
            if (e.Event.Type != RoundEventType.ShotTaken
             && e.Event.Type != RoundEventType.HoleComplete) return;

            var trigger = GetTrigger(e);

            if (e.Shot is not { } shot)
            {
                // Widget v6: retry the targeted per-player lookup before committing to an unbound trigger —
                // the shot can land within moments.
                _ = TryRetryShotAsync(e, trigger);
                return;
            }

            TriggerFired?.Invoke(BuildShotTriggerContext(shot, e.MatchedRules, trigger, e.Event.PlayerIndex));
        }

        /// <summary>
        /// Widget v6 unbound emit: no NormalizedShot is available, but the trigger still has identity
        /// — the round event and its matched rules. Build a shotless record from those; the backend's
        /// unbound path dedups and binds it against the round later.
        /// </summary>
        private static ShotTriggerContext BuildUnboundTriggerContext(
            RoundSessionEventArgs e,
            (string Code, string Reason)? trigger)
            => new ShotTriggerContext(
                ShotId: "",
                EventTimeUtc: DateTime.UtcNow,
                TimeToRest: 0,
                MatchedRules: e.MatchedRules,
                Player: e.Event.Player ?? "",
                Hole: e.Event.Hole ?? 0,
                HoleShot: e.Event.Type == RoundEventType.HoleComplete
                    ? (e.Event.Score ?? 0)
                    : (e.Event.Strokes ?? 0),
                GlobalShot: 0,
                TriggerCode: trigger?.Code,
                TriggerReason: trigger?.Reason,
                Title: trigger?.Reason,
                PlayerSlot: e.Event.PlayerIndex,
                ShotUnbound: true);

        /// <summary>
        /// A shot GSPro already shipped was retagged: relay the tag to the backend's retag endpoint
        /// (fire-and-forget, via <see cref="ShotRetagged"/>).
        /// </summary>
        private void EmitShotRetagged(RoundSessionEventArgs e)
        {
            if (e.Shot is not { } shot || e.MatchedRules.Count == 0) return;
            ShotRetagged?.Invoke(new ShotRetaggedContext(
                ShotId: shot.ShotId,
                NewMatchedRules: e.MatchedRules,
                Player: shot.Player,
                Hole: shot.Hole,
                HoleShot: shot.HoleShot,
                PlayerSlot: shot.UnambiguousPlayerIndex));
        }

        /// <summary>
        /// Widget v6: GSPro's score/shot events can name a player whose round-DB row doesn't exist
        /// yet for a beat. When that happens, retry once before giving up.
        /// </summary>
        private async Task TryRetryShotAsync(RoundSessionEventArgs e, (string Code, string Reason)? trigger)
        {
            try
            {
                await Task.Delay(500);

                // The reader was stood down meanwhile — nothing is captured.
                if (RecordingStandDown.Held) return;

                // Shared-name path: a shot of its own is bound; otherwise the trigger is emitted
                // unbound, never on another player's row.
                if (e.PlayerNameShared)
                {
                    var session = _session;
                    var sharedNameShot = session is not null
                        ? await session.FindSharedNameShotAsync(e)
                        : null;
                    if (sharedNameShot is not null)
                    {
                        TriggerFired?.Invoke(BuildShotTriggerContext(
                            sharedNameShot, e.MatchedRules, trigger, e.Event.PlayerIndex));
                        return;
                    }

                    App.Log("GspRoundService",
                        $"Shared-name shot with no row of its own (\"{e.Event.Player}\" slot {e.Event.PlayerIndex?.ToString() ?? "?"} hole {e.Event.Hole} {e.Event.Type}) — " +
                        $"capturing round-attached, not on another player's row");
                    TriggerFired?.Invoke(BuildUnboundTriggerContext(e, trigger));
                    return;
                }

                var reader = _session?.Reader;
                if (reader is not null && !string.IsNullOrEmpty(e.Event.Player))
                {
                    var shots = await reader.GetShotsAsync(e.Event.Player!,
                        includeMulligans: true, includeGimmes: true, last: 1);
                    if (shots.Count > 0)
                    {
                        TriggerFired?.Invoke(BuildShotTriggerContext(
                            shots[0], e.MatchedRules, trigger, e.Event.PlayerIndex));
                        return;
                    }
                }

                App.LogError("GspRoundService",
                    $"Trigger dropped — no shot data after retry ({trigger?.Reason ?? "silent"})");
            }
            catch (Exception ex)
            {
                App.LogError("GspRoundService", $"Trigger dropped — retry failed: {ex}");
            }
        }

        /// <summary>
        /// Block 4: builds the shot's trigger context and stamps the round-relative shot order onto it.
        /// </summary>
        private ShotTriggerContext BuildShotTriggerContext(
            NormalizedShot shot,
            IReadOnlyList<string> matchedRules,
            (string Code, string Reason)? trigger,
            int? eventPlayerIndex)
            => new ShotTriggerContext(
                ShotId: shot.ShotId,
                EventTimeUtc: DateTime.UtcNow,
                TimeToRest: shot.TimeToRest,
                MatchedRules: matchedRules,
                Player: shot.Player,
                Hole: shot.Hole,
                HoleShot: shot.HoleShot,
                GlobalShot: shot.GlobalShot,
                TriggerCode: trigger?.Code,
                TriggerReason: trigger?.Reason,
                Title: trigger?.Reason,
                PlayerSlot: eventPlayerIndex ?? shot.UnambiguousPlayerIndex,
                RoundOrder: WelmeTor.Services.Sharing.Api.RoundOrder.ForGsp(
                    shot.ShotCounter, shot.GlobalShot,
                    WelmeTor.Services.Sharing.Api.RoundOrder.BaseFor(
                        "gspro", shot.RoundId.ToString(), resumed: _latestSnapshot is { } snap
                            && snap.RoundId == shot.RoundId && snap.IsResumed)));

        private (string Code, string Reason)? GetTrigger(RoundSessionEventArgs e)
        {
            // MatchedRules drives the specific trigger_code (chip_in / wrong_way / long_putt / gimme_approach).
            // Event-type fallbacks retained so that audio triggers (which use rules=[]) still map correctly.
            var name = e.Event.Player ?? "Someone";
            var hole = e.Event.Hole;

            if (e.MatchedRules.Count > 0)
            {
                return e.MatchedRules[0] switch
                {
                    "ChipIn"         => ("chip_in",         Format($"{name} chipped in", hole)),
                    "WrongWay"       => ("wrong_way",       Format($"{name} went the wrong way", hole)),
                    "LongPutt"       => ("long_putt",       Format($"{name} sank a long putt", hole)),
                    "GimmeApproach"  => ("gimme_approach",  Format($"{name} stuck it close", hole)),
                    _                => null,
                };
            }

            // Fallbacks for audio-only triggers (rules list empty)
            var eagleThreshold = _triggerOptions.Eagle.VsParThreshold ?? -2;
            if (_triggerOptions.Eagle.Enabled
                && e.Event.Type == RoundEventType.HoleComplete
                && e.Event.VsPar is { } vp
                && vp <= eagleThreshold)
            {
                var term = RoundLabels.ScoreName(vp);
                return (term.ToLower(), Format($"{name} made {term.ToLower()}", hole));
            }

            return null;
        }

        /// <summary>
        /// Builds the trigger phrase naming the player and the hole — e.g. "&lt;player&gt; chipped in on hole 3!".
        /// </summary>
        private static string Format(string phrase, int? hole)
            => hole is { } h ? $"{phrase} on hole {h}!" : $"{phrase}!";

        public async ValueTask DisposeAsync()
        {
            if (_session != null)
            {
                _session.EventOccurred   -= OnEventOccurred;
                _session.SnapshotChanged -= OnSnapshotChanged;
                await _session.DisposeAsync().ConfigureAwait(false);
                _session = null;
            }
        }
    }
}
