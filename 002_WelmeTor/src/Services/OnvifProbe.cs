using System.Text;
using WelmeTor.Services.Network;

namespace WelmeTor.Services;

/// <summary>
/// The portal's ONVIF lookup against one named address, run from this bay: the device
/// service's clock, the device's identity, and each media profile with its stream URI.
/// Without a port, 80 is tried first and 8000 second.
/// </summary>
public static class OnvifProbe
{
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(5);

    public sealed record ProfileStream(OnvifRules.Profile Profile, string? Uri);

    public sealed record Result(bool Ok, string Host, int? Port, string? ErrorKind, string? Error,
        int? ClockOffsetSeconds, OnvifRules.Device? Device, IReadOnlyList<ProfileStream> Streams)
    {
        public Dictionary<string, object?> ToBody() => new()
        {
            ["ok"] = Ok,
            ["host"] = Host,
            ["port"] = Port,
            ["error_kind"] = ErrorKind,
            ["error"] = Error,
            ["clock_offset_s"] = ClockOffsetSeconds,
            ["device"] = Device is { } d ? new Dictionary<string, object?>
            {
                ["manufacturer"] = d.Manufacturer, ["model"] = d.Model, ["firmware"] = d.Firmware, ["serial"] = d.Serial,
            } : null,
            ["profiles"] = Streams.Select(s => new Dictionary<string, object?>
            {
                ["token"] = s.Profile.Token, ["name"] = s.Profile.Name, ["codec"] = s.Profile.Codec,
                ["width"] = s.Profile.Width, ["height"] = s.Profile.Height, ["frame_rate"] = s.Profile.FrameRate,
                ["bitrate_kbps"] = s.Profile.BitrateKbps, ["stream_uri"] = s.Uri,
            }).ToList(),
        };
    }

    public static async Task<Result> ProbeAsync(string host, int? port, string? username, string? password,
        Action<string> log, CancellationToken ct)
    {
        using var http = HttpClientFactory.Create(timeout: null);
        http.Timeout = CallTimeout;
        int[] ports = port is > 0 ? [port.Value] : [80, 8000];
        string error = "no device service", kind = "unreachable";

        foreach (var p in ports)
        {
            var deviceService = $"http://{host}:{p}/onvif/device_service";
            // Unsigned: the camera's clock, and the proof this port speaks ONVIF.
            var (sysBody, sysError) = await CallAsync(http, deviceService, OnvifRules.Envelope("", OnvifRules.GetSystemDateAndTimeBody), ct);
            if (sysBody is null || !OnvifRules.IsSoap(sysBody))
            {
                error = sysError ?? "not an ONVIF reply";
                kind = error.Contains("timed out", StringComparison.OrdinalIgnoreCase) ? "timeout" : "unreachable";
                log($"onvif {host}:{p}: no device service ({error})");
                continue;
            }

            var utc = OnvifRules.ParseSystemUtc(sysBody);
            var skew = utc.HasValue ? utc.Value - DateTime.UtcNow : TimeSpan.Zero;
            int? offset = utc.HasValue ? (int)Math.Round(skew.TotalSeconds) : null;
            string Signed(string body) => OnvifRules.Envelope(
                string.IsNullOrEmpty(username) ? "" : OnvifRules.SecurityHeader(username, password ?? "", DateTime.UtcNow + skew), body);

            var (infoBody, infoError) = await CallAsync(http, deviceService, Signed(OnvifRules.GetDeviceInformationBody), ct);
            var fault = infoBody is null ? infoError : OnvifRules.ParseFault(infoBody);
            if (fault is not null)
            {
                var refusedKind = OnvifRules.IsNotAuthorized(fault) || fault.Contains("401") ? "auth" : "other";
                log($"onvif {host}:{p}: device information refused ({fault})");
                return new Result(false, host, p, refusedKind, fault, offset, null, []);
            }
            var device = OnvifRules.ParseDeviceInformation(infoBody!);

            var capsBody = (await CallAsync(http, deviceService, Signed(OnvifRules.GetCapabilitiesBody), ct)).Body;
            var media = (capsBody is null ? null : OnvifRules.ParseMediaXAddr(capsBody)) ?? $"http://{host}:{p}/onvif/media_service";
            var profilesBody = (await CallAsync(http, media, Signed(OnvifRules.GetProfilesBody), ct)).Body;
            var streams = new List<ProfileStream>();
            foreach (var profile in profilesBody is null ? [] : OnvifRules.ParseProfiles(profilesBody))
            {
                var uriBody = (await CallAsync(http, media, Signed(OnvifRules.GetStreamUriBody(profile.Token)), ct)).Body;
                streams.Add(new ProfileStream(profile, uriBody is null ? null : OnvifRules.ParseStreamUri(uriBody)));
            }
            log($"onvif {host}:{p}: {device?.Manufacturer} {device?.Model}, {streams.Count} profile(s)");
            return new Result(true, host, p, null, null, offset, device, streams);
        }
        return new Result(false, host, port, kind, error, null, null, []);
    }

    /// <summary>One SOAP call: the body, or why there is none (a SOAP fault comes back as the body).</summary>
    private static async Task<(string? Body, string? Error)> CallAsync(HttpClient http, string url, string envelope, CancellationToken ct)
    {
        try
        {
            using var content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml");
            using var response = await http.PostAsync(url, content, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode || OnvifRules.ParseFault(body) is not null) return (body, null);
            return (null, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return (null, "timed out");
        }
        catch (HttpRequestException ex)
        {
            return (null, ex.Message);
        }
    }
}
