/*
 * Tests the parsing and judging of ended bookings, the relay reply steps, the booking-sync poll
 * schedule, and the CPU topology parser. It also covers three HTTP clients exercised against
 * LocalHttp: crash-report tickets, render uploads and thumbnail work orders. In the HTTP tests the
 * handler records each request's path and answers from a queue or by path, so the assertions check
 * both the replies and the order of calls.
 */
using System.Text.Json;
using WelmeTor.Services;

namespace WelmeTor.Tests.Services;

public class BookingAndTelemetryTests
{
    static readonly DateTime Now = new(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Ended_booking_is_parsed_and_judged_on_the_positional_records()
    {
        // ended_at 11:55 is Now minus 5 minutes, and the numeric id 77 is read as the string "77".
        using var doc = JsonDocument.Parse("""{"ended_booking":{"id":77,"booking_id":12,"ended_at":"2026-01-10T11:55:00Z"}}""");
        var info = EndedBookingRules.Parse(doc.RootElement);
        Assert.Equal(new EndedBookingInfo("77", 12, Now.AddMinutes(-5)), info);
        // An empty id rejects the record.
        using var bad = JsonDocument.Parse("""{"ended_booking":{"id":"","booking_id":12}}""");
        Assert.Null(EndedBookingRules.Parse(bad.RootElement));

        // The held state is due to end at Now+30 and has not been acknowledged.
        var held = new BayEndedBooking(12, "77", Now.AddMinutes(30), Acknowledged: false);
        // Judging it against the same booking and a matching record acknowledges it and marks it
        // shown.
        var (state, shown) = EndedBookingRules.Judge(held, currentBookingId: 12, info, Now, Now);
        Assert.True(state!.Acknowledged);
        Assert.True(shown);
        // With no record reported the state is cleared, and it is also cleared once the held end
        // time is reached.
        Assert.Null(EndedBookingRules.Judge(state, 12, null, Now, Now).state);
        Assert.Null(EndedBookingRules.Judge(held, 12, info, Now.AddMinutes(30), Now).state);
    }

    [Fact]
    public void Relay_reply_rules_latch_reconnect_and_fail_on_a_challenge_page()
    {
        // A 401 reply posts the result; a 200 non-JSON reply is treated as a challenge page and
        // fails with "challenge".
        Assert.Equal(new BookingSyncRelayRules.Step(BookingSyncRelayRules.Action.PostResult, null, true, true),
            BookingSyncRelayRules.AfterReply(401, isJson: true, stopOnError: true));
        Assert.Equal(new BookingSyncRelayRules.Step(BookingSyncRelayRules.Action.Fail, "challenge", true, true),
            BookingSyncRelayRules.AfterReply(200, isJson: false, stopOnError: false));
        // A 500 stops the loop only when stopOnError is set.
        Assert.True(BookingSyncRelayRules.AfterReply(500, true, stopOnError: true).Stop);
        Assert.False(BookingSyncRelayRules.AfterReply(500, true, stopOnError: false).Stop);
    }

    [Fact]
    public void Sync_slots_follow_the_advertised_minutes_with_jitter()
    {
        var at = new DateTime(2026, 1, 10, 12, 20, 0, DateTimeKind.Utc);
        // At 12:20 with advertised minutes 0, 30, 75 and 30, the next slot is 12:30, plus 7 s of
        // jitter.
        Assert.Equal(at.AddMinutes(10).AddSeconds(7), BookingSyncSchedule.NextPollUtc([0, 30, 75, 30], 7, at));
        // With only minute 0 the next slot rolls over to 13:00:07; with no minutes there is no
        // poll.
        Assert.Equal(new DateTime(2026, 1, 10, 13, 0, 7, DateTimeKind.Utc), BookingSyncSchedule.NextPollUtc([0], 7, at));
        Assert.Null(BookingSyncSchedule.NextPollUtc([], 7, at));
        // The jitter derived from a bay id always falls within 0 to MaxJitterSeconds-1.
        Assert.InRange(BookingSyncSchedule.JitterSecondsFor("bay-1"), 0, BookingSyncSchedule.MaxJitterSeconds - 1);
    }

    /// <summary>
    /// Builds one 48-byte record: an int 0 at offset 0, the record length at 4, flags at 8, the
    /// efficiency class at 9, a ushort 1 at 30, and a 64-bit mask at 32.
    /// </summary>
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
        // Three records with masks 0b11, 0b1100 and 0b10000 hold 2+2+1 = 5 set bits, giving 3
        // cores and 5 threads; two records share class 1 and one has class 0.
        var hybrid = CoreRecord(1, 1, 0b11).Concat(CoreRecord(1, 1, 0b1100)).Concat(CoreRecord(0, 0, 0b10000)).ToArray();
        Assert.Equal(new CpuLayout(3, 5, true, true, 2, 1), CpuTopology.Parse(hybrid));
        Assert.Equal(new CpuLayout(1, 1, false, false, null, null), CpuTopology.Parse(CoreRecord(0, 0, 1)));
        // Empty input yields null rather than an empty layout.
        Assert.Null(CpuTopology.Parse([]));
    }

    [Fact]
    public async Task Crash_report_is_filed_as_a_ticket_and_a_refusal_is_an_error()
    {
        var seen = new List<(string Path, string Body)>();
        // Replies are dequeued in order: a ticket, then a 500, then a 404 for the fail call.
        var answers = new Queue<(int, string)>([(200, """{"ticket":{"id":"t-1"}}"""), (500, "down"), (404, "")]);
        using var server = new LocalHttp((request, body) => { seen.Add((request.Url!.AbsolutePath, body)); return answers.Dequeue(); });
        var zip = Path.Combine(Path.GetTempPath(), "wt-crash-" + Guid.NewGuid().ToString("N") + ".zip");
        File.WriteAllText(zip, "zip-bytes");
        try
        {
            var tickets = new SupportTicketService(new SubscriptionService { ApiBaseUrl = server.BaseUrl });
            SupportTicketFileInput[] files = [new(Path.GetFileName(zip), "application/zip", zip)];
            // The multipart body is expected to carry the category "crash_report" and the zip's
            // text content.
            var sent = await tickets.SubmitAsync("crash", files, null, default, null, "crash_report");
            Assert.Equal(new SupportTicketResult(true, null, "t-1"), sent);
            Assert.Equal("/api/computer/support-tickets", seen[0].Path);
            Assert.Contains("crash_report", seen[0].Body);
            Assert.Contains("zip-bytes", seen[0].Body);

            var refused = await tickets.SubmitAsync("crash", files, null, default, null, "crash_report");
            Assert.False(refused.Success);
            // A refusal comes back as a failed result whose error starts "HTTP 500" rather than as
            // an exception.
            Assert.StartsWith("HTTP 500", refused.Error);
            // FailRequestAsync throws on the 404, and it is the third request the server sees.
            await Assert.ThrowsAsync<InvalidOperationException>(() => tickets.FailRequestAsync("r1", "no bundle"));
            Assert.Equal("/api/computer/support-captures/r1/fail", seen[2].Path);
        }
        finally
        {
            File.Delete(zip);
        }
    }

    [Fact]
    public async Task Finished_render_is_claimed_uploaded_file_by_file_and_completed_unless_refused()
    {
        var seen = new List<string>();
        // The first claim returns render 9; the second gets 409 "render_exists".
        var claims = new Queue<(int, string)>([(200, """{"render":{"id":9}}"""), (409, """{"error":"render_exists"}""")]);
        using var server = new LocalHttp((request, _) =>
        {
            seen.Add(request.HttpMethod + " " + request.Url!.AbsolutePath);
            return request.Url.AbsolutePath.EndsWith("/claim") ? claims.Dequeue() : (200, "{}");
        });
        var dir = Path.Combine(Path.GetTempPath(), "wt-render-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "webgl-viewer"));
        File.WriteAllText(Path.Combine(dir, "webgl-viewer", "config.json"), "{}");
        File.WriteAllText(Path.Combine(dir, "webgl-viewer", "holes.json"), "[]");
        try
        {
            var renders = new CourseRenderCoordinator(new SubscriptionService { ApiBaseUrl = server.BaseUrl });
            var course = new CourseRef("x-golf", "pebble");
            // The render id comes back as the string "9" after claim, one PUT per file and
            // complete.
            Assert.Equal("9", await renders.UploadRenderedCourseAsync(course, "3", dir, CancellationToken.None));
            Assert.Equal(["POST /api/course-renders/claim", "POST /api/course-renders/9/complete"], new[] { seen[0], seen[^1] });
            Assert.Equal(2, seen.Count(s => s.StartsWith("PUT /api/course-renders/9/files/webgl-viewer")));

            // A refused claim returns null.
            Assert.Null(await renders.UploadRenderedCourseAsync(course, "3", dir, CancellationToken.None));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task Thumbnail_order_downloads_the_assets_and_puts_one_thumbnail_per_hole_or_throws_on_a_missing_asset()
    {
        var seen = new List<string>();
        using var server = new LocalHttp((request, _) =>
        {
            seen.Add(request.HttpMethod + " " + request.Url!.AbsolutePath);
            // Paths under "/gone" answer 404, and every other path returns the text "asset".
            return request.Url.AbsolutePath.StartsWith("/gone") ? (404, "") : (200, "asset");
        });
        var renders = new CourseRenderCoordinator(new SubscriptionService { ApiBaseUrl = server.BaseUrl });
        var assets = new Dictionary<string, string>
        {
            ["terrain_height.bin.gz"] = server.BaseUrl + "/a/1", ["terrain_surface.webp"] = server.BaseUrl + "/a/2",
        };
        await renders.ThumbnailRenderForWorkOrderAsync("pebble", 9, assets, "{}",
            """[{"number":"1","par":"4"},{"number":"2","par":"3"}]""", CancellationToken.None);
        // Both assets are fetched before any upload, then one thumbnail is PUT per hole, with the
        // "/" in the file name URL-encoded as %2F.
        Assert.Equal(["GET /a/1", "GET /a/2", "PUT /api/course-renders/9/files/thumbnails%2Fhole-1.png",
            "PUT /api/course-renders/9/files/thumbnails%2Fhole-2.png"], seen);

        assets["holes.bin"] = server.BaseUrl + "/gone";
        await Assert.ThrowsAsync<InvalidOperationException>(() => renders.ThumbnailRenderForWorkOrderAsync(
            "pebble", 9, assets, "{}", """[{"number":"1"}]""", CancellationToken.None));
        // The second call adds three GETs (a/1, a/2, gone) to the earlier four requests, giving 7;
        // so no PUT is made after the failed download.
        Assert.Equal(7, seen.Count);
    }
}
