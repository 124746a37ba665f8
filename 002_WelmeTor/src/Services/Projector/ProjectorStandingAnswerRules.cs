using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WelmeTor.Services.Projector;

/// <summary>
/// What the projector SHOULD be doing, decided from a server-time standing
/// answer. Pure BY CONSTRUCTION - no I/O, no UI types, no `DateTime.UtcNow`: every
/// instant is an argument.
/// </summary>
public static class ProjectorStandingAnswerRules
{
    /// <summary>
    /// One row's standing answer with its validity - DECODED, here, and nowhere
    /// else. `null` is a missing/unreadable block.
    /// </summary>
    public static ProjectorDesiredInfo? Parse(JsonElement block)
    {
        if (block.ValueKind != JsonValueKind.Object) return null;
        if (ParsePower(Str(block, "power")) is not { } power) return null;
        if (Time(block, "good_until") is not { } goodUntil) return null;

        var changes = new List<ProjectorAnswerChange>();
        if (block.TryGetProperty("changes", out var cs) && cs.ValueKind == JsonValueKind.Array)
            foreach (var c in cs.EnumerateArray())
            {
                if (c.ValueKind != JsonValueKind.Object) break;
                if (Time(c, "at") is not { } at) break;
                if (ParsePower(Str(c, "power")) is not { } p) break;
                changes.Add(new ProjectorAnswerChange(at, p,
                    Str(c, "source") ?? DefaultSource(p), Int(c, "booking_id"),
                    Str(c, "hold_reason"), Str(c, "action_id"), Str(c, "entry_id")));
            }

        return new ProjectorDesiredInfo(power,
            Str(block, "source") ?? DefaultSource(power), Time(block, "since"),
            Int(block, "booking_id"), Str(block, "action_id"),
            Str(block, "hold_reason"), changes, goodUntil, Str(block, "entry_id"));
    }

    static ProjectorAnswerPower? ParsePower(string? token) => token switch
    {
        "on" => ProjectorAnswerPower.On,
        "off" => ProjectorAnswerPower.Off,
        "hold" => ProjectorAnswerPower.Hold,
        _ => null,                          // an unknown level is no answer
    };

    // An absent source word still SAYS the power; the neutral word for it.
    static string DefaultSource(ProjectorAnswerPower p) => p == ProjectorAnswerPower.Hold ? SourceHold : SourceIdle;

    static string? Str(JsonElement o, string key) =>
        o.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    static int? Int(JsonElement o, string key) =>
        o.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var i) ? i : null;

    // RFC 3339 / ISO 8601 instant (fraction optional) -> UTC.
    static DateTime? Time(JsonElement o, string key)
    {
        var s = Str(o, key);
        return s != null
            && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var dt)
            ? dt.UtcDateTime
            : null;
    }

    // A small margin past the next known change, so the answer is read again
    // only once that change is in force.
    public static readonly TimeSpan AfterAChange = TimeSpan.FromSeconds(1);

    /// <summary>
    /// How long our standing answer stays the true one: until the nearest future
    /// change or the local window's end, plus a margin. `null` means no further
    /// moment is known.
    /// </summary>
    public static TimeSpan? UntilNextChange(ProjectorDesiredInfo? answer,
        DateTime? localWindowEndsUtc, DateTime serverNowUtc)
    {
        DateTime? next = null;

        // The next change we already know about, from the server's own clock.
        if (answer is not null)
            foreach (var c in answer.Changes)
                if (c.AtUtc > serverNowUtc && (next is null || c.AtUtc < next))
                    next = c.AtUtc;

        // And the local window's end, read as FUTURE only.
        if (localWindowEndsUtc is { } end && end > serverNowUtc
            && (next is null || end < next)) next = end;

        return next is { } d ? (d - serverNowUtc) + AfterAChange : null;
    }

    /// <summary>A staff answer whose entry has ended no longer stands: hold instead.</summary>
    public static ProjectorAnswerNow WithoutEndedEntries(
        ProjectorAnswerNow answer, IReadOnlyCollection<string> endedEntryIds)
    {
        var entryId = answer.Source is SourceStaffUse or SourceStaffLock ? answer.EntryId : null;
        if (entryId is not null && endedEntryIds.Contains(entryId))
            return new ProjectorAnswerNow(ProjectorAnswerPower.Hold,
                SourceHold, null, null, HoldEntryEnded, null);
        return answer;
    }

    /// <summary>An ON answer naming a booking that has ended goes to an idle OFF.</summary>
    public static ProjectorAnswerNow WithoutEndedBooking(
        ProjectorAnswerNow answer, int? endedBookingId)
    {
        if (endedBookingId is { } id
            && answer.Source == SourceBooking
            && answer.BookingId == id
            && answer.Power == ProjectorAnswerPower.On)
            return new ProjectorAnswerNow(ProjectorAnswerPower.Off, SourceIdle, null, null, null, null);
        return answer;
    }

    /// <summary>An answer in force at now, or "hold" once validity has run out.</summary>
    public static ProjectorAnswerNow Resolve(ProjectorDesiredInfo info, DateTime serverNowUtc)
    {
        // Past validity the last answer is untrusted, and "untrusted" without a
        // reason is what "hold" is FOR. `>=`, because at the close instant we no
        // longer know.
        if (serverNowUtc >= info.GoodUntilUtc)
            return new ProjectorAnswerNow(ProjectorAnswerPower.Hold,
                SourceHold, null, null, HoldNoFreshAnswer, null);

        // The latest change that had happened AT `serverNowUtc`. Boundaries
        // inclusive: a change at the instant we ask is the answer in force.
        ProjectorAnswerChange? at = null;
        foreach (var c in info.Changes)
        {
            if (c.AtUtc > serverNowUtc) break;
            at = c;
        }

        return at is not null
            ? new ProjectorAnswerNow(at.Power, at.Source, at.BookingId, at.ActionId, at.HoldReason, at.EntryId)
            : new ProjectorAnswerNow(info.Power, info.Source, info.BookingId, info.ActionId, info.HoldReason, info.EntryId);
    }

    // ── What to do about the projector ────────────────────────────────────────

    /// <summary>What the projector should be driven to, and why.</summary>
    public static ProjectorFollowDecision Target(in ProjectorFollowInput s)
    {
        if (s.StoodDown)
            return new ProjectorFollowDecision(ProjectorFollowTarget.None, "a stand-down covers the projector");

        var answer = s.Answer;
        switch (answer.Power)
        {
            case ProjectorAnswerPower.On:
                return new ProjectorFollowDecision(ProjectorFollowTarget.On, "the answer is on (" + answer.Source + ")");
            case ProjectorAnswerPower.Hold:
                if (s.AskedOnAtBay && answer.HoldReason == HoldNoFreshAnswer)
                    return new ProjectorFollowDecision(ProjectorFollowTarget.On,
                        "asked for at the bay, and no fresh answer says otherwise");
                return new ProjectorFollowDecision(ProjectorFollowTarget.None,
                    "the answer is hold (" + (answer.HoldReason ?? "no reason given") + ")");
            default:
                if (answer.ChosenByAPerson)
                    return new ProjectorFollowDecision(ProjectorFollowTarget.Off, "the answer is off (" + answer.Source + ")");
                if (s.BookingStarted)
                    return new ProjectorFollowDecision(ProjectorFollowTarget.None,
                        "the answer is off (" + answer.Source + ") while a booking has started: not driven");
                if (s.AskedOnAtBay)
                    return new ProjectorFollowDecision(ProjectorFollowTarget.On,
                        "asked for at the bay; the off (" + answer.Source + ") is held back until the answer catches up");
                return new ProjectorFollowDecision(ProjectorFollowTarget.Off, "the answer is off (" + answer.Source + ")");
        }
    }

    /// <summary>
    /// One poll of putting the projector back to its target: whether to drive it,
    /// and when an ON gives up or an OFF is reported contested.
    /// </summary>
    public static ProjectorReturnStep Track(ProjectorReturnState? prior, string? identity,
        ProjectorFollowTarget target, ProjectorPowerState polled, ProjectorReachability health,
        bool restart = false)
    {
        var state = prior is null || prior.Identity != identity || restart
            ? ProjectorReturnState.Fresh(identity)
            : prior;
        if (target == ProjectorFollowTarget.None)
            return new ProjectorReturnStep(state, false, ProjectorReturnEvent.None);

        var wanted = target == ProjectorFollowTarget.On ? ProjectorPowerState.On : ProjectorPowerState.Off;

        // Without a clear reading, keep driving unless we already gave up.
        if (health != ProjectorReachability.Ok || polled is not (ProjectorPowerState.Off or ProjectorPowerState.On))
            return new ProjectorReturnStep(state, !state.GaveUp, ProjectorReturnEvent.None);

        if (polled == wanted)
            return new ProjectorReturnStep(state with { ReachedTarget = true }, false, ProjectorReturnEvent.None);
        if (state.GaveUp)
            return new ProjectorReturnStep(state, false, ProjectorReturnEvent.None);
        if (!state.ReachedTarget)
            return new ProjectorReturnStep(state, true, ProjectorReturnEvent.None);

        if (target == ProjectorFollowTarget.On)
        {
            if (state.Returns >= MaxReturns)
                return new ProjectorReturnStep(state with { GaveUp = true, ReachedTarget = false },
                    false, ProjectorReturnEvent.GaveUpContradicted);
            return new ProjectorReturnStep(state with { Returns = state.Returns + 1, ReachedTarget = false },
                true, ProjectorReturnEvent.None);
        }

        var returns = state.Returns + 1;
        var raise = returns >= MaxReturns && !state.ContestedRaised;
        return new ProjectorReturnStep(
            state with { Returns = returns, ReachedTarget = false, ContestedRaised = state.ContestedRaised || raise },
            true, raise ? ProjectorReturnEvent.Contested : ProjectorReturnEvent.None);
    }

    /// <summary>SOURCE words carried by the standing answer.</summary>
    public const string SourceBooking = "booking", SourceIdle = "idle", SourceManual = "manual",
                        SourceStaffUse = "staff_use", SourceStaffLock = "staff_lock", SourceHold = "hold";

    // "Hold" reasons the rules themselves name.
    public const string HoldNoFreshAnswer = "no_fresh_answer", HoldEntryEnded = "entry_ended";

    /// <summary>How many returns before an ON gives up or an OFF is reported contested.</summary>
    public const int MaxReturns = 3;
}
