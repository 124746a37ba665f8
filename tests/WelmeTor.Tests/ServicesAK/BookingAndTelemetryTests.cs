using System.Text.Json;
using WelmeTor.Services;

namespace WelmeTor.Tests.ServicesAK;

public class BookingAndTelemetryTests
{
    static readonly DateTime Now = new(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Ended_booking_is_parsed_and_judged_on_the_positional_records()
    {
        using var doc = JsonDocument.Parse("""{"ended_booking":{"id":77,"booking_id":12,"ended_at":"2026-01-10T11:55:00Z"}}""");
        var info = EndedBookingRules.Parse(doc.RootElement);
        Assert.Equal(new EndedBookingInfo("77", 12, Now.AddMinutes(-5)), info);
        using var bad = JsonDocument.Parse("""{"ended_booking":{"id":"","booking_id":12}}""");
        Assert.Null(EndedBookingRules.Parse(bad.RootElement));

        var held = new BayEndedBooking(12, "77", Now.AddMinutes(30), Acknowledged: false);
        var (state, shown) = EndedBookingRules.Judge(held, currentBookingId: 12, info, Now, Now);
        Assert.True(state!.Acknowledged);
        Assert.True(shown);
        Assert.Null(EndedBookingRules.Judge(state, 12, null, Now, Now).state);
        Assert.Null(EndedBookingRules.Judge(held, 12, info, Now.AddMinutes(30), Now).state);
    }

    [Fact]
    public void Relay_reply_rules_latch_reconnect_and_fail_on_a_challenge_page()
    {
        Assert.Equal(new BookingSyncRelayRules.Step(BookingSyncRelayRules.Action.PostResult, null, true, true),
            BookingSyncRelayRules.AfterReply(401, isJson: true, stopOnError: true));
        Assert.Equal(new BookingSyncRelayRules.Step(BookingSyncRelayRules.Action.Fail, "challenge", true, true),
            BookingSyncRelayRules.AfterReply(200, isJson: false, stopOnError: false));
        Assert.True(BookingSyncRelayRules.AfterReply(500, true, stopOnError: true).Stop);
        Assert.False(BookingSyncRelayRules.AfterReply(500, true, stopOnError: false).Stop);
    }

    [Fact]
    public void Sync_slots_follow_the_advertised_minutes_with_jitter()
    {
        var at = new DateTime(2026, 1, 10, 12, 20, 0, DateTimeKind.Utc);
        Assert.Equal(at.AddMinutes(10).AddSeconds(7), BookingSyncSchedule.NextPollUtc([0, 30, 75, 30], 7, at));
        Assert.Equal(new DateTime(2026, 1, 10, 13, 0, 7, DateTimeKind.Utc), BookingSyncSchedule.NextPollUtc([0], 7, at));
        Assert.Null(BookingSyncSchedule.NextPollUtc([], 7, at));
        Assert.InRange(BookingSyncSchedule.JitterSecondsFor("bay-1"), 0, BookingSyncSchedule.MaxJitterSeconds - 1);
    }

    static byte[] CoreRecord(byte flags, byte efficiencyClass, ulong mask)
    {
        var record = new byte[48];
        BitConverter.GetBytes(0).CopyTo(record, 0);
        BitConverter.GetBytes(record.Length).CopyTo(record, 4);
        record[8] = flags;
        record[9] = efficiencyClass;
        BitConverter.GetBytes((ushort)1).CopyTo(record, 30);
        BitConverter.GetBytes(mask).CopyTo(record, 32);
        return record;
    }

    [Fact]
    public void Cpu_layout_counts_cores_threads_and_hybrid_classes()
    {
        var hybrid = CoreRecord(1, 1, 0b11).Concat(CoreRecord(1, 1, 0b1100)).Concat(CoreRecord(0, 0, 0b10000)).ToArray();
        Assert.Equal(new CpuLayout(3, 5, true, true, 2, 1), CpuTopology.Parse(hybrid));
        Assert.Equal(new CpuLayout(1, 1, false, false, null, null), CpuTopology.Parse(CoreRecord(0, 0, 1)));
        Assert.Null(CpuTopology.Parse([]));
    }

    [Fact]
    public void Ticket_and_render_ids_are_read_from_either_answer_shape()
    {
        Assert.Equal("t-1", SupportTicketService.TicketIdOf("""{"ticket":{"id":"t-1"}}"""));
        Assert.Equal("42", SupportTicketService.TicketIdOf("""{"id":42}"""));
        Assert.Null(SupportTicketService.TicketIdOf("<html>"));
        Assert.Equal("9", CourseRenderCoordinator.RenderIdOf("""{"render":{"id":9}}"""));
        Assert.Null(CourseRenderCoordinator.RenderIdOf("""{"status":"refused"}"""));
    }
}
