using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WelmeTor.Services;

/// What the staff panel's unlock question reads when the page opens: the projector, whether
/// the simulator and the launch monitor are running, and the current and next bookings.
public sealed record StaffUnlockPageFacts(ProjectorReading Projector, bool SimulatorRunning,
    bool LaunchMonitorRunning, StaffUnlockBookingFact? Booking, StaffUnlockBookingFact? Next);

/// One booking as the page's question sees it: its window, the instant an unlock would answer,
/// whether that instant was clipped, and optionally the booking's id and its own unlock time.
public sealed record StaffUnlockBookingFact(DateTime StartUtc, DateTime EndUtc, DateTime UnlockUtc, bool UnlockClipped, int? Id = null, DateTime? OwnUnlockUtc = null);

/// The staff panel's unlock copy that depends only on what the dialog read.
public static class StaffUnlockPageText
{
    public const string ThisBookingHead = "This booking";
    public const string NextBookingHead = "Next booking";
    public const string SetTimeHead = "A set time";
    /// The unlock answer that runs until the booking is due.
    public const string UntilItStarts = "Until it starts";
    /// The unlock answer that runs through the booking's end.
    public const string ThroughItsEnd = "Through its end";
    public const string YieldQuestion = "If a booking starts first";
    /// The yield answers: the booking takes the bay, or the unlock keeps going through it.
    public const string ItTakesTheBay = "It takes the bay";
    public const string KeepGoing = "Keep going through it";

    /// h:mm tt in the staff's local time, 12-hour.
    public static string Clock(DateTime utc, TimeSpan localOffset) => (utc + localOffset).ToString("h:mm tt");

    /// "the 9:01 booking" — the booking named by its start.
    public static string BookingLabel(StaffUnlockBookingFact booking, TimeSpan localOffset)
        => $"the {(booking.StartUtc + localOffset):h:mm} booking";

    public static StaffUnlockPageText.OutcomeWords ProjectorRow(ProjectorReading reading) => reading switch
    {
        ProjectorReading.On => new("on", "Force on", "Leave on"),
        ProjectorReading.Off => new("off", "Turn on", "Leave off"),
        _ => new("", "Turn on", "Leave as it is"),
    };

    public sealed record OutcomeWords(string State, string Do, string Leave);

    /// What unlocking will ensure ("Makes sure the projector is on."), which programs it keeps
    /// closed, what it leaves as it is, and the keep-off note for the programs left running.
    public static string Ensure(bool? projector, bool? simulator, bool? launchMonitor,
        bool? gsproKeepOffCase = null, bool? jalleliaKeepOffCase = null)
    {
        var ensures = new List<string>();
        var keeps = new List<string>();
        var items = new List<string>();
        var keptOff = new List<string>();
        if (simulator == false)
        {
            // KEEPS never merge into the ensure clause ("Makes sure GSPro and Jallelia are running")
            if (gsproKeepOffCase == null) keptOff.Add("GSPro");
            simulator = null;
        }
        if (launchMonitor == false)
        {
            if (jalleliaKeepOffCase == null) keptOff.Add("Jallelia");
            launchMonitor = null;
        }
        if (projector == true) ensures.Add("the projector is on");
        else if (projector == false) keeps.Add("the projector");
        if (simulator == true) items.Add("GSPro");
        if (launchMonitor == true) items.Add("Jallelia");
        if (items.Count > 0) ensures.Add($"{ListJoin(items)} {(items.Count > 1 ? "are" : "is")} running");

        string copy = ensures.Count > 0 ? $"Makes sure {ListJoin(ensures)}." : "";
        if (keptOff.Count > 0) copy += (copy.Length > 0 ? " " : "") + $"Keeps {ListJoin(keptOff)} closed.";
        if (keeps.Count > 0) copy += $"{(copy.Length > 0 ? " " : "")}Leaves {ListJoin(keeps)} as {(keeps.Count > 1 ? "they are" : "it is")}.";
        string keepOff = AppWindowRules.KeepOffNote(gsproKeepOffCase, jalleliaKeepOffCase);
        if (keepOff.Length > 0) copy += (copy.Length > 0 ? " " : "") + keepOff;
        return copy;
    }

    /// Which keep-off the run will make: gspro picks the question's program (GSPro or Jallelia),
    /// the answer says whether it is to be off, and whether that program is already running.
    public static bool? KeepOffCase(StaffUnlockPageFacts facts, bool gspro, bool? answer, bool keepOffOn)
        => AppWindowRules.KeepOffCase(answer == false, keepOffOn, gspro ? facts?.SimulatorRunning ?? false : facts?.LaunchMonitorRunning ?? false);

    private static string ListJoin(IReadOnlyList<string> items)
        => items.Count < 2 ? string.Concat(items) : string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1];
}

/// Which of the bay's automations this stand-down releases. The whole-system stand-down sets
/// the lock, projector, simulator, launch monitor and guest overlay; recording and simulator
/// status stay off unless set.
public readonly record struct StandDownScope(bool SimLock, bool Projector, bool Simulator, bool LaunchMonitor, bool GuestOverlay, bool Recording, bool SimulatorStatus) : IEquatable<StandDownScope>
{
    /// The whole-system stand-down's scope: all but recording and simulator status.
    public static StandDownScope Default => new(true, true, true, true, true, false, false);

    /// Nothing.
    public static StandDownScope Nothing => default;

    public bool SimLock { get; init; } = SimLock;
    public bool Projector { get; init; } = Projector;
    public bool Simulator { get; init; } = Simulator;
    public bool LaunchMonitor { get; init; } = LaunchMonitor;
    public bool GuestOverlay { get; init; } = GuestOverlay;
    public bool Recording { get; init; } = Recording;
    public bool SimulatorStatus { get; init; } = SimulatorStatus;

    /// Whether this scope covers the given key; unknown keys are not covered.
    public bool Covers(StandDownKey key) => key switch
    {
        StandDownKey.SimLock => SimLock,
        StandDownKey.Projector => Projector,
        StandDownKey.Simulator => Simulator,
        StandDownKey.LaunchMonitor => LaunchMonitor,
        StandDownKey.GuestOverlay => GuestOverlay,
        StandDownKey.Recording => Recording,
        StandDownKey.SimulatorStatus => SimulatorStatus,
        _ => false,
    };

    /// The wire form.
    public Dictionary<string, object?> ToWire() => new()
    {
        ["sim_lock"] = SimLock, ["projector"] = Projector, ["simulator"] = Simulator,
        ["launch_monitor"] = LaunchMonitor, ["guest_overlay"] = GuestOverlay,
        ["recording"] = Recording, ["simulator_status"] = SimulatorStatus,
    };

    /// Reads the wire form; an absent scope is the default, a present one reads flag by flag,
    /// each missing flag falling back to the default.
    public static StandDownScope Parse(JsonElement? scope)
    {
        StandDownScope @default = Default;
        if (scope is not { ValueKind: JsonValueKind.Object } document) return @default;
        return new StandDownScope(
            HeartbeatBlockRules.Flag(document, "sim_lock") ?? @default.SimLock,
            HeartbeatBlockRules.Flag(document, "projector") ?? @default.Projector,
            HeartbeatBlockRules.Flag(document, "simulator") ?? @default.Simulator,
            HeartbeatBlockRules.Flag(document, "launch_monitor") ?? @default.LaunchMonitor,
            HeartbeatBlockRules.Flag(document, "guest_overlay") ?? @default.GuestOverlay,
            HeartbeatBlockRules.Flag(document, "recording") ?? @default.Recording,
            HeartbeatBlockRules.Flag(document, "simulator_status") ?? @default.SimulatorStatus);
    }

    public override string ToString()
    {
        var names = Enum.GetValues<StandDownKey>().Where(Covers).Select(k => k.ToString());
        return string.Join(",", names) is { Length: > 0 } joined ? joined : "nothing";
    }
}
