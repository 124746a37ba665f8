namespace WelmeTor.Services;

/// <summary>
/// The words of the unlock choice screen, kept apart from it so they can be tested.
/// </summary>
/// <remarks>
/// Options that let a booking in sit under LET A BOOKING IN; the rest sit under
/// STAFF USE. Each option, and its confirmation, says where the bay ends up.
/// </remarks>
public static class UnlockChoiceText
{
    public const string LetInSection = "LET A BOOKING IN";
    public const string StaffUseSection = "STAFF USE";

    /// <summary>
    /// The head for the option that lets the booking that has the bay in now.
    /// </summary>
    public const string ThisBookingHead = "This booking";

    /// <summary>
    /// The head for the option that arranges the next booking.
    /// </summary>
    public const string NextBookingHead = "The next booking";

    public const string UntilNextHead = "Until the next booking starts";
    public const string Now = "Now";
    public const string WaitLabel = "None is booked yet. Wait for one for at most";
    public const string ThingsSection = "PROJECTOR AND APPS";
    public const string BookingDecides =
        "A booking gets these. To change one for a while, use its tile in Staff controls.";

    /// <summary>
    /// The label for letting the next booking in at its own unlock time.
    /// </summary>
    public static string AtItsTime(StaffUnlockBookingFact? next, TimeSpan localOffset)
        => next is null
            ? "At its time"
            : "At its time, " + StaffUnlockPageText.Clock(next.UnlockUtc, localOffset);

    public static string ThisBooking(StaffUnlockPageFacts? facts, TimeSpan localOffset)
    {
        if (facts?.Booking is not { } booking)
            return "No booking has the bay right now.";

        return Cap(StaffUnlockPageText.BookingLabel(booking, localOffset))
            + $" opens now, as if its guests had entered their PIN. It ends when the booking does, at {StaffUnlockPageText.Clock(booking.EndUtc, localOffset)}.";
    }

    /// <summary>
    /// The next booking's arrangement: at its own unlock time, or now, naming how far
    /// ahead of its own time that is.
    /// </summary>
    public static string NextBooked(StaffUnlockBookingFact next, bool atItsTime, DateTime nowUtc, TimeSpan localOffset)
    {
        var label = Cap(StaffUnlockPageText.BookingLabel(next, localOffset));
        if (atItsTime)
            return label + ". The bay stays locked until " + StaffUnlockPageText.Clock(next.UnlockUtc, localOffset)
                + ", then opens with no PIN.";

        var early = (int)Math.Round((next.UnlockUtc - nowUtc).TotalMinutes);
        var ahead = early > 0 ? $", {Minutes(early)} ahead of its own time" : "";
        return $"{label} takes the bay now{ahead}, with no PIN. "
            + $"It ends when the booking does, at {StaffUnlockPageText.Clock(next.EndUtc, localOffset)}.";
    }

    /// <summary>
    /// What opening the bay to wait for a booking arranges, and when it locks if none comes.
    /// </summary>
    public static string NextAwaited(DateTime waitEndUtc, DateTime nowUtc, TimeSpan localOffset)
    {
        var until = StandDownPageRules.EndText(waitEndUtc, nowUtc, localOffset);
        return "The bay opens now as it would for a booking. A booking that starts by "
            + $"{until} takes over with no lock, no PIN and no restart, and runs to its own end. "
            + $"If none does, the bay locks at {until}.";
    }

    public static string UntilNext(StaffUnlockPageFacts? facts, TimeSpan localOffset)
    {
        if (facts?.Next is not { } next)
            return "No booking is in sight on this bay, so right now that is until someone locks it or a booking starts.";

        return $"Right now that is {StaffUnlockPageText.BookingLabel(next, localOffset)}. "
            + $"The bay locks for it when it starts, at {StaffUnlockPageText.Clock(next.StartUtc, localOffset)}, and its PIN opens it.";
    }

    /// <summary>
    /// What unlocking until a set time arranges, and whether a booking takes the bay first.
    /// </summary>
    public static string SetTime(DateTime endUtc, bool yields, StaffUnlockPageFacts? facts, DateTime nowUtc, TimeSpan localOffset)
    {
        var headline = "Unlocked until " + StandDownPageRules.EndText(endUtc, nowUtc, localOffset) + ".";
        if (!yields)
            return headline + " Whatever gets booked: a booking that starts before then does not end it or lock the bay.";

        if (facts?.Next is { } next)
            return headline + (next.StartUtc < endUtc
                ? $" Right now {StaffUnlockPageText.BookingLabel(next, localOffset)} takes the bay first, when it starts at {StaffUnlockPageText.Clock(next.StartUtc, localOffset)}."
                : " Right now no booking starts before then.");
        return headline + " No booking is in sight before then.";
    }

    public static string ConfirmThisBooking(StaffUnlockPageFacts? facts, TimeSpan localOffset)
    {
        if (facts?.Booking is not { } booking)
            return "Lets this booking in now.";

        return $"Lets {StaffUnlockPageText.BookingLabel(booking, localOffset)} in now. It has the bay until it ends at {StaffUnlockPageText.Clock(booking.EndUtc, localOffset)}.";
    }

    public static string ConfirmNextBooked(StaffUnlockBookingFact next, bool atItsTime, TimeSpan localOffset)
    {
        if (!atItsTime)
            return $"Lets {StaffUnlockPageText.BookingLabel(next, localOffset)} in now. "
                + $"It has the bay until it ends at {StaffUnlockPageText.Clock(next.EndUtc, localOffset)}.";

        return "The bay stays locked. " + Cap(StaffUnlockPageText.BookingLabel(next, localOffset))
            + $" opens with no PIN at {StaffUnlockPageText.Clock(next.UnlockUtc, localOffset)}.";
    }

    /// <summary>
    /// What this does to the bay, said before it happens.
    /// </summary>
    public static string ConfirmAwaited(DateTime waitEndUtc, DateTime nowUtc, TimeSpan localOffset)
        => $"Opens the bay as for a booking, and waits until {StandDownPageRules.EndText(waitEndUtc, nowUtc, localOffset)} at most for one to take over.";

    public static string ConfirmUntilNext(StaffUnlockPageFacts? facts, TimeSpan localOffset, string ensure)
    {
        string ends;
        if (facts?.Next is { } next)
            ends = $"Stays unlocked until {StaffUnlockPageText.BookingLabel(next, localOffset)} starts at {StaffUnlockPageText.Clock(next.StartUtc, localOffset)}; "
                + "the bay locks for it then.";
        else
            ends = "Stays unlocked until someone locks it or a booking starts.";
        return ensure.Length > 0 ? ends + " " + ensure : ends;
    }

    public static string ConfirmSetTime(DateTime endUtc, bool yields, DateTime nowUtc, TimeSpan localOffset, string ensure)
    {
        var until = StandDownPageRules.EndText(endUtc, nowUtc, localOffset);
        var ends = yields
            ? $"Stays unlocked until {until}, or until a booking starts."
            : $"Stays unlocked until {until}, whatever is booked.";
        return ensure.Length > 0 ? ends + " " + ensure : ends;
    }

    public static string Button(bool arrangesForLater) => arrangesForLater ? "Arrange it" : "Unlock bay";

    static string Minutes(int minutes)
        => minutes == 1 ? "1 minute" : $"{minutes} minutes";

    static string Cap(string text)
        => text.Length > 0 ? char.ToUpperInvariant(text[0]) + text[1..] : text;
}
