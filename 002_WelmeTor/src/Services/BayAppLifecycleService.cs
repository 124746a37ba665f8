using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using WelmeTor.Models;
using WelmeTor.Services.Jallelia;
using WelmeTor.Windows;
using SelraVik.Host;

namespace WelmeTor.Services
{
    /// <summary>
    /// Closes GSPro and the Jallelia's programs when the bay is not in use and starts them when it is.
    ///
    /// Single owner: a channel the observer writes, read by one task in order. Serialised, each observation is
    /// judged against the bay as it stands when its turn comes.
    /// </summary>
    public sealed class BayAppLifecycleService
    {
        private const string LogSource = "BayAppLifecycle";

        /// <summary>The value of <see cref="BayAppLifecycleService.Use"/>: the current use and the generation
        ///  it started. Read under the same lock the service writes under, so the pair is never one written
        ///  mid-flight by another path.</summary>
        public readonly record struct UseSnapshot(bool InUse, int Generation, BayUseOptions Options);

        /// <summary>One observation of the bay: the booking last observed and the relaunch request posted
        ///  beside it, with the request's sequence number.</summary>
        private readonly record struct Observation(BookingInfo Booking, BayAppRelaunchRequest Relaunch, int RelaunchSeq);

        /// <summary>One app's managed-action state. <see cref="InFlight"/> is true between a BeginAction and the
        ///  matching EndAction; <see cref="LastEndedUtc"/> is the UTC time that app's most recent action ended and
        ///  <see cref="LastStartedUtc"/> the UTC time its most recent successful start ended. LastStartedUtc
        ///  is null if the app has never been started this session.</summary>
        public readonly record struct AppActionState(bool InFlight, DateTime? LastEndedUtc, DateTime? LastStartedUtc);

        /// <summary>One staff ask awaiting processing: an app and the verb the PIN-gated controls asked for.
        ///  <see cref="Everything"/> widens the close verb to the launch monitor's whole installation rather
        ///  than the bay's launcher.
        ///  <see cref="ChoiceId"/> and <see cref="PassId"/> name the toolbar choice the two-click arming
        ///  confirmed (null on a PIN's own controls and on a restart) - the actioned events carry it.</summary>
        private readonly record struct StaffAsk(string AppId, bool Start, PinPrincipal Pin, string Reason,
            string ActionId = null, string ChoiceId = null, string PassId = null,
            IReadOnlyDictionary<string, object> Extra = null, bool Everything = false, System.Action Done = null);

        private readonly Channel<Observation> _observations = Channel.CreateBounded<Observation>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        });

        private readonly BayUseSession _session = new BayUseSession();
        private readonly Func<GspPlayerSyncService> _gspro;
        private readonly JalleliaLifecycleService _jallelia;
        private readonly Func<BookingOptions> _options;
        private readonly Func<bool> _captureInFlight;

        /// <summary>Guards the observation state, the staff asks and the current use.</summary>
        private readonly object _ensureLock = new object();

        /// <summary>Per-app action state, keyed by app id.</summary>
        private readonly Dictionary<string, AppActionState> _actions = new Dictionary<string, AppActionState>(StringComparer.Ordinal);

        /// <summary>Relaunch request awaiting hand-over: on a bay that was never observed, the next observation
        ///  carries it.</summary>
        private BayAppRelaunchRequest _relaunch;
        private int _relaunchSeq;
        private bool _observed;
        private BookingInfo _lastBooking;

        /// <summary>Staff asks awaiting consumption: PIN-gated asks via <see cref="RequestByStaff"/> and
        ///  restart plans via <see cref="RequestRestart"/>, processed in order.</summary>
        private readonly List<StaffAsk> _staffAsks = new List<StaffAsk>();

        private UseSnapshot _use;

        /// <summary>The last unsettled stop per app - see <see cref="BayAppLifecyclePolicy"/>. Set by a
        ///  stop that ended unsettled (the process may still be up), cleared by a settled one and by applying
        ///  a start; null while there is nothing to settle. A start waits out any remainder of the deadline
        ///  while the process is still running.</summary>
        private DateTime? _gsproStopUnsettledUtc;
        private DateTime? _jalleliaStopUnsettledUtc;

        /// <summary>Raised after every start the service runs, with the app id, the outcome and the reason.</summary>
        public Action<string, string, string> StartObserved { get; set; }

        /// <summary>The current bay use as the observer sees it - the value last paired with its generation
        ///  under the lock.</summary>
        public UseSnapshot Use
        {
            get { lock (_ensureLock) return _use; }
        }

        public BayAppLifecycleService(Func<GspPlayerSyncService> gspro, JalleliaLifecycleService jallelia,
            Func<BookingOptions> options, Func<bool> captureInFlight)
        {
            _gspro = gspro;
            _jallelia = jallelia;
            _options = options;
            _captureInFlight = captureInFlight;
            _ = Task.Run(RunAsync);
        }

        /// <summary>True when GSPro is launched and closed with the booking - the setting, a GSPro service to
        ///  start it with, and no stand-down in effect.</summary>
        public bool GsproManaged => _gspro() != null && BayAppLifecyclePolicy.GsproManaged(_options()) && !StandDownService.Covers(StandDownKey.Simulator);

        /// <summary>Records the bay's booked use and posts an observation of it to the consumer.</summary>
        public void Observe(BayUse use, BookingInfo booking, BayUseOptions? useOptions = null, bool superseding = false)
        {
            int gen = _session.Observe(use, booking, useOptions, superseding);
            lock (_ensureLock)
            {
                _observed = true;
                _lastBooking = booking;
                _use = new UseSnapshot(use == BayUse.InUse, gen, _session.Options);
                PostLockedObservation();
            }
        }

        /// <summary>The current action state of <paramref name="appId"/>; default when it never had one.</summary>
        public AppActionState ActionState(string appId)
        {
            lock (_actions)
                return _actions.TryGetValue(appId, out var state) ? state : default;
        }

        private void BeginAction(string appId)
        {
            lock (_actions)
            {
                _actions.TryGetValue(appId, out var state);
                _actions[appId] = state with { InFlight = true };
            }
        }

        private void EndAction(string appId, bool launched)
        {
            var now = DateTime.UtcNow;
            lock (_actions)
            {
                _actions.TryGetValue(appId, out var state);
                _actions[appId] = new AppActionState(false, now, launched ? now : state.LastStartedUtc);
            }
        }

        /// <summary>Mirrors the <see cref="BayUseSession.Admit"/> call for a newly admitted booking.</summary>
        public void AdmitBooking(int bookingId) => _session.Admit(bookingId);

        /// <summary>Copies <paramref name="extra"/> into <paramref name="context"/>, creating it if needed.</summary>
        private static Dictionary<string, object> WithExtra(Dictionary<string, object> context, IReadOnlyDictionary<string, object> extra)
        {
            if (extra == null) return context;
            context ??= new Dictionary<string, object>();
            foreach (var (key, value) in extra)
                context[key] = value;
            return context;
        }

        /// <summary>Posts the record under <see cref="_ensureLock"/> (every caller holds it).
        ///  <see cref="BoundedChannelFullMode.DropOldest"/> on a capacity-1 channel keeps exactly the latest record.</summary>
        private void PostLockedObservation()
        {
            if (!_observed) return;   // a request on an unobserved bay - the next observation carries it
            _observations.Writer.TryWrite(new Observation(_lastBooking, _relaunch, _relaunchSeq));
        }

        /// <summary>Posts a relaunch request. The next observation carries it; the consumer re-checks the bay's
        ///  want at execution and reports the outcome through the request.</summary>
        public void RequestRelaunch(BayAppRelaunchRequest request)
        {
            lock (_ensureLock)
            {
                _relaunch = request;
                _relaunchSeq++;
                PostLockedObservation();
            }
        }

        /// <summary>Asks the lifecycle service to start or close <paramref name="appId"/> on behalf of PIN-gated
        ///  staff controls. <paramref name="reason"/> carries why ("staff_controls" when not given); it becomes
        ///  the events' reason.</summary>
        /// <param name="pin">The staff principal asking; null for a machine ask.</param>
        public void RequestByStaff(string appId, bool start, PinPrincipal pin, string reason = null,
            string actionId = null, string choiceId = null, string passId = null)
        {
            if (reason == null) reason = "staff_controls";

            // Record intent first, unconditionally, so a staff ask on an unobserved bay is carried by the
            // bay's want until the next observation applies it.
            var intent = _session.Options;
            if (appId == "gspro") { intent = intent with { StartSimulator = start, DeclinedBy = reason }; }
            else { intent = intent with { StartLaunchMonitor = start, DeclinedBy = reason }; }
            _session.Want(intent);

            lock (_ensureLock)
            {
                if (!_observed)
                {
                    // No observation to join; the intent already carries it and the next observation applies it.
                    App.Log(LogSource, $"Staff controls {(start ? "start" : "close")} of {appId} dropped: the bay has not been observed yet");
                    return;
                }
                _staffAsks.Add(new StaffAsk(appId, start, pin, reason, actionId, choiceId, passId));
                _use = _use with { Options = _session.Options };   // staff asked for this app: the bay wants it
                PostLockedObservation();                           // ask and observation share the one record
            }
        }

        /// <summary>Queues a staff restart plan: the plan's closes, then its starts, each one ask carrying the
        ///  restart id and scope as outbox context. <paramref name="done"/> runs after the last ask.</summary>
        /// <param name="plan">The apps to close and to start.</param>
        /// <param name="scope">The restart's scope, named in the outbox context.</param>
        public bool RequestRestart(AppRestartPlan plan, AppRestartScope scope, PinPrincipal pin, string reason,
            Action done = null)
        {
            if (plan.IsEmpty) return false;
            var extra = new Dictionary<string, object>
            {
                ["restart_id"] = Guid.NewGuid().ToString(),
                ["restart_scope"] = AppRestartRules.ScopeToken(scope)
            };
            var intent = _session.Options;
            foreach (string app in plan.Closes.Concat(plan.Starts).Distinct())
            {
                if (app == "gspro") { intent = intent with { StartSimulator = plan.WillStart(app), DeclinedBy = reason }; }
                else { intent = intent with { StartLaunchMonitor = plan.WillStart(app), DeclinedBy = reason }; }
            }
            _session.Want(intent);
            lock (_ensureLock)
            {
                if (!_observed)
                {
                    // Same rule as RequestByStaff: the bay want above already carries the intent.
                    App.Log(LogSource, $"Restart ({reason}) dropped: the bay has not been observed yet");
                    return false;
                }
                // The closes and starts are queued in the order applied; the restart id and scope ride on every ask.
                var asks = plan.Closes.Select(app => new StaffAsk(ActionAppId(app), false, pin, reason, null, null, null, extra, Everything: true))
                    .Concat(plan.Starts.Select(app => new StaffAsk(ActionAppId(app), true, pin, reason, null, null, null, extra)))
                    .ToList();
                asks[asks.Count - 1] = asks[asks.Count - 1] with { Done = done };
                _staffAsks.AddRange(asks);
                _use = _use with { Options = _session.Options };   // the restart starts what it asked to start
                PostLockedObservation();                           // ask and observation share the one record
            }
            App.Log(LogSource, $"Restart asked ({reason}, {pin?.Name ?? "no PIN"}, {extra["restart_scope"]}): "
                               + $"close [{string.Join(", ", plan.Closes)}], start [{string.Join(", ", plan.Starts)}]");
            return true;
        }

        private async Task RunStaffAsksAsync(GspPlayerSyncService gspro, bool gsproManaged, bool jalleliaManaged,
            GsproLaunchMode mode, BookingInfo booking)
        {
            // Snapshot and clear immediately so a later observation cannot apply them twice.
            List<StaffAsk> asks;
            lock (_ensureLock)
            {
                if (_staffAsks.Count == 0) return;
                asks = _staffAsks.ToList();
                _staffAsks.Clear();
            }

            int? askBookingId = booking?.Id;
            foreach (var ask in asks)
            {
                try
                {
                bool isGspro = ask.AppId == "gspro";
                string app = isGspro ? "GSPro" : "Jallelia";
                bool managed = isGspro ? gsproManaged && gspro != null : jalleliaManaged;
                bool running = isGspro
                    ? gspro?.GsproRunning ?? false
                    : ask.Everything && !ask.Start ? _jallelia.AnyProgramRunning : _jallelia.LauncherRunning;
                string askBy = ask.Pin?.Name ?? "no PIN";

                // A start of a Jallelia running on another app than the bay's mode: close it first, then start it.
                if (!isGspro && ask.Start && managed && running
                    && _jallelia.OnAnotherAppThanTheMode is { } otherApp)
                {
                    App.Log(LogSource, $"Jallelia is on {otherApp.Item1}, the bay runs {otherApp.Item2} now ({ask.Reason}, {askBy}): closing it to start it on {otherApp.Item2}");
                    await StopAsync(null, true, ask.Reason, askBookingId, abandon: () => false, actionId: ask.ActionId,
                        attribution: WithExtra(BayAppLifecyclePolicy.WithChoiceAndPass(ManagedPinRules.Attribute(ask.Pin, null), ask.ChoiceId, ask.PassId), ask.Extra)).ConfigureAwait(false);
                    // Re-read the bay before the start.
                    running = _jallelia.LauncherRunning;
                }

                var verdict = BayAppLifecyclePolicy.DecideStaffAsk(ask.Start, managed, running);
                switch (verdict)
                {
                    case StaffAppVerdict.Start when isGspro:
                        var gsproSettled = await SettleAsync(_gsproStopUnsettledUtc, () => gspro.GsproRunning, "GSPro")
                            .ConfigureAwait(false);
                        _gsproStopUnsettledUtc = null;
                        var gsproOutcome = await RunStartAsync("gspro", () => gspro.StartForUseAsync(mode, booking), ask.Reason).ConfigureAwait(false);
                        App.Log(LogSource, $"GSPro start ({ask.Reason}, {askBy}, booking {(askBookingId?.ToString() ?? "none")}, {mode}): {gsproOutcome}");
                        BayEventOutbox.Emit("gspro.started", reason: ask.Reason, bookingId: askBookingId,
                            context: ManagedPinRules.Attribute(ask.Pin, WithExtra(BayAppLifecyclePolicy.WithChoiceAndPass(
                                HeartbeatBlockRules.WithActionId(WithSettle(new Dictionary<string, object>
                                {
                                    ["outcome"] = gsproOutcome,
                                    ["launch_mode"] = mode.ToString()
                                }, gsproSettled), ask.ActionId),
                                ask.ChoiceId, ask.PassId), ask.Extra)));
                        break;
                    case StaffAppVerdict.Start: {
                        var settled = await SettleAsync(_jalleliaStopUnsettledUtc, () => _jallelia.LauncherRunning, "Jallelia")
                            .ConfigureAwait(false);
                        _jalleliaStopUnsettledUtc = null;
                        string outcome = await RunStartAsync("jallelia_launcher", _jallelia.StartForUseAsync, ask.Reason).ConfigureAwait(false);
                        App.Log(LogSource, $"Jallelia start ({ask.Reason}, {askBy}, booking {(askBookingId?.ToString() ?? "none")}): {outcome}");
                        BayEventOutbox.Emit("jallelia.started", reason: ask.Reason, bookingId: askBookingId,
                            context: ManagedPinRules.Attribute(ask.Pin, WithExtra(BayAppLifecyclePolicy.WithChoiceAndPass(
                                HeartbeatBlockRules.WithActionId(WithSettle(BayAppLifecyclePolicy.WithJalleliaApp(
                                    new Dictionary<string, object> { ["outcome"] = outcome }, _jallelia.StartedOnApp), settled),
                                    ask.ActionId),
                                ask.ChoiceId, ask.PassId), ask.Extra)));
                        break;
                    }
                    case StaffAppVerdict.Close:
                        await StopAsync(isGspro ? gspro : null, !isGspro
                                          , ask.Reason, askBookingId, abandon: () => false, actionId: ask.ActionId,
                                          attribution: WithExtra(BayAppLifecyclePolicy.WithChoiceAndPass(ManagedPinRules.Attribute(ask.Pin, null), ask.ChoiceId, ask.PassId), ask.Extra),
                                          jalleliaEverything: ask.Everything)
                            .ConfigureAwait(false);
                        break;
                    default:
                        App.Log(LogSource, $"{app} {(ask.Start ? "start" : "close")} ({ask.Reason}, {askBy}): nothing to do ({verdict})");
                        break;
                }
                }
                catch (Exception ex)
                {
                    App.LogError(LogSource, $"{ask.AppId} {(ask.Start ? "start" : "close")} ({ask.Reason}) failed: " + ex.Message);
                }
                try
                {
                    ask.Done?.Invoke();
                }
                catch (Exception ex)
                {
                    App.LogError(LogSource, "an ask's done callback failed: " + ex.Message);
                }
            }
        }

        private async Task RunAsync()
        {
            await foreach (var observation in _observations.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                try
                {
                    await ProcessAsync(observation).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    App.LogError(LogSource, "failed: " + ex.Message);
                }
            }
        }

        private async Task ProcessAsync(Observation observation)
        {
            var (booking, relaunch, relaunchSeq) = observation;

            // Snapshot stable inputs once, before the staff asks, so every ask sees one consistent picture.
            var options = _options();
            var gspro = _gspro();
            bool gsproManaged = gspro != null && BayAppLifecyclePolicy.GsproManaged(options) && !StandDownService.Covers(StandDownKey.Simulator);
            bool jalleliaManaged = _jallelia.Managed && !StandDownService.Covers(StandDownKey.LaunchMonitor);
            var mode = options?.Gspro?.LaunchMode ?? default(GsproLaunchMode);

            if (relaunch != null)
            {
                lock (_ensureLock)
                    if (_relaunchSeq == relaunchSeq)
                        _relaunch = null;   // clears what this observation already handed over; a newer request stays posted
            }

            await RunStaffAsksAsync(gspro, gsproManaged, jalleliaManaged, mode, booking).ConfigureAwait(false);

            // A relaunch that arrived with this observation: act only if the bay still wants the app and the app
            // is managed, otherwise report why.
            if (relaunch != null)
            {
                await RelaunchAsync(relaunch, gspro, gsproManaged, jalleliaManaged, mode, booking).ConfigureAwait(false);
            }
        }

        private async Task RelaunchAsync(BayAppRelaunchRequest ask, GspPlayerSyncService gspro,
            bool gsproManaged, bool jalleliaManaged, GsproLaunchMode mode, BookingInfo booking)
        {
            int? bookingId = booking?.Id;

            if (ask.Jallelia)
            {
                // already_running: the process is up again - reported, no event.
                if (!ask.StillWanted("jallelia_launcher")) { ask.Report("jallelia_launcher", "not_wanted"); }
                else if (!jalleliaManaged) ask.Report("jallelia_launcher", "not_managed");
                else if (_jallelia.LauncherRunning) ask.Report("jallelia_launcher", "already_running");
                else
                {
                    string outcome = await RunStartAsync("jallelia_launcher", _jallelia.StartForUseAsync, "keep_running").ConfigureAwait(false);
                    App.Log(LogSource, $"Jallelia relaunch (booking {bookingId?.ToString() ?? "none"}, down {ask.JalleliaDowntimeSeconds} s): {outcome}");
                    EmitRelaunched(BayAppRelaunchProfile.Jallelia.EventName, outcome, bookingId, ask.JalleliaDowntimeSeconds, ask.JalleliaCount, null,
                        _jallelia.StartedOnApp);
                    ask.Report("jallelia_launcher", outcome);
                }
            }

            if (ask.Gspro)
            {
                if (!ask.StillWanted("gspro")) { ask.Report("gspro", "not_wanted"); }
                else if (!gsproManaged || gspro == null) ask.Report("gspro", "not_managed");
                else if (gspro.GsproRunning) ask.Report("gspro", "already_running");
                else
                {
                    string outcome = await RunStartAsync("gspro", () => gspro.StartForUseAsync(mode, booking), "keep_running").ConfigureAwait(false);
                    App.Log(LogSource, $"GSPro relaunch (booking {bookingId?.ToString() ?? "none"}, {mode}, down {ask.GsproDowntimeSeconds} s): {outcome}");
                    EmitRelaunched(BayAppRelaunchProfile.Gspro.EventName, outcome, bookingId, ask.GsproDowntimeSeconds, ask.GsproCount, mode.ToString());
                    ask.Report("gspro", outcome);
                }
            }
        }

        /// <summary>One relaunched event per start attempt, carrying the downtime and count the request
        ///  reported; outcomes classed as already running or stale emit nothing.</summary>
        private static void EmitRelaunched(string eventName, string outcome, int? bookingId, int downtimeSeconds, int count, string launchMode, string jalleliaApp = null)
        {
            var kind = BayAppRelaunchRules.Classify(outcome);
            if (kind is BayAppStartKind.NotOurs or BayAppStartKind.NotCounted) return;
            var context = new Dictionary<string, object>
            {
                ["outcome"] = BayAppRelaunchRules.EventOutcome(kind),
                ["detail"] = kind == BayAppStartKind.Started ? null : outcome,
                ["downtime_seconds"] = downtimeSeconds,
                ["count"] = count
            };
            if (launchMode != null) context["launch_mode"] = launchMode;
            BayAppLifecyclePolicy.WithJalleliaApp(context, jalleliaApp);
            BayEventOutbox.Emit(eventName, bookingId: bookingId, context: context);
        }

        /// <summary>Runs one app's start between BeginAction and EndAction, so every start feeds the per-app
        ///  action state, then raises StartObserved.</summary>
        private async Task<string> RunStartAsync(string appId, Func<Task<string>> start, string reason)
        {
            BeginAction(appId);
            bool launched = false;
            string outcome;
            try
            {
                outcome = await start().ConfigureAwait(false);
                launched = outcome == "started";
            }
            finally
            {
                EndAction(appId, launched);
            }
            try
            {
                StartObserved?.Invoke(appId, outcome, reason);
            }
            catch (Exception ex)
            {
                App.LogError(LogSource, "StartObserved failed: " + ex.Message);
            }
            return outcome;
        }

        private async Task<T> RunStopAsync<T>(string appId, Func<Task<T>> stop)
        {
            BeginAction(appId);
            try
            {
                return await stop().ConfigureAwait(false);
            }
            finally
            {
                EndAction(appId, launched: false);
            }
        }

        /// <summary>Bounded wait while a prior stop of the app has not landed - a process that may still be
        ///  exiting holds what the next start needs - re-reading the live process each tick and returning the
        ///  seconds actually waited for the stop_settle_seconds audit; null when nothing was owed. On
        ///  expiry the last read decides what the log says.</summary>
        private static async Task<int?> SettleAsync(DateTime? unsettledStopEndedUtc, Func<bool> running, string app)
        {
            var deadline = BayAppLifecyclePolicy.SettleDeadline(unsettledStopEndedUtc);
            if (deadline == null || !running()) return null;
            var waited = Stopwatch.StartNew();
            while (running() && DateTime.UtcNow < deadline.Value)
                await Task.Delay(500).ConfigureAwait(false);
            App.Log(LogSource, running()
                ? $"{app} still running {waited.Elapsed.TotalSeconds:F0}s after a stop that did not land - treating it as running"
                : $"{app} finished exiting {waited.Elapsed.TotalSeconds:F0}s after a stop that did not land - starting it");
            return (int)waited.Elapsed.TotalSeconds;
        }

        /// <summary>The stop-settle audit on the start events that followed an unsettled stop.</summary>
        private static Dictionary<string, object> WithSettle(Dictionary<string, object> context, int? settled)
        {
            if (settled != null) context["stop_settle_seconds"] = settled;
            return context;
        }

        /// <summary>Closes GSPro and/or the Jallelia after waiting, bounded, for an in-flight capture;
        ///  false when abandoned.</summary>
        private async Task<bool> StopAsync(GspPlayerSyncService gspro, bool jallelia, string reason,
            int? bookingId, Func<bool> abandon, string actionId = null, Dictionary<string, object> attribution = null,
            bool jalleliaEverything = false)
        {
            // Nothing goes down while a capture still reads the services, up to the capture wait limit.
            var waited = Stopwatch.StartNew();
            bool expired = false;
            while (_captureInFlight())
            {
                if (abandon()) return false;
                if (waited.Elapsed >= BayAppLifecyclePolicy.CaptureWaitLimit) { expired = true; break; }
                await Task.Delay(500).ConfigureAwait(false);
            }
            if (abandon()) return false;
            // The capture-wait audit, the action id and the attribution ride on the stopped events.
            var captureContext = new Dictionary<string, object>
            {
                ["capture_wait_seconds"] = (int)waited.Elapsed.TotalSeconds, ["capture_wait_expired"] = expired
            };
            HeartbeatBlockRules.WithActionId(captureContext, actionId);
            if (attribution != null)
                foreach (var pair in attribution) captureContext[pair.Key] = pair.Value;

            if (gspro != null)
            {
                // "gspro" is the fixed app id in the per-app action state.
                string outcome = await RunStopAsync("gspro", gspro.CloseForIdleAsync).ConfigureAwait(false);
                _gsproStopUnsettledUtc = BayAppLifecyclePolicy.StopUnsettled(outcome) ? DateTime.UtcNow : null;
                App.Log(LogSource, $"GSPro stop ({reason}, booking {(bookingId?.ToString() ?? "none")}): {outcome}");
                BayEventOutbox.Emit("gspro.stopped", reason: reason, bookingId: bookingId, context: new Dictionary<string, object>(captureContext) { ["outcome"] = outcome });
            }
            if (jallelia)
            {
                var closed = await RunStopAsync<JalleliaStopResult>("jallelia_launcher",
                    jalleliaEverything ? _jallelia.StopEverythingAsync : _jallelia.StopForIdleAsync).ConfigureAwait(false);
                _jalleliaStopUnsettledUtc = BayAppLifecyclePolicy.StopUnsettled(closed.Outcome) ? DateTime.UtcNow : null;
                App.Log(LogSource, $"Jallelia stop ({reason}, booking {(bookingId?.ToString() ?? "none")}): {closed.Outcome} (VIEW {closed.View})");
                BayEventOutbox.Emit("jallelia.stopped", reason: reason, bookingId: bookingId,
                    context: new Dictionary<string, object>(captureContext) { ["outcome"] = closed.Outcome, ["view"] = closed.View });
            }

            return true;
        }

        /// <summary>A restart plan's app name to the per-app action id: "gspro" stays, anything else is the
        ///  Jallelia launcher.</summary>
        internal static string ActionAppId(string app) => app == "gspro" ? "gspro" : "jallelia_launcher";
    }
}
