using WelmeTor.Models;

namespace WelmeTor.Services
{
    /// <summary>
    /// The Stand Down page's pure rules. The page is a real WPF window, and ADR-011 keeps tests off
    /// those, so everything the page decides is pulled here: what it offers for this bay, where the
    /// choices start for this window, what the end-of-today end is, and the words printed beside
    /// each ending. A test that never opens a window covers all of it.
    ///
    /// The page offers each ending by what this bay has: a machine with no overlay is not offered
    /// "Guest overlay" (ADR-020). Recording and simulator status are offered on every bay.
    /// </summary>
    public static class StandDownPageRules
    {
        public const int PreselectedSetMinutes = 60;
        public const string KeepEndHead = "Keep its end";
        public const string EndOfTodayHead = "Until the end of today";
        public const string SetTimeHead = "A set time";
        public const string EndOfTodaySub =
            "Until midnight tonight on this bay's clock, whatever is booked.";

        public sealed record Offer(
            bool SimLock,
            bool Projector,
            bool Simulator,
            bool LaunchMonitor,
            bool GuestOverlay);

        /// <summary>One row of the table of endings.</summary>
        public sealed record Row(StandDownKey Key, string Name, string Hint,
            string StandDown, string Keep);

        /// <summary>
        /// The endings this bay answers for, in the order the operator asks about them: the reverse
        /// of the order they were taken. Projector-before-simulator follows the recovery run and
        /// its shutdown (ADR-001; ADR-021).
        /// </summary>
        public static IReadOnlyList<Row> Rows(Offer offer)
        {
            var rows = new List<Row>();
            if (offer.SimLock)
                rows.Add(new Row(StandDownKey.SimLock,
                    "Sim lock", "The lock screen comes down and none is raised, whatever is booked.",
                    Deactivate, KeepActive));
            if (offer.Projector)
                rows.Add(new Row(StandDownKey.Projector,
                    "Projector on and off", "WelmeTor sends the projector nothing. It stays as it is.",
                    StandDownAnswer, KeepControlling));
            if (offer.Simulator)
                rows.Add(new Row(StandDownKey.Simulator,
                    "GSPro start and stop", "WelmeTor does not start or close GSPro, or write its settings and players.",
                    StandDownAnswer, KeepControlling));
            if (offer.LaunchMonitor)
                rows.Add(new Row(StandDownKey.LaunchMonitor,
                    "Jallelia start and stop", "WelmeTor does not start or close the Jallelia launcher.",
                    StandDownAnswer, KeepControlling));
            if (offer.GuestOverlay)
                rows.Add(new Row(StandDownKey.GuestOverlay,
                    "Guest overlay", "The on-screen WelmeTor button is not shown.",
                    Deactivate, KeepActive));
            rows.Add(new Row(StandDownKey.Recording,
                "Recording and build work", "No screen or camera recording, no reading of shots and scores, no build work.",
                Deactivate, KeepActive));
            rows.Add(new Row(StandDownKey.SimulatorStatus,
                "Simulator status", "WelmeTor stops reading the simulator's version, licence and log files.",
                Deactivate, KeepActive));
            return rows;
        }

        /// <summary>
        /// Nothing named until the operator says which ending they mean: every ending is the
        /// operator's call, and the safe end being the default is the portal's rule (ADR-011).
        /// </summary>
        public static StandDownScope InitialScope => StandDownScope.Default;

        /// <summary>One ending's choice, the form ADR-011's pure tests read against false and true.</summary>
        public static StandDownScope With(StandDownScope scope, StandDownKey key, bool stoodDown)
            => key switch
            {
                StandDownKey.SimLock => scope with { SimLock = stoodDown },
                StandDownKey.Projector => scope with { Projector = stoodDown },
                StandDownKey.Simulator => scope with { Simulator = stoodDown },
                StandDownKey.LaunchMonitor => scope with { LaunchMonitor = stoodDown },
                StandDownKey.GuestOverlay => scope with { GuestOverlay = stoodDown },
                StandDownKey.Recording => scope with { Recording = stoodDown },
                StandDownKey.SimulatorStatus => scope with { SimulatorStatus = stoodDown },
                _ => scope,
            };

        /// <summary>Whether any of the offered endings is taken out of its work for this bay.</summary>
        public static bool StandsAnythingDown(StandDownScope scope, Offer offer)
            => Rows(offer).Any(row => scope.Covers(row.Key));

        /// <summary>The words under the keep-the-end ending: what it amounts to by the present's test (ADR-025).</summary>
        public static string KeepEndSub(DateTime standingEndUtc, DateTime nowUtc, TimeSpan localOffset)
            => $"It ends at {EndText(standingEndUtc, nowUtc, localOffset)}, as it stands now.";

        /// <summary>The words under a set time as the approximate local time it lands on (ADR-011).</summary>
        public static string SetTimeSub(DateTime endUtc, DateTime nowUtc, TimeSpan localOffset)
            => $"Until {EndText(endUtc, nowUtc, localOffset)}, whatever is booked.";

        /// <summary>
        /// What a length means as a choice: where it ends, taken from the present (ADR-021). Only
        /// the end-of-today row carries no figure, and is refused at issuance when its answer is
        /// the present already (ADR-025).
        /// </summary>
        public static DateTime EndUtc(Length length, DateTime nowUtc, TimeSpan localOffset)
            => length.Minutes is int minutes
                ? StandDownRules.ClampEnd(nowUtc.AddMinutes(minutes), nowUtc)
                : StandDownRules.EndOfDayUtc(nowUtc, localOffset);

        /// <summary>The portal's set of reasons the valid code carries a Reason code, named as the portal names them.</summary>
        public static string PurposeLabel(string token) => token switch
        {
            "automation_in_the_way" => "Automation in the way",
            "troubleshooting" => "Troubleshooting",
            "event" => "Event",
            _ => token,
        };

        /// <summary>
        /// What an ending left out costs, where that is worth saying before the operator is asked
        /// to accept it. Recording and simulator status are the ones it names: with recording off
        /// a round has no video, and one that starts and ends while it is off leaves no record;
        /// with simulator status off the portal's view of the simulator goes stale. Null when
        /// nothing needs saying.
        /// </summary>
        public static string? Consequence(StandDownScope scope)
        {
            var missed = new List<string>();
            if (scope.Recording)
                missed.Add(
                    "With recording off, a round played here has no video, and a round that starts and ends "
                    + "while it is off leaves no record at all: no scores, no shot data, no video.");
            if (scope.SimulatorStatus)
                missed.Add(
                    "With simulator status off, the portal's simulator state, versions and licence go stale until it is back.");
            return missed.Count > 0 ? string.Join(" ", missed) : null;
        }

        /// <summary>
        /// The record the machine keeps and would restore at the code's expiry, in the words the
        /// lock screen's banner uses, so the end an operator reads off the page is the end the
        /// machine will hand back (ADR-025).
        /// </summary>
        public static string Summary(StandDownState state, DateTime nowUtc, TimeSpan localOffset)
        {
            var by = state.OpenedBy.Kind != "pin" ? ", from the portal"
                : state.OpenedBy.PinName is { Length: > 0 } pin ? $", by {pin}"
                : ", at the bay";
            return $"Stood down until {EndText(state.ExpiresAtUtc, nowUtc, localOffset)}{by}.";
        }

        /// <summary>
        /// An end as words: the end of today is named, a time two days out says which day it is,
        /// and one tomorrow says so (ADR-021).
        /// </summary>
        public static string EndText(DateTime endUtc, DateTime nowUtc, TimeSpan localOffset)
        {
            var end = endUtc + localOffset;
            var today = (nowUtc + localOffset).Date;
            if (end == today.AddDays(1)) return "the end of today";
            var day = end.Date == today ? ""
                : end.Date == today.AddDays(1) ? " tomorrow"
                : $" on {end:ddd d MMM}";
            return $"{end:h:mm tt}{day}";
        }

        /// <summary>One row of the length menu, in the order the menu reads.</summary>
        // ADR-011, the lengths of a standing: the operator's menu, where the first row's reading is
        // the end of today — the present's test's own answer at the instant the code is issued
        // (ADR-021) and a valid request (ADR-025), so the safe end is the default by construction,
        // never a value the operator chose.
        public sealed record Length(string Label, int? Minutes);

        public static readonly IReadOnlyList<Length> Lengths = new[]
        {
            new Length("Until the end of today", null),
            new Length("30 minutes", 30),
            new Length("1 hour", 60),
            new Length("2 hours", 120),
            new Length("4 hours", 240),
            new Length("8 hours", 480),
            new Length("24 hours", 1440),
            new Length("3 days", 4320),
            new Length("7 days", 10080),
        };

        /// <summary>The reasons the portal's issuance accepts (docs/stand-down-code.md).</summary>
        public static readonly string[] Purposes =
            { "automation_in_the_way", "troubleshooting", "event" };

        // The offered endings' shared words.
        private const string Deactivate = "Deactivate";
        private const string KeepActive = "Keep active";
        private const string StandDownAnswer = "Stand down";
        private const string KeepControlling = "Keep controlling";

    }
}
