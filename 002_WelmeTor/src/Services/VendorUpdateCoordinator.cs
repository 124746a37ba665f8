using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Drives the update service's vendor verbs for the products on this bay.
///
/// It decides WHEN; the service does the work (<see cref="VendorUpdateServiceClient"/>). Each
/// heartbeat tick it reads every detected product's status, checks periodically the products the
/// machine's track governs, and carries one armed work order per product
/// (<see cref="VendorUpdateSchedule"/>, kept in <see cref="VendorUpdateScheduleStore"/>) through
/// stage and apply. Orders are armed by a portal command (acked, then completed or failed) or by
/// the auto-update policy for an available version. Before the deadline the apply waits for a
/// quiet bay with the vendor's programs closed; at the deadline only an in-flight capture or
/// upload holds it.
/// </summary>
public sealed class VendorUpdateCoordinator
{
    private const string LogSource = "VendorUpdate";

    /// <summary>How often a product is checked with no failures; the backoff starts at <see cref="FirstRetry"/>.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
    private static readonly TimeSpan FirstRetry = TimeSpan.FromMinutes(15);

    /// <summary>How often an unarmed product's status is read again.</summary>
    private static readonly TimeSpan StatusInterval = TimeSpan.FromMinutes(10);

    private readonly BayActivityGate _activity;
    private readonly VendorUpdateCommandService? _commands;
    private readonly Func<DateTime> _nowUtc;
    private readonly Func<IReadOnlyList<string>> _detected;
    private readonly Func<string?> _gsproTrack;
    private readonly Func<string, bool> _programRunning;
    private readonly Func<string, Task> _stopPrograms;
    private readonly Func<string, VendorUpdateStatus, Task<bool?>> _afterApply;
    private readonly Action<string> _relinquishWork;
    private readonly object _gate = new();
    private readonly Dictionary<string, VendorUpdateSchedule> _schedules;
    private readonly Dictionary<string, (VendorUpdateStatus Status, DateTime ReadUtc)> _status = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (DateTime AtUtc, int Failures)> _checks = new(StringComparer.Ordinal);
    private VendorAutoUpdatePolicy? _policy;
    private int _ticking;

    public VendorUpdateCoordinator(
        BayActivityGate activity,
        VendorUpdateCommandService? commands,
        Func<DateTime> nowUtc,
        Func<IReadOnlyList<string>> detectedProducts,
        Func<string?> gsproTrack,
        Func<string, bool> programRunning,
        Func<string, Task> stopPrograms,
        Func<string, VendorUpdateStatus, Task<bool?>> afterApply,
        Action<string> relinquishWork)
    {
        _activity = activity;
        _commands = commands;
        _nowUtc = nowUtc;
        _detected = detectedProducts;
        _gsproTrack = gsproTrack;
        _programRunning = programRunning;
        _stopPrograms = stopPrograms;
        _afterApply = afterApply;
        _relinquishWork = relinquishWork;
        _schedules = VendorUpdateScheduleStore.Load();
    }

    // ---------------- triggers ----------------

    /// <summary>The heartbeat's vendor auto-update policy; a null keeps the last one.</summary>
    public void OnPolicy(VendorAutoUpdatePolicy? policy)
    {
        if (policy is null) return;
        lock (_gate) _policy = policy;
    }

    /// <summary>A pending vendor-update command. Null means nothing new, never "cancel".</summary>
    public void OnCommand(PendingVendorUpdate? command)
    {
        if (command is null) return;
        lock (_gate)
        {
            if (_schedules.TryGetValue(command.Product, out var armed) && armed.RequestId == command.RequestId) return;
        }

        var force = string.Equals(command.Action, "force", StringComparison.OrdinalIgnoreCase);
        string? refusal =
            !force && !string.Equals(command.Action, "update", StringComparison.OrdinalIgnoreCase) ? "unsupported_action"
            : !VendorProductWire.IsKnown(command.Product) ? "unknown_product"
            : !_detected().Contains(command.Product, StringComparer.Ordinal) ? "not_installed"
            : VendorUpdateRules.TrackMismatch(command.Product, _gsproTrack()) ? "track_mismatch"
            : null;
        if (refusal is not null)
        {
            App.LogError(LogSource, $"command {command.RequestId} for {command.Product} ({command.Action}) refused: {refusal}");
            _ = _commands?.FailAsync(command.RequestId, refusal, command.Action + " " + command.Product);
            return;
        }

        var now = _nowUtc();
        VendorUpdateSchedule armedNow;
        lock (_gate)
        {
            var due = _status.TryGetValue(command.Product, out var known) ? known.Status.Due : null;
            var deadline = VendorUpdateRules.Deadline(now, command.DeadlineAtUtc, force ? 0 : null, due);
            armedNow = _schedules.TryGetValue(command.Product, out var current)
                ? VendorUpdateRules.AdoptCommand(current with { Blocked = false }, command.RequestId, deadline)
                : new VendorUpdateSchedule(command.Product, known.Status?.Available ?? "", VendorUpdateTrigger.Command,
                    command.RequestId, deadline, now);
            _schedules[command.Product] = armedNow;
            VendorUpdateScheduleStore.Save(_schedules);
        }
        App.LogAlways(LogSource, $"{command.Product}: armed by command {command.RequestId} (deadline {armedNow.DeadlineUtc:u})");
        Emit("vendor_update.scheduled", armedNow);
        _ = AckAsync(command.Product, command.RequestId);
    }

    /// <summary>Settles what an apply sent by the last process left: the next tick reads the outcome.</summary>
    public void ResumeAfterRestart() => OnTick();

    /// <summary>One pass over the detected products; ticks never overlap.</summary>
    public void OnTick()
    {
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var product in _detected())
                    await TickAsync(product).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                App.LogError(LogSource, "tick failed: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _ticking, 0);
            }
        });
    }

    // ---------------- the engine ----------------

    private async Task TickAsync(string product)
    {
        var now = _nowUtc();
        VendorUpdateSchedule? schedule;
        (VendorUpdateStatus Status, DateTime ReadUtc)? remembered;
        lock (_gate)
        {
            schedule = _schedules.GetValueOrDefault(product);
            remembered = _status.TryGetValue(product, out var r) ? r : null;
        }

        var status = remembered?.Status;
        if (VendorUpdateRules.NeedsStatusRefresh(schedule is { Blocked: false }, status?.State,
                remembered is { } known ? now - known.ReadUtc : null, StatusInterval))
        {
            var reply = await VendorUpdateServiceClient.StatusAsync(product).ConfigureAwait(false);
            if (reply.Status is null) return; // no service: nothing to decide on
            status = reply.Status;
            lock (_gate) _status[product] = (status, now);
        }
        if (status is null) return;

        if (!VendorUpdateRules.IsTransient(status.State) && CheckDue(product, status, now))
        {
            await SendAsync(product, VendorUpdateServiceClient.CheckAsync, "check").ConfigureAwait(false);
            return;
        }

        if (schedule is null)
        {
            VendorAutoUpdatePolicy? policy;
            lock (_gate) policy = _policy;
            if (policy is null || !VendorUpdateRules.ShouldArmFromPolicy(policy, product, status)
                || VendorUpdateRules.TrackMismatch(product, _gsproTrack())) return;
            schedule = new VendorUpdateSchedule(product, status.Available!, VendorUpdateTrigger.Policy, "",
                VendorUpdateRules.Deadline(now, null, policy.DeadlineDays, status.Due), now);
            Save(schedule);
            App.LogAlways(LogSource, $"{product}: {status.Available} armed by the auto-update policy (deadline {schedule.DeadlineUtc:u})");
            Emit("vendor_update.scheduled", schedule);
        }
        if (schedule.Blocked) return;

        if (schedule.RequestId.Length > 0 && _commands is not null
            && VendorUpdateRules.RowStatusDisarms(await _commands.StatusAsync(schedule.RequestId).ConfigureAwait(false), status.IsApplying))
        {
            Disarm(product);
            App.LogAlways(LogSource, $"{product}: command {schedule.RequestId} was canceled at the portal - disarmed");
            return;
        }

        if (schedule.Target.Length == 0 && status.Available is { } offered)
        {
            schedule = schedule with { Target = offered };
            Save(schedule);
        }

        if (status.IsApplying || VendorUpdateRules.IsTransient(status.State)) return;

        if (schedule.Target.Length > 0 && status.HasLanded(schedule.Target))
        {
            await LandedAsync(product, schedule, status).ConfigureAwait(false);
            return;
        }

        if (status.IsFailed && status.LastFailure is { } failure && failure.AtUtc != schedule.LastReportedFailureUtc)
        {
            Failed(product, schedule, status, failure);
            return;
        }

        // A reported failure is retried, but not before the first retry wait.
        if (status.IsFailed && schedule.LastReportedFailureUtc is { } failedAt && now - failedAt < FirstRetry) return;

        if (status.Available is null)
        {
            // Checked since the order was armed and nothing is newer: it is already current.
            if (status.CheckedAtUtc >= schedule.ArmedUtc)
                await LandedAsync(product, schedule, status).ConfigureAwait(false);
            else
                await SendAsync(product, VendorUpdateServiceClient.CheckAsync, "check").ConfigureAwait(false);
            return;
        }

        if (status.Staged != status.Available)
        {
            await SendAsync(product, VendorUpdateServiceClient.StageAsync, "stage").ConfigureAwait(false);
            return;
        }

        if (!status.ApplySupported)
        {
            Failed(product, schedule, status, new VendorUpdateFailure("apply", "apply_unsupported", null, now));
            return;
        }

        var pastDeadline = now >= schedule.DeadlineUtc;
        var busy = _activity.BusyReason(pastDeadline ? BayBusyTier.Minimal : BayBusyTier.Full)
            ?? (!pastDeadline && _programRunning(product) ? "program_running" : null);
        if (busy is not null)
        {
            BayEventOutbox.EmitThrottled("vendor_update.deferred", "vendor_update.deferred|" + product + "|" + busy,
                TimeSpan.FromHours(1), Context(schedule, new() { ["reason"] = busy }));
            return;
        }

        _relinquishWork("vendor update installing");
        await _stopPrograms(product).ConfigureAwait(false);
        Save(schedule with { ApplySentUtc = now, FromVersion = status.Installed });
        Emit("vendor_update.applying", schedule);
        await SendAsync(product, VendorUpdateServiceClient.ApplyAsync, "apply").ConfigureAwait(false);
    }

    /// <summary>Whether the periodic check is due for a product this machine's track governs.</summary>
    private bool CheckDue(string product, VendorUpdateStatus status, DateTime now)
    {
        bool installedIsBeta;
        (DateTime AtUtc, int Failures) last;
        lock (_gate)
        {
            installedIsBeta = _status.TryGetValue(VendorProductWire.GsproBeta, out var beta) && beta.Status.Installed is not null;
            last = _checks.GetValueOrDefault(product);
        }
        if (!VendorUpdateRules.ChecksPeriodically(product, VendorUpdateRules.EffectiveGsproToken(_gsproTrack(), installedIsBeta)))
            return false;
        var failures = status.IsFailed && status.LastFailure?.Stage == "check" ? last.Failures + 1 : 0;
        var since = status.CheckedAtUtc is { } checkedAt && checkedAt > last.AtUtc ? checkedAt : last.AtUtc;
        if (now - since < VendorUpdateRules.PeriodicCheckWait(failures, CheckInterval, FirstRetry)) return false;
        lock (_gate) _checks[product] = (now, failures);
        return true;
    }

    private async Task SendAsync(string product, Func<string, Task<VendorVerbReply>> verb, string name)
    {
        var reply = await verb(product).ConfigureAwait(false);
        if (reply.Status is { } s)
        {
            lock (_gate) _status[product] = (s, _nowUtc());
        }
        else
        {
            App.LogError(LogSource, $"{product}: {name} - {reply.ErrorKind} {reply.ErrorMessage}");
            if (reply.ErrorKind is not null && !reply.ServiceUnavailable && !reply.NoReply
                && GetSchedule(product) is { } schedule)
                Failed(product, schedule, null, new VendorUpdateFailure(name, reply.ErrorKind, reply.ErrorMessage, _nowUtc()));
        }
    }

    // ---------------- outcomes ----------------

    private async Task LandedAsync(string product, VendorUpdateSchedule schedule, VendorUpdateStatus status)
    {
        bool? activeFolderWritten = null;
        if (schedule.ApplySentUtc is not null)
        {
            try { activeFolderWritten = await _afterApply(product, status).ConfigureAwait(false); }
            catch (Exception ex) { App.LogError(LogSource, $"{product}: after apply: {ex.Message}"); }
        }
        Disarm(product);
        var outcome = schedule.ApplySentUtc is null ? "already_current" : "installed";
        App.LogAlways(LogSource, $"{product}: {outcome} at {status.Installed}" +
            (schedule.FromVersion is { } from ? $" (from {from})" : ""));
        Emit("vendor_update.installed", schedule, new() { ["installed"] = status.Installed, ["from_version"] = schedule.FromVersion });
        if (schedule.RequestId.Length > 0 && _commands is not null)
            await _commands.CompleteAsync(schedule.RequestId, product, outcome, status.Installed ?? "",
                schedule.FromVersion ?? "", status.Components ?? new Dictionary<string, object?>(), status.Folder ?? "",
                activeFolderWritten).ConfigureAwait(false);
    }

    /// <summary>
    /// Reports a failure once. A terminal reason, or the service's attempt count reaching
    /// <see cref="VendorUpdateRules.MaxAttempts"/>, blocks the order until a new command arrives.
    /// </summary>
    private void Failed(string product, VendorUpdateSchedule schedule, VendorUpdateStatus? status, VendorUpdateFailure failure)
    {
        var reason = VendorUpdateRules.ReasonFor(failure);
        var blocked = VendorUpdateRules.IsTerminal(reason) || (status?.Attempts ?? 0) >= VendorUpdateRules.MaxAttempts;
        Save(schedule with { LastReportedFailureUtc = failure.AtUtc, Blocked = blocked, ApplySentUtc = null });
        App.LogError(LogSource, $"{product}: {failure.Stage} failed ({failure.Kind}: {failure.Message})" +
            (blocked ? " - blocked until a new command" : " - retried on a later tick"));
        Emit("vendor_update.failed", schedule, new() { ["reason"] = reason, ["kind"] = failure.Kind, ["blocked"] = blocked });
        if (blocked && schedule.RequestId.Length > 0)
            _ = _commands?.FailAsync(schedule.RequestId, reason, failure.Message ?? failure.Kind);
    }

    // ---------------- the heartbeat block ----------------

    /// <summary>The <c>vendor_updates</c> heartbeat block, one entry per product with a known status.</summary>
    public (Dictionary<string, object> Block, string Key) BuildBlock()
    {
        var block = new Dictionary<string, object>(StringComparer.Ordinal);
        var keys = new List<string>();
        lock (_gate)
        {
            foreach (var (product, (status, _)) in _status.OrderBy(s => s.Key, StringComparer.Ordinal))
            {
                var schedule = _schedules.GetValueOrDefault(product);
                block[product] = VendorUpdateRules.ToWire(status, schedule);
                keys.Add(VendorUpdateRules.ChangeHash(status, schedule));
            }
        }
        return (block.Count == 0 ? null : block, string.Join("|", keys));
    }

    // ---------------- state ----------------

    private VendorUpdateSchedule? GetSchedule(string product)
    {
        lock (_gate) return _schedules.GetValueOrDefault(product);
    }

    private void Save(VendorUpdateSchedule schedule)
    {
        lock (_gate)
        {
            _schedules[schedule.Product] = schedule;
            VendorUpdateScheduleStore.Save(_schedules);
        }
    }

    private void Disarm(string product)
    {
        lock (_gate)
        {
            if (_schedules.Remove(product)) VendorUpdateScheduleStore.Save(_schedules);
        }
    }

    private async Task AckAsync(string product, string requestId)
    {
        if (_commands is null || !await _commands.AckAsync(requestId).ConfigureAwait(false)) return;
        lock (_gate)
        {
            if (_schedules.TryGetValue(product, out var s) && s.RequestId == requestId && !s.Acked)
            {
                _schedules[product] = s with { Acked = true };
                VendorUpdateScheduleStore.Save(_schedules);
            }
        }
    }

    private static void Emit(string name, VendorUpdateSchedule schedule, Dictionary<string, object?>? extra = null) =>
        BayEventOutbox.Emit(name, context: Context(schedule, extra));

    private static Dictionary<string, object?> Context(VendorUpdateSchedule schedule, Dictionary<string, object?>? extra)
    {
        var context = new Dictionary<string, object?>
        {
            ["product"] = schedule.Product,
            ["target_version"] = schedule.Target,
            ["source"] = VendorUpdateTriggerWire.Token(schedule.Source),
        };
        if (schedule.RequestId.Length > 0) context["request_id"] = schedule.RequestId;
        foreach (var (key, value) in extra ?? []) context[key] = value;
        return context;
    }
}
