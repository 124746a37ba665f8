namespace WelmeTor.Services;

using System.Text.Json;
using WelmeTor.Models;

/// <summary>
/// The rules of the window-model presence wire as plain functions:
/// reading heartbeat blocks, judging delivered let-ins, and building the
/// contexts sent for staff use and safety holds.
/// </summary>
/// <remarks>
/// Pure: no ambient state, no I/O, times as values.
/// </remarks>
public static class WindowModelRules
{
    /// <summary>The wire's if_booking rules — their literal names.</summary>
    public const string IfTakesBay = "takes_bay";
    public const string IfTakesBayLetIn = "takes_bay_let_in";
    public const string IfKeepGoing = "keep_going";

    /// <summary>A let-in's form — honoured now, or once its delivered at passes.</summary>
    public const string FormNow = "now";
    public const string FormAtItsTime = "at_its_time";

    /// <summary>The staff remote actor.</summary>
    public const string ActorStaffRemote = "staff_remote";

    /// <summary>The backstop stamped when a use context names no expiry.</summary>
    public static readonly TimeSpan Backstop = TimeSpan.FromDays(7);

    /// <summary>Does this heartbeat response answer from a window-model service?</summary>
    public static bool ParseWindowModel(JsonElement heartbeat)
    {
        return heartbeat.ValueKind == JsonValueKind.Object &&
            heartbeat.TryGetProperty("window_model", out var flag) &&
            flag.ValueKind == JsonValueKind.True;
    }

    /// <summary>A use context's booking rule, when it names a known one.</summary>
    public static string? ParseIfBooking(JsonElement block) => Str(block, "if_booking") switch
    {
        IfTakesBay => IfTakesBay,
        IfTakesBayLetIn => IfTakesBayLetIn,
        IfKeepGoing => IfKeepGoing,
        _ => null,
    };

    /// <summary>A block's delivered player state, when it carries a state object.</summary>
    public static EntryStateInfo? ParseState(JsonElement block)
    {
        if (block.ValueKind != JsonValueKind.Object ||
            !block.TryGetProperty("state", out var state) ||
            state.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return new EntryStateInfo(
            Projector: Str(state, "projector"),
            Gspro: Str(state, "gspro"),
            Jallelia: Str(state, "jallelia"));
    }

    /// <summary>
    /// What current_booking delivers as a let-in — its shape is
    /// {id; at; form?}. Without a numeric booking id, a let-in id or a
    /// parseable at there is none; an absent form reads as now.
    /// </summary>
    public static DeliveredLetIn? ParseLetIn(JsonElement heartbeat)
    {
        if (heartbeat.ValueKind != JsonValueKind.Object ||
            !heartbeat.TryGetProperty("current_booking", out var booking) ||
            booking.ValueKind != JsonValueKind.Object ||
            !booking.TryGetProperty("id", out var idProp) ||
            idProp.ValueKind != JsonValueKind.Number ||
            !idProp.TryGetInt32(out var bookingId) ||
            !booking.TryGetProperty("let_in", out var letIn) ||
            letIn.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var id = Str(letIn, "id");
        if (id is null || id.Length == 0)
        {
            return null;
        }

        var at = Str(letIn, "at");
        if (at is null ||
            !DateTimeOffset.TryParse(
                at, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var atUtc))
        {
            return null;
        }

        return new DeliveredLetIn(bookingId, id, atUtc.UtcDateTime, Str(letIn, "form") ?? FormNow);
    }

    /// <summary>
    /// A heartbeat's withdrawn_let_ins list, as the set of withdrawn ids.
    /// Absent or malformed reads as nothing withdrawn; entries without an
    /// id are skipped.
    /// </summary>
    public static IReadOnlySet<string> ParseWithdrawnLetIns(JsonElement heartbeat)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        if (heartbeat.ValueKind != JsonValueKind.Object ||
            !heartbeat.TryGetProperty("withdrawn_let_ins", out var list) ||
            list.ValueKind != JsonValueKind.Array)
        {
            return ids;
        }

        foreach (var item in list.EnumerateArray())
        {
            var id = Str(item, "id");
            if (id is { Length: > 0 })
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    /// <summary>Was this delivered let-in withdrawn?</summary>
    public static bool IsWithdrawn(string letInId, IReadOnlySet<string>? withdrawn)
        => withdrawn is not null && withdrawn.Contains(letInId);

    private static string? Str(JsonElement o, string key)
    {
        if (o.ValueKind != JsonValueKind.Object ||
            !o.TryGetProperty(key, out var v) ||
            v.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return v.GetString()?.Trim();
    }

    // ==================================================================
    // Booking-end
    // ==================================================================

    public enum LetInVerdict
    {
        /// Not due — keep waiting.
        Wait,

        /// Already known or already let in — nothing to do.
        Nothing,

        /// Due and deliverable.
        LetIn,
    }

    /// <summary>
    /// Should a let-in be honoured now? Nothing — already known, or
    /// already let in. Wait — not for the held booking, not yet due, or
    /// the hold is still in force. LetIn — due once the hold is no longer
    /// in force.
    /// </summary>
    public static LetInVerdict Judge(
        DeliveredLetIn letIn,
        IReadOnlyCollection<string> knownIds,
        int? heldBookingId,
        bool alreadyLetIn,
        bool holdInForce,
        DateTime serverNowUtc)
    {
        if (knownIds.Contains(letIn.Id))
        {
            return LetInVerdict.Nothing;
        }

        if (heldBookingId != letIn.BookingId || serverNowUtc < letIn.AtUtc)
        {
            return LetInVerdict.Wait;
        }

        if (alreadyLetIn)
        {
            return LetInVerdict.Nothing;
        }

        return holdInForce ? LetInVerdict.Wait : LetInVerdict.LetIn;
    }

    /// <summary>
    /// A request's if_booking rule — the literal words of the wire. An
    /// awaiting-booking unlock lets the booking in; a timed duration that
    /// doesn't yield keeps going; otherwise the booking takes the bay,
    /// letting it in when asked.
    /// </summary>
    public static string IfBookingOf(UnlockDuration duration, bool letsBookingIn)
    {
        if (duration.AwaitsBooking)
        {
            return IfTakesBayLetIn;
        }

        if (!duration.OpenEnded
            && !duration.Yields)
        {
            return IfKeepGoing; // named downtime runs on across a booking's start
        }

        return letsBookingIn ? IfTakesBayLetIn : IfTakesBay;
    }

    /// <summary>The wire's mode: set_time for timed durations; next_booking otherwise.</summary>
    public static string StaffUseMode(UnlockDuration duration)
        => !duration.OpenEnded
            ? "set_time"
            : "next_booking";

    /// <summary>
    /// The wire's state node for chosen items only — projector on/hold;
    /// gspro/jallelia start/stop. An unchosen kind is absent entirely, never
    /// sent as off, and an all-null set yields an empty dictionary.
    /// </summary>
    public static Dictionary<string, object> StaffUseState(bool? projectorOn, bool? gsproStart, bool? jalleliaStart)
    {
        var state = new Dictionary<string, object>();
        if (projectorOn is not null)
        {
            state["projector"] = projectorOn.Value ? "on" : "hold";
        }

        if (gsproStart is not null)
        {
            state["gspro"] = AppWindowRules.EntryState(gsproStart.Value);
        }

        if (jalleliaStart is not null)
        {
            state["jallelia"] = AppWindowRules.EntryState(jalleliaStart.Value);
        }

        return state;
    }

    /// <summary>
    /// The safety-lock wire's state — projector off or hold, plus each
    /// app entry given, as is. An absent projector choice is left out.
    /// </summary>
    public static Dictionary<string, object> StaffLockState(bool? projectorOff, IReadOnlyDictionary<string, string> apps)
    {
        var state = new Dictionary<string, object>();
        if (projectorOff is not null)
        {
            state["projector"] = projectorOff.Value ? "off" : "hold";
        }

        foreach (var (app, value) in apps)
        {
            state[app] = value;
        }

        return state;
    }

    /// <summary>
    /// The use context for a staff unlock: mode/expires_at/if_booking/state,
    /// optional purpose, and awaits_booking true on an awaits_booking unlock
    /// only. Without an expiry, the backstop from now is stamped.
    /// </summary>
    public static Dictionary<string, object> StaffUseContext(StaffUnlockChoices choices, DateTime? expiryUtc, bool letsBookingIn, DateTime nowUtc)
    {
        var context = new Dictionary<string, object>
        {
            ["mode"] = StaffUseMode(choices.Duration),
            ["expires_at"] = WireTime.Iso(expiryUtc ?? nowUtc + Backstop),
            ["if_booking"] = IfBookingOf(choices.Duration, letsBookingIn),
            ["state"] = StaffUseState(choices.Projector, choices.Simulator, choices.LaunchMonitor),
        };
        if (choices.Purpose is not null)
        {
            context["purpose"] = choices.Purpose;
        }

        if (choices.Duration.AwaitsBooking)
        {
            context["awaits_booking"] = true;
        }

        return context;
    }

    // ==================================================================
    // Portal staff use
    // ==================================================================

    /// <summary>Does this delivered answer carry a model context?</summary>
    public static bool IsModelStaffUse(RemoteUnlockInfo info) => info.IfBooking is not null || info.State is not null;

    /// <summary>The use context for a portal staff unlock.</summary>
    public static Dictionary<string, object> PortalStaffUseContext(RemoteUnlockInfo info)
    {
        var context = new Dictionary<string, object>
        {
            ["mode"] = info.Mode ?? (info.UntilBooking ? "next_booking" : "set_time"),
            ["expires_at"] = WireTime.Iso(info.ExpiresAtUtc),
        };
        if (info.IfBooking is not null)
        {
            context["if_booking"] = info.IfBooking;
        }

        var state = StateOf(info.State);
        if (state is not null)
        {
            context["state"] = state;
        }

        if (info.Purpose is not null)
        {
            context["purpose"] = info.Purpose;
        }

        return context;
    }

    /// <summary>A delivered player state back into the outgoing state vocabulary — absent entries dropped.</summary>
    public static Dictionary<string, object>? StateOf(EntryStateInfo? delivered)
    {
        if (delivered is null)
        {
            return null;
        }

        var state = new Dictionary<string, object>();
        if (delivered.Projector is not null)
        {
            state["projector"] = delivered.Projector;
        }

        if (delivered.Gspro is not null)
        {
            state["gspro"] = delivered.Gspro;
        }

        if (delivered.Jallelia is not null)
        {
            state["jallelia"] = delivered.Jallelia;
        }

        return state.Count > 0 ? state : null;
    }

    /// <summary>
    /// The portal leg of the safety-lock context — adds expiry and state to
    /// the given context. When the hold carries no state, the context is
    /// returned unchanged.
    /// </summary>
    public static Dictionary<string, object>? PortalStaffLockContext(RemoteLockInfo hold, Dictionary<string, object>? context)
    {
        var state = StateOf(hold.State);
        if (state is null)
        {
            return context;
        }

        context ??= new Dictionary<string, object>();
        context["expires_at"] = WireTime.Iso(hold.ExpiresAtUtc);
        context["state"] = state;
        return context;
    }

    // ==================================================================
    // Remote staff use
    // ==================================================================

    /// <summary>
    /// Does a booking begin inside a staff use? A use without an end
    /// always counts as containing it.
    /// </summary>
    public static bool StartsInside(DateTime bookingStartUtc, DateTime? staffUseEndUtc)
    {
        return staffUseEndUtc is null || bookingStartUtc <= staffUseEndUtc.Value;
    }

    /// <summary>Has the booking's start arrived on the server clock?</summary>
    public static bool BookingTakesBayNow(DateTime bookingStartUtc, DateTime serverNowUtc)
    {
        return serverNowUtc >= bookingStartUtc;
    }

    /// <summary>
    /// Merges a let-in's id and form into a context and returns it.
    /// Null in, {} out — never null either way.
    /// </summary>
    public static Dictionary<string, object> LetInContext(string letInId, string form, Dictionary<string, object>? context = null)
    {
        context ??= new Dictionary<string, object>();
        context["let_in_id"] = letInId;
        context["let_in_form"] = form;
        return context;
    }
}
