using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WelmeTor.Services.Network;

/// <summary>
/// The camera side of a network scan: ONVIF WS-Discovery on each local IPv4 address,
/// and RTSP OPTIONS/DESCRIBE probes that return the raw reply for
/// <see cref="CameraProbeRules"/> to judge.
/// </summary>
public static class CameraDiscovery
{
    public sealed record OnvifHit(string Address, int DeviceServicePort, IReadOnlyList<string> Scopes);

    private const int DiscoveryPort = 3702;
    private static readonly IPAddress DiscoveryGroup = IPAddress.Parse("239.255.255.250");

    public static async Task<IReadOnlyList<OnvifHit>> DiscoverOnvifAsync(IEnumerable<IPAddress> localAddrs,
        int listenMs, Action<string> log, CancellationToken ct)
    {
        var hits = new Dictionary<string, OnvifHit>(StringComparer.Ordinal);
        var probe = Encoding.UTF8.GetBytes(CameraProbeRules.BuildOnvifProbe(Guid.NewGuid()));
        await Task.WhenAll(localAddrs.Distinct().Select(async local =>
        {
            try
            {
                using var udp = new UdpClient(new IPEndPoint(local, 0));
                await udp.SendAsync(probe, new IPEndPoint(DiscoveryGroup, DiscoveryPort), ct);
                using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
                window.CancelAfter(listenMs);
                while (!window.IsCancellationRequested)
                {
                    UdpReceiveResult reply;
                    try { reply = await udp.ReceiveAsync(window.Token); }
                    catch (OperationCanceledException) { break; }
                    if (CameraProbeRules.ParseProbeMatch(Encoding.UTF8.GetString(reply.Buffer)) is not { } match) continue;
                    var address = reply.RemoteEndPoint.Address.ToString();
                    var xaddr = match.XAddrs.FirstOrDefault(u => u.Host == address) ?? match.XAddrs.FirstOrDefault();
                    lock (hits)
                        hits.TryAdd(address, new OnvifHit(address, xaddr?.Port ?? 80, match.Scopes));
                }
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                log($"ws-discovery on {local} failed: {ex.Message}");
            }
        }));
        return hits.Values.OrderBy(h => h.Address, StringComparer.Ordinal).ToList();
    }

    /// <summary>The reply to an RTSP OPTIONS, or null when nothing answered in time.</summary>
    public static Task<string?> ProbeRtspAsync(string host, int port, int connectMs, int readMs, CancellationToken ct) =>
        ExchangeAsync(host, port,
            $"OPTIONS rtsp://{host}:{port}/ RTSP/1.0\r\nCSeq: 1\r\nUser-Agent: WelmeTor\r\n\r\n", connectMs, readMs, ct);

    /// <summary>The reply to an RTSP DESCRIBE of one path, or null when nothing answered in time.</summary>
    public static Task<string?> ProbeRtspPathAsync(string host, int port, string path, int connectMs, int readMs,
        CancellationToken ct) =>
        ExchangeAsync(host, port,
            $"DESCRIBE rtsp://{host}:{port}/{path.TrimStart('/')} RTSP/1.0\r\nCSeq: 2\r\n" +
            "Accept: application/sdp\r\nUser-Agent: WelmeTor\r\n\r\n", connectMs, readMs, ct);

    private static async Task<string?> ExchangeAsync(string host, int port, string request, int connectMs, int readMs,
        CancellationToken ct)
    {
        using var client = new TcpClient();
        try
        {
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                connect.CancelAfter(connectMs);
                await client.ConnectAsync(host, port, connect.Token);
            }
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes(request), ct);
            using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
            read.CancelAfter(readMs);
            var buffer = new byte[2048];
            var text = new StringBuilder();
            while (true)
            {
                var n = await stream.ReadAsync(buffer, read.Token);
                if (n == 0) break;
                text.Append(Encoding.ASCII.GetString(buffer, 0, n));
                if (text.ToString().Contains("\r\n\r\n") || text.Length >= 8192) break;
            }
            return text.Length == 0 ? null : text.ToString();
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
        {
            if (ct.IsCancellationRequested) throw;
            return null;
        }
    }
}
