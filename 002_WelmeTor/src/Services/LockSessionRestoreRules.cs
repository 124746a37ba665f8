/*
 * Decides which parts of a bay's saved unlock state survive a restart, given the saved
 * LockSessionRecord, the booking delivered now, the delivered manual-PIN expiry and the current
 * time. Resolve judges each piece on its own: the booking memo and its PIN, the grant, the
 * "through the next booking" marker, the re-lock grace deadline and the dismissed-hold stamp. Each
 * keep or drop adds a readable note, and all results go into one new LockSessionRestore.
 * TransitionNote words the drop reasons for grants that lost their booking. No file, clock or feed
 * is touched here.
 */
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// The pure survival rules for the bay's unlock state: given what the last
/// session saved and what the live feed delivers NOW, what survives.
/// </summary>
public static class LockSessionRestoreRules
{
    /// <summary>
    /// Largest gap between the saved grant expiry and the delivered manual-PIN expiry that still
    /// counts as the same PIN. For example, 10:00:00.4 against 10:00:00.0 is kept, but 10:00:02
    /// against 10:00:00 is dropped.
    /// </summary>
    static readonly TimeSpan ExpiryTolerance = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Pure decision: every input is passed in, including nowUtc, so the same inputs always give
    /// the same restore and notes.
    /// </summary>
    public static LockSessionRestore Resolve(
        LockSessionRecord saved,
        BookingInfo? delivered,
        DateTime? manualPinExpiresUtc,
        DateTime nowUtc,
        int unlockBeforeMinutes = 0)
    {
        // Notes are collected in decision order and returned as part of the restore.
        var notes = new List<string>();

        // A booking is active from its start; for the unlock rules it counts
        // from unlockBeforeMinutes ahead of the start.
        var active = delivered is not null && nowUtc >= delivered.StartAt ? delivered : null;

        // Grant rules use this early window, while re-lock grace uses the strict active booking.
        // With a start at 10:00, unlockBeforeMinutes 15 and now 09:50, booking is set but active
        // is null. A negative minute count is clamped to 0.
        BookingInfo? booking = delivered is not null
            && nowUtc >= delivered.StartAt.AddMinutes(-Math.Max(0, unlockBeforeMinutes))
                ? delivered
                : null;

        // Tombstone: an unlock memo is a same-booking fact.
        int? memo = null;
        string? pin = null;
        // The memo is only considered when the record names the booking it was taken under.
        if (saved.MemoBookingId is { } memoId)
        {
            // Any memo is dropped when no booking is delivered, even one whose time has not
            // started.
            if (delivered is null)
            {
                notes.Add($"unlock memo for booking {memoId} dropped: no booking delivered");
            }
            else if (delivered.Id != memoId && delivered.ContinuesBookingId != memoId)
            {
                notes.Add($"unlock memo for booking {memoId} dropped: booking {delivered.Id} is current");
            }
            else
            {
                // A carried memo (matched through ContinuesBookingId) skips the PIN check; only a
                // same-id match must show an unchanged code.
                bool carried = delivered.Id != memoId;
                // A missing PIN hashes as the empty string, so a booking saved and delivered
                // without a code still matches.
                var pinHash = LockSessionRecord.HashPin(delivered.BookingPin ?? "");
                if (carried || pinHash == saved.MemoPinHash)
                {
                    memo = delivered.Id;
                    pin = delivered.BookingPin;
                    notes.Add(carried
                        ? $"unlock memo carried from booking {memoId} to its continuation {delivered.Id}"
                        : $"unlock memo restored for booking {delivered.Id}");
                }
                else if (saved.MemoPinHash == LockSessionRecord.HashPin(""))
                {
                    // PIN-less sibling: a declined pad mints its code AFTER the write.
                    memo = delivered.Id;
                    // The saved memo had no code but the booking now has one, so the memo is kept
                    // while the restored PIN stays null.
                    pin = null;
                    notes.Add($"unlock memo restored for booking {delivered.Id} (code minted while the app was down, adopted)");
                }
                else
                {
                    notes.Add($"unlock memo for booking {delivered.Id} dropped: its code changed while the app was down");
                }
            }
        }

        bool grant = false;
        bool grantYields = false;
        DateTime? timedUntil = null;
        string? kind = null;
        // The marker is passed through unchanged whatever happens to the grant; it only changes
        // the note wording and keeps its action id alive.
        string? during = saved.AdmitNextBookingBy;

        if (saved.Grant)
        {
            DateTime? expiry = null;
            if (saved.GrantExpiresAt is not null)
            {
                // An unreadable expiry leaves expiry null, so the gate below drops the whole
                // grant.
                expiry = CrashReportRules.ParseIsoUtc(saved.GrantExpiresAt);
                if (expiry is null) notes.Add("grant dropped: unreadable expiry");
            }

            // True when both are null. For example, a saved ActiveBookingId of 7 with no booking
            // in the window gives sameBooking false but underNoBooking true.
            var sameBooking = booking?.Id == saved.ActiveBookingId;
            var underNoBooking = booking is null || booking.Id == saved.ActiveBookingId;
            var isStaffChoice = saved.GrantKind == "staff_choice";

            // Grants pass only with no stored expiry or one that parsed.
            if (saved.GrantExpiresAt is null || expiry is not null)
            {
                // Only a timed staff_choice grant is handled here; an untimed one falls to the
                // staff-unlock branch below.
                if (isStaffChoice && expiry is { } t)
                {
                    var until = t;
                    if (nowUtc >= until)
                    {
                        notes.Add($"timed staff unlock dropped: its end {until:HH:mm:ss}Z passed while the app was down");
                    }
                    else if (saved.GrantYields && !underNoBooking)
                    {
                        // A yielding grant is dropped once a different booking is in the window; a
                        // non-yielding one holds through it.
                        notes.Add(TransitionNote("timed staff unlock (yields to a booking)", saved.ActiveBookingId, booking));
                    }
                    else
                    {
                        timedUntil = until;
                        kind = saved.GrantKind;
                        grantYields = saved.GrantYields;
                        grant = true;
                        notes.Add($"timed staff unlock restored, holds until {until:HH:mm:ss}Z" +
                                  (saved.GrantYields ? " or the next booking" : ", through any booking"));
                    }
                }
                else if (saved.GrantKind == "manual_pin")
                {
                    // Checks run in order: the manual PIN is still delivered, it is the same PIN
                    // (a stored expiry within tolerance), it has not expired, and the booking is
                    // unchanged. A missing stored expiry skips the identity check.
                    if (manualPinExpiresUtc is not { } piece)
                    {
                        notes.Add("manual-PIN unlock dropped: the manual PIN is no longer delivered");
                    }
                    else if (expiry is { } stored && (stored - piece).Duration() > ExpiryTolerance)
                    {
                        notes.Add("manual-PIN unlock dropped: a different manual PIN is delivered now");
                    }
                    else if (nowUtc >= piece)
                    {
                        notes.Add("manual-PIN unlock dropped: the manual PIN expired while the app was down");
                    }
                    else if (!sameBooking)
                    {
                        notes.Add(TransitionNote("manual-PIN unlock", saved.ActiveBookingId, booking));
                    }
                    else
                    {
                        // The restored end is the delivered PIN's expiry, not the stored one.
                        timedUntil = piece;
                        kind = saved.GrantKind;
                        grant = true;
                        notes.Add($"manual-PIN unlock restored, holds until {piece:HH:mm:ss}Z");
                    }
                }
                else if (isStaffChoice ? underNoBooking : sameBooking)
                {
                    // An untimed staff_choice survives under no booking or the same booking; any
                    // other kind needs the same booking.
                    kind = saved.GrantKind;
                    grant = true;
                    notes.Add(booking is null
                        ? "staff unlock restored, holds until the next booking"
                        : $"staff unlock restored, outliving booking {booking.Id} until the next booking");
                }
                else
                {
                    notes.Add(TransitionNote("staff unlock", saved.ActiveBookingId, booking));
                }
            }
        }

        if (during is not null)
        {
            notes.Add(grant
                ? $"\"through the next booking\" still armed ({during})"
                : $"\"through the next booking\" still armed ({during}): the booking that ended the unlock is admitted");
        }

        DateTime? relockGrace = null;
        if (saved.RelockGraceUntil is not null)
        {
            // Grace is dropped only by a booking that has actually started, not one still inside
            // the unlock-ahead window.
            var deadline = CrashReportRules.ParseIsoUtc(saved.RelockGraceUntil);
            if (deadline is null) notes.Add("re-lock grace dropped: unreadable deadline");
            else if (active is not null) notes.Add($"re-lock grace dropped: booking {active.Id} is active");
            else if (nowUtc >= deadline) notes.Add($"re-lock grace dropped: its deadline {deadline:HH:mm:ss}Z passed while the app was down");
            else { relockGrace = deadline; notes.Add($"re-lock grace restored, holds until {deadline:HH:mm:ss}Z"); }
        }

        // The hold-dismissal mark survives as an IDENTITY, not a deadline: the
        // hold's own stamp is the comparison key.
        DateTime? dismissedStamp = null;
        // No expiry applies here; the stamp is kept as it is, and an unreadable one gives null.
        if (saved.DismissedHoldUpdatedAt is not null)
        {
            dismissedStamp = CrashReportRules.ParseIsoUtc(saved.DismissedHoldUpdatedAt);
            notes.Add(dismissedStamp is { } stamp
                ? $"a remote hold (issued {stamp:HH:mm:ss}Z) was dismissed by staff: stays dismissed if that hold is still delivered"
                : "dismissed remote hold dropped: unreadable identity");
        }

        // UseOptions come back only with a surviving grant.
        return new LockSessionRestore(
            memo,
            pin,
            grant,
            timedUntil,
            kind,
            during,
            relockGrace,
            grant ? saved.UseOptions : null,
            notes,
            dismissedStamp,
            grantYields,
            // The baton's identity only survives with the grant it rides.
            during is null ? null : saved.AdmitNextBookingActionId);
    }

    /// <summary>
    /// There are three wordings: a new booking replaced the one the grant was taken under; a
    /// booking arrived over a grant taken with none; or the grant's booking ended with nothing
    /// delivered.
    /// </summary>
    private static string TransitionNote(string what, int? takenUnder, BookingInfo? active)
        => active is not null
            ? (takenUnder is not null
                ? $"{what} dropped: booking {takenUnder} it was taken under gave way to booking {active.Id}"
                : $"{what} dropped: booking {active.Id} has taken the bay")
            : $"{what} dropped: booking {takenUnder} it was taken under has ended";
}
