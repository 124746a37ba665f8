using System.Net;
using System.Net.Sockets;
using WelmeTor.Services;

namespace WelmeTor.Tests.Services;

public class RemoteDiagnosticsTests
{
    private static string Soap(string body) =>
        $"""<?xml version="1.0"?><s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope" xmlns:tt="http://www.onvif.org/ver10/schema"><s:Body>{body}</s:Body></s:Envelope>""";

    /// <summary>An ONVIF camera on this machine: clock, identity, media service, one profile and its stream.</summary>
    private static (int, string) Camera(string baseUrl, string request, bool refuse)
    {
        if (request.Contains("GetSystemDateAndTime"))
            return (200, Soap("<GetSystemDateAndTimeResponse><tt:UTCDateTime><tt:Time><tt:Hour>10</tt:Hour><tt:Minute>0</tt:Minute><tt:Second>0</tt:Second></tt:Time><tt:Date><tt:Year>2026</tt:Year><tt:Month>5</tt:Month><tt:Day>1</tt:Day></tt:Date></tt:UTCDateTime></GetSystemDateAndTimeResponse>"));
        if (request.Contains("GetDeviceInformation"))
            return refuse
                ? (400, Soap("<s:Fault><s:Reason><s:Text>Sender not Authorized</s:Text></s:Reason></s:Fault>"))
                : (200, Soap("<GetDeviceInformationResponse><Manufacturer>Acme</Manufacturer><Model>Cam 1</Model><FirmwareVersion>1.2</FirmwareVersion><SerialNumber>S1</SerialNumber></GetDeviceInformationResponse>"));
        if (request.Contains("GetCapabilities"))
            return (200, Soap($"<GetCapabilitiesResponse><Capabilities><tt:Media><tt:XAddr>{baseUrl}/onvif/media_service</tt:XAddr></tt:Media></Capabilities></GetCapabilitiesResponse>"));
        if (request.Contains("GetProfiles"))
            return (200, Soap("<GetProfilesResponse><Profiles token=\"main\"><tt:Name>Main</tt:Name><tt:VideoEncoderConfiguration><tt:Encoding>H264</tt:Encoding><tt:Resolution><tt:Width>1920</tt:Width><tt:Height>1080</tt:Height></tt:Resolution></tt:VideoEncoderConfiguration></Profiles></GetProfilesResponse>"));
        if (request.Contains("GetStreamUri"))
            return (200, Soap("<GetStreamUriResponse><MediaUri><tt:Uri>rtsp://admin:secret@cam.local/stream1</tt:Uri></MediaUri></GetStreamUriResponse>"));
        return (404, "");
    }

    [Fact]
    public async Task Onvif_lookup_reads_the_device_and_its_streams_without_credentials_in_them()
    {
        string? baseUrl = null;
        using var camera = new LocalHttp((_, body) => Camera(baseUrl!, body, refuse: false));
        baseUrl = camera.BaseUrl;

        var result = await OnvifProbe.ProbeAsync("127.0.0.1", camera.Port, "admin", "secret", _ => { }, CancellationToken.None);

        Assert.True(result.Ok);
        Assert.Equal("Cam 1", result.Device?.Model);
        var profile = Assert.Single(result.Streams);
        Assert.Equal(1920, profile.Profile.Width);
        Assert.Equal("rtsp://cam.local/stream1", profile.Uri);
        Assert.NotNull(result.ClockOffsetSeconds);
        var body = result.ToBody();
        Assert.Equal(true, body["ok"]);
        Assert.DoesNotContain("secret", System.Text.Json.JsonSerializer.Serialize(body));
    }

    [Fact]
    public async Task Onvif_lookup_names_refused_credentials_and_a_dead_port()
    {
        using var camera = new LocalHttp((_, body) => Camera("", body, refuse: true));
        var refused = await OnvifProbe.ProbeAsync("127.0.0.1", camera.Port, "admin", "wrong", _ => { }, CancellationToken.None);
        Assert.False(refused.Ok);
        Assert.Equal("auth", refused.ErrorKind);

        var closed = ClosedPort();
        var dead = await OnvifProbe.ProbeAsync("127.0.0.1", closed, null, null, _ => { }, CancellationToken.None);
        Assert.Equal("unreachable", dead.ErrorKind);
    }

    [Fact]
    public async Task Stream_test_stops_at_an_unreachable_port_and_never_says_the_password()
    {
        var port = ClosedPort();
        var result = await StreamProbe.ProbeAsync($"rtsp://127.0.0.1:{port}/live", "admin", "p@ss", false, _ => { }, CancellationToken.None);

        Assert.False(result.Ok);
        Assert.Equal(false, result.Reachable);
        Assert.Equal("unreachable", result.ErrorKind);
        Assert.Equal($"rtsp://127.0.0.1:{port}/live", result.Url);
        Assert.Equal("rtsp://admin:p%40ss@cam.local/x", StreamProbe.WithCredentials("rtsp://cam.local/x", "admin", "p@ss"));
        Assert.Equal("not a url", (await StreamProbe.ProbeAsync("not a url", null, null, false, _ => { }, CancellationToken.None)).Url);
    }

    [Fact]
    public async Task Support_capture_is_sent_as_a_ticket_with_its_bundle_and_request()
    {
        var zip = Path.GetTempFileName();
        File.WriteAllText(zip, "bundle");
        string? received = null;
        using var portal = new LocalHttp((request, body) =>
        {
            received = request.Url!.AbsolutePath + " " + body;
            return body.Contains("crash_report") ? (413, "too large") : (201, """{"ticket":{"id":42}}""");
        });
        var tickets = new SupportTicketService(new SubscriptionService { ApiBaseUrl = portal.BaseUrl });
        var steps = new List<string>();

        var sent = await tickets.SubmitAsync("note", [new SupportTicketFileInput("support.zip", "application/zip", zip)],
            new SyncProgress(steps.Add), requestId: "cap-7");
        Assert.True(sent.Success);
        Assert.Equal("42", sent.TicketId);
        Assert.StartsWith("/api/computer/support-tickets ", received);
        Assert.Contains("cap-7", received);
        Assert.Contains("bundle", received);
        Assert.NotEmpty(steps);

        var refused = await tickets.SubmitAsync(null, [new SupportTicketFileInput("c.zip", "application/zip", zip)], null, default, null, "crash_report");
        Assert.False(refused.Success);
        Assert.Contains("413", refused.Error);
        File.Delete(zip);
    }

    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }

    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
