using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Tests.Services;

public class PinRulesTests
{
    private static readonly DateTime Now = new(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    private static CachedManagedPin Pin(int id, string permission, DateTime? expires = null) =>
        new(id, "Pin " + id, [permission], expires, Now, [(byte)id], [0]);

    [Fact]
    public void Managed_pin_decides_by_the_first_match_its_expiry_and_its_permissions()
    {
        var pins = new[] { Pin(1, "unlock"), Pin(2, "console", Now.AddMinutes(-1)), Pin(3, "stand_down") };
        PinAuthorization Try(int id, params PinPermission[] anyOf) =>
            ManagedPinRules.Authorize(pins, p => p.Id == id, anyOf, Now);

        Assert.Equal(PinOutcome.Granted, Try(1, PinPermission.Console, PinPermission.Unlock).Outcome);
        Assert.Equal(PinOutcome.Expired, Try(2, PinPermission.Console).Outcome);
        Assert.Equal(PinOutcome.Denied, Try(3, PinPermission.Unlock).Outcome);
        Assert.Equal(PinOutcome.NoMatch, Try(9, PinPermission.Unlock).Outcome);
        Assert.Throws<ArgumentException>(() => Try(1));
    }

    [Fact]
    public void Staff_action_refusal_names_every_permission_that_would_do()
    {
        Assert.Equal("This PIN can't unlock bays.", StaffActionRules.WhyNot(StaffAction.LockBay));
        Assert.Equal("This PIN can't open the console, install updates, unenroll this bay or exit WelmeTor.",
            StaffActionRules.WhyNot(StaffAction.OpenConsole));
        Assert.True(StaffActionRules.Allowed(StaffAction.GsproFront, null));
        Assert.False(StaffActionRules.Allowed(StaffAction.Exit, PinPrincipal.LegacyStaff));
        Assert.True(StaffActionRules.Allowed(StaffAction.Exit, PinPrincipal.LegacyAdmin));
    }

    [Fact]
    public void Staff_unlock_goes_on_to_staff_controls_only_for_a_pin_that_may_do_more_than_unlock()
    {
        Assert.False(StaffActionRules.OpensAfterUnlock(PinPrincipal.LegacyStaff));
        Assert.False(StaffActionRules.OpensAfterUnlock(null));
        Assert.True(StaffActionRules.OpensAfterUnlock(new CachedManagedPin(1, "Manager", ["unlock", "stand_down"], null, Now, [1], [0]).Principal));
    }

    [Fact]
    public void Attempts_are_throttled_after_repeated_failures_inside_the_window()
    {
        var throttle = new PinAttemptThrottle(3, TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(30));
        Assert.False(throttle.RegisterFailure(Now));
        Assert.False(throttle.RegisterFailure(Now.AddSeconds(10)));
        Assert.False(throttle.RegisterFailure(Now.AddSeconds(65))); // the first has left the window
        Assert.True(throttle.RegisterFailure(Now.AddSeconds(70)));
        Assert.Equal(30, throttle.RetryInSeconds(Now.AddSeconds(70)));
        Assert.Equal(0, throttle.RetryInSeconds(Now.AddSeconds(120)));
    }

    [Fact]
    public void Staff_door_opens_the_console_without_a_pin_only_on_an_unenrolled_bay()
    {
        Assert.Equal(StaffDoorVerdict.OpenConsoleDirectly, StaffDoorRules.Decide(false, false, enrolled: false, anyPin: false, false));
        Assert.Equal(StaffDoorVerdict.NoPin, StaffDoorRules.Decide(false, false, enrolled: true, anyPin: false, false));
        Assert.Equal(StaffDoorVerdict.PromptForPin, StaffDoorRules.Decide(false, false, enrolled: false, anyPin: true, false));
        Assert.Equal(StaffDoorVerdict.Ignore, StaffDoorRules.Decide(lockStands: true, false, enrolled: false, anyPin: false, false));
    }

    [Fact]
    public void Guest_door_takes_each_booking_pin_until_its_own_booking_ends()
    {
        var booking = new BookingInfo(1, Now.AddHours(-1), Now.AddMinutes(10), "active", "1234", null, [],
            Overlapping: [new OverlappingBooking(2, "5678", Now, Now.AddHours(1), "booking", "B", 2),
                new OverlappingBooking(1, "9999", Now, Now.AddHours(1), "booking", "again", 1),
                new OverlappingBooking(3, "", Now, Now.AddHours(1), "booking", "no pin", 1)]);
        var candidates = OverlappingBookingRules.Candidates(booking);

        Assert.Equal(new[] { 1, 2 }, candidates.Select(c => c.BookingId));
        Assert.Equal(1, OverlappingBookingRules.Match(candidates, "1234", Now));
        Assert.Equal(2, OverlappingBookingRules.Match(candidates, "5678", Now.AddMinutes(30)));
        Assert.Null(OverlappingBookingRules.Match(candidates, "1234", Now.AddMinutes(30)));
        Assert.Null(OverlappingBookingRules.Match(candidates, "", Now));
    }
}
