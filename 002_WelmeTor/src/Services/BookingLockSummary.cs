/*
 * Turns the bay's three nullable lock settings into the single sentence the sim-bay console shows
 * about its locking policy.
 */
namespace WelmeTor.Services;

public static class BookingLockSummary
{
    /// <summary>
    ///     The sim-bay console's one sentence about the locking policy.
    /// </summary>
    public static string Describe(bool? simLockEnabled, int? unlockBeforeMinutes, int? lockAfterMinutes)
    {
        // Only an explicit false ends early; a null setting goes on to describe the booking
        // windows.
        if (simLockEnabled == false)
        {
            return "Off: this bay is never locked.";
        }

        // Comparing a null with 0 is false, so null, 0 and -5 all give the "from when it starts"
        // wording, while 10 gives "from 10 min before".
        var before = unlockBeforeMinutes > 0
            ? $"a booking's code works from {unlockBeforeMinutes} min before it starts"
            : "a booking's code works from when it starts";
        var after = lockAfterMinutes > 0
            ? $"the bay locks {lockAfterMinutes} min after a booking ends"
            : "the bay locks when a booking ends";
        // Only true gives the "On" wording; null means no lock setting came from the server.
        return simLockEnabled == true
            ? $"On: locked whenever no booking or staff unlock stands; {before}; {after}."
            : $"Locks only around bookings (the server sent no lock setting); {before}; {after}.";
    }
}
