/*
 * Tests the update service's command pipe and the code behind its verbs. One request line goes
 * through a real named pipe to PipeServer.Handle, and one reply line comes back. The autostart
 * verb, runtime-loss tracker, PIN checks, vendor due dates, and the gspro HTTP query and zip
 * applier are called directly. RoundTripAsync builds a freshly named pipe and an empty vendor
 * engine on every call, so requests share no state. The HTTP test points the client's static
 * BaseAddress at a loopback TCP listener that sends back one raw response.
 */
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using GspTools.Core.Services;
using GspTools.Host;
using SelraVik.Host;
using WelmeTor.UpdateService.Vendor;

namespace WelmeTor.UpdateService.Tests;

/// <summary>The pipe, the verbs below it, the runtime-loss rule and the GSPro update parts.</summary>
public class ServiceVerbTests
{
    /// <summary>
    /// Serves exactly one request: the reply line is read first, then the server task is awaited so
    /// any exception it threw fails the test.
    /// </summary>
    private static async Task<string?> RoundTripAsync(string request)
    {
        var name = "welmetor-test-" + Guid.NewGuid().ToString("N");
        // Vendor engine with no products and its state file in a new temp folder, which is enough
        // for the verbs tested here.
        var vendor = new VendorUpdateEngine([], new VendorUpdateStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.json")));
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serving = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            // Each command line is answered by Handle with a new UpdateEngine and the vendor
            // engine above.
            try { await PipeServer.ServeAsync(server, cmd => PipeServer.Handle(new UpdateEngine(), vendor, cmd), default); }
            catch (PlatformNotSupportedException) { /* pipe drain is Windows-only; the reply is already sent */ }
        });
        await using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        using var reader = new StreamReader(client, new UTF8Encoding(false), false, 256, leaveOpen: true);
        // NewLine is fixed to a single line feed, so the request ends the same way on every
        // platform.
        await using var writer = new StreamWriter(client, new UTF8Encoding(false), 256, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
        await writer.WriteLineAsync(request);
        var reply = await reader.ReadLineAsync();
        await serving;
        return reply;
    }

    [Fact]
    public async Task One_line_in_one_line_out_through_the_pipe()
    {
        // Verbs match regardless of case, as ping gives PONG; an unknown verb, or a known verb
        // given an extra argument, gives ERROR unknown command.
        Assert.Equal("PONG", await RoundTripAsync("ping"));
        Assert.Equal("IDLE", await RoundTripAsync("STATUS"));
        Assert.Equal("ERROR unknown command", await RoundTripAsync("REBOOT now"));
        Assert.Equal("ERROR unknown command", await RoundTripAsync("JALLELIA_AUTOSTART_STATUS extra"));
    }

    [Fact]
    public void Autostart_reply_uses_the_field_names_the_app_reads()
    {
        // The reply is OK plus JSON; where no autostart task exists it reports absent, a null
        // task_user and zero run entries and shortcuts.
        var reply = JalleliaAutostartVerbs.Status();
        Assert.StartsWith("OK ", reply);
        var root = JsonDocument.Parse(reply[3..]).RootElement;
        Assert.Equal("absent", root.GetProperty("task").GetString());
        Assert.Equal(JsonValueKind.Null, root.GetProperty("task_user").ValueKind);
        Assert.Equal(0, root.GetProperty("run_entries").GetInt32());
        Assert.Equal(0, root.GetProperty("startup_shortcuts").GetInt32());
    }

    [Fact]
    public void A_removed_runtime_must_be_seen_twice_in_a_row_before_a_restart()
    {
        // Every assessment names the same framework with an installed and a newer version; only
        // the state differs.
        RuntimeAssessment Of(RuntimeIntegrityState state) => new(state, "Microsoft.NETCore.App", "10.0.1", "10.0.2");
        var tracker = new RuntimeLossTracker();
        // One Removed is only Suspected and an Intact resets the run, so Removed must come twice
        // in a row to give Restart; RemovedNoReplacement gives Stranded.
        Assert.Equal(RuntimeVerdict.Suspected, tracker.Observe([Of(RuntimeIntegrityState.Removed)]));
        Assert.Equal(RuntimeVerdict.Intact, tracker.Observe([Of(RuntimeIntegrityState.Intact)]));
        Assert.Equal(RuntimeVerdict.Suspected, tracker.Observe([Of(RuntimeIntegrityState.Removed)]));
        Assert.Equal(RuntimeVerdict.Restart, tracker.Observe([Of(RuntimeIntegrityState.Removed)]));
        Assert.Equal(RuntimeVerdict.Stranded, tracker.Observe([Of(RuntimeIntegrityState.RemovedNoReplacement)]));
    }

    [Fact]
    public void Runtime_assessment_finds_the_replacement_of_the_same_major()
    {
        // Only 10.0.3 and 11.0.0 have deps.json files, so the running 10.0.1 is Removed; its
        // replacement is 10.0.3, the one sharing major version 10, not the newer 11.0.0.
        var shared = Path.Combine("/x", "shared", "Microsoft.NETCore.App");
        var deps = new HashSet<string> { Path.Combine(shared, "10.0.3", "Microsoft.NETCore.App.deps.json"), Path.Combine(shared, "11.0.0", "Microsoft.NETCore.App.deps.json") };
        var a = RuntimeIntegrity.Assess(Path.Combine(shared, "10.0.1"), deps.Contains, _ => ["10.0.3", "11.0.0", "10.0.1"]);
        Assert.Equal(RuntimeIntegrityState.Removed, a.State);
        Assert.Equal("10.0.3", a.Replacement);
    }

    [Fact]
    public void Pin_verbs_check_the_shape_before_anything_is_written()
    {
        // Base64 of n zero bytes; a 32-byte hash with a 16-byte salt has the accepted lengths, and
        // a 31-byte hash does not.
        var b64 = (int n) => Convert.ToBase64String(new byte[n]);
        // Each case fails one shape rule: a short hash, an updated_at that is not a timestamp, and
        // too few arguments, whose error names the verb.
        Assert.Equal("ERROR unexpected hash/salt length", StaffPinStore.Set(["SETSTAFFPIN", b64(31), b64(16), "2026-12-18T10:00:00Z"], StaffPinStore.Slot.Staff));
        Assert.Equal("ERROR invalid updated_at", StaffPinStore.Set(["SETADMINPIN", b64(32), b64(16), "soon"], StaffPinStore.Slot.Admin));
        Assert.StartsWith("ERROR SETSTAFFPIN", StaffPinStore.Set(["SETSTAFFPIN", b64(32)], StaffPinStore.Slot.Staff));
    }

    [Theory]
    [InlineData("""{"saved_at":"2026-12-18T10:00:00Z","pins":[]}""", null)]
    [InlineData("""{"pins":[]}""", "document needs saved_at and pins")]
    [InlineData("""{"saved_at":"2026-12-18T10:00:00Z","pins":[{"id":1,"name":"A","permissions":["x"],"updated_at":"2026-12-18T10:00:00Z","hash":"H","salt":"S"},{"id":1,"name":"B","permissions":[],"updated_at":"2026-12-18T10:00:00Z","hash":"H","salt":"S"}]}""", "invalid or duplicate id")]
    [InlineData("""{"saved_at":"2026-12-18T10:00:00Z","pins":[null]}""", "invalid or duplicate id")]
    [InlineData("""{"saved_at":"2026-12-18T10:00:00Z","pins":[{"id":1,"name":"A","permissions":["Bad"],"updated_at":"2026-12-18T10:00:00Z","hash":"H","salt":"S"}]}""", "invalid permissions")]
    [InlineData("""{"saved_at":"2026-12-18T10:00:00Z","pins":[{"id":1,"name":"A","permissions":["open_bay"],"updated_at":"2026-12-18T10:00:00Z","hash":"AAAA","salt":"S"}]}""", "unexpected hash/salt length")]
    public void Managed_pin_documents_are_checked_whole(string json, string? error)
    {
        // The H and S placeholders become base64 of 32 and 16 zero bytes, so only the case with
        // the explicit short hash fails on length.
        json = json.Replace("\"H\"", "\"" + Convert.ToBase64String(new byte[32]) + "\"").Replace("\"S\"", "\"" + Convert.ToBase64String(new byte[16]) + "\"");
        // The document goes in as base64 of its UTF-8 JSON; a valid one must return a non-null
        // result, and its problem text is not compared.
        var normalized = ManagedPinStore.Validate(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)), out var problem);
        Assert.Equal(error, error is null ? null : problem);
        Assert.Equal(error is null, normalized is not null);
    }

    [Fact]
    public void Only_the_launcher_has_a_due_date_a_week_after_its_release()
    {
        // The third argument is the release time; the launcher's due date is seven days after it,
        // while the View product has no due date.
        var available = new VendorAvailable("1.4.0", new Dictionary<string, string>(), "2026-12-01T00:00:00Z");
        Assert.Equal(new DateTime(2026, 12, 8, 0, 0, 0, DateTimeKind.Utc),
            DateTime.Parse(new JalleliaVendorUpdate(JalleliaProduct.Launcher).Due(available)!, null, System.Globalization.DateTimeStyles.RoundtripKind));
        Assert.Null(new JalleliaVendorUpdate(JalleliaProduct.View).Due(available));
    }

    [Fact]
    public async Task GSPro_query_sends_track_version_and_key_and_reads_the_answer()
    {
        // Port 0 lets the OS choose a free port, which is read back for the base address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        GsProUpdateClient.BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/upd/");
        var served = Task.Run(async () =>
        {
            using var c = await listener.AcceptTcpClientAsync();
            var s = c.GetStream();
            var buf = new byte[8192];
            var text = "";
            while (!text.Contains("\"key\"")) text += Encoding.UTF8.GetString(buf, 0, await s.ReadAsync(buf));
            var body = """{"result":"public-beta-5.1","folder":"GSProPublicBeta","url":"http://127.0.0.1/g.zip"}""";
            // Content-Length uses the string length, which equals the byte count because the body
            // is all ASCII; Connection: close ends the exchange after this one response.
            await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
            listener.Stop();
            return text;
        });
        using var http = new HttpClient();
        // The request assertions below show the component in the path, the PublicBeta track sent
        // as version BETA, and the key in the body.
        var answer = await GsProUpdateClient.QueryAsync(http, GsProComponent.Gspro, GsProTrack.PublicBeta, "4.2.0", "KEY-1", default);
        Assert.True(answer.IsVersion);
        Assert.Equal("GSProPublicBeta", answer.Folder);
        var request = await served;
        Assert.StartsWith("POST /upd/gspro ", request);
        Assert.Contains("\"version\":\"BETA\"", request);
        Assert.Contains("\"key\":\"KEY-1\"", request);
        // A result of 2 reads as refused and 1 as current.
        Assert.True(new GsProUpdateAnswer("2", null, null).IsRefused);
        Assert.True(new GsProUpdateAnswer("1", "GSPv4", null).IsCurrent);
    }

    [Fact]
    public void GSPro_apply_extracts_each_component_to_its_folder_and_records_its_version()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        string Zip(string name, string entry)
        {
            var path = Path.Combine(root, name + ".zip");
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using var w = new StreamWriter(zip.CreateEntry(entry).Open());
            w.Write(name);
            return path;
        }
        // The gspro component with folder GSPv4 lands in Core/GSPv4; gspconnect, given no folder,
        // lands in Core/GSPC.
        GsProUpdateApplier.Apply(root,
        [
            new GsProComponentUpdate(GsProComponent.Gspro, Zip("gspro", "GSPro.exe"), "4.3.1", "GSPv4"),
            new GsProComponentUpdate(GsProComponent.Gspconnect, Zip("gspconnect", "GSPconnect.exe"), "1.9", null),
        ], null);
        Assert.True(File.Exists(Path.Combine(root, "Core", "GSPv4", "GSPro.exe")));
        Assert.True(File.Exists(Path.Combine(root, "Core", "GSPC", "GSPconnect.exe")));
        var installed = GsProUpdateApplier.ReadInstalled(root);
        // Each applied component records its version and the track reads as Stable; the launcher
        // was not applied, so it stays null and Composite writes a dash for it.
        Assert.Equal(("4.3.1", "1.9", (string?)null, (GsProTrack?)GsProTrack.Stable), (installed.Gspro, installed.Gspconnect, installed.Launcher, installed.Track));
        Assert.Equal("1.9", installed.Of(GsProComponent.Gspconnect));
        Assert.Equal("4.3.1/1.9/-", GsProUpdateApplier.Composite(installed.Gspro, installed.Gspconnect, installed.Launcher));
        Assert.Equal("GSPv4", GsProUpdateApplier.InstalledFolder(root, GsProTrack.Stable, null));

        // An entry whose path climbs out with a parent-directory step must make Apply throw and
        // leave the launcher version unrecorded.
        var hostile = Zip("evil", "../outside.txt");
        Assert.ThrowsAny<InvalidDataException>(() => GsProUpdateApplier.Apply(root,
            [new GsProComponentUpdate(GsProComponent.Launcher, hostile, "3.0", null)], null));
        Assert.Null(GsProUpdateApplier.ReadInstalled(root).Launcher);
    }
}
