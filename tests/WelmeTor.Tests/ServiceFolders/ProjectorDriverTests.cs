/*
 * Tests the projector drivers against single-connection loopback servers that send a greeting,
 * read one command and answer it. The checks cover PJLink authentication and errors and the raw
 * TCP command set with its echoed query and blocked reply. Other tests use fixed inputs with no
 * sockets. They cover the automation planner, the attribution of power changes to a pending cause,
 * and the standing-answer rules, which resolve timed changes and follow a target across repeated
 * polls.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using WelmeTor.Services.Projector;

namespace WelmeTor.Tests.ServiceFolders;

public class ProjectorDriverTests
{
    /// <summary>One projector connection on this machine: sends the greeting, reads one command
    /// up to its terminator, answers it and hands back what it received.</summary>
    private static async Task<string> ServeOnceAsync(TcpListener listener, string? greeting, char terminator,
        Func<string, string> answer)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        if (greeting != null) await stream.WriteAsync(Encoding.ASCII.GetBytes(greeting));
        var buffer = new byte[128];
        var received = new StringBuilder();
        // A leading CR is ignored when looking for the terminator, so the terminator only counts
        // after some content. A read of zero bytes ends the loop once the client closes.
        while (received.ToString().TrimStart('\r').IndexOf(terminator) < 0)
        {
            var n = await stream.ReadAsync(buffer);
            if (n == 0) break;
            received.Append(Encoding.ASCII.GetString(buffer, 0, n));
        }
        await stream.WriteAsync(Encoding.ASCII.GetBytes(answer(received.ToString())));
        // The short delay keeps the socket open after the answer, so the driver can read it before
        // disposal closes the connection.
        await Task.Delay(200);
        return received.ToString();
    }

    private static (TcpListener Listener, int Port) Listen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return (listener, ((IPEndPoint)listener.LocalEndpoint).Port);
    }

    [Fact]
    public async Task Pjlink_answers_an_authenticated_projector_with_the_md5_of_seed_and_password()
    {
        var (listener, port) = Listen();
        using var _ = listener;
        // The expected digest is MD5 over the greeting seed followed by the password, in lowercase
        // hex, sent as a prefix of the first command.
        var expected = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes("498e4a67secret"))).ToLowerInvariant();
        var server = ServeOnceAsync(listener, "PJLINK 1 498e4a67\r", '\r',
            cmd => cmd == expected + "%1POWR ?\r" ? "%1POWR=3\r" : "PJLINK ERRA\r");

        var power = await new PjLinkProjectorDriver("127.0.0.1", port, "secret").QueryPowerAsync();

        // POWR=3 is PJLink's warm-up state, which maps to Warming.
        Assert.Equal(expected + "%1POWR ?\r", await server);
        Assert.Equal(ProjectorPowerState.Warming, power.State);
        Assert.Equal(ProjectorReachability.Ok, power.Health);
    }

    [Fact]
    public async Task Pjlink_reports_a_wrong_password_and_a_device_that_is_not_pjlink()
    {
        var (listener, port) = Listen();
        using var _ = listener;
        // ERRA after the command means the digest was rejected, and it surfaces as a
        // wrong-password exception.
        var server = ServeOnceAsync(listener, "PJLINK 1 00112233\r", '\r', _ => "PJLINK ERRA\r");
        var wrong = await Assert.ThrowsAsync<ProjectorDriverException>(
            () => new PjLinkProjectorDriver("127.0.0.1", port, "nope").ExecuteActionAsync("power_on"));
        Assert.Contains("wrong password", wrong.Message);
        await server;

        // The same listener serves the next connection. A greeting that is not PJLink makes the
        // power query throw.
        server = ServeOnceAsync(listener, "HTTP/1.1 400 Bad Request\r", '\r', _ => "");
        await Assert.ThrowsAsync<ProjectorDriverException>(
            () => new PjLinkProjectorDriver("127.0.0.1", port, "").QueryPowerAsync());
        await Assert.ThrowsAsync<ProjectorDriverException>(
            () => new PjLinkProjectorDriver("127.0.0.1", port, "").ExecuteActionAsync("input_dvd"));
    }

    [Fact]
    public async Task Pjlink_action_without_a_reply_is_not_reported_done()
    {
        var (listener, port) = Listen();
        using var _ = listener;
        // The greeting asks for no authentication, but the answer is empty, so the action must
        // throw instead of counting as done. The command still went out.
        var server = ServeOnceAsync(listener, "PJLINK 0\r", '\r', _ => "");
        await Assert.ThrowsAsync<ProjectorDriverException>(
            () => new PjLinkProjectorDriver("127.0.0.1", port, "").ExecuteActionAsync("power_on"));
        Assert.Equal("%1POWR 1\r", await server);
    }

    [Fact]
    public async Task Benq_raw_tcp_reads_power_and_refuses_a_blocked_command()
    {
        var (listener, port) = Listen();
        using var _ = listener;
        var driver = new RawTcpProjectorDriver("127.0.0.1", port, ProjectorCommandSets.Benq());

        // The answer echoes the query before the real reply, so the driver has to read past
        // "*pow=?#" to "*POW=ON#".
        var server = ServeOnceAsync(listener, null, '#', cmd => cmd.Contains("*pow=?#") ? "*pow=?#\r*POW=ON#\r" : "");
        var power = await driver.QueryPowerAsync();
        Assert.Contains("*pow=?#", await server);
        Assert.Equal(ProjectorPowerState.On, power.State);

        // A "*Block item#" reply makes the action throw.
        server = ServeOnceAsync(listener, null, '#', _ => "*Block item#\r");
        await Assert.ThrowsAsync<ProjectorDriverException>(() => driver.ExecuteActionAsync("power_off"));
        await server;
    }

    [Fact]
    public void Planner_and_cause_attribution_follow_the_power_rules()
    {
        var now = DateTime.UtcNow;
        // All other planner inputs stay fixed. In the calls below, attempts is compared against
        // the 3 that follows it.
        ProjectorPlanStep Plan(ProjectorDesire desire, ProjectorPowerState polled, int attempts, DateTime next) =>
            ProjectorAutomationPlanner.Plan(new ProjectorPlanInput(desire, polled, ProjectorReachability.Ok,
                DateTime.MinValue, attempts, 3, next, false, false, now));

        // With no desire the step is Skip. Reaching the desired state after one attempt is
        // Confirmed, and after two it is ConfirmedAfterRetry. Off with no attempts issues a
        // Command, a next time 5 s away skips, and 3 attempts abandons.
        Assert.Equal(ProjectorPlanStep.Skip, Plan(ProjectorDesire.None, ProjectorPowerState.Off, 0, now));
        Assert.Equal(ProjectorPlanStep.Confirmed, Plan(ProjectorDesire.On, ProjectorPowerState.On, 1, now));
        Assert.Equal(ProjectorPlanStep.ConfirmedAfterRetry, Plan(ProjectorDesire.On, ProjectorPowerState.On, 2, now));
        Assert.Equal(ProjectorPlanStep.Command, Plan(ProjectorDesire.On, ProjectorPowerState.Off, 0, now));
        Assert.Equal(ProjectorPlanStep.Skip, Plan(ProjectorDesire.On, ProjectorPowerState.Off, 1, now.AddSeconds(5)));
        Assert.Equal(ProjectorPlanStep.Abandon, Plan(ProjectorDesire.On, ProjectorPowerState.Off, 3, now));

        // The pending cause wants On for booking 7 and expires one minute after now.
        var cause = new ProjectorPendingCause("booking_start", 7, null, ProjectorPowerState.On, false,
            now.AddMinutes(1), "a1", null);
        // Off to Warming heads toward On, so the cause is extended and its reason kept. Warming to
        // On reaches the target and consumes the cause. Past its expiry the change is only
        // Observed, and from Unknown with no cause it is Startup.
        var warming = ProjectorPowerChangeAttribution.Decide(ProjectorPowerState.Off, ProjectorPowerState.Warming, cause, now);
        Assert.Equal((PendingDisposition.Extend, "booking_start", 7), (warming.Disposition, warming.Reason, warming.BookingId));
        var arrived = ProjectorPowerChangeAttribution.Decide(ProjectorPowerState.Warming, ProjectorPowerState.On, cause, now);
        Assert.Equal(PendingDisposition.Consume, arrived.Disposition);
        var expired = ProjectorPowerChangeAttribution.Decide(ProjectorPowerState.Off, ProjectorPowerState.On, cause, now.AddMinutes(2));
        Assert.Equal(ProjectorPowerChangeAttribution.Observed, expired.Reason);
        var startup = ProjectorPowerChangeAttribution.Decide(ProjectorPowerState.Unknown, ProjectorPowerState.On, null, now);
        Assert.Equal(ProjectorPowerChangeAttribution.Startup, startup.Reason);
    }

    [Fact]
    public void Standing_answer_follows_its_changes_holds_once_stale_and_an_on_gives_up_after_three_returns()
    {
        // The change list holds one valid change and one whose time does not parse.
        using var doc = System.Text.Json.JsonDocument.Parse("""
            {"power":"off","good_until":"2026-05-01T13:00:00Z",
             "changes":[{"at":"2026-05-01T12:30:00Z","power":"on","source":"booking","booking_id":9},{"at":"bad","power":"off"}]}
            """);
        var info = ProjectorStandingAnswerRules.Parse(doc.RootElement)!;
        var t0 = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        Assert.Single(info.Changes);                                          // an unreadable change ends the list
        // At t0 the only change is 30 minutes away, so the base "off" applies with source idle. At
        // t0 + 30 min the booking change turns the answer on for booking 9. At t0 + 1 h, which is
        // good_until, the answer is held.
        var before = ProjectorStandingAnswerRules.Resolve(info, t0);
        Assert.Equal((ProjectorAnswerPower.Off, "idle"), (before.Power, before.Source));
        var on = ProjectorStandingAnswerRules.Resolve(info, t0.AddMinutes(30));
        Assert.Equal((ProjectorAnswerPower.On, 9), (on.Power, on.BookingId));
        Assert.Equal(ProjectorStandingAnswerRules.HoldNoFreshAnswer, ProjectorStandingAnswerRules.Resolve(info, t0.AddHours(1)).HoldReason);
        // From t0 the next change is 30 minutes away, and AfterAChange is added on top of that.
        Assert.Equal(TimeSpan.FromMinutes(30) + ProjectorStandingAnswerRules.AfterAChange, ProjectorStandingAnswerRules.UntilNextChange(info, null, t0));
        // Dropping booking 9 once it has ended takes the answer back to off.
        Assert.Equal(ProjectorAnswerPower.Off, ProjectorStandingAnswerRules.WithoutEndedBooking(on, 9).Power);

        var idleOff = new ProjectorAnswerNow(ProjectorAnswerPower.Off, "idle", null, null, null);
        // An idle off answer gives no target even though a booking started, but an on-request at
        // the bay gives On. A stood-down answer gives None even while the answer is on.
        Assert.Equal(ProjectorFollowTarget.None, ProjectorStandingAnswerRules.Target(new(idleOff, false, BookingStarted: true, false)).Target);
        Assert.Equal(ProjectorFollowTarget.On, ProjectorStandingAnswerRules.Target(new(idleOff, false, false, AskedOnAtBay: true)).Target);
        Assert.Equal(ProjectorFollowTarget.None, ProjectorStandingAnswerRules.Target(new(on, StoodDown: true, false, false)).Target);

        ProjectorReturnState? state = null;
        // Track returns a new state each time, and the local function feeds it into the next poll.
        ProjectorReturnStep Poll(ProjectorPowerState polled)
        {
            var step = ProjectorStandingAnswerRules.Track(state, "a", ProjectorFollowTarget.On, polled, ProjectorReachability.Ok);
            state = step.State;
            return step;
        }
        Assert.True(Poll(ProjectorPowerState.Off).Drive);                      // not there yet: drive
        Assert.False(Poll(ProjectorPowerState.On).Drive);
        // Each fall back to off after being on is a return. These three returns are still driven.
        for (var i = 0; i < 3; i++) { Assert.True(Poll(ProjectorPowerState.Off).Drive); Poll(ProjectorPowerState.On); }
        var gaveUp = Poll(ProjectorPowerState.Off);
        // The fourth return gives up with GaveUpContradicted and stops driving.
        Assert.Equal((false, ProjectorReturnEvent.GaveUpContradicted), (gaveUp.Drive, gaveUp.Event));
    }
}
