using WelmeTor.Models;

// The staff lock card's pure choice logic: the two buttons' words, the how-long page's entry
// wording, the duration presets, and the choice as a wire event.

namespace WelmeTor.Services;

/// <summary>The lock card's choice of how long, and what to do with each device.</summary>
public sealed record StaffLockChoice(
    bool StaffKeyOnly, string Mode, DateTime? EndUtc, bool? Projector, bool? Simulator,
    bool? LaunchMonitor, string? Purpose, bool? YieldsToBooking = null,
    StaffModeChoice? AppMode = null, StaffModeOffer? ModeOffer = null)
{
    /// <summary>The device outcomes as a desired-configuration patch (null when there is none).</summary>
    public RemoteLockActions? Actions =>
        Projector is null && Simulator is null && LaunchMonitor is null
            ? null
            : new RemoteLockActions(Projector, Simulator, LaunchMonitor);
}

/// <summary>
/// One bay's lock offer: whether a projector is there and its state, the app rows (whether each
/// is open), the bay's booking context, and the bay's owner and mode offer.
/// </summary>
public sealed record LockBayOffer(
    bool Projector, string ProjectorState, bool Gspro, bool GsproRunning,
    bool Jallelia, bool JalleliaRunning,
    bool BookingOnBay,
    StaffUnlockBookingFact? Booking = null, StaffUnlockBookingFact? Next = null,
    WindowOwner Owner = WindowOwner.Bookings, StaffModeOffer? Modes = null,
    bool AppsNotChosen = false);

/// <summary>
/// The lock card's words and rules, held apart from the page so they read as plain strings:
/// the projector row's two outcomes, the how-long page's entry question, the duration presets,
/// and the wire event per choice.
/// </summary>
public static class LockBayCardRules
{
    /// <summary>The how-long page's preselected duration, in minutes.</summary>
    public const int PreselectedMinutes = 60;

    /// <summary>The manual-hold presets and their purpose codes, in wire order.</summary>
    public static readonly IReadOnlyList<(string Label, string Code)> Purposes =
    [
        ("Closing up", "closing_up"),
        ("Guest conduct", "guest_conduct"),
        ("Maintenance", "maintenance"),
        ("Out of service", "out_of_service"),
    ];

    /// <summary>The end of a hold that has no end time: seven days from now.</summary>
    public static readonly TimeSpan Backstop = TimeSpan.FromDays(7);

    /// <summary>The projector row's outcomes: its state, and what each button decides.</summary>
    public static StaffUnlockPageText.OutcomeWords ProjectorRow(string state) => state switch
    {
        "On" => new StaffUnlockPageText.OutcomeWords("on", "Turn off", "Leave on"),
        "Off" => new StaffUnlockPageText.OutcomeWords("off", "Force off", "Leave off"),
        "" => new StaffUnlockPageText.OutcomeWords("", "Turn off", "Leave as it is"),
        _ => new StaffUnlockPageText.OutcomeWords(state.ToLowerInvariant(), "Turn off", "Leave as it is"),
    };

    /// <summary>The how-long page's entry question: a duration or a time of day.</summary>
    public static string EntryTitle(bool endTime) =>
        endTime ? "Lock until what time?" : "Lock for how many minutes?";

    /// <summary>An app row's two outcomes per its state.</summary>
    public static StaffUnlockPageText.OutcomeWords AppRow(bool running) =>
        running ? new StaffUnlockPageText.OutcomeWords("running", "Close", "Leave running")
                : new StaffUnlockPageText.OutcomeWords("closed", "Keep closed", "Leave closed");

    /// <summary>
    /// The lock's wire event context, with expires_at the choice's end (or the backstop when
    /// there is no end time), action_id the staff hold's id, and each chosen device outcome.
    /// </summary>
    public static Dictionary<string, object?> EventContext(StaffLockChoice choice, DateTime nowUtc, string? holdId)
    {
        var context = new Dictionary<string, object?>
        {
            ["mode"] = choice.Mode,
            ["expires_at"] = WireTime.Iso(ExpiresUtc(choice, nowUtc)),
        };
        if (choice.Mode == "set_time" && choice.YieldsToBooking is { } yields)
            context["yields_to_booking"] = yields;
        if (holdId != null) context["action_id"] = holdId;
        if (choice.Projector is { } projector) context["projector"] = projector;
        if (choice.Simulator is { } simulator) context["simulator"] = simulator;
        if (choice.LaunchMonitor is { } monitor) context["launch_monitor"] = monitor;
        if (StaffUnlockOptionsRules.NormalizePurpose(choice.Purpose) is { } purpose)
            context["purpose"] = purpose;
        return context;
    }

    /// <summary>When a lock choice expires: its end, or the backstop when there is none.</summary>
    public static DateTime ExpiresUtc(StaffLockChoice choice, DateTime nowUtc) =>
        choice.Mode == "set_time" && choice.EndUtc is { } endUtc ? endUtc : nowUtc + Backstop;
}
