/*
 * Tests the pure rules behind the staff cards and the lock screen. All times are fixed UTC
 * instants with a zero offset, so every result can be checked exactly. The tests cover reading
 * typed end times and minutes, choosing and describing stand-down options, deciding from sample
 * points whether staff controls are covered, searching the settings JSON and wording the unlock
 * choices.
 */
using System.Text.Json;
using WelmeTor.Services;

namespace WelmeTor.Tests.Controls;

/// <summary>The rules and text builders the staff cards and the lock screen show.</summary>
public class ScreenRulesTests
{
    [Fact]
    public void A_typed_end_time_that_cannot_be_read_is_refused_and_has_no_end()
    {
        var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        // Hour 25 cannot be read, so the pick has an error, no end time and no typed text.
        var junk = new SetTimePick(SetTimePick.EndTime, "2599");
        Assert.NotNull(junk.Error);
        Assert.Null(junk.EndUtc(now, TimeSpan.Zero));
        Assert.Null(junk.TypedEndTime);

        // "1830" reads as 18:30, which falls later on the same day as the 12:00 now, so the end
        // lands on 1 March.
        var good = new SetTimePick(SetTimePick.EndTime, "1830");
        Assert.Null(good.Error);
        Assert.Equal("18:30", good.TypedEndTime);
        Assert.Equal(new DateTime(2026, 3, 1, 18, 30, 0, DateTimeKind.Utc), good.EndUtc(now, TimeSpan.Zero));

        Assert.Equal(45, new SetTimePick(SetTimePick.Minutes, "45").TypedMinutes);
        // Zero minutes is refused as an error.
        Assert.NotNull(new SetTimePick(SetTimePick.Minutes, "0").Error);
    }

    [Fact]
    public void Stand_down_card_offers_only_what_the_bay_has_and_says_what_leaving_out_costs()
    {
        // The five flags say what the bay has. With none of them only Recording and
        // SimulatorStatus are offered, and with all of them seven rows are offered.
        var bare = new StandDownPageRules.Offer(false, false, false, false, false);
        Assert.Equal([StandDownKey.Recording, StandDownKey.SimulatorStatus],
            StandDownPageRules.Rows(bare).Select(r => r.Key));
        var full = new StandDownPageRules.Offer(true, true, true, true, true);
        Assert.Equal(7, StandDownPageRules.Rows(full).Count);

        // This selection holds only the projector. It stands something down only where the
        // projector is offered, and it has no consequence text.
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
        // Lengths[0] ends at the end of the current day, and EndText words that end as "the end of
        // today".
        var endOfToday = StandDownPageRules.EndUtc(StandDownPageRules.Lengths[0], now, TimeSpan.Zero);
        Assert.Equal("the end of today", StandDownPageRules.EndText(endOfToday, now, TimeSpan.Zero));
        // 20 hours after 12:00 is 08:00 the next day, so the end reads as tomorrow. Three days
        // ahead it is given as a date with its month.
        Assert.EndsWith("tomorrow", StandDownPageRules.EndText(now.AddHours(20), now, TimeSpan.Zero));
        Assert.Contains("Mar", StandDownPageRules.EndText(now.AddDays(3), now, TimeSpan.Zero));
    }

    [Fact]
    public void Staff_controls_are_covered_when_most_sample_points_lie_under_a_solid_window()
    {
        // A 100 by 100 area gives nine sample points, each kept at least one unit inside the left
        // and right edges.
        var points = StaffCoverRules.SamplePoints(0, 0, 100, 100);
        Assert.Equal(9, points.Count);
        Assert.All(points, p => Assert.InRange(p.X, 1, 99));

        // The window covers the top 70 units. It covers the controls while solid, but the same
        // rectangle marked click-through covers nothing.
        var solid = new StaffCoverWindow("game", "Unity", 0, 0, 100, 70, false);
        var clickThrough = solid with { ClickThrough = true };
        Assert.True(StaffCoverRules.LooksCovered(points, [solid]));
        Assert.False(StaffCoverRules.LooksCovered(points, [clickThrough]));
        // With nine points the second argument 4 counts as covered and 5 does not. Zero points
        // never count as covered.
        Assert.True(StaffCoverRules.IsCovered(9, 4));
        Assert.False(StaffCoverRules.IsCovered(9, 5));
        Assert.False(StaffCoverRules.IsCovered(0, 0));
    }

    [Fact]
    public void Portal_settings_search_shows_the_matching_branches_in_context_and_the_whole_file_otherwise()
    {
        using var doc = JsonDocument.Parse("""{"Projector":{"Host":"bay-proj","Port":4352},"Video":{"Enabled":true},"Cams":[{"Url":"x"}],"Names":["proj","x"]}""");
        // The query is given with spaces around it and still finds three matches in keys and
        // values.
        var context = ConfigSearch.Render(doc.RootElement, " proj ", inContext: true);
        Assert.Equal(3, context.Matches);
        var paths = context.Lines.Select(l => l.Path).ToList();
        Assert.Contains("Projector.Port", paths);   // a matching key shows its whole branch
        Assert.Contains("Names", paths);
        Assert.DoesNotContain("Video.Enabled", paths);
        // A "More" span stands for array items left out of the context view, here two of them.
        Assert.Contains(context.Lines, l => l.Spans.Any(s => s.Kind == ConfigSpanKind.More && s.Text.Contains("2 more")));

        // The whole-file view lists every line, including Cams[0].Url, and leaves nothing
        // collapsed. A query with no match still returns no lines.
        var whole = ConfigSearch.Render(doc.RootElement, "proj", inContext: false);
        Assert.Equal(3, whole.Matches);
        Assert.Contains("Cams[0].Url", whole.Lines.Select(l => l.Path));
        Assert.DoesNotContain(whole.Lines, l => l.Spans.Any(s => s.Kind == ConfigSpanKind.More));
        Assert.Empty(ConfigSearch.Render(doc.RootElement, "zzz", inContext: false).Lines);
    }

    [Fact]
    public void Unlock_card_text_says_whether_the_next_booking_takes_the_bay_first()
    {
        var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        // The booking starts one hour ahead and ends two hours ahead. Its third time, 55 minutes
        // ahead, is what NextBooked measures from.
        var next = new StaffUnlockBookingFact(now.AddHours(1), now.AddHours(2), now.AddMinutes(55), false);
        var facts = new StaffUnlockPageFacts(ProjectorReading.None, false, false, null, next);
        // An end after the booking starts says the booking takes the bay first. An end before it
        // says no booking starts before then. Passing false for the second argument says the
        // choice does not end the booking.
        Assert.Contains("takes the bay first", UnlockChoiceText.SetTime(now.AddHours(3), true, facts, now, TimeSpan.Zero));
        Assert.Contains("no booking starts before then", UnlockChoiceText.SetTime(now.AddMinutes(30), true, facts, now, TimeSpan.Zero));
        Assert.Contains("does not end it", UnlockChoiceText.SetTime(now.AddHours(3), false, facts, now, TimeSpan.Zero));
        Assert.Contains("55 minutes ahead", UnlockChoiceText.NextBooked(next, false, now, TimeSpan.Zero));
        Assert.Contains("stays locked until", UnlockChoiceText.NextBooked(next, true, now, TimeSpan.Zero));
    }
}
