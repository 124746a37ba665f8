/*
 * Exercises the app side of vendor updates in two ways. A local named-pipe server answers one
 * status request, so the path can be traced from the single request line the client writes to the
 * parsed status it returns. The rule methods for deadlines, failure reasons, policy arming, tracks
 * and check waits are also checked directly with fixed inputs. The server task is started before
 * the client call and reads exactly one line and writes one line back. A fixed UTC instant keeps
 * every deadline comparison exact.
 */
using System.IO.Pipes;
using System.Text;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Tests.Services;

public class VendorUpdateTests
{
    /// <summary>
    /// Fixed UTC instant used as the clock for all rule checks, so added days compare exactly.
    /// </summary>
    static readonly DateTime Now = new(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task Status_verb_goes_one_line_through_the_service_pipe_and_its_reply_is_read()
    {
        // Filled in by the server task and read only after that task is awaited, so the captured
        // line is complete.
        string? request = null;
        // Started before the client call so the pipe already exists under
        // UpdateServiceClient.PipeName when the client connects.
        var server = Task.Run(async () =>
        {
            // One server instance only: this task serves a single connection and then ends.
            await using var pipe = new NamedPipeServerStream(UpdateServiceClient.PipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            // UTF-8 without a byte-order mark, so the first bytes read are the verb itself;
            // leaveOpen lets the reader and writer share the pipe that the outer using disposes.
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 256, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 256, leaveOpen: true) { AutoFlush = true };
            request = await reader.ReadLineAsync();
            // The reply is OK, a space, then one JSON object; state failed, two attempts and a
            // last_failure at the apply stage are what the assertions below expect back.
            await writer.WriteLineAsync("""OK {"product":"gspro","state":"failed","installed":"4.1.0","available":"4.2.0","staged":null,"due":null,"checked_at":"2026-01-10T11:00:00.0000000Z","applied_at":null,"last_failure":{"stage":"apply","kind":"version_unchanged","message":"still at 4.1.0","at":"2026-01-10T11:30:00.0000000Z"},"attempts":2,"apply_supported":true,"components":{"gspro":{"installed":"4.1.0","available":"4.2.0","staged":null}},"folder":"GSPv4"}""");
        });

        // The wire product is sent as its lowercase token after the verb, as the request assertion
        // shows.
        var reply = await VendorUpdateServiceClient.StatusAsync(VendorProductWire.Gspro);
        await server;

        Assert.Equal("VENDOR_UPDATE_STATUS gspro", request);
        var s = reply.Status!;
        // The state string failed surfaces as IsFailed, and the round-trip timestamps come back as
        // UTC DateTime values.
        Assert.True(s.IsFailed);
        Assert.Equal(("4.1.0", "4.2.0", 2, true, "GSPv4"), (s.Installed, s.Available, s.Attempts, s.ApplySupported, s.Folder));
        Assert.Equal(("apply", "version_unchanged", new DateTime(2026, 1, 10, 11, 30, 0, DateTimeKind.Utc)),
            (s.LastFailure!.Stage, s.LastFailure.Kind, s.LastFailure.AtUtc));
        Assert.Equal(new DateTime(2026, 1, 10, 11, 0, 0, DateTimeKind.Utc), s.CheckedAtUtc);
        Assert.True(s.Components!.ContainsKey("gspro"));

        // No service listening: no reply, never an exception.
        Assert.Null(await UpdateServiceClient.SendAsync("PING", 200, TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public async Task Replies_that_are_errors_keep_their_kind_and_an_unknown_product_is_not_sent()
    {
        // An ERROR reply splits into the word after ERROR as the kind and the rest as the message.
        Assert.Equal(("nothing_staged", "stage the available version first"),
            (VendorUpdateServiceClient.Parse("ERROR nothing_staged stage the available version first").ErrorKind,
             VendorUpdateServiceClient.Parse("ERROR nothing_staged stage the available version first").ErrorMessage));
        // ERROR unknown command and a bare READY are both read as the service lacking the verb,
        // and a null reply as no reply at all.
        Assert.True(VendorUpdateServiceClient.Parse("ERROR unknown command").ServiceUnavailable);
        Assert.True(VendorUpdateServiceClient.Parse("READY").ServiceUnavailable);
        Assert.True(VendorUpdateServiceClient.Parse(null).NoReply);
        // sradmin is not a vendor token, so ApplyAsync answers unknown_product without a service
        // running.
        Assert.Equal("unknown_product", (await VendorUpdateServiceClient.ApplyAsync("sradmin")).ErrorKind);
    }

    [Fact]
    public void Deadline_tightens_to_a_due_date_and_failures_map_to_wire_reasons()
    {
        // With nulls throughout the deadline is seven days out; a third argument of 0 gives Now
        // itself.
        Assert.Equal(Now.AddDays(7), VendorUpdateRules.Deadline(Now, null, null, null));
        Assert.Equal(Now, VendorUpdateRules.Deadline(Now, null, 0, null));
        // A due date two days out is earlier than the five-day window and wins; a due date already
        // past is ignored and the five days stand.
        Assert.Equal(Now.AddDays(2), VendorUpdateRules.Deadline(Now, null, 5, Now.AddDays(2).ToString("o")));
        Assert.Equal(Now.AddDays(5), VendorUpdateRules.Deadline(Now, null, 5, Now.AddDays(-1).ToString("o")));

        // A check-stage unknown_token failure maps to unknown_product, which is terminal, while
        // download_failed is not.
        var reason = VendorUpdateRules.ReasonFor(new VendorUpdateFailure("check", "unknown_token", null, Now));
        Assert.Equal("unknown_product", reason);
        Assert.True(VendorUpdateRules.IsTerminal(reason));
        Assert.Equal("apply_failed", VendorUpdateRules.ReasonFor(new VendorUpdateFailure("apply", "apply_interrupted", null, Now)));
        Assert.False(VendorUpdateRules.IsTerminal("download_failed"));
    }

    [Fact]
    public void Policy_arms_only_a_covered_applicable_newer_version_and_the_track_picks_the_GSPro_row()
    {
        // Idle status with installed 4.1.0 below available 4.2.0 and apply supported; each
        // with-copy below changes one of these and must stop arming.
        var status = new VendorUpdateStatus("gspro", "idle", "4.1.0", "4.2.0", null, null, null, null, null, 0, true, null, null);
        // Enabled policy covering only the gspro product.
        var policy = new VendorAutoUpdatePolicy(true, 3, [VendorProductWire.Gspro]);
        Assert.True(VendorUpdateRules.ShouldArmFromPolicy(policy, "gspro", status));
        Assert.False(VendorUpdateRules.ShouldArmFromPolicy(policy with { Enabled = false }, "gspro", status));
        Assert.False(VendorUpdateRules.ShouldArmFromPolicy(policy, "gspro", status with { Available = "4.1.0" }));
        Assert.False(VendorUpdateRules.ShouldArmFromPolicy(policy, "gspro", status with { ApplySupported = false }));

        // A beta product with the Stable track is a mismatch; the launcher product is not.
        Assert.True(VendorUpdateRules.TrackMismatch(VendorProductWire.GsproBeta, "Stable"));
        Assert.False(VendorUpdateRules.TrackMismatch(VendorProductWire.JalleliaLauncher, "Stable"));
        // When the installed build is beta, the effective token is not one that is checked
        // periodically.
        Assert.False(VendorUpdateRules.ChecksPeriodically(VendorProductWire.Gspro, VendorUpdateRules.EffectiveGsproToken(null, installedIsBeta: true)));
        // Two as the first argument gives 30 minutes, double the 15-minute third argument.
        Assert.Equal(TimeSpan.FromMinutes(30), VendorUpdateRules.PeriodicCheckWait(2, TimeSpan.FromHours(24), TimeSpan.FromMinutes(15)));
    }
}
