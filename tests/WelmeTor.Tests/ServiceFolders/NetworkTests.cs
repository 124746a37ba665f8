/*
 * Tests the network service rules and probes against small loopback servers and canned device
 * replies. Covered are RTSP probing, WS-Discovery and ONVIF parsing, camera setting reads and
 * writes, and raw-read redaction. Further tests cover LAN adapter filtering, scan ranges,
 * neighbour merging, projector greeting classification, and one full scan that finds a PJLink
 * projector. The socket tests start a listener, run the code under test against it, and then await
 * the server task so that server-side failures surface.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using WelmeTor.Services.Network;

namespace WelmeTor.Tests.ServiceFolders;

public class NetworkTests
{
    /// <summary>An RTSP server on this machine that answers each request with the status its path maps to.</summary>
    private static async Task ServeRtspAsync(TcpListener listener, int connections, Func<string, string> status)
    {
        // Connections are accepted one at a time in arrival order. The probes in the caller must
        // therefore run one after another, one per connection.
        for (var i = 0; i < connections; i++)
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var buffer = new byte[1024];
            var request = new StringBuilder();
            // Reads until the blank line that ends the RTSP headers, so a request split across
            // several reads is still gathered whole.
            while (!request.ToString().Contains("\r\n\r\n"))
                request.Append(Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer)));
            // The reply echoes the request's CSeq value. The status comes from the caller's
            // function applied to the request line.
            var cseq = request.ToString().Split("\r\n").First(l => l.StartsWith("CSeq")).Split(':')[1].Trim();
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"RTSP/1.0 {status(request.ToString().Split("\r\n")[0])}\r\nCSeq: {cseq}\r\n\r\n"));
        }
    }

    [Fact]
    public async Task Rtsp_probes_tell_a_camera_and_its_served_paths_from_silence()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var _ = listener;
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // OPTIONS gets 401. A request line containing "/stream1 " (with the trailing space, so
        // longer paths do not match) gets 200, and any other line gets 404.
        var server = ServeRtspAsync(listener, 3, line =>
            line.StartsWith("OPTIONS") ? "401 Unauthorized"
            : line.Contains("/stream1 ") ? "200 OK" : "404 Not Found");

        var options = await CameraDiscovery.ProbeRtspAsync("127.0.0.1", port, 1000, 2000, default);
        Assert.True(CameraProbeRules.IsRtspReply(options));
        var served = await CameraDiscovery.ProbeRtspPathAsync("127.0.0.1", port, "/stream1", 1000, 2000, default);
        Assert.True(CameraProbeRules.IsRtspPathReply(served));
        // The path "nope" gets 404, which IsRtspPathReply rejects. The 401 to OPTIONS still passed
        // IsRtspReply, so any RTSP status proves a device speaks RTSP, while here only a 200
        // counts for a path.
        var missing = await CameraDiscovery.ProbeRtspPathAsync("127.0.0.1", port, "nope", 1000, 2000, default);
        Assert.False(CameraProbeRules.IsRtspPathReply(missing));
        await server;

        listener.Stop();
        // After Stop nothing is listening, so the probe returns null instead of throwing. An HTTP
        // status line is not taken as RTSP.
        Assert.Null(await CameraDiscovery.ProbeRtspAsync("127.0.0.1", port, 500, 500, default));
        Assert.False(CameraProbeRules.IsRtspReply("HTTP/1.1 200 OK\r\n"));
    }

    [Fact]
    public void Ws_discovery_probe_match_yields_the_device_service_and_scopes()
    {
        const string reply = """
            <s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope" xmlns:d="http://schemas.xmlsoap.org/ws/2005/04/discovery">
              <s:Body><d:ProbeMatches><d:ProbeMatch>
                <d:Scopes>onvif://www.onvif.org/name/Cam onvif://www.onvif.org/hardware/X1</d:Scopes>
                <d:XAddrs>http://192.0.2.7:8000/onvif/device_service http://[fe80::1]/onvif/device_service</d:XAddrs>
              </d:ProbeMatch></d:ProbeMatches></s:Body></s:Envelope>
            """;
        // The scopes are split on whitespace into two entries, and the first XAddr keeps its
        // explicit port 8000. A document without a ProbeMatch and text that is not XML both give
        // null rather than an exception.
        var match = CameraProbeRules.ParseProbeMatch(reply)!.Value;
        Assert.Equal(8000, match.XAddrs[0].Port);
        Assert.Equal(2, match.Scopes.Count);
        Assert.Null(CameraProbeRules.ParseProbeMatch("<a/>"));
        Assert.Null(CameraProbeRules.ParseProbeMatch("not xml"));
    }

    [Fact]
    public void Camera_apply_writes_nothing_without_proof_and_folds_proven_keys_into_the_block_read()
    {
        var (request, error) = CameraApplyRules.ParseRequest(
            """{"reader":"Reolink","changes":{"main_keyframe_interval_frames":60,"main_frame_rate":30,"rtsp_enabled":false,"osd_watermark":true,"zoom":2}}""");
        Assert.Null(error);
        const string read = "[" +
            """{"cmd":"GetEnc","code":0,"value":{"Enc":{"mainStream":{"frameRate":25,"gop":4,"bitRate":4096}}}},""" +
            """{"cmd":"GetOsd","code":0,"value":{"Osd":{"watermark":1}}},""" +
            """{"cmd":"GetNetPort","code":0,"value":{"NetPort":{"rtspEnable":1}}}]""";

        // With allowUnproven false, no Get commands are issued, no Set is built, and every
        // requested key is marked unsupported, so an unproven reader never writes.
        Assert.Empty(CameraApplyRules.GetsFor(request!, allowUnproven: false));
        var refused = CameraApplyRules.BuildPlan(request!, read, allowUnproven: false);
        Assert.Empty(refused.Sets);
        Assert.All(refused.Statuses.Values, s => Assert.Equal("unsupported", s.Status));

        // Each touched command group appears once, even though two keys share GetEnc. The zoom key
        // adds no command.
        Assert.Equal(["GetEnc", "GetNetPort", "GetOsd"], CameraApplyRules.GetsFor(request!, allowUnproven: true));
        var plan = CameraApplyRules.BuildPlan(request!, read, allowUnproven: true);
        var set = Assert.Single(plan.Sets);
        // The two encoder keys fold into one Set. The watermark needs no write, and the other keys
        // are refused.
        Assert.Equal(["main_keyframe_interval_frames", "main_frame_rate"], set.Keys);
        // The frame count becomes gop by dividing by the requested rate: 60 / 30 = 2. bitRate 4096
        // comes from the block that was read, so the Set carries the whole mainStream object with
        // only the changed fields replaced.
        Assert.Contains("\"mainStream\":{\"frameRate\":30,\"gop\":2,\"bitRate\":4096}", set.Body());   // 60 frames at 30 fps
        // The read already has watermark 1, so asking for true is "unchanged" and produces no OSD
        // Set.
        Assert.Equal("unchanged", plan.Statuses["osd_watermark"].Status);
        Assert.Equal("unsupported", plan.Statuses["rtsp_enabled"].Status);          // never switched off
        // zoom has no mapping at all, so it is unsupported as well.
        Assert.Equal("unsupported", plan.Statuses["zoom"].Status);
        // A failed Set reply becomes false plus "rspCode <code>: <detail>", taken from the error
        // object.
        Assert.Equal((false, "rspCode -1: busy"), CameraApplyRules.ParseSetReply("""[{"cmd":"SetEnc","code":1,"error":{"rspCode":-1,"detail":"busy"}}]"""));
    }

    [Fact]
    public void Camera_apply_converts_the_keyframe_interval_with_the_cameras_rate_when_the_requested_rate_is_refused()
    {
        var (request, _) = CameraApplyRules.ParseRequest(
            """{"reader":"reolink","changes":{"main_keyframe_interval_frames":50,"main_frame_rate":200}}""");
        var plan = CameraApplyRules.BuildPlan(request!,
            """[{"cmd":"GetEnc","code":0,"value":{"Enc":{"mainStream":{"frameRate":25,"gop":4}}}}]""", allowUnproven: true);
        Assert.Contains("\"gop\":2", Assert.Single(plan.Sets).Body());
        Assert.Equal("unsupported", plan.Statuses["main_frame_rate"].Status);
    }

    [Fact]
    public void Reader_profile_turns_a_numeric_flag_into_a_boolean_and_keeps_a_large_integer_whole()
    {
        // "Bool": true turns the camera's 1 into a boolean. A key without it keeps the raw value,
        // and the 17-digit counter stays an exact long instead of losing digits through a double.
        var profile = CameraReaderProfile.Parse("""
            {"Reader":"acme","Transport":"reolink_api","Commands":["GetNtp"],
             "Keys":{"ntp_enabled":{"From":"GetNtp","Path":"Ntp.enable","Bool":true},"counter":{"From":"GetNtp","Path":"Ntp.n"}}}
            """).Profile!;
        var into = new Dictionary<string, object>();
        CameraReaderProfile.Apply(profile, """[{"cmd":"GetNtp","value":{"Ntp":{"enable":1,"n":12345678901234567}}}]""",
            DateTime.UtcNow, into, [], []);
        Assert.Equal(true, into["ntp_enabled"]);
        Assert.Equal(12345678901234567L, into["counter"]);
    }

    [Fact]
    public void Onvif_reading_reports_an_engaged_ir_cut_filter_as_colour_and_a_fractional_frame_rate()
    {
        var into = new Dictionary<string, object?>();
        // An IrCutFilter value of ON is reported as "color" under day_night.
        CameraSettingsRules.ParseImagingSettings("<ImagingSettings><IrCutFilter>ON</IrCutFilter></ImagingSettings>", into);
        Assert.Equal("color", into["day_night"]);
        var encoder = Assert.Single(CameraSettingsRules.ParseEncoders(
            """<r><Configurations token="a"><RateControl><FrameRateLimit>25.0</FrameRateLimit></RateControl></Configurations></r>"""));
        Assert.Equal(25.0, encoder.FrameRate);
    }

    [Fact]
    public void Lan_inventory_reports_physical_adapters_scans_at_most_a_slash_24_and_tells_projectors_apart()
    {
        // The first two calls differ only in the leading flag, and that flag alone flips the
        // answer. A virtual switch adapter is left out, while a PPP adapter is kept because it
        // carries the default route.
        Assert.True(NetworkInventoryRules.Report(false, System.Net.NetworkInformation.NetworkInterfaceType.Ethernet, "Ethernet 2", "Intel I219", false, 0));
        Assert.False(NetworkInventoryRules.Report(true, System.Net.NetworkInformation.NetworkInterfaceType.Ethernet, "Ethernet 3", "Intel I219", false, 0));
        Assert.False(NetworkInventoryRules.Report(true, System.Net.NetworkInformation.NetworkInterfaceType.Ethernet, "vEthernet (Default Switch)", null, false, 1));
        Assert.True(NetworkInventoryRules.Report(true, System.Net.NetworkInformation.NetworkInterfaceType.Ppp, "Office VPN", null, isDefaultRoute: true, 1));

        var (network, prefix) = NetworkInventoryRules.ScanRange(IPAddress.Parse("10.4.7.20"), 28)!.Value;
        Assert.Equal(("10.4.7.16/28", 14), (NetworkInventoryRules.Cidr(network, prefix), NetworkInventoryRules.HostsIn(network, prefix).Count()));
        var wide = NetworkInventoryRules.ScanRange(IPAddress.Parse("10.4.3.9"), 22)!.Value;   // a wide LAN is swept as its own /24
        Assert.Equal(("10.4.3.0/24", "10.4.3.254"), (NetworkInventoryRules.Cidr(wide.Network, wide.ScanPrefix), NetworkInventoryRules.HostsIn(wide.Network, 24).Last().ToString()));
        // A link-local 169.254 address gives no range at all.
        Assert.Null(NetworkInventoryRules.ScanRange(IPAddress.Parse("169.254.1.1"), 16));

        var sticky = new Dictionary<string, Neighbor> { ["proj"] = new("10.4.7.5", "AA"), ["cam"] = new("10.4.7.6", "BB") };
        // The second map links names to the IPs seen now, and the third links IPs to MACs. The new
        // entry takes its MAC CC from the third map.
        var merged = NetworkInventoryRules.MergeNeighbors(sticky,
            new Dictionary<string, string> { ["proj"] = "10.4.7.5", ["new"] = "10.4.7.9" },
            new Dictionary<string, string> { ["10.4.7.9"] = "CC" });
        Assert.Equal(["new", "proj"], merged.Keys.Order());               // unresolved "cam" drops out, unobserved "proj" keeps its entry
        // The IP of "proj" has no MAC in the third map, so the earlier MAC AA is carried over.
        Assert.Equal("AA", merged["proj"].Mac);

        // "PJLINK 1" followed by a seed marks a projector that needs authentication. A greeting
        // without the PJLINK prefix is NotPjLink.
        Assert.Equal(ProjectorProbeRules.PjLinkGreeting.Authenticated, ProjectorProbeRules.ClassifyPjLinkGreeting("PJLINK 1 498e4a67\r"));
        Assert.Equal(ProjectorProbeRules.PjLinkGreeting.NotPjLink, ProjectorProbeRules.ClassifyPjLinkGreeting("HTTP/1.1 400"));
        // CR and LF around the reply are tolerated. The reply is the uppercase form between * and
        // #.
        Assert.True(ProjectorProbeRules.IsBenqReply("\r\n*POW=ON#\r\n"));
        Assert.False(ProjectorProbeRules.IsBenqReply("*pow=?#"));               // the echo of our query
        Assert.True(ProjectorProbeRules.IsLgReply("a 01 OK01x"));
    }

    [Fact]
    public async Task Scan_sweeps_the_adapter_range_but_not_its_own_address_and_names_an_open_pjlink_projector()
    {
        // The fixed PJLink port 4352 is bound on loopback, because the scanner probes that port on
        // each host.
        var listener = new TcpListener(IPAddress.Loopback, 4352);
        listener.Start();
        var projector = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            // "PJLINK 0" means no authentication. The scanner's next line is therefore the bare
            // information query, which this server returns for checking.
            await stream.WriteAsync(Encoding.ASCII.GetBytes("PJLINK 0\r"));
            var buffer = new byte[64];
            var asked = Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("%1INF2=Bay Beamer\r"));
            return asked;
        });
        var adapter = new ReportedAdapter(1, "Ethernet", "lab", "ethernet", true, null, false, true,
            [new ReportedIpv4(IPAddress.Parse("127.0.0.2"), 30)], [], []);
        var lines = new List<string>();
        try
        {
            var result = await NetworkScanner.ScanAsync([adapter], [NetworkScanner.KindProjector], [], lines.Add, CancellationToken.None);

            Assert.Equal(["127.0.0.0/30"], result.Ranges);
            var device = Assert.Single(result.Devices);
            Assert.Equal(("pjlink", "127.0.0.1", 4352, "Bay Beamer"), (device.Protocol, device.Address, device.Port, device.ModelName));
            // The query sent was INF2 with a space before the question mark. The name in the
            // answer became ModelName.
            Assert.Equal("%1INF2 ?\r", await projector);
            Assert.Contains("(1 hosts)", lines[0]);
            // The serialised device body carries a null mac for this device.
            Assert.Null(((List<Dictionary<string, object?>>)result.ToBody()["devices"]!)[0]["mac"]);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void Onvif_replies_yield_profiles_and_a_credential_free_stream_uri_and_raw_reads_redact_secrets()
    {
        const string profiles = """
            <s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope" xmlns:trt="urn:trt" xmlns:tt="urn:tt"><s:Body><trt:GetProfilesResponse>
              <trt:Profiles token="main"><tt:Name>Main</tt:Name><tt:VideoEncoderConfiguration><tt:Encoding>H264</tt:Encoding>
                <tt:Resolution><tt:Width>2560</tt:Width><tt:Height>1440</tt:Height></tt:Resolution>
                <tt:RateControl><tt:FrameRateLimit>30</tt:FrameRateLimit><tt:BitrateLimit>x</tt:BitrateLimit></tt:RateControl></tt:VideoEncoderConfiguration></trt:Profiles>
              <trt:Profiles><tt:Name>no token</tt:Name></trt:Profiles>
            </trt:GetProfilesResponse></s:Body></s:Envelope>
            """;
        // The second profile has no token and is dropped. BitrateLimit "x" is not a number, so it
        // becomes null instead of failing the parse.
        Assert.Equal(new OnvifRules.Profile("main", "Main", "H264", 2560, 1440, 30, null), Assert.Single(OnvifRules.ParseProfiles(profiles)));
        // Userinfo before the host is removed. An @ that appears in the path alone is left as it
        // is.
        Assert.Equal("rtsp://cam.local:554/h264", OnvifRules.ParseStreamUri(
            "<E><MediaUri><Uri>rtsp://admin:pw@cam.local:554/h264</Uri></MediaUri></E>"));
        Assert.Equal("rtsp://cam.local/a@b", OnvifRules.StripUserinfo("rtsp://cam.local/a@b"));
        // A NotAuthorized subcode inside a Fault is recognised, and an HTML page is not taken as
        // SOAP.
        Assert.True(OnvifRules.IsNotAuthorized(OnvifRules.ParseFault("<E><Fault><Subcode>ter:NotAuthorized</Subcode></Fault></E>")));
        Assert.False(OnvifRules.IsSoap("<html><body>login</body></html>"));

        // Secret values are replaced in the JSON text, and each redaction is reported as a path of
        // array indices and property names.
        var (format, text, redacted) = CameraRawReadRules.Redact("""[{"cmd":"GetUser","value":{"User":[{"userName":"admin","password":"hunter2"}],"Wifi":{"psk":"abc"}}}]""");
        Assert.Equal("json", format);
        Assert.Equal(["[0].value.User[0].password", "[0].value.Wifi.psk"], redacted);
        Assert.DoesNotContain("hunter2", text);
        // XML redactions are reported as element paths, with @ marking an attribute.
        var xml = CameraRawReadRules.Redact("<r><Users Password=\"p1\"><Name>a</Name><Passwd>p2</Passwd></Users></r>");
        Assert.Equal(["r/Users/@Password", "r/Users/Passwd"], xml.Redacted);
        Assert.DoesNotContain("p2", xml.Text);
        // Text that is neither JSON nor XML comes back as "text", unchanged and with no
        // redactions.
        var plain = CameraRawReadRules.Redact("plain");
        Assert.Equal(("text", "plain", 0), (plain.Format, plain.Text, plain.Redacted.Count));
    }
}
