namespace WelmeTor.Services;

using System;
using System.Collections.Generic;


/// <summary>
/// The pure core of the stand-down window. No Windows, no WinForms: the store
/// reads the truth, this decides whether it changed and what that change means.
/// </summary>
public static class StandDownRules
{
    /// <summary>
    /// A stand-down reaches at most this far out from the moment it is set.
    /// A request for longer is held to it, not refused.
    /// </summary>
    public static readonly TimeSpan MaxLength = TimeSpan.FromDays(7);

    static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The next local midnight, as UTC — where "until end of day" lands.
    /// </summary>
    public static DateTime EndOfDayUtc(DateTime nowUtc, TimeSpan localOffset)
    {
        var localNow = nowUtc + localOffset;
        var nextMidnight = localNow.Date.AddDays(1);
        return nextMidnight - localOffset;
    }

    /// <summary>Clamp an instant to <see cref="MaxLength"/> out from <paramref name="nowUtc"/>.</summary>
    public static DateTime ClampEnd(DateTime endUtc, DateTime nowUtc)
    {
        var ceiling = nowUtc + MaxLength;
        return endUtc > ceiling ? ceiling : endUtc;
    }

    /// <summary>
    /// End a stand-down whose clock has run out, BY THE CLOCK — as
    /// <see cref="Reconcile"/> does for a delivered one.
    /// </summary>
    public static (StandDownRecord Record, StandDownTransition Transition) Expire(
        StandDownRecord record,
        DateTime nowUtc)
    {
        var state = record.State;
        if (state is null || nowUtc < state.ExpiresAtUtc)
        {
            return (record, null);
        }

        return (StandDownRecord.Empty,
            new StandDownTransition(StandDownTransitionKind.Expired, state, null, false, null, null));
    }

    /// <summary>
    /// What the store holds after the portal's current word.
    /// </summary>
    /// <remarks>
    /// <paramref name="delivered"/> is what the PORTAL says is in force.
    /// <paramref name="nowUtc"/> is the second clock, and it is in the rule rather
    /// than around it: a caller that had to remember to expire a stand-down would
    /// have a window where it does not.
    /// </remarks>
    public static (StandDownRecord Record, StandDownTransition Transition) Reconcile(
        StandDownRecord record,
        StandDownInfo delivered,
        DateTime nowUtc)
    {
        // The clock reaches the portal's word too, not only the one already held.
        // Otherwise a refresh that merely confirms the answer could re-adopt a
        // stand-down past its end.
        if (delivered is not null && nowUtc >= ClampEnd(delivered.ExpiresAtUtc, delivered.UpdatedAtUtc ?? nowUtc))
        {
            delivered = null;
        }

        var current = record.State;

        if (delivered is null)
        {
            if (current is null)
            {
                return (StandDownRecord.Empty, null);
            }

            if (!record.Acknowledged)
            {
                return (record, null);
            }

            // The portal no longer holds what this device acknowledged: lift it.
            return (StandDownRecord.Empty,
                new StandDownTransition(StandDownTransitionKind.Lifted, current, null, true, null, null));
        }

        // A change made on this device after the portal last wrote wins over that
        // delivery. UpdatedAtUtc is the server's write time.
        if (record.LocalChangeUtc is { } localChange
            && delivered.UpdatedAtUtc is { } deliveredAt
            && deliveredAt < localChange - Tolerance)
        {
            return (record, null);
        }

        // The portal's wake time is held to the ceiling too, measured from when the
        // portal set it.
        var expiry = ClampEnd(delivered.ExpiresAtUtc, delivered.UpdatedAtUtc ?? nowUtc);

        var openedAt = delivered.OpenedAtUtc ?? current?.OpenedAtUtc ?? nowUtc;
        var by = delivered.OpenedBy ?? current?.OpenedBy
                ?? new StandDownOpener("portal", null, null, null);

        var next = new StandDownState(
            ExpiresAtUtc: expiry,
            OpenedAtUtc: openedAt,
            OpenedBy: by,
            UpdatedAtUtc: delivered.UpdatedAtUtc ?? nowUtc,
            Scope: delivered.Scope,
            Purpose: Normalize(delivered.Purpose),
            ActionId: delivered.Id);

        var nextRecord = new StandDownRecord(next, LocalChangeUtc: null, Acknowledged: true);
        var pinId = by.Kind == "pin" ? by.PinId : null;
        var pinName = by.Kind == "pin" ? by.PinName : null;

        if (current is null)
        {
            return (nextRecord,
                new StandDownTransition(StandDownTransitionKind.Opened, null, next, true, pinId, pinName));
        }

        if (current.Scope != next.Scope || current.Purpose != next.Purpose)
        {
            return (nextRecord,
                new StandDownTransition(StandDownTransitionKind.ScopeChanged, current, next, true, pinId, pinName));
        }

        if ((current.ExpiresAtUtc - next.ExpiresAtUtc).Duration() > Tolerance)
        {
            return (nextRecord,
                new StandDownTransition(StandDownTransitionKind.Extended, current, next, true, pinId, pinName));
        }

        // Nothing the operator sees changed: hold the presentation still and only
        // take the newer opener, write time and id, so a pull that returns the
        // same word does not redraw or re-log.
        return (nextRecord with { State = current with
        {
            OpenedBy = next.OpenedBy,
            UpdatedAtUtc = next.UpdatedAtUtc,
            ActionId = next.ActionId
        } }, null);
    }

    /// <summary>
    /// What the store holds after THIS device is asked to hold its own field quiet.
    /// </summary>
    public static (StandDownRecord Record, StandDownTransition Transition) OpenLocal(
        StandDownRecord record,
        DateTime expiresAtUtc,
        StandDownScope scope,
        string purpose,
        int? pinId,
        string pinName,
        DateTime nowUtc)
    {
        var clamped = ClampEnd(expiresAtUtc, nowUtc);
        if (clamped <= nowUtc)
        {
            return (record, null);
        }

        purpose = Normalize(purpose);
        var by = new StandDownOpener("pin", pinId, pinName, null);
        var current = record.State;

        if (current is null)
        {
            var next0 = new StandDownState(clamped, nowUtc, by, nowUtc, scope, purpose, null);
            return (new StandDownRecord(next0, nowUtc, false),
                new StandDownTransition(StandDownTransitionKind.Opened, null, next0, false, pinId, pinName));
        }

        // The action id is the PORTAL's; a local change keeps the one the state
        // already carries.
        var next = current with { ExpiresAtUtc = clamped, UpdatedAtUtc = nowUtc, Scope = scope, Purpose = purpose };

        StandDownTransitionKind? kind =
            current.Scope != scope || current.Purpose != purpose ? StandDownTransitionKind.ScopeChanged :
            (current.ExpiresAtUtc - clamped).Duration() > Tolerance ? StandDownTransitionKind.Extended :
            null;

        if (kind is null)
        {
            return (record, null);
        }

        return (new StandDownRecord(next, nowUtc, false),
            new StandDownTransition(kind.Value, current, next, false, pinId, pinName));
    }

    /// <summary>Lift a stand-down from this device.</summary>
    public static (StandDownRecord Record, StandDownTransition Transition) LiftLocal(
        StandDownRecord record,
        int? pinId,
        string pinName,
        DateTime nowUtc)
    {
        var current = record.State;
        if (current is null)
        {
            return (record, null);
        }

        return (new StandDownRecord(State: null, LocalChangeUtc: nowUtc, Acknowledged: false),
            new StandDownTransition(StandDownTransitionKind.Lifted, current, null, false, pinId, pinName));
    }

    /// <summary>The portal id a transition should be handled under, if it came from the portal.</summary>
    public static string PortalActionId(StandDownTransition t)
    {
        if (!t.ByPortal)
        {
            return null;
        }

        return (t.After ?? t.Before)?.ActionId;
    }

    static string Normalize(string purpose)
    {
        var trimmed = purpose?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// The audit log name for a transition; <see cref="EventContext"/> gives the
    /// attributes it carries.
    /// </summary>
    public static string EventName(StandDownTransitionKind kind) => kind switch
    {
        StandDownTransitionKind.Opened => "stand_down.opened",
        StandDownTransitionKind.Extended => "stand_down.extended",
        StandDownTransitionKind.ScopeChanged => "stand_down.scope_changed",
        StandDownTransitionKind.Lifted => "stand_down.lifted",
        _ => "stand_down.expired",
    };

    public static Dictionary<string, object> EventContext(StandDownTransition t)
    {
        var context = new Dictionary<string, object>();
        void Attribute()
        {
            if (t.PinId is { } pinId)
            {
                context["pin_id"] = pinId;
            }
            if (t.PinName is { } pinName)
            {
                context["pin_name"] = pinName;
            }
            if (t.ByPortal)
            {
                context["source"] = "portal";
            }
        }

        switch (t.Kind)
        {
            case StandDownTransitionKind.Opened when t.After is { } out1:
                context["expires_at"] = WireTime.Iso(out1.ExpiresAtUtc);
                context["scope"] = out1.Scope.ToWire();
                if (out1.Purpose is { } purpose1)
                {
                    context["purpose"] = purpose1;
                }
                Attribute();
                break;

            case StandDownTransitionKind.Extended when t.After is { } out2:
                context["expires_at"] = WireTime.Iso(out2.ExpiresAtUtc);
                Attribute();
                break;

            case StandDownTransitionKind.ScopeChanged when t.After is { } out3:
                context["scope"] = out3.Scope.ToWire();
                context["expires_at"] = WireTime.Iso(out3.ExpiresAtUtc);
                if (out3.Purpose is { } purpose3)
                {
                    context["purpose"] = purpose3;
                }
                Attribute();
                break;

            case StandDownTransitionKind.Lifted:
                // A lifted stand-down has no state after it, so the actor is
                // named here.
                context["actor"] = t.ByPortal ? "portal" : "pin";
                if (t.PinId is { } pin4)
                {
                    context["pin_id"] = pin4;
                }
                if (t.PinName is { } name4)
                {
                    context["pin_name"] = name4;
                }
                if (t.Before is { } was)
                {
                    context["scope"] = was.Scope.ToWire();
                }
                break;

            case StandDownTransitionKind.Expired when t.Before is { } expired:
                context["scope"] = expired.Scope.ToWire();
                break;
        }

        if (PortalActionId(t) is { } actionId)
        {
            context["action_id"] = actionId;
        }
        return context;
    }
}
