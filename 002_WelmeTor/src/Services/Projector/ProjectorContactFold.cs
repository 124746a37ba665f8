#pragma warning disable CS1591
using System;

#nullable disable

namespace WelmeTor.Services.Projector;

/// <summary>
/// One record on the contact audit channel — a comm-layer reachability
/// transition. <c>From</c>/<c>To</c> on the service's own power-state model,
/// with the reason, health detail and last error that came with it.
/// </summary>
public sealed record ProjectorContactLeg(
    ProjectorPowerState From,
    ProjectorPowerState To,
    string Reason,
    string Health,
    string LastError,
    DateTime AtUtc);

/// <summary>
/// The single summary row of a closed block: its latest held leg, how many
/// further legs of that kind were absorbed (null when none), and when the
/// block opened.
/// </summary>
public sealed record ProjectorContactSummary(
    ProjectorContactLeg Leg,
    int? RepeatCount,
    DateTime SinceUtc);

/// <summary>
/// What to persist for a just-arrived leg: flush the prior block's summary
/// first (when there is one), then maybe emit this leg with its repeat count
/// and the block's start.
/// </summary>
public sealed record ProjectorContactPlan(
    ProjectorContactSummary Flush,
    bool EmitThis,
    int? RepeatCount,
    DateTime? SinceUtc);

/// <summary>
/// The contact diary's episode-block fold. ONE block at a time.
///
/// A block OPENS on a loss (a transition to Unknown) and CLOSES on any other
/// transition that is not a startup return, or once its latest leg is a
/// return that has sat quiet for <see cref="QuietPeriod"/>. Opening edge:
/// always one row. Startup return: one row the first time in a block that is
/// not flapping. Every further edge marks the block as flapping and is
/// budgeted against <see cref="ProgressWindow"/> — past the window since the
/// last row it emits a row carrying the count held since; below the window
/// it is counted and absorbed. Close row: the block's latest held leg with
/// its held count, present only when the latest leg was absorbed.
/// </summary>
public sealed class ProjectorContactFold
{
    public static readonly TimeSpan ProgressWindow = BayEventOutbox.StandingFaultWindow;
    public static readonly TimeSpan QuietPeriod = TimeSpan.FromMinutes(5);

    private enum Kind { Loss, Return }

    private bool _open;
    private bool _flapping;
    private bool _returnEmitted;
    private DateTime _sinceUtc;
    private DateTime _lastRowUtc;
    private int _heldLosses;
    private int _heldReturns;
    private ProjectorContactLeg? _latest;
    private Kind _latestKind;
    private bool _latestHeld;

    /// <summary>
    /// Fold a just-arrived comm transition and say what to persist for it.
    /// </summary>
    public ProjectorContactPlan OnTransition(ProjectorContactLeg leg)
    {
        bool isLoss = leg.To == ProjectorPowerState.Unknown;
        bool isStartupReturn = _open
            && leg.From == ProjectorPowerState.Unknown
            && leg.Reason == "startup";
        if (!isLoss && !isStartupReturn)
            return new ProjectorContactPlan(Close(), EmitThis: true, RepeatCount: null, SinceUtc: null);
        var kind = isLoss ? Kind.Loss : Kind.Return;

        if (isLoss && !_open)
        {
            _open = true;
            _flapping = false;
            _returnEmitted = false;
            _sinceUtc = leg.AtUtc;
            _heldLosses = _heldReturns = 0;
            return Emitted(leg, kind, repeatCount: null, since: null);
        }
        if (isStartupReturn && !_flapping && !_returnEmitted)
        {
            _returnEmitted = true;
            return Emitted(leg, kind, repeatCount: null, since: null);
        }

        // Any further edge inside an open block counts under the progress budget.
        _flapping = true;
        if (leg.AtUtc - _lastRowUtc >= ProgressWindow)
        {
            var held = kind == Kind.Loss ? _heldLosses : _heldReturns;
            if (kind == Kind.Loss) _heldLosses = 0; else _heldReturns = 0;
            return Emitted(leg, kind, held > 0 ? held : null, _sinceUtc);
        }
        if (kind == Kind.Loss) _heldLosses++; else _heldReturns++;
        _latest = leg;
        _latestKind = kind;
        _latestHeld = true;
        return new ProjectorContactPlan(Flush: null, EmitThis: false, RepeatCount: null, SinceUtc: null);
    }

    /// <summary>
    /// Quiet-period close: once a block whose latest leg is a return has sat
    /// quiet for <see cref="QuietPeriod"/>, close it into one row.
    /// </summary>
    public ProjectorContactSummary? OnPoll(DateTime nowUtc)
    {
        if (!_open || _latest == null || _latestKind != Kind.Return) return null;
        if (nowUtc - _latest.AtUtc < QuietPeriod) return null;
        return Close();
    }

    /// <summary>
    /// Forget the open block and its latest leg; the next loss opens a new
    /// block.
    /// </summary>
    public void Reset()
    {
        _open = false;
        _latest = null;
        _latestHeld = false;
    }

    private ProjectorContactPlan Emitted(ProjectorContactLeg leg, Kind kind, int? repeatCount, DateTime? since)
    {
        _lastRowUtc = leg.AtUtc;
        _latest = leg;
        _latestKind = kind;
        _latestHeld = false;
        return new ProjectorContactPlan(Flush: null, EmitThis: true, RepeatCount: repeatCount, SinceUtc: since);
    }

    private ProjectorContactSummary? Close()
    {
        if (!_open) return null;
        ProjectorContactSummary? summary = null;
        if (_latestHeld && _latest != null)
        {
            int repeat = (_latestKind == Kind.Loss ? _heldLosses : _heldReturns) - 1;
            summary = new ProjectorContactSummary(_latest, repeat > 0 ? repeat : null, _sinceUtc);
        }
        Reset();
        return summary;
    }
}
