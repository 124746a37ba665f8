using System.Windows;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// The staff projector window's single card that decides the timing and its
/// words — one path for every shape (Turn on/off, Projector window), so which
/// card a user gets never depends on where they started. The card owns the
/// whole window choice: the setting carries the hold's shape and timing inline.
public static class ProjectorWindowCardRules
{
    /// Card choice ids.
    public const string ThisBooking = "this_booking";
    public const string NextBooking = "next_booking";
    public const string ThroughBooking = "through_booking";

    /// Whether a set-time hold gives way to a booking's Projector On unless the
    /// user says otherwise.
    public const bool PreselectedYields = true;

    /// The summary's automatic line for a bay the bookings decide.
    public const string AutomaticLine =
        "Automatic: the bookings decide. Turn on… and Turn off… hold it for a length you choose.";

    /// The minutes the card offers as presets for a set time.
    public static readonly int[] PresetMinutes = [30, 60, 120, 240];

    /// What Turn on… and Turn off… mean to create right now, before the user has
    /// chosen. A booking here decides by default; on a bay with no booking an
    /// hour is the default.
    public static string Preselected(bool bookingOnBay)
        => bookingOnBay ? ThisBooking : "60";

    /// Whether the token is a positive number of minutes — a set-time hold.
    public static bool IsSetTime(string? token) =>
        int.TryParse(token, out var minutes) && minutes > 0;

    public static string Title(bool on) => on ? "Turn the projector on" : "Turn the projector off";
    public static string PrimaryLabel(bool on) => on ? "Turn on" : "Turn off";

    /// The whole choice the card's setting carries. Only a set time carries the
    /// yield switch and an end.
    public static StaffProjectorWindowChoice Choice(bool on, string token, bool yields, DateTime nowUtc)
    {
        return IsSetTime(token)
            ? new StaffProjectorWindowChoice(
                On: on,
                Mode: "set_time",
                YieldsToBooking: yields,
                EndUtc: nowUtc.AddMinutes(int.Parse(token)))
            : new StaffProjectorWindowChoice(on, token switch
            {
                ThisBooking => ThisBooking,
                ThroughBooking => ThroughBooking,
                _ => NextBooking,
            }, null, null);
    }

    /// The sub-line under the "this booking" card, naming the booking and its
    /// end when there is one.
    public static string ThisBookingSub(StaffUnlockBookingFact? booking, TimeSpan localOffset)
        => booking is null
            ? "For the booking that has the bay. It follows the booking if that is extended."
            : $"For {StaffUnlockPageText.BookingLabel(booking, localOffset)}, which ends at {StaffUnlockPageText.Clock(booking.EndUtc, localOffset)}. It follows the booking if that is extended.";

    /// The sub-line under the "next booking" hold's row: with no booking in
    /// sight it says so, otherwise it names the booking and where the hold ends.
    public static string NextBookingSub(
        bool on, bool through, bool bookingOnBay,
        StaffUnlockBookingFact? next, TimeSpan localOffset)
    {
        var onOff = on ? "on" : "off";
        if (next is null)
            return $"No {(bookingOnBay ? "other " : "")}booking is in sight on this bay, so right now that is until someone ends it or a booking arrives.";

        var when = StaffUnlockPageText.BookingLabel(next, localOffset);
        return !through
            ? $"Right now that is {when}. The hold ends when its Projector On is due, before it starts."
            : $"Right now that is {when}: held {onOff} through it, until its Projector Off after it ends at {StaffUnlockPageText.Clock(next.EndUtc, localOffset)}.";
    }

    public static string SetTimeSub(
        bool on, DateTime endUtc, bool yields,
        StaffUnlockBookingFact? next, DateTime nowUtc, TimeSpan localOffset)
    {
        var holds = $"Held {(on ? "on" : "off")} until {StandDownPageRules.EndText(endUtc, nowUtc, localOffset)}.";
        if (!yields)
            return $"{holds} Whatever gets booked: a booking that starts before then does not change it.";

        return next is null
            ? $"{holds} No booking is in sight before then."
            : next.StartUtc < endUtc
                ? $"{holds} Right now {StaffUnlockPageText.BookingLabel(next, localOffset)} starts first, and its Projector On ends the hold."
                : $"{holds} Right now no booking starts before then.";
    }

    /// The entry page under the set-time card: the direction is the caption,
    /// so it never reads "On until what time?" for an off hold.
    public static string EntryTitle(bool on, bool endTime)
    {
        var onOff = on ? "on" : "off";
        return endTime ? $"Hold it {onOff} until what time?" : $"Hold it {onOff} for how many minutes?";
    }

    /// Names what an unattended tap will do while the user is still choosing.
    public static string Summary(bool on, string token, bool yields, DateTime nowUtc, TimeSpan localOffset)
        => Summary(Choice(on, token, yields, nowUtc), nowUtc, localOffset);

    public static string Summary(StaffProjectorWindowChoice choice, DateTime nowUtc, TimeSpan localOffset,
        WindowOwner owner = WindowOwner.Bookings)
    {
        var onOff = choice.On ? "on" : "off";
        var head = $"Turns the projector {onOff} and holds it {onOff}";
        // How the hold ends depends on what decides the bay, and the line says
        // which — but what the projector does is the same either way, so a staff
        // use hold never gets a guess about it.
        var decides = WindowOwnerText.Decides(owner);
        var then = $"Then {decides} again.";

        // The switch unset there means the same as on: hold until both.
        var yields = choice.YieldsToBooking ?? true;

        return choice.Mode switch
        {
            ThisBooking => $"{head} for this booking. {then}",
            ThroughBooking => $"{head} until the next booking is over. {then}",
            // Both parts, stated: the end, and the booking that comes with it.
            "set_time" when choice.EndUtc is { } setEnd && yields =>
                $"{head} until {StandDownPageRules.EndText(setEnd, nowUtc, localOffset)}, or until a booking's projector time if one comes first. {then}",
            "set_time" when choice.EndUtc is { } end =>
                $"{head} until {StandDownPageRules.EndText(end, nowUtc, localOffset)}, whatever is booked. {then}",
            _ => $"{head} until the next booking's projector time. {then}",
        };
    }

    /// The held state's own line: where the hold ends, and where automatic is.
    public static string HeldLine(bool on, DateTime? endsUtc, DateTime nowUtc, TimeSpan localOffset)
    {
        var onOff = on ? "on" : "off";
        return endsUtc is { } end
            ? $"Held {onOff} until {StandDownPageRules.EndText(end, nowUtc, localOffset)}. Back to automatic is under More…"
            : $"Held {onOff} until a booking ends it. Back to automatic is under More…";
    }

    /// The escape from a hold back to automatic, as the More menu words it.
    /// It names who is back in charge: the staff use, the lock, or the booking —
    /// and with no booking on the bay, that the projector goes off.
    public static string BackToAutomaticLabel(bool bookingOnBay, WindowOwner owner = WindowOwner.Bookings) => owner switch
    {
        WindowOwner.StaffUse => "Back to automatic: the staff use decides",
        WindowOwner.StaffLock => "Back to automatic: the lock decides",
        _ => bookingOnBay ? "Back to automatic: the booking decides" : "Back to automatic: off, nothing is booked",
    };

    /// The summary's trailing sentence, sentence-cased for its own line
    /// ("Automatic: {who} decides…").
    public static string AutomaticLineFor(WindowOwner owner)
    {
        if (owner == WindowOwner.Bookings) return AutomaticLine;
        var who = WindowOwnerText.Decides(owner);
        return $"{char.ToUpperInvariant(who[0])}{who[1..]}. Turn on… and Turn off… hold it for a length you choose.";
    }
}
