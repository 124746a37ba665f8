using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Tests.Lock;

// The rules MainWindow's bay lock rests on: the unlock state saved across a restart, the let-ins
// delivered with a booking, the held booking's take-over and the bay's own unlock ids.
public class LockSessionRulesTests
{
    private static readonly DateTime Now = new(2026, 12, 18, 12, 0, 0, DateTimeKind.Utc);

    private static BookingInfo Booking(int id, string? pin = "1234", int startMinutes = -10) =>
        new(id, Now.AddMinutes(startMinutes), Now.AddMinutes(60), "confirmed", pin, null, []);

    private static LockSessionRecord Saved(int? activeBooking = null, int? memo = null, string? memoPin = null,
        bool grant = false, DateTime? grantEnd = null, string? kind = null, bool yields = false, string? admitBy = null) =>
        new(WireTime.Iso(Now.AddMinutes(-5)), activeBooking, memo, memo is null ? null : LockSessionRecord.HashPin(memoPin ?? ""),
            grant, grantEnd is { } end ? WireTime.Iso(end) : null, kind, admitBy, null, null, null, yields);

    [Fact]
    public void Restart_restores_a_booking_memo_only_for_the_same_booking_and_code()
    {
        var kept = LockSessionRestoreRules.Resolve(Saved(7, memo: 7, memoPin: "1234"), Booking(7), null, Now);
        var codeChanged = LockSessionRestoreRules.Resolve(Saved(7, memo: 7, memoPin: "1234"), Booking(7, "9999"), null, Now);
        var otherBooking = LockSessionRestoreRules.Resolve(Saved(7, memo: 7, memoPin: "1234"), Booking(8), null, Now);

        Assert.Equal((7, "1234"), (kept.MemoBookingId, kept.MemoPin));
        Assert.Null(codeChanged.MemoBookingId);
        Assert.Null(otherBooking.MemoBookingId);
    }

    [Fact]
    public void Restart_keeps_a_timed_staff_unlock_until_its_end_and_drops_a_yielding_one_a_booking_took()
    {
        var standing = LockSessionRestoreRules.Resolve(
            Saved(grant: true, grantEnd: Now.AddMinutes(20), kind: LockSessionRecord.KindStaffChoice), null, null, Now);
        var lapsed = LockSessionRestoreRules.Resolve(
            Saved(grant: true, grantEnd: Now.AddMinutes(-1), kind: LockSessionRecord.KindStaffChoice), null, null, Now);
        var yielded = LockSessionRestoreRules.Resolve(
            Saved(grant: true, grantEnd: Now.AddMinutes(20), kind: LockSessionRecord.KindStaffChoice, yields: true), Booking(9), null, Now);

        Assert.True(standing.Grant);
        Assert.Equal(Now.AddMinutes(20), standing.GrantExpiresUtc);
        Assert.False(lapsed.Grant);
        Assert.False(yielded.Grant);
    }

    [Fact]
    public void Restart_keeps_a_manual_pin_unlock_only_while_that_manual_pin_is_delivered()
    {
        var saved = Saved(grant: true, grantEnd: Now.AddMinutes(30), kind: LockSessionRecord.KindManualPin, admitBy: "staff_pin");

        var same = LockSessionRestoreRules.Resolve(saved, null, Now.AddMinutes(30), Now);
        var gone = LockSessionRestoreRules.Resolve(saved, null, null, Now);
        var other = LockSessionRestoreRules.Resolve(saved, null, Now.AddMinutes(90), Now);

        Assert.True(same.Grant);
        Assert.Equal("staff_pin", same.AdmitNextBookingBy);
        Assert.False(gone.Grant);
        Assert.False(other.Grant);
    }

    [Fact]
    public void Restart_keeps_a_staff_unlock_past_its_booking_but_not_a_grant_bound_to_that_booking()
    {
        var staff = LockSessionRestoreRules.Resolve(Saved(7, grant: true, kind: LockSessionRecord.KindStaffChoice), null, null, Now);
        var bound = LockSessionRestoreRules.Resolve(Saved(7, grant: true), null, null, Now);

        Assert.True(staff.Grant);
        Assert.False(bound.Grant);
    }

    [Fact]
    public void A_delivered_let_in_is_taken_once_for_its_booking_after_its_time_and_not_under_a_hold()
    {
        var letIn = new DeliveredLetIn(7, "let-1", Now.AddMinutes(-1), "now");

        Assert.Equal(WindowModelRules.LetInVerdict.LetIn, WindowModelRules.Judge(letIn, [], 7, false, false, Now));
        Assert.Equal(WindowModelRules.LetInVerdict.Nothing, WindowModelRules.Judge(letIn, ["let-1"], 7, false, false, Now));
        Assert.Equal(WindowModelRules.LetInVerdict.Nothing, WindowModelRules.Judge(letIn, [], 7, true, false, Now));
        Assert.Equal(WindowModelRules.LetInVerdict.Wait, WindowModelRules.Judge(letIn, [], 8, false, false, Now));
        Assert.Equal(WindowModelRules.LetInVerdict.Wait, WindowModelRules.Judge(letIn, [], 7, false, true, Now));
        Assert.Equal(WindowModelRules.LetInVerdict.Wait, WindowModelRules.Judge(letIn, [], 7, false, false, Now.AddMinutes(-2)));
        Assert.True(WindowModelRules.IsWithdrawn("let-1", new HashSet<string> { "let-1" }));
    }

    [Fact]
    public void A_held_booking_takes_the_bay_only_behind_the_entry_standing_here()
    {
        var held = new HeldBookingInfo(Booking(7), Now.AddMinutes(-1), "entry-1", null);

        Assert.True(EndedBookingRules.TakesBayNow(held, Now, null, "entry-1"));
        Assert.False(EndedBookingRules.TakesBayNow(held, Now, null, "entry-2"));
        Assert.False(EndedBookingRules.TakesBayNow(held, Now, 5, "entry-1"));
        Assert.False(EndedBookingRules.TakesBayNow(held, Now.AddMinutes(-2), null, "entry-1"));
    }

    [Fact]
    public void The_bays_own_unlock_ids_tell_an_echo_from_a_stale_delivery()
    {
        var ids = BayUnlockIdRules.Open(new BayUnlockIds(), "u1");
        ids = BayUnlockIdRules.Open(ids, "u2");

        Assert.Equal(DeliveredUnlock.Echo, BayUnlockIdRules.Judge("u2", ids));
        Assert.Equal(DeliveredUnlock.Stale, BayUnlockIdRules.Judge("u1", ids));
        Assert.Equal(DeliveredUnlock.Portal, BayUnlockIdRules.Judge("p9", ids));
        Assert.False(BayUnlockIdRules.EndedByWeb(ids));
        Assert.True(BayUnlockIdRules.EndedByWeb(BayUnlockIdRules.MarkEchoed(ids)));
        Assert.Equal(DeliveredUnlock.Stale, BayUnlockIdRules.Judge("u2", BayUnlockIdRules.End(ids)));
    }
}
