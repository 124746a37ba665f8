using System;
using System.Collections.Generic;
using System.Linq;
using static WelmeTor.Services.StandDownPageRules;
using static WelmeTor.Services.StaffUnlockPageText;

namespace WelmeTor.Services
{
    /// <summary>
    /// What the choice says on the bay (T6298).
    ///
    /// The page on the bay is where someone already at the bay puts the bay down, and the bay answers them
    /// at once. These are the words that say what each way of putting it down does BEFORE they choose it,
    /// and what they said once they have. Kept apart from the Window and the Command so what it does with a
    /// booking that is on it, with one that is not, with one whose apps are off the machine, and with one
    /// when there is nothing to end, is something the compare says rather than something read off a screen.
    ///
    /// Only words move in this file. Nothing it does changes what the choice carries or does.
    /// </summary>
    public static class LockChoiceText
    {
        public const string HolderSection = "WHAT HAS THE BAY";
        public const string CloseSection = "CLOSE THE BAY";
        public const string LockAgainHead = "Lock it again";
        public const string UntilNextHead = "Until the next booking starts";

        /// <summary>
        /// What the bay answers to on the offer's own evidence alone, with nothing asked again.
        /// </summary>
        public static BayHolder Holder(LockBayOffer offer)
            => !offer.BookingOnBay
                ? offer.Owner == WindowOwner.StaffUse ? BayHolder.StaffUse : BayHolder.Nothing
                : BayHolder.Booking;

        /// <summary>What the lead button offers, set against what it does to the thing the bay lets through.</summary>
        public static string EndHead(BayHolder holder)
            => holder switch
            {
                BayHolder.Booking => "End this booking",
                BayHolder.StaffUse => "End the staff use",
                _ => "Lock the bay",
            };

        /// <summary>What the booking on the bay is called on the page, or "this booking" when there is none.</summary>
        static string Booking(LockBayOffer offer, TimeSpan localOffset)
            => offer.Booking is { } holds ? BookingLabel(holds, localOffset) : "this booking";

        static string Cap(string text)
            => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

        public static string LockAgain(LockBayOffer offer, TimeSpan localOffset)
            => Holder(offer) switch
            {
                BayHolder.Booking =>
                    Cap(Booking(offer, localOffset))
                    + " goes back to its lock screen and keeps the bay. Its PIN opens it again.",
                BayHolder.StaffUse =>
                    "Only a booking can be locked and kept: a staff use has no PIN to come back with.",
                _ => "No booking has the bay right now.",
            };

        /// <summary>
        /// What ending it now does, set against the next booking on this bay.
        /// </summary>
        public static string EndNow(LockBayOffer offer, TimeSpan localOffset, DateTime nowUtc)
            => Holder(offer) switch
            {
                BayHolder.Booking =>
                    offer.Booking is { } holds
                        ? Cap(Booking(offer, localOffset))
                          + " is over now. Its PIN stops working and the bay closes down at once."
                          + " It can be brought back from the portal until "
                          + Clock(holds.EndUtc, localOffset) + "."
                        : "This booking is over now. Its PIN stops working and the bay closes down at once."
                          + " It can be brought back from the portal.",
                BayHolder.StaffUse => "The staff use is over now. The bay locks and goes back to what the bookings say." + Next(offer, localOffset, nowUtc),
                _ => "The bay locks now." + Next(offer, localOffset, nowUtc),
            };

        static string Next(LockBayOffer offer, TimeSpan localOffset, DateTime nowUtc)
        {
            if (offer.Next is not { } soon)
            {
                return " No booking is in sight on this bay.";
            }

            var when = BookingLabel(soon, localOffset);
            var takes = soon.OwnUnlockUtc ?? soon.UnlockUtc;

            return takes <= nowUtc
                ? $" Right now the next is {when}, and it takes the bay at once."
                : $" Right now the next is {when}, from {Clock(takes, localOffset)}.";
        }

        /// <summary>What keeping it closed does while a booking is in the way, against while nothing is in sight.</summary>
        public static string UntilNext(LockBayOffer offer, TimeSpan localOffset)
        {
            var lockedOut = offer.BookingOnBay ? "This booking is locked out. " : "";

            return offer.Next is { } soon
                ? $"{lockedOut}Only a staff key opens the bay until "
                  + $"{BookingLabel(soon, localOffset)} starts at {Clock(soon.StartUtc, localOffset)}; then its PIN does."
                : lockedOut + "No booking is in sight, so right now that is until a staff key opens it or a booking starts.";
        }

        /// <summary>What a set time does, read back with the next booking any setting would leave the bay to.</summary>
        public static string SetTime(DateTime endUtc, bool yields, LockBayOffer offer, DateTime nowUtc, TimeSpan localOffset)
        {
            var says = "Only a staff key opens the bay until " + EndText(endUtc, nowUtc, localOffset) + ".";

            if (!yields)
            {
                return says + " Whatever gets booked: every booking before then is locked out.";
            }

            return offer.Next is { } soon
                ? soon.StartUtc < endUtc
                    ? says + $" Right now {BookingLabel(soon, localOffset)} takes the bay first,"
                      + $" when it starts at {Clock(soon.StartUtc, localOffset)}."
                    : says + " Right now no booking starts before then."
                : says + " No booking is in sight before then.";
        }

        /// <summary>Only said when ending frees the apps: while a booking is held the apps are never touched.</summary>
        public static string ThingsNote(bool endNow, bool? gsproKeepOffCase = null, bool? jalleliaKeepOffCase = null)
        {
            if (!endNow)
            {
                return "A locked booking keeps these as they are.";
            }

            var keep = AppWindowRules.KeepOffNote(gsproKeepOffCase, jalleliaKeepOffCase);

            return "The bay closes down: this is what it does with nothing on it."
                   + (keep.Length > 0 ? " " + keep : "");
        }

        public static string ConfirmLockAgain(LockBayOffer offer, TimeSpan localOffset)
            => $"Locks the bay. {Cap(Booking(offer, localOffset))} keeps it, and its PIN opens it again.";

        /// <summary>Read once more before it goes, in the words of what will happen.</summary>
        public static string ConfirmEndNow(LockBayOffer offer, TimeSpan localOffset)
            => Holder(offer) switch
            {
                BayHolder.Booking =>
                    $"Ends {Booking(offer, localOffset)} now and closes the bay down. Undo is on the portal.",
                BayHolder.StaffUse => "Ends the staff use now and locks the bay.",
                _ => "Locks the bay now.",
            };

        public static string ConfirmClose(DateTime? endUtc, bool yields, LockBayOffer offer, DateTime nowUtc, TimeSpan localOffset, string does)
        {
            var until = endUtc is { } end
                ? "until " + EndText(end, nowUtc, localOffset) + (yields ? ", or until a booking starts" : ", whatever is booked")
                : "until the next booking starts";
            var says = $"Closes the bay {until}. Only a staff key opens it.";

            return does.Length > 0 ? $"{says} {does}" : says;
        }

        /// <summary>
        /// "It turns the projector off. It closes GSPro, the at-home app, and keeps the other one closed."
        /// built once from the three answers, so ending a booking reads what it will do and picking
        /// "Lock it again" reads nothing.
        ///
        /// Only a ticked box over an app that is running becomes "closes"; a ticked box over an app that is
        /// not running reads as keeping it closed (T6362).
        /// </summary>
        public static string Does(bool? projectorOff, bool? gsproClose, bool? jalleliaClose, bool gsproRunning = true, bool jalleliaRunning = true, bool? gsproKeepOffCase = null, bool? jalleliaKeepOffCase = null)
        {
            var off = new List<string>();
            var keptClosed = new List<string>();
            var left = new List<string>();

            void App(bool? answer, bool? keepOffCase, bool running, string name)
            {
                if (keepOffCase is not null)
                {
                    // Off the club's allow-list: whatever the desk answered, the thing is not something the
                    // lock asks of at all, so it is said as the rule rather than as a box that was ticked.
                    return;
                }

                if (answer is false)
                {
                    left.Add(name);
                }
                else if (answer == true && running)
                {
                    off.Add("closes " + name);
                }
                else if (answer == true)
                {
                    keptClosed.Add(name);
                }
            }

            if (projectorOff == true)
            {
                off.Add("turns the projector off");
            }
            else if (projectorOff == false)
            {
                left.Add("the projector");
            }

            App(gsproClose, gsproKeepOffCase, gsproRunning, "GSPro");
            App(jalleliaClose, jalleliaKeepOffCase, jalleliaRunning, "Jallelia");

            var keeping = keptClosed.Count == 0 ? "" : "keeps " + Join(keptClosed) + " closed";

            var says = off.Count == 0 && keeping.Length == 0
                ? ""
                : keeping.Length > 0
                    ? off.Count == 0
                        ? "It " + keeping + "."
                        : $"It {Join(off)}{(off.Count > 1 ? "," : "")} and {keeping}."
                    : "It " + Join(off) + ".";

            var leaves = left.Count == 0 ? "" : $"It leaves {Join(left)} as {(left.Count == 1 ? "it is" : "they are")}.";
            // What the lock still will not do with the apps off the allow-list (T6461).
            var keepOff = AppWindowRules.KeepOffNote(gsproKeepOffCase, jalleliaKeepOffCase);

            return string.Join(" ", new[] { says, leaves, keepOff }.Where(part => part.Length > 0));
        }

        static string Join(IReadOnlyList<string> parts)
            => parts.Count switch
            {
                1 => parts[0],
                2 => parts[0] + " and " + parts[1],
                _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1],
            };

        /// <summary>
        /// The button that carries this choice, so the page and its tests read the same words. A lock keeps
        /// its booking and so has nothing to end, and ending it wins wherever ending was asked for.
        /// </summary>
        public static string Button(bool lockAgain, bool endNow, BayHolder holder, DateTime? endUtc, DateTime nowUtc, TimeSpan localOffset)
            => lockAgain
                ? "Lock bay"
                : !endNow && endUtc is { } end
                    ? "Close the bay until " + EndText(end, nowUtc, localOffset)
                    : !endNow
                        ? "Close the bay until the next booking"
                        : EndHead(holder);
    }
}
