using System.Net;
using WelmeTor.Services.Projector;

namespace WelmeTor.Services.Network;

/// <summary>
/// Deep network scan, desktop: the agent answers an operator scan request by sweeping its routed IPv4
/// subnets (NETWORK_INVENTORY.md section 5). Where ARP discovery stops at "something answers", this walks
/// every scan range and asks "what is it".
///
/// Caps: MaxRanges 16, MaxDevices 256, 32 concurrent host probes. This PC's own addresses are never swept.
///
/// Which layers run is steered by <c>kinds</c>, in the vocabulary of NetworkScanner.KnownKinds. Projector:
/// PJLink, then BenQ and LG over raw TCP. Camera: an RTSP probe on :554 plus an ONVIF discovery sweep that
/// overlaps the TCP sweep. Discovery hits carry the protocol label "onvif" with the RTSP verdict alongside;
/// hosts that only the RTSP probe found carry "rtsp". A projector and a camera sharing an IP each get their
/// own device row. Every probe is best-effort.
/// </summary>
public static class NetworkScanner
{
    /// <summary>The two device kinds the scan layers know how to probe; the agent's catalog seed and
    /// the scan request share this vocabulary.</summary>
    public static readonly IReadOnlyList<string> KnownKinds = [KindProjector, KindCamera];
    public const string KindProjector = "projector";
    public const string KindCamera = "camera";
    private const int MaxRanges = 16;
    private const int MaxDevices = 256;
    private const int HostConcurrency = 32;
    private const int ConnectTimeoutMs = 1500;
    private const int RtspReadTimeoutMs = 3000;
    private const int DiscoveryListenMs = 3000;
    private const int RtspPort = 554;

    public sealed record Device(
        string Kind, string Address, string Protocol, int Port, string? Mac,
        string? ModelName = null, bool? RtspConfirmed = null, IReadOnlyList<string>? OnvifScopes = null,
        IReadOnlyList<string>? RtspPaths = null);

    public sealed record Result(DateTime ScannedAtUtc, IReadOnlyList<string> Ranges, IReadOnlyList<Device> Devices)
    {
        /// <summary>The POST /scans body shape (NETWORK_INVENTORY.md section 5c) — shared by live and
        /// queued delivery; mac is emitted as null explicitly.</summary>
        public Dictionary<string, object?> ToBody() => new()
        {
            ["scanned_at"] = WireTime.Iso(ScannedAtUtc),
            ["ranges"] = Ranges.ToList(),
            ["devices"] = Devices.Select(d =>
            {
                var device = new Dictionary<string, object?>
                {
                    ["kind"] = d.Kind, ["address"] = d.Address, ["protocol"] = d.Protocol,
                    ["port"] = d.Port, ["mac"] = d.Mac,
                };
                if (d.Kind == KindProjector)
                {
                    device["model_name"] = d.ModelName;
                }
                else
                {
                    device["rtsp_confirmed"] = d.RtspConfirmed ?? false;
                    device["onvif_scopes"] = (d.OnvifScopes ?? Array.Empty<string>()).ToList();
                    device["rtsp_paths"] = (d.RtspPaths ?? Array.Empty<string>()).ToList(); // operator-configured
                }
                return device;
            }).ToList(),
        };
    }

    public static async Task<Result> ScanAsync(IReadOnlyList<ReportedAdapter> adapters,
        IReadOnlyList<string> kinds, IReadOnlyList<string> rtspProbePaths, Action<string> log, CancellationToken ct)
    {
        bool wantProjectors = kinds.Contains(KindProjector, StringComparer.OrdinalIgnoreCase); // the probe steering vocabulary
        bool wantCameras = kinds.Contains(KindCamera, StringComparer.OrdinalIgnoreCase);
        var up = adapters.Where(a => a.Up).ToList();
        var own = adapters.SelectMany(a => a.Ipv4).Select(ip => ip.Address.ToString()).ToHashSet(); // already reported via discover

        var ranges = new List<(IPAddress Network, int Prefix)>();
        foreach (var ip in up.SelectMany(a => a.Ipv4))
        {
            if (NetworkInventoryRules.ScanRange(ip.Address, ip.PrefixLength) is { } range && !ranges.Contains(range))
            {
                ranges.Add(range);
            }
        }
        ranges = ranges.Take(MaxRanges).ToList();

        var hosts = ranges
            .SelectMany(r => NetworkInventoryRules.HostsIn(r.Network, r.Prefix))
            .Select(h => h.ToString()).Distinct()
            .Where(h => !own.Contains(h)).ToList(); // dedupe across overlapping ranges + never sweep our own address
        log($"sweeping {string.Join(", ", ranges.Select(r => NetworkInventoryRules.Cidr(r.Network, r.Prefix)))} " +
            $"({hosts.Count} hosts) for {string.Join("+", KnownKinds.Where(k => kinds.Contains(k, StringComparer.OrdinalIgnoreCase)))}");

        // the 3 s multicast collection window is the wall-time floor — overlap it with the TCP sweep.
        var discovery = wantCameras
            ? CameraDiscovery.DiscoverOnvifAsync(up.SelectMany(a => a.Ipv4).Select(ip => ip.Address), DiscoveryListenMs, log, ct)
            : Task.FromResult<IReadOnlyList<CameraDiscovery.OnvifHit>>(Array.Empty<CameraDiscovery.OnvifHit>());

        var projectors = new List<Device>();
        var rtspAnswered = new HashSet<string>(StringComparer.Ordinal);
        using var gate = new SemaphoreSlim(HostConcurrency);
        await Task.WhenAll(hosts.Select(async host =>
        {
            await gate.WaitAsync(ct);
            try
            {
                if (wantProjectors)
                {
                    var devices = await ProbeProjectorsAsync(host, ct);
                    if (devices.Count > 0)
                    {
                        lock (projectors)
                        {
                            projectors.AddRange(devices);
                        }
                    }
                }
                if (wantCameras && CameraProbeRules.IsRtspReply(
                        await CameraDiscovery.ProbeRtspAsync(host, RtspPort, ConnectTimeoutMs, RtspReadTimeoutMs, ct)))
                {
                    lock (rtspAnswered)
                    {
                        rtspAnswered.Add(host);
                    }
                }
            }
            finally
            {
                gate.Release();
            }
        }));

        var onvif = await discovery;
        var cameras = new List<Device>();
        foreach (var hit in onvif)
        {
            bool rtsp = rtspAnswered.Contains(hit.Address) || hosts.Contains(hit.Address) == false &&
                CameraProbeRules.IsRtspReply(
                    await CameraDiscovery.ProbeRtspAsync(hit.Address, RtspPort, ConnectTimeoutMs, RtspReadTimeoutMs, ct));
            cameras.Add(new Device(KindCamera, hit.Address, "onvif",
                hit.DeviceServicePort, null, RtspConfirmed: rtsp, OnvifScopes: hit.Scopes));
        }
        foreach (var host in rtspAnswered.Where(h => onvif.All(o => o.Address != h)))
        {
            cameras.Add(new Device(KindCamera, host, "rtsp", RtspPort, null, RtspConfirmed: true,
                OnvifScopes: Array.Empty<string>()));
        }
        // One RTSP path probe per operator-configured path on each RTSP-confirmed camera: the paths
        // that answered ride the row. Only when the operator configured paths.
        if (rtspProbePaths.Count > 0)
        {
            for (int i = 0; i < cameras.Count; i++)
            {
                if (cameras[i].RtspConfirmed == true)
                {
                    var exists = new List<string>();
                    foreach (var path in rtspProbePaths.Take(MaxRanges))
                    {
                        if (CameraProbeRules.IsRtspPathReply(await CameraDiscovery.ProbeRtspPathAsync(
                                cameras[i].Address, RtspPort, path, ConnectTimeoutMs, RtspReadTimeoutMs, ct)))
                        {
                            exists.Add(path);
                        }
                    }
                    cameras[i] = cameras[i] with { RtspPaths = exists };
                }
            }
        }
        var found = projectors.Concat(cameras).ToList();

        var arp = IpHelper.ReadArpTable();
        if (found.Any(d => !arp.ContainsKey(d.Address)))
        {
            await Task.Delay(1000, ct); // the hit itself populated this host's neighbor entry; one beat lets it land
            arp = IpHelper.ReadArpTable();
        }
        var devices = found
            .OrderBy(d => d.Kind, StringComparer.Ordinal)
            .ThenBy(d => d.Address, StringComparer.Ordinal)
            .ThenBy(d => d.Protocol, StringComparer.Ordinal)
            .Take(MaxDevices)
            .Select(d => d with { Mac = arp.TryGetValue(d.Address, out var mac) ? mac : null })
            .ToList();
        foreach (var device in devices)
        {
            log($"found {device.Kind} {device.Protocol} at {device.Address}:{device.Port}" +
                (device.ModelName is null ? "" : $" ({device.ModelName})") +
                (device.Kind == KindCamera ? $" rtsp={(device.RtspConfirmed == true ? "yes" : "no")} scopes={device.OnvifScopes?.Count ?? 0} paths=[{string.Join(" ", device.RtspPaths ?? Array.Empty<string>())}]" : "") +
                (device.Mac is null ? "" : $" mac={device.Mac}"));
        }
        return new Result(DateTime.UtcNow, ranges.Select(r => NetworkInventoryRules.Cidr(r.Network, r.Prefix)).ToList(), devices);
    }

    /// <summary>PJLink first, then BenQ, then LG over raw TCP. Returns a device row for every protocol
    /// that answered; the BenQ model query is best-effort.</summary>
    private static async Task<List<Device>> ProbeProjectorsAsync(string host, CancellationToken ct)
    {
        var hits = new List<Device>();
        var pjlink = await PjLinkProjectorDriver.ProbeAsync(host, 4352, ConnectTimeoutMs, ct);
        if (pjlink is not null)
        {
            hits.Add(new Device(KindProjector, host, "pjlink", 4352, null, pjlink.ModelName));
        }

        var benq = ScanProfile(ProjectorCommandSets.Benq());
        var benqDriver = new RawTcpProjectorDriver(host, null, benq);
        if (ProjectorProbeRules.IsBenqReply(await ProbeRawAsync(benqDriver, ct)))
        {
            string? model = null;
            try
            {
                if ((await benqDriver.QueryInfoAsync(false, ct)).TryGetValue("model_name", out var m))
                {
                    model = m;
                }
            }
            catch (ProjectorDriverException) { /* the model query is garnish; the prompt is the probe */ }
            hits.Add(new Device(KindProjector, host, "benq", benq.DefaultPort, null, model));
        }

        var lg = ScanProfile(ProjectorCommandSets.Lg());
        if (ProjectorProbeRules.IsLgReply(await ProbeRawAsync(new RawTcpProjectorDriver(host, null, lg), ct)))
        {
            hits.Add(new Device(KindProjector, host, "lg", lg.DefaultPort, null));
        }

        return hits;
    }

    /// <summary>One driver.ProbePowerQueryAsync call, retried once after a 500 ms beat when the reply is
    /// empty (silence). Any other reply settles immediately.</summary>
    private static async Task<string?> ProbeRawAsync(RawTcpProjectorDriver driver, CancellationToken ct)
    {
        var reply = await driver.ProbePowerQueryAsync(ct);
        if (reply is not null && reply.Length == 0)
        {
            await Task.Delay(500, ct); // settle beat before the retry
            reply = await driver.ProbePowerQueryAsync(ct);
        }
        return reply;
    }

    /// <summary>A protocol's scan-sweep profile: the preset itself, with the scan's TCP connect timeout.</summary>
    private static Models.ProjectorCommandSet ScanProfile(Models.ProjectorCommandSet preset)
    {
        preset.ConnectTimeoutMs = ConnectTimeoutMs;
        return preset;
    }
}
