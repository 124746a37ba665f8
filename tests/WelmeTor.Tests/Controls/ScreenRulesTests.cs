using WelmeTor.Services;

namespace WelmeTor.Tests.Controls;

/// <summary>The rules and text builders the staff cards and the lock screen show.</summary>
public class ScreenRulesTests
{
    [Fact]
    public void A_typed_end_time_that_cannot_be_read_is_refused_and_has_no_end()
    {
        var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var junk = new SetTimePick(SetTimePick.EndTime, "2599");
        Assert.NotNull(junk.Error);
        Assert.Null(junk.EndUtc(now, TimeSpan.Zero));
        Assert.Null(junk.TypedEndTime);

        var good = new SetTimePick(SetTimePick.EndTime, "1830");
        Assert.Null(good.Error);
        Assert.Equal("18:30", good.TypedEndTime);
        Assert.Equal(new DateTime(2026, 3, 1, 18, 30, 0, DateTimeKind.Utc), good.EndUtc(now, TimeSpan.Zero));

        Assert.Equal(45, new SetTimePick(SetTimePick.Minutes, "45").TypedMinutes);
        Assert.NotNull(new SetTimePick(SetTimePick.Minutes, "0").Error);
    }

    [Fact]
    public void Stand_down_card_offers_only_what_the_bay_has_and_says_what_leaving_out_costs()
    {
        var bare = new StandDownPageRules.Offer(false, false, false, false, false);
        Assert.Equal([StandDownKey.Recording, StandDownKey.SimulatorStatus],
            StandDownPageRules.Rows(bare).Select(r => r.Key));
        var full = new StandDownPageRules.Offer(true, true, true, true, true);
        Assert.Equal(7, StandDownPageRules.Rows(full).Count);

        var none = StandDownPageRules.With(default, StandDownKey.Projector, true);
        Assert.False(StandDownPageRules.StandsAnythingDown(none, bare));   // the projector is not offered here
        Assert.True(StandDownPageRules.StandsAnythingDown(none, full));

        var recording = StandDownPageRules.With(default, StandDownKey.Recording, true);
        Assert.Contains("no video", StandDownPageRules.Consequence(recording));
        Assert.Null(StandDownPageRules.Consequence(none));
    }

    [Fact]
    public void Stand_down_end_reads_as_the_end_of_today_tomorrow_or_a_day()
    {
        var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var endOfToday = StandDownPageRules.EndUtc(StandDownPageRules.Lengths[0], now, TimeSpan.Zero);
        Assert.Equal("the end of today", StandDownPageRules.EndText(endOfToday, now, TimeSpan.Zero));
        Assert.EndsWith("tomorrow", StandDownPageRules.EndText(now.AddHours(20), now, TimeSpan.Zero));
        Assert.Contains("Mar", StandDownPageRules.EndText(now.AddDays(3), now, TimeSpan.Zero));
    }

    [Fact]
    public void Staff_controls_are_covered_when_most_sample_points_lie_under_a_solid_window()
    {
        var points = StaffCoverRules.SamplePoints(0, 0, 100, 100);
        Assert.Equal(9, points.Count);
        Assert.All(points, p => Assert.InRange(p.X, 1, 99));

        var solid = new StaffCoverWindow("game", "Unity", 0, 0, 100, 70, false);
        var clickThrough = solid with { ClickThrough = true };
        Assert.True(StaffCoverRules.LooksCovered(points, [solid]));
        Assert.False(StaffCoverRules.LooksCovered(points, [clickThrough]));
        Assert.True(StaffCoverRules.IsCovered(9, 4));
        Assert.False(StaffCoverRules.IsCovered(9, 5));
        Assert.False(StaffCoverRules.IsCovered(0, 0));
    }
}
