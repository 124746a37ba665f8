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
        for (var i = 0; i < connections; i++)
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var buffer = new byte[1024];
            var request = new StringBuilder();
            while (!request.ToString().Contains("\r\n\r\n"))
                request.Append(Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer)));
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
        var server = ServeRtspAsync(listener, 3, line =>
            line.StartsWith("OPTIONS") ? "401 Unauthorized"
            : line.Contains("/stream1 ") ? "200 OK" : "404 Not Found");

        var options = await CameraDiscovery.ProbeRtspAsync("127.0.0.1", port, 1000, 2000, default);
        Assert.True(CameraProbeRules.IsRtspReply(options));
        var served = await CameraDiscovery.ProbeRtspPathAsync("127.0.0.1", port, "/stream1", 1000, 2000, default);
        Assert.True(CameraProbeRules.IsRtspPathReply(served));
        var missing = await CameraDiscovery.ProbeRtspPathAsync("127.0.0.1", port, "nope", 1000, 2000, default);
        Assert.False(CameraProbeRules.IsRtspPathReply(missing));
        await server;

        listener.Stop();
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
        var match = CameraProbeRules.ParseProbeMatch(reply)!.Value;
        Assert.Equal(8000, match.XAddrs[0].Port);
        Assert.Equal(2, match.Scopes.Count);
        Assert.Null(CameraProbeRules.ParseProbeMatch("<a/>"));
        Assert.Null(CameraProbeRules.ParseProbeMatch("not xml"));
    }
}
