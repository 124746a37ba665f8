using WelmeTor.Models;
using WelmeTor.Services.Jallelia;
using System;
using System.Collections.Generic;
using System.Threading;

namespace WelmeTor.Services;

/// <summary>
/// Keeps GSPro and the Jallelia launcher running while the bay is in use: if either disappears while it should be running, it starts that program again and reports how the relaunch went.
///
/// Each program has its own switch and its own tracker. Both are decided on the same 2 s tick from plain inputs; the logic is <see cref="BayAppRelaunchRules"/>. Everything below supplies those values and acts on the answers.
/// </summary>
public sealed class BayAppKeepRunningService : IDisposable
{
    private const string LogSource = "BayAppKeepRunning";

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly BayAppLifecycleService _lifecycle;
    private readonly Func<GspPlayerSyncService?> _gspro;
    private readonly JalleliaLifecycleService _jallelia;
    private readonly Func<AppConfiguration?> _settings;
    private readonly Func<string, AppKeepState> _window;

    private System.Threading.Timer? _timer;

    /// <summary>
    /// Set while a tick runs, so a tick that has not finished is not overlapped by the next.
    /// </summary>
    private int _ticking;

    private bool _disposed;
    private readonly object _lock = new();
    private readonly Tracker _gsproTracker = new(BayAppRelaunchProfile.Gspro);
    private readonly Tracker _jalleliaTracker = new(BayAppRelaunchProfile.Jallelia);

    public BayAppKeepRunningService(BayAppLifecycleService lifecycle, Func<GspPlayerSyncService?> gspro, JalleliaLifecycleService jallelia, Func<AppConfiguration?> settings, Func<string, AppKeepState>? appWindow = null)
    {
        _lifecycle = lifecycle;
        _gspro = gspro;
        _jallelia = jallelia;
        _settings = settings;
        _window = appWindow ?? (_ => AppKeepState.None);
        _lifecycle.StartObserved = OnStartObserved;
    }

    public void Start()
    {
        if (_timer is not null || _disposed)
        {
            return;
        }
        _timer = new System.Threading.Timer(_ => Tick(), null, PollInterval, PollInterval);
    }

    /// <summary>
    /// What this thinks of GSPro right now: one of idle, running, succeeded, failed, or off, with the detail that explains a held or failed relaunch.
    /// </summary>
    public (Dictionary<string, object?> Body, string Key) ReportGspro()
    {
        lock (_lock)
        {
            return _gsproTracker.Report();
        }
    }

    /// <summary>
    /// As <see cref="ReportGspro"/>, for the Jallelia launcher.
    /// </summary>
    public (Dictionary<string, object?> Body, string Key) ReportJallelia()
    {
        lock (_lock)
        {
            return _jalleliaTracker.Report();
        }
    }

    /// <summary>
    /// Every start goes through here. A start that could not launch marks the tracker; a start a person made lifts the relaunch cap for this use.
    /// </summary>
    private void OnStartObserved(string appId, string outcome, string reason)
    {
        lock (_lock)
        {
            var tracker = TrackerFor(appId);
            if (tracker is null)
            {
                return;
            }

            if (BayAppRelaunchRules.Classify(outcome) == BayAppStartKind.CouldNotLaunch)
            {
                tracker.CouldNotLaunch = true;
            }
            if (BayAppRelaunchRules.PersonStarted(reason) && tracker.RelaunchesThisUse > 0)
            {
                App.Log(LogSource, $"{tracker.App.Name}: a person started it ({reason}); the relaunch cap for this use is lifted");
                tracker.RelaunchesThisUse = 0;
            }
        }
    }

    private Tracker? TrackerFor(string appId) => appId switch
    {
        "gspro" => _gsproTracker,
        "jallelia_launcher" => _jalleliaTracker,
        _ => null,
    };

    private void Tick()
    {
        if (Interlocked.Exchange(ref _ticking, 1) == 1)
        {
            return;
        }
        try
        {
            var now = DateTime.UtcNow;
            var use = _lifecycle.Use;
            var settings = _settings();
            var booking = settings?.Booking;
            var gspro = _gspro();

            bool gsproWant;
            bool jalleliaWant;
            int gsproDowntime = 0;
            int gsproCount = 0;
            int jalleliaDowntime = 0;
            int jalleliaCount = 0;
            lock (_lock)
            {
                gsproWant = Observe(
                    _gsproTracker,
                    now,
                    use,
                    BayAppRelaunchRules.GsproEnabled(settings?.Gspro?.KeepRunning),
                    managed: gspro is not null && BayAppLifecyclePolicy.GsproManaged(booking),
                    running: gspro?.GsproRunning == true,
                    window: _window("gspro"),
                    declined: !use.Options.StartSimulator,
                    stoodDown: SimulatorStandDown.Held,
                    heldForVendorApply: gspro?.HeldForVendorApply == true,
                    out gsproDowntime,
                    out gsproCount);

                jalleliaWant = Observe(
                    _jalleliaTracker,
                    now,
                    use,
                    BayAppRelaunchRules.JalleliaEnabled(booking?.Jallelia?.KeepRunning),
                    managed: _jallelia.Managed,
                    running: _jallelia.LauncherRunning,
                    window: _window("jallelia_launcher"),
                    declined: !use.Options.StartLaunchMonitor,
                    stoodDown: LaunchMonitorStandDown.Held,
                    heldForVendorApply: _jallelia.HeldForVendorApply,
                    out jalleliaDowntime,
                    out jalleliaCount);
            }
            if (gsproWant || jalleliaWant)
            {
                // One request for both programs.
                _lifecycle.RequestRelaunch(new BayAppRelaunchRequest(
                    Gspro: gsproWant,
                    GsproDowntimeSeconds: gsproDowntime,
                    GsproCount: gsproCount,
                    Jallelia: jalleliaWant,
                    JalleliaDowntimeSeconds: jalleliaDowntime,
                    JalleliaCount: jalleliaCount,
                    Report: OnRelaunched,
                    StillWanted: StillWanted));
            }
        }
        catch (Exception ex)
        {
            App.LogError(LogSource, $"tick failed: {ex.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _ticking, 0);
        }
    }

    /// <summary>
    /// Reads a program's window and running state for one tick and returns whether to relaunch it. State changes are logged here the first time they are seen.
    /// </summary>
    private bool Observe(Tracker t, DateTime now, BayAppLifecycleService.UseSnapshot use, bool keepRunning, bool managed, bool running, AppKeepState window, bool declined, bool stoodDown, bool heldForVendorApply, out int downtime, out int count)
    {
        downtime = 0;
        count = 0;

        var (inWindow, countKey, declineExpired) = BayAppRelaunchRules.Window(window, use.InUse, use.Generation, declined);
        declined = declineExpired;
        if (countKey != t.CountKey)
        {
            t.CountKey = countKey;
            t.RelaunchesThisUse = 0;
            t.Count = 0;
            t.AbsentSinceUtc = null;
            t.LastSeenRunningUtc = null;
            t.LastAttemptUtc = null;
            t.AppearDeadlineUtc = null;
            // A new use: the report goes back to idle unless the keep is off.
            if (t.Status != "off")
            {
                t.Set("idle", null);
            }
        }
        inWindow = BayAppRelaunchRules.WantedGivenItRan(inWindow, window, running || t.LastSeenRunningUtc is not null);

        if (running)
        {
            t.LastSeenRunningUtc = now;
            t.AbsentSinceUtc = null;
            t.CouldNotLaunch = false;
            if (t.Status == "running")
            {
                App.Log(LogSource, $"{t.App.Name} is running again after the relaunch");
                t.Set("succeeded", null);
            }
            t.LastAttemptUtc = null;
            t.AppearDeadlineUtc = null;
        }
        else
        {
            if (inWindow)
            {
                t.AbsentSinceUtc ??= now;
            }
            else
            {
                t.AbsentSinceUtc = null;
            }

            // A relaunch that went ahead but whose program has not appeared by the deadline is reported as failed.
            if (t.Status == "running" && t.AppearDeadlineUtc is { } deadline && now >= deadline)
            {
                t.AppearDeadlineUtc = null;
                var detail = BayAppRelaunchRules.DidNotAppearDetail(t.App);
                App.Log(LogSource, $"relaunch: {detail}");
                t.Set("failed", detail);
            }
        }

        var action = _lifecycle.ActionState(t.App.Id);
        var decision = BayAppRelaunchRules.Decide(t.App, new BayAppRelaunchInput(
            KeepRunning: keepRunning,
            Managed: managed,
            Wanted: inWindow,
            Running: running,
            AbsentSinceUtc: t.AbsentSinceUtc,
            LastOwnActionUtc: action.LastEndedUtc,
            LastOwnStartUtc: action.LastStartedUtc,
            OwnActionInFlight: action.InFlight || t.RequestPending,
            StoppedByWelmeTor: BayAppRelaunchRules.StoppedByWelmeTorHolds(
                window,
                WelmeTorStops.StoppedBy(t.App.Id, running) is not null),
            DeclinedByUnlock: declined,
            StoodDown: stoodDown,
            HeldForVendorApply: heldForVendorApply,
            CouldNotLaunch: t.CouldNotLaunch,
            RelaunchesThisWindow: t.RelaunchesThisUse,
            LastAttemptUtc: t.LastAttemptUtc,
            NowUtc: now));

        switch (decision.Verdict)
        {
            case BayAppRelaunchVerdict.Off:
                if (t.Status != "off")
                {
                    t.Set("off", null);
                }
                return false;
            case BayAppRelaunchVerdict.NotNow:
                if (t.Status == "off")
                {
                    t.Set("idle", null);
                }
                if (t.Status == "idle" && t.Detail is not null)
                {
                    t.Set("idle", null);
                }
                return false;
            case BayAppRelaunchVerdict.Hold:
                var holdStatus = t.Status == "failed" ? "failed" : "idle";
                if (t.Status != holdStatus || t.Detail != decision.Detail)
                {
                    t.Set(holdStatus, decision.Detail);
                    App.Log(LogSource, $"relaunch held: {decision.Detail}");
                }
                return false;
            case BayAppRelaunchVerdict.Fire:
                downtime = BayAppRelaunchRules.DowntimeSeconds(t.LastSeenRunningUtc, t.AbsentSinceUtc, now);
                count = t.RelaunchesThisUse + 1;
                t.RequestPending = true;
                t.LastAttemptUtc = now;
                t.AtUtc = now;
                t.Set("running", null);
                App.Log(LogSource, $"{t.App.Name} gone {downtime} s while it should be running ({countKey}); starting it again (relaunch {count})");
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Asked when a relaunch is up: whether the window is still open.
    /// </summary>
    private bool StillWanted(string appId)
    {
        return BayAppRelaunchRules.Window(_window(appId), _lifecycle.Use.InUse, useGeneration: 0, declinedByUnlock: false).Present;
    }

    /// <summary>
    /// Called by the lifecycle service when a relaunch finishes. A start that went ahead sets the deadline for the program to appear; one that could not launch is reported as failed.
    /// </summary>
    private void OnRelaunched(string appId, string outcome)
    {
        lock (_lock)
        {
            var t = TrackerFor(appId);
            if (t is null)
            {
                return;
            }
            t.RequestPending = false;
            var now = DateTime.UtcNow;
            switch (BayAppRelaunchRules.Classify(outcome))
            {
                case BayAppStartKind.Started:
                    t.RelaunchesThisUse++;
                    t.Count++;
                    t.AppearDeadlineUtc = now + BayAppRelaunchRules.AppearsWithin;
                    break;
                case BayAppStartKind.CouldNotLaunch:
                    t.RelaunchesThisUse++;
                    t.Count++;
                    t.CouldNotLaunch = true;
                    t.Set("failed", BayAppRelaunchRules.CouldNotLaunchDetail(t.App));
                    App.Log(LogSource, $"relaunch of {t.App.Name} failed: {outcome}");
                    break;
                case BayAppStartKind.NotOurs:
                    // Nothing was started: back to idle with no attempt recorded.
                    t.LastAttemptUtc = null;
                    t.Set("idle", null);
                    break;
                default:
                    // Not run: back to idle with no attempt recorded.
                    t.LastAttemptUtc = null;
                    t.Set("idle", $"relaunch of {t.App.Name} not run: {outcome}");
                    App.Log(LogSource, $"relaunch of {t.App.Name} not run: {outcome}");
                    break;
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// One program's counters and report state, with its own cap. Every field is touched only under <see cref="_lock"/>.
    /// </summary>
    private sealed class Tracker(BayAppRelaunchProfile app)
    {
        public BayAppRelaunchProfile App { get; } = app;

        public string CountKey = "";
        public int RelaunchesThisUse;
        public DateTime? AbsentSinceUtc;
        public DateTime? LastSeenRunningUtc;
        public DateTime? LastAttemptUtc;
        public DateTime? AppearDeadlineUtc;
        public bool RequestPending;
        public bool CouldNotLaunch;

        public string Status = "idle";
        public string? Detail;
        public DateTime? AtUtc;
        public int Count;

        public void Set(string status, string? detail)
        {
            Status = status;
            Detail = detail;
        }

        public (Dictionary<string, object?> Body, string Key) Report()
        {
            var body = new Dictionary<string, object?>
            {
                ["status"] = Status,
                ["at"] = AtUtc?.ToString("o"),
                ["detail"] = Detail,
                ["count"] = Count,
            };
            var key = $"{Status}|{AtUtc?.ToString("o")}|{Detail}|{Count}";
            return (body, key);
        }
    }
}
