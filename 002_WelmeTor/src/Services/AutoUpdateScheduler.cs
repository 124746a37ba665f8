using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Orchestrates silent app updates for an unattended bay.
///
/// Decides WHEN to install; it does not install. The mechanics it needs live in
/// <see cref="AppUpdateService"/> (download, silent install), and every outcome is reported
/// through <see cref="BayEventOutbox"/>.
///
/// Triggers, all of which converge on ONE armed schedule and nothing else:
/// <list type="bullet">
/// <item><c>policy</c>  — the scheduled-release envelope (<see cref="AutoUpdatePolicy"/>) that rode
///   in on the heartbeat ack;</item>
/// <item><c>floor</c>   — <c>requires_update</c> with a newer target, treated as due now;</item>
/// <item><c>command</c> — a pending update command from the portal, which is acknowledged and
///   then reported back as complete or failed.</item>
/// </list>
///
/// Deferral is bounded:
/// <list type="number">
/// <item>Before the deadline the install waits for a genuinely quiet bay — no shot, no
///   booking, no upload, no sync in flight (<see cref="BayActivityGate"/>).</item>
/// <item>At/after the deadline it only YIELDS while a capture or an upload is mid-flight,
///   re-checking each tick, up to <see cref="DeadlineYieldWindow"/>. Only then does it commit
///   over the busy state — otherwise a bay that is busy all day would never update at all.</item>
/// </list>
/// The schedule is written to disk and reloaded at construction (<see cref="UpdateScheduleStore"/>),
/// and <see cref="ResumeAfterRestart"/> resolves an install started by a previous process.
/// </summary>
public sealed class AutoUpdateScheduler
{
    /// <summary>Countdown between the download being staged and the install firing, so a
    /// shot that landed in the same second still lands.</summary>
    private static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(3);

    /// <summary>Heartbeats repeat a standing refusal; only this often does it reach ops'
    /// <c>events</c> as a <c>deferred</c> row, so a bay sitting on one reason for a day is one
    /// signal and a bay flapping between reasons is one signal per reason.</summary>
    private static readonly TimeSpan DeferReportInterval = TimeSpan.FromHours(1);

    /// <summary>A policy or command schedule with no deadline of its own gets this window from
    /// the moment it is observed.</summary>
    private static readonly TimeSpan DefaultDeadline = TimeSpan.FromDays(7);

    /// <summary>How long the install keeps YIELDING once the deadline has passed, for a bay a
    /// capture or upload is genuinely mid-flight on. Deliberately short and fixed relative to
    /// the deadline: the deadline bounds how long UPDATING is deferred; this bounds how long a
    /// LIVE shot is ever put at risk for an update.</summary>
    private static readonly TimeSpan DeadlineYieldWindow = TimeSpan.FromSeconds(60);

    private readonly AppUpdateService _updates;
    private readonly BayActivityGate _activity;
    private readonly UpdateCommandService? _commands;
    private readonly Func<DateTime> _nowUtc;
    private readonly Action<string> _notify;
    private readonly Action<string> _relinquishWork;
    private readonly Func<bool> _standDownStanding;
    private readonly HoldNotice _standDownNotice = new();
    private readonly object _gate = new();

    private UpdateSchedule? _schedule;
    private bool _staged;
    private bool _committing;
    private DateTime? _yieldingSince;

    /// <param name="relinquishBuilds">Stands down background work that must not compete with a
    /// running installer.</param>
    /// <param name="standDownStanding">Whether a remote stand-down is standing on this bay. A
    /// stand-down means a person asked the machine to be left alone, and an update is a
    /// restart later; the install therefore holds while one stands and proceeds the moment it
    /// stops. Defaults to <see cref="StandDownService"/>; overridable so the hold is testable
    /// without a server.</param>
    public AutoUpdateScheduler(
        AppUpdateService updates,
        BayActivityGate activity,
        UpdateCommandService? commands,
        Func<DateTime> nowUtc,
        Action<string> onNotice,
        Action<string> relinquishBuilds,
        Func<bool>? standDownStanding = null)
    {
        _updates = updates;
        _activity = activity;
        _commands = commands;
        _nowUtc = nowUtc;
        _notify = onNotice;
        _relinquishWork = relinquishBuilds;
        _standDownStanding = standDownStanding ?? (() => StandDownService.HoldsMaintenance);
        _schedule = UpdateScheduleStore.LoadSchedule();
    }

    /// <summary>True once a schedule is armed and not blocked — i.e. the portal has asked for
    /// an update and the bay has not acted on it yet.</summary>
    public bool IsArmed
    {
        get { lock (_gate) return _schedule is { IsBlocked: false }; }
    }

    // ---------------- triggers (the only writers) ----------------

    /// <summary>The heartbeat ack's <c>policy</c> block. Null/disabled/unreadable never turns
    /// anything on; a target that is not newer than this binary is ignored, so an ack that
    /// keeps resending an already-applied policy is a no-op rather than a loop.</summary>
    /// <summary>
    /// Deadline precedence: an absolute instant (<c>DeadlineAtUtc</c>) wins over a relative
    /// <c>DeadlineDays</c>. With neither, the scheduler's own <see cref="DefaultDeadline"/> applies.
    /// </summary>
    public void OnPolicy(AutoUpdatePolicy? policy)
    {
        if (policy is null || !policy.Enabled || string.IsNullOrWhiteSpace(policy.TargetVersion))
        {
            return;
        }

        if (!AppUpdateService.IsNewerVersion(policy.TargetVersion, AppUpdateService.InstalledVersion))
        {
            return; // already installed, or a nonsense target — not an update
        }

        var deadline = policy.DeadlineAtUtc ?? _nowUtc() + (policy.DeadlineDays is > 0
            ? TimeSpan.FromDays(policy.DeadlineDays.Value)
            : DefaultDeadline);

        Arm(new UpdateSchedule(
            TargetVersion: policy.TargetVersion,
            Source: UpdateTrigger.Policy,
            RequestId: null,
            DeadlineUtc: deadline,
            Attempts: 0,
            Acked: false));
    }

    /// <summary>The heartbeat ack's <c>requires_update</c> flag — the floor. A version below the
    /// floor is a known-bad platform state, so it is treated as urgent (deadline = now) while
    /// still using the same download + silent-install path.</summary>
    public void OnRequiresUpdate(bool requires, string? latestVersion)
    {
        if (!requires)
        {
            return;
        }

        if (!AppUpdateService.IsNewerVersion(latestVersion, AppUpdateService.InstalledVersion))
        {
            return;
        }

        Arm(new UpdateSchedule(
            TargetVersion: latestVersion!,
            Source: UpdateTrigger.Floor,
            RequestId: null,
            DeadlineUtc: _nowUtc(),
            Attempts: 0,
            Acked: false));
    }

    /// <summary>
    /// The resolved pending-update command. A null command means the bay may go on deferring,
    /// so it neither arms nor disarms a floor/policy schedule: a null here must never be read
    /// as "cancel".
    /// </summary>
    public void OnCommand(PendingUpdateCommand? command)
    {
        if (command is null)
        {
            return; // keep deferring; do NOT null the armed schedule
        }

        var force = string.Equals(command.Action, "force", StringComparison.OrdinalIgnoreCase);
        var defer = string.Equals(command.Action, "defer", StringComparison.OrdinalIgnoreCase);

        // A command for what is already installed is settled without touching the schedule.
        if (!AppUpdateService.IsNewerVersion(command.TargetVersion, AppUpdateService.InstalledVersion))
        {
            ReportCompleteAsync(command.RequestId);
            return;
        }

        var deadline = force ? _nowUtc() : command.DeadlineAtUtc ?? _nowUtc() + DefaultDeadline;

        lock (_gate)
        {
            if (defer)
            {
                // Deferral moves WHEN; it never outranks a command already issued.
                if (_schedule is { } armed && command.DeadlineAtUtc is { } movedTo)
                {
                    _schedule = armed with { DeadlineUtc = movedTo, RequestId = command.RequestId };
                    UpdateScheduleStore.SaveSchedule(_schedule);
                    App.LogAlways("Update", $"schedule deferred to {movedTo:u} by command {command.RequestId}");
                    return;
                }
            }

            // A forced command releases a bay the schedule itself had blocked: blocking is this
            // file's own ceiling, not a veto on a human acting.
            if (force && _schedule is { IsBlocked: true })
            {
                _schedule = null;
            }
        }

        Arm(new UpdateSchedule(
            TargetVersion: command.TargetVersion,
            Source: UpdateTrigger.Command,
            RequestId: command.RequestId,
            DeadlineUtc: deadline,
            Attempts: 0,
            Acked: false));
    }

    // ---------------- arming ----------------

    /// <summary>
    /// One schedule at a time, and a stronger decision never downgrades into a weaker one for
    /// the same target: a blocked schedule is only replaced by one it does not beat, and a
    /// schedule that is kept still adopts a command's request id so the bay can ack it.
    /// </summary>
    private void Arm(UpdateSchedule incoming)
    {
        lock (_gate)
        {
            if (_schedule is { } armed)
            {
                if (armed.IsBlocked && !armed.Beats(incoming))
                {
                    return;
                }

                if (!armed.Beats(incoming))
                {
                    // The only thing still worth taking is adopting a request id the armed
                    // schedule did not have yet.
                    if (armed.RequestId is null && incoming.RequestId is not null)
                    {
                        _schedule = armed with { RequestId = incoming.RequestId, Source = incoming.Source };
                        UpdateScheduleStore.SaveSchedule(_schedule);
                        _ = AckAsync(incoming.RequestId);
                        return;
                    }

                    // A different command for the armed schedule takes it over, with its deadline.
                    if (incoming is { Source: UpdateTrigger.Command, RequestId: { } incomingCommandId }
                        && incomingCommandId != armed.RequestId)
                    {
                        var adopted = armed.AdoptCommand(incomingCommandId, incoming.DeadlineUtc);
                        _schedule = adopted;
                        UpdateScheduleStore.SaveSchedule(adopted);
                        App.LogAlways("Update", $"command {incomingCommandId} taken over the armed schedule for {adopted.TargetVersion} " +
                            $"(was {armed.RequestId}, deadline {armed.DeadlineUtc:u} -> {adopted.DeadlineUtc:u})");
                        _ = AckAsync(incomingCommandId);
                    }

                    return;
                }
            }

            _schedule = incoming;
            _staged = false;
            _yieldingSince = null;
            UpdateScheduleStore.SaveSchedule(_schedule);
        }

        App.LogAlways("Update", $"armed for {incoming.TargetVersion} (source {UpdateTriggerWire.Token(incoming.Source)}, " +
            $"deadline {incoming.DeadlineUtc:u})");
        EmitEvent("app_update.scheduled", incoming, new Dictionary<string, object?>
        {
            ["source"] = UpdateTriggerWire.Token(incoming.Source),
            ["deadline_at"] = WireTime.Iso(incoming.DeadlineUtc),
        });

        if (incoming.RequestId is not null)
        {
            _ = AckAsync(incoming.RequestId);
        }
    }

    // ---------------- the engine ----------------

    /// <summary>
    /// One evaluation: called on the heartbeat cadence and whenever a busy signal drops (so an
    /// update deferred for "booking active" fires within seconds of the booking ending rather
    /// than at the next tick). Serialised by the gate; the commit releases the gate while it
    /// works, so a slow download cannot wedge the next heartbeat's evaluation.
    /// </summary>
    public void OnTick()
    {
        UpdateSchedule? schedule;
        lock (_gate)
        {
            if (_committing)
            {
                return;
            }

            schedule = _schedule;
        }

        if (schedule is null || schedule.IsBlocked)
        {
            return;
        }

        if (schedule.IsSatisfiedBy(AppUpdateService.InstalledVersion))
        {
            Resolve(schedule, succeeded: true);
            return;
        }

        _ = TickAsync(schedule);
    }

    /// <summary>
    /// While a remote stand-down stands on this bay the install is HELD: the schedule, its
    /// deadline and its attempts are kept, and the update carries on by itself the moment the
    /// stand-down stops.
    /// </summary>
    private async Task TickAsync(UpdateSchedule schedule)
    {
        if (HeldByStandDown(schedule))
        {
            return; // the arms are deliberately kept — this is a hold, not a cancellation
        }

        if (await CanceledAtThePortalAsync(schedule))
        {
            return;
        }

        if (!_staged)
        {
            if (!await _updates.EnsureDownloadedAsync())
            {
                Fail(schedule, "download_failed");
                return;
            }

            lock (_gate) { _staged = true; }
            EmitEvent("app_update.staged", schedule);

            // The hold can land DURING the download, so it is read again between this step
            // and the commit; the staged installer stays on disk for the next tick.
            if (HeldByStandDown(schedule))
            {
                return;
            }
        }

        var pastDeadline = _nowUtc() >= schedule.DeadlineUtc;
        var tier = !pastDeadline ? BayBusyTier.Full : BayBusyTier.Minimal;

        var busyReason = _activity.BusyReason(tier);
        if (busyReason is not null)
        {
            if (!pastDeadline)
            {
                lock (_gate)
                {
                    _yieldingSince = null;
                }

                ReportDeferral(schedule, busyReason, tier);
                return;
            }

            DateTime since;
            lock (_gate)
            {
                since = _yieldingSince ??= _nowUtc();
            }

            if (_nowUtc() - since < DeadlineYieldWindow)
            {
                ReportDeferral(schedule, busyReason, tier);
                return;
            }

            // The bay is genuinely mid-capture/upload and has declined to yield for
            // DeadlineYieldWindow — proceed. This is the ONLY way a shot can be exposed to an
            // update, and it never happens on the initial pass.
            App.LogAlways("Update", $"deadline passed — installing over {busyReason} " +
                $"after {DeadlineYieldWindow.TotalSeconds:0}s yield");
            await CommitAsync(schedule, tier, overrideBusy: true);
            return;
        }

        lock (_gate)
        {
            _yieldingSince = null;
        }

        await CommitAsync(schedule, tier, overrideBusy: false);
    }

    /// <summary>
    /// Whether an armed install is held by a remote stand-down, with the hold's edges made
    /// visible: the first standing hold logs, and the first clearing one says the update is
    /// back in play. The clearing case needs no special handling to resume — the install
    /// proceeds on the next tick exactly as any other deferral clears.
    /// </summary>
    private bool HeldByStandDown(UpdateSchedule schedule)
    {
        var held = StandDownMaintenanceRules.HoldsInstall(
            _standDownStanding(), deadlinePassed: _nowUtc() >= schedule.DeadlineUtc);

        switch (_standDownNotice.Observe(held, ""))
        {
            case HoldEdge.Began:
                lock (_gate)
                {
                    _yieldingSince = null;
                }

                App.LogAlways("Update", $"install of {schedule.TargetVersion} held: a stand-down is standing on this bay " +
                    $"(deadline {schedule.DeadlineUtc:u} kept, attempts {schedule.Attempts} kept); it carries on when the stand-down ends");
                break;

            case HoldEdge.Ended:
                App.LogAlways("Update", $"install of {schedule.TargetVersion} no longer held by a stand-down; carrying on " +
                    $"(deadline {schedule.DeadlineUtc:u}{(_nowUtc() >= schedule.DeadlineUtc ? ", already passed" : "")})");
                break;
        }

        return held;
    }

    /// <summary>
    /// A commanded update can be cancelled at the portal. Read before staging so a bay does not
    /// fetch an installer nobody is asking for, and again at commit for the same reason
    /// TickAsync checks the stand-down hold twice.
    ///
    /// Disarms without advancing the attempt ceiling — cancelled is not failed.
    /// </summary>
    private async Task<bool> CanceledAtThePortalAsync(UpdateSchedule schedule)
    {
        if (schedule.RequestId is null || _commands is null)
        {
            return false;
        }

        var status = await _commands.StatusAsync(schedule.RequestId);
        if (!VendorUpdateRules.RowStatusDisarms(status, false))
        {
            return false;
        }

        lock (_gate)
        {
            if (_schedule?.RequestId != schedule.RequestId)
            {
                return false; // already resolved or re-armed
            }

            _schedule = null;
            _yieldingSince = null;
            UpdateScheduleStore.SaveSchedule(null);
        }

        App.LogAlways("Update", $"command {schedule.RequestId} was canceled at the portal - disarmed, {schedule.TargetVersion} not installed");
        EmitEvent("app_update.canceled", schedule);
        return true;
    }

    /// <summary>
    /// The actual install: stands down background work, waits the settle delay, re-checks the
    /// hold, the portal and the busy state, writes the restart-to-update marker and then hands
    /// off to <see cref="AppUpdateService.TryBeginSilentInstallAsync"/>.
    /// </summary>
    private async Task CommitAsync(UpdateSchedule schedule, BayBusyTier tier, bool overrideBusy)
    {
        lock (_gate)
        {
            if (_committing)
            {
                return;
            }

            _committing = true;
        }

        try
        {
            _relinquishWork("update installing");

            // A short, fixed beat so a shot that fired in the same instant the busy signal
            // dropped still lands.
            await Task.Delay(SettleDelay);

            // Held again for the same reason TickAsync checks after the download: a stand-down
            // that lands in the settle beat must hold the commit too.
            if (HeldByStandDown(schedule))
            {
                return;
            }

            if (await CanceledAtThePortalAsync(schedule))
            {
                return;
            }

            // Re-read: a capture that started during the settle delay must be seen here, not
            // ignored, otherwise the guarantee degrades by exactly that delay.
            var lateBusy = _activity.BusyReason(tier);
            if (lateBusy is not null && !overrideBusy)
            {
                ReportDeferral(schedule, lateBusy, tier);
                return;
            }

            var extra = new Dictionary<string, object?> { ["tier"] = BayBusyTierWire.Token(tier) };
            if (lateBusy is not null)
            {
                extra["overrode"] = lateBusy;
            }
            EmitEvent("app_update.installing", schedule, extra);

            // Marker BEFORE the installer can possibly run, so the next process can tell
            // whether the install took.
            UpdateScheduleStore.SaveMarker(new UpdateInstallMarker(
                TargetVersion: schedule.TargetVersion,
                FromVersion: AppUpdateService.InstalledVersion,
                StartedUtc: _nowUtc(),
                RequestId: schedule.RequestId,
                BayWasBusy: lateBusy is not null));

            var error = await _updates.TryBeginSilentInstallAsync();
            if (error is not null)
            {
                UpdateScheduleStore.SaveMarker(null);

                if (error == "no_reply")
                {
                    // Not counted as a failed attempt.
                    return;
                }

                Fail(schedule, error, terminal: error == "no_update_service");
            }
        }
        finally
        {
            lock (_gate)
            {
                _committing = false;
            }
        }
    }

    /// <summary>
    /// Called once at startup. A marker from a previous process means the silent installer
    /// launched: if this binary now reports a newer version than the marker's
    /// <c>FromVersion</c>, the update took; if not, and the marker is no longer recent, the
    /// attempt is counted and the schedule stays armed so the next window tries again.
    /// </summary>
    public void ResumeAfterRestart()
    {
        var marker = UpdateScheduleStore.LoadMarker();
        if (marker is null)
        {
            return;
        }

        var running = AppUpdateService.InstalledVersion;

        if (AppUpdateService.IsNewerVersion(running, marker.FromVersion))
        {
            App.LogAlways("Update", "automatic update installed: " + marker.FromVersion + " → " + running);
            UpdateScheduleStore.SaveMarker(null);

            lock (_gate)
            {
                _schedule = null;
                _staged = false;
                _yieldingSince = null;
                UpdateScheduleStore.SaveSchedule(null);
            }

            BayEventOutbox.Emit("app_update.installed", context: new Dictionary<string, object?>
            {
                ["target_version"] = marker.TargetVersion,
                ["from_version"] = marker.FromVersion,
                ["bay_was_busy"] = marker.BayWasBusy,
            });
            _notify($"WelmeTor updated to version {running}.");

            if (marker.RequestId is not null)
            {
                _ = ReportCompleteAsync(marker.RequestId);
            }

            return;
        }

        if (_nowUtc() - marker.StartedUtc < UpdateScheduleStore.IndeterminateWindow)
        {
            App.Log("Update", "install marker for " + marker.TargetVersion + " is recent and the version is unchanged — waiting");
            return;
        }

        App.LogError("Update", "install of " + marker.TargetVersion + " did not take — still on " + running);
        UpdateScheduleStore.SaveMarker(null);

        UpdateSchedule? schedule;
        lock (_gate) { schedule = _schedule; }
        if (schedule is not null)
        {
            Fail(schedule, "version_unchanged");
        }
    }

    // ---------------- outcomes ----------------

    /// <remarks>
    /// <paramref name="terminal"/> lands the schedule straight on the attempt ceiling (3) rather
    /// than counting up to it, for a failure re-running is known not to fix.
    /// </remarks>
    private void Fail(UpdateSchedule schedule, string reason, bool terminal = false)
    {
        UpdateSchedule failed;
        lock (_gate)
        {
            var attempts = terminal ? 3 : schedule.Attempts + 1;
            failed = schedule with { Attempts = attempts };
            if (_schedule is { } current && current.TargetVersion == schedule.TargetVersion)
            {
                failed = current with { Attempts = terminal ? 3 : current.Attempts + 1 };
                _schedule = failed;
                _staged = false;
                _yieldingSince = null;
                UpdateScheduleStore.SaveSchedule(failed);
            }
        }

        App.LogError("Update", $"automatic update to {schedule.TargetVersion} failed ({reason}), " +
            $"attempt {failed.Attempts}/{3}");
        EmitEvent("app_update.failed", failed, new Dictionary<string, object?>
        {
            ["reason"] = reason,
            ["from_version"] = AppUpdateService.InstalledVersion,
            ["attempts"] = failed.Attempts,
        });

        if (failed.IsBlocked)
        {
            App.LogError("Update", "automatic updates blocked for " + schedule.TargetVersion + " — a new target or a force command is required");
            EmitEvent("app_update.blocked", failed, new Dictionary<string, object?>
            {
                ["reason"] = reason,
                ["attempts"] = failed.Attempts,
            });
        }

        if (schedule.RequestId is not null)
        {
            _ = ReportFailAsync(schedule.RequestId, reason);
        }
    }

    private void Resolve(UpdateSchedule schedule, bool succeeded)
    {
        lock (_gate)
        {
            _schedule = null;
            _staged = false;
            _yieldingSince = null;
            UpdateScheduleStore.SaveSchedule(null);
        }

        if (succeeded && schedule.RequestId is not null)
        {
            _ = ReportCompleteAsync(schedule.RequestId);
        }
    }

    /// <summary>A refusal to act is a fact the portal should be able to see — which reason is
    /// what distinguishes one kind of skipped update from another. Repeats are sent at most once
    /// per <see cref="DeferReportInterval"/> per reason: the decision is re-evaluated every
    /// tick, so this is a state, not an event.</summary>
    private void ReportDeferral(UpdateSchedule schedule, string reason, BayBusyTier tier)
    {
        var extra = new Dictionary<string, object?>
        {
            ["target_version"] = schedule.TargetVersion,
            ["reason"] = reason,
            ["tier"] = BayBusyTierWire.Token(tier),
            ["deadline_at"] = WireTime.Iso(schedule.DeadlineUtc),
        };
        if (schedule.RequestId is not null)
        {
            extra["request_id"] = schedule.RequestId;
        }

        BayEventOutbox.EmitThrottled("app_update.deferred", "app_update.deferred|" + reason, DeferReportInterval, extra);
    }

    private void EmitEvent(string name, UpdateSchedule schedule, Dictionary<string, object?>? extra = null)
    {
        var data = new Dictionary<string, object?> { ["target_version"] = schedule.TargetVersion };
        if (schedule.RequestId is not null)
        {
            data["request_id"] = schedule.RequestId;
        }

        if (extra is not null)
        {
            foreach (var (key, value) in extra)
            {
                data[key] = value;
            }
        }

        BayEventOutbox.Emit(name, context: data);
    }

    // ---------------- command acknowledgment ----------------

    private async Task AckAsync(string requestId)
    {
        if (_commands is null)
        {
            return; // nothing to confirm to
        }

        if (await _commands.AckAsync(requestId))
        {
            lock (_gate)
            {
                if (_schedule is { } s && s.RequestId == requestId && !s.Acked)
                {
                    _schedule = s with { Acked = true };
                    UpdateScheduleStore.SaveSchedule(_schedule);
                }
            }
        }
    }

    private async Task ReportCompleteAsync(string requestId)
    {
        if (_commands is null)
        {
            return;
        }

        await _commands.CompleteAsync(requestId, AppUpdateService.InstalledVersion);
    }

    private async Task ReportFailAsync(string requestId, string reason)
    {
        if (_commands is null)
        {
            return;
        }

        await _commands.FailAsync(requestId, reason);
    }
}
