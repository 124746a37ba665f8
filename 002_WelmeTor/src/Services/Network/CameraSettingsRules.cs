using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace WelmeTor.Services.Network;

/// <summary>
/// The settings panel's request bodies, and the pure response parsing behind them.
/// Everything here is a function of a body the camera returned (or didn't); no network I/O.
///
/// <para>
/// THE VALUE → TYPE RULE: the bytes read fix the type, never the key name. This file
/// returns what the camera's answer says.
/// </para>
/// </summary>
public static class CameraSettingsRules
{
    /// <summary>The device-service probe for the services the device serves.</summary>
    public const string GetServicesBody =
        "<tds:GetServices><tds:IncludeCapability>false</tds:IncludeCapability></tds:GetServices>";

    /// <summary>NTP configuration.</summary>
    public const string GetNtpBody = "<tds:GetNTP/>";

    /// <summary>Network interfaces — the device's own IP, and how it's chosen (DHCP or static).</summary>
    public const string GetNetworkInterfacesBody = "<tds:GetNetworkInterfaces/>";

    /// <summary>HTTP / HTTPS / RTSP enabled-and-port.</summary>
    public const string GetNetworkProtocolsBody = "<tds:GetNetworkProtocols/>";

    /// <summary>Encoder configurations over the Media service.</summary>
    public const string GetVideoEncoderConfigurationsBody = "<trt:GetVideoEncoderConfigurations/>";

    /// <summary>The video sources — the token the imaging service is asked about.</summary>
    public const string GetVideoSourcesBody = "<trt:GetVideoSources/>";

    /// <summary>The same read over the Media2 namespace.</summary>
    public const string Media2GetVideoEncoderConfigurationsBody =
        "<GetVideoEncoderConfigurations xmlns=\"http://www.onvif.org/ver20/media/wsdl\"/>";

    /// <summary>The Media2 media service's namespace.</summary>
    public const string Media2Namespace = "http://www.onvif.org/ver20/media/wsdl";

    /// <summary>The imaging service's namespace.</summary>
    public const string ImagingNamespace = "http://www.onvif.org/ver20/imaging/wsdl";

    /// <summary>
    /// The Reolink read batch, exactly eleven items, in send order. Param-tagged items carry
    /// <c>{ "channel": 0 }</c>.
    /// </summary>
    public static readonly IReadOnlyList<(string Cmd, bool Param)> ReolinkCommands =
    [
        ("GetDevInfo", false), ("GetLocalLink", false), ("GetNetPort", false),
        ("GetNtp", false), ("GetTime", false), ("GetEnc", true), ("GetIsp", true),
        ("GetAutoFocus", true), ("GetIrLights", true), ("GetOsd", true), ("GetAiCfg", true),
    ];

    /// <summary>The Reolink logout body — token-scoped auth's matching release call.</summary>
    public const string ReolinkLogoutBody = "[{\"cmd\":\"Logout\",\"action\":0,\"param\":{}}]";

    // --- The reply: a pure projection ------------------------------------------

    /// <summary>
    /// What the settings callback answers. Pure: a function of the reader outcomes the
    /// adapter assembled.
    /// </summary>
    public static Dictionary<string, object?> Body(
        IReadOnlyDictionary<string, Reader> readers)
    {
        var onvif = readers.GetValueOrDefault("onvif");
        var own = readers.FirstOrDefault(r => r.Key != "onvif").Value ?? onvif;
        var device = readers.Values.FirstOrDefault(r => !ReferenceEquals(r, onvif) && r.Device is not null)?.Device
                     ?? onvif?.Device;

        var settings = new Dictionary<string, object?>();
        foreach (var (id, reader) in readers)
            foreach (var (key, value) in reader.Settings)
            {
                var values = settings.GetValueOrDefault(key) as Dictionary<string, object?> ?? [];
                settings[key] = values;
                values[id] = value;
            }

        var ok = readers.Values.Any(r => r.Ok);
        return new()
        {
            ["probed_at"] = WireTime.Iso(DateTime.UtcNow),
            ["ok"] = ok, ["error"] = ok ? null : own?.Error, ["error_kind"] = ok ? null : own?.ErrorKind,
            ["readers"] = readers.ToDictionary(kv => kv.Key, kv => (object?)ReaderBody(kv.Value)),
            ["device"] = device is null ? null : new Dictionary<string, object?>
            {
                ["manufacturer"] = device.Manufacturer, ["model"] = device.Model,
                ["firmware"] = device.Firmware, ["serial"] = device.Serial, ["mac"] = device.Mac,
            },
            ["settings"] = settings,
        };
    }

    private static Dictionary<string, object?> ReaderBody(Reader r)
    {
        var body = new Dictionary<string, object?>
        {
            ["ok"] = r.Ok, ["port"] = r.Port, ["error"] = r.Error, ["error_kind"] = r.ErrorKind,
            ["attempted"] = r.Attempted, ["source"] = r.Source, ["profile_error"] = r.ProfileError,
        };
        // Absent when never fetched.
        if (r.Writable is not null) body["writable"] = r.Writable;
        return body;
    }

    /// <summary>The device identity a reader reports.</summary>
    public sealed record Device(string? Manufacturer, string? Model, string? Firmware, string? Serial, string? Mac);

    /// <summary>
    /// One reader's outcome: who spoke, the type-normalised settings, liveness, and the
    /// error channels.
    /// </summary>
    public sealed class Reader
    {
        /// <summary>Whether the reader ran at all.</summary>
        public bool Attempted { get; set; } = true;
        /// <summary>Whether the read succeeded.</summary>
        public bool Ok { get; set; }
        /// <summary>Whether an authenticated call was refused.</summary>
        public bool AuthenticatedCallRefused { get; set; }
        /// <summary>The port whose protocol answered.</summary>
        public int? Port { get; set; }
        /// <summary>The reader's source: "builtin" by default.</summary>
        public string Source { get; set; } = "builtin";
        /// <summary>The reader's error, if any.</summary>
        public string? Error { get; set; }
        /// <summary>The kind of the error.</summary>
        public string? ErrorKind { get; set; }
        /// <summary>The writability verdict, when fetched.</summary>
        public List<string>? Writable { get; set; }
        /// <summary>The device identity, when this reader's protocol asks for one.</summary>
        public Device? Device { get; set; }
        /// <summary>Profile-read error details.</summary>
        public string? ProfileError { get; set; }
        /// <summary>The catalogue key → value.</summary>
        public Dictionary<string, object?> Settings { get; } = new();
    }

    /// <summary>
    /// One encoder configuration out of GetVideoEncoderConfigurations. Its <see cref="Token"/>
    /// identifies the configuration; sizes, not names, decide which stream it is.
    /// </summary>
    public sealed record Encoder(string Token, string? Name, string? Codec, int? Width, int? Height,
        double? FrameRate, int? BitrateKbps, string? Profile, int? GovLength, bool? ConstantBitRate);

    // --- Pure response parsing (a body the camera returned; no network) ---

    /// <summary>Vendor codec → the catalogue's codec vocabulary (h265/hevc → hevc, h264/avc → h264).</summary>
    public static string? CodecToken(string? vendorValue) => vendorValue?.Trim().ToLowerInvariant() switch
    {
        "" or null => null, "h265" or "hevc" => "hevc", "h264" or "avc" => "h264", var other => other,
    };

    /// <summary>Vendor profile → the catalogue's (baseline → base).</summary>
    public static string? ProfileToken(string? vendorValue) => vendorValue?.Trim().ToLowerInvariant() switch
    {
        "" or null => null, "baseline" or "base" => "base", var other => other,
    };

    /// <summary>
    /// Configurations → per-configuration key PREFIXES, index-aligned with the input: the
    /// largest encoding is "main" and the next is "sub", tokens and names notwithstanding.
    /// </summary>
    public static IReadOnlyList<string?> StreamPrefixes(IReadOnlyList<(int? W, int? H)> sizes)
    {
        var byPixels = sizes.Select((s, i) => (Pixels: (long)(s.W ?? 0) * (s.H ?? 0), Index: i))
            .OrderByDescending(x => x.Pixels).ThenBy(x => x.Index).ToList();
        var prefixes = new string?[sizes.Count];
        if (byPixels.Count > 0) prefixes[byPixels[0].Index] = "main";
        if (byPixels.Count > 1) prefixes[byPixels[1].Index] = "sub";
        return prefixes;
    }

    /// <summary>The GetImagingSettings envelope for one video source.</summary>
    public static string GetImagingSettingsBody(string videoSourceToken)
        => "<GetImagingSettings xmlns=\"" + ImagingNamespace + "\"><VideoSourceToken>"
           + Escape(videoSourceToken) + "</VideoSourceToken></GetImagingSettings>";

    /// <summary>
    /// The ONVIF device's services: namespace → the service endpoint each speaks on.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ParseServices(string xml)
    {
        var services = new Dictionary<string, string>();
        var doc = Parse(xml);
        if (doc is null) return services;
        foreach (var service in doc.Descendants().Where(e => e.Name.LocalName == "Service"))
        {
            var ns = Child(service, "Namespace")?.Value.Trim();
            var addr = Child(service, "XAddr")?.Value.Trim();
            if (!string.IsNullOrEmpty(ns) && !string.IsNullOrEmpty(addr))
                services[ns] = addr;
        }
        return services;
    }

    /// <summary>
    /// NetworkInterfaces → address_mode and ip. The IPv4 Config carries the DHCP flag and
    /// the Manual/FromDHCP payloads as sibling elements; the DHCP flag picks which payload
    /// is read first, the other is the fallback. No Config node means nothing is written.
    /// </summary>
    public static void ParseNetworkInterfaces(string xml, IDictionary<string, object?> into)
    {
        var doc = Parse(xml);
        var ipv4 = doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "NetworkInterfaces")
            ?.Descendants().FirstOrDefault(e => e.Name.LocalName == "IPv4");
        var config = ipv4 is null ? null : Child(ipv4, "Config");
        if (config is null) return;
        var dhcp = Bool(Child(config, "DHCP")?.Value);
        into["address_mode"] = dhcp is null ? null : dhcp == true ? "dhcp" : "static";
        var payload = (dhcp == true ? Child(config, "FromDHCP") : Child(config, "Manual"))
            ?? Child(config, "Manual") ?? Child(config, "FromDHCP");
        into["ip"] = Child(payload, "Address")?.Value.Trim();
    }

    /// <summary>NetworkProtocols entries → the per-protocol enable/port fields; absent protocols carry no keys.</summary>
    public static void ParseNetworkProtocols(string xml, IDictionary<string, object?> into)
    {
        var doc = Parse(xml);
        if (doc is null) return;
        foreach (var protocol in doc.Descendants().Where(e => e.Name.LocalName == "NetworkProtocols"))
        {
            var name = Child(protocol, "Name")?.Value.Trim().ToLowerInvariant();
            if (name is not ("http" or "https" or "rtsp")) continue;
            into[$"{name}_enabled"] = Bool(Child(protocol, "Enabled")?.Value);
            into[$"{name}_port"] = Int(Child(protocol, "Port")?.Value);
        }
    }

    /// <summary>NTP answer → ntp_enabled + the configured server (the DHCP entries when FromDHCP, else the manual ones).</summary>
    public static void ParseNtp(string xml, IDictionary<string, object?> into)
    {
        var doc = Parse(xml);
        var ntp = doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "NTPInformation");
        if (ntp is null) return;
        var fromDhcp = Bool(Child(ntp, "FromDHCP")?.Value) ?? false;
        var sources = ntp.Elements().Where(e => e.Name.LocalName == (fromDhcp ? "NTPFromDHCP" : "NTPManual")).ToList();
        if (sources.Count == 0) // either entry kind is the configured set
            sources = ntp.Elements().Where(e => e.Name.LocalName is "NTPManual" or "NTPFromDHCP").ToList();
        // A server advertised by name, else by address.
        static string? NtpServer(XElement e) => Child(e, "DNSname")?.Value.Trim()
            ?? Child(e, "IPv4Address")?.Value.Trim() ?? Child(e, "IPv6Address")?.Value.Trim();
        var server = sources.Select(NtpServer).FirstOrDefault(s => !string.IsNullOrEmpty(s));
        into["ntp_enabled"] = server is not null;
        into["ntp_server"] = server;
    }

    /// <summary>GetVideoEncoderConfigurations answer → one <see cref="Encoder"/> per configuration (naming-agnostic — callers pair by dimensions).</summary>
    public static IReadOnlyList<Encoder> ParseEncoders(string xml)
    {
        var encoders = new List<Encoder>();
        var doc = Parse(xml);
        if (doc is null) return encoders;
        foreach (var c in doc.Descendants().Where(e => e.Name.LocalName == "Configurations"))
        {
            var token = c.Attribute("token")?.Value;
            if (string.IsNullOrEmpty(token)) continue;
            var resolution = Child(c, "Resolution");
            var rateControl = Child(c, "RateControl");
            var h264 = Child(c, "H264");
            // The H264 child's GovLength wins, then the configuration's attribute, then its flat element.
            int? gov = Int(Child(h264, "GovLength")?.Value) ?? Int(c.Attribute("GovLength")?.Value) ?? Int(Child(c, "GovLength")?.Value);
            // ConstantBitRate is the declared CBR/VBR mode; absent → null.
            var cbr = Bool(rateControl?.Attribute("ConstantBitRate")?.Value);
            encoders.Add(new(token, Child(c, "Name")?.Value.Trim(), Child(c, "Encoding")?.Value.Trim(),
                Int(Child(resolution, "Width")?.Value), Int(Child(resolution, "Height")?.Value),
                double.TryParse(Child(rateControl, "FrameRateLimit")?.Value.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var fr) ? fr : null,
                Int(Child(rateControl, "BitrateLimit")?.Value),
                Child(h264, "H264Profile")?.Value.Trim() ?? Child(c, "Profile")?.Value.Trim() ?? c.Attribute("Profile")?.Value, gov, cbr));
        }
        return encoders;
    }

    /// <summary>
    /// Stream-shaped keys out of a configuration list: the streams find the configurations
    /// by DIMENSION, never by name (<see cref="StreamPrefixes"/>).
    /// </summary>
    public static void AddEncoderKeys(IReadOnlyList<Encoder> encoders, IDictionary<string, object?> into)
    {
        var prefixes = StreamPrefixes(encoders.Select(e => (e.Width, e.Height)).ToList());
        for (var i = 0; i < encoders.Count; i++)
        {
            if (prefixes[i] is not { } prefix) continue;
            var encoder = encoders[i];
            into[$"{prefix}_codec"] = CodecToken(encoder.Codec);
            into[$"{prefix}_width"] = encoder.Width;
            into[$"{prefix}_height"] = encoder.Height;
            into[$"{prefix}_frame_rate"] = encoder.FrameRate;
            into[$"{prefix}_bitrate_kbps"] = encoder.BitrateKbps;
            // A profile the firmware doesn't name yields absence, never a guessed value.
            if (encoder.Profile is not null)
                into[$"{prefix}_profile"] = ProfileToken(encoder.Profile);
            into[$"{prefix}_keyframe_interval_frames"] = encoder.GovLength;
            // Only a declared configuration speaks CBR/VBR; otherwise the key is not announced.
            if (encoder.ConstantBitRate is not null)
                into[$"{prefix}_bitrate_mode"] = encoder.ConstantBitRate == true ? "cbr" : "vbr";
        }
    }

    /// <summary>Imaging token for the first video source.</summary>
    public static string? ParseFirstVideoSourceToken(string xml)
        => Parse(xml)?.Descendants().FirstOrDefault(e => e.Name.LocalName == "VideoSources")?.Attribute("token")?.Value;

    /// <summary>Imaging settings → the day_night key.</summary>
    public static void ParseImagingSettings(string xml, IDictionary<string, object?> into)
    {
        var irCutFilter = Parse(xml)?.Descendants().FirstOrDefault(e => e.Name.LocalName == "IrCutFilter")?.Value.Trim().ToUpperInvariant();
        if (irCutFilter is null) return;
        into["day_night"] = irCutFilter switch
        {
            "ON" => "color", "AUTO" => "auto", "OFF" => "bw",
            _ => irCutFilter.ToLowerInvariant(),
        };
    }

    // --- Reolink response shape ---

    /// <summary>The Login HTTP body; username/password travel as literal JSON text.</summary>
    public static string ReolinkLoginBody(string username, string password)
        => JsonSerializer.Serialize(new[] { new Dictionary<string, object?>
        {
            ["cmd"] = "Login", ["action"] = 0,
            ["param"] = new Dictionary<string, object?> { ["User"] = new Dictionary<string, object?>
                { ["Version"] = "0", ["userName"] = username, ["password"] = password } },
        } });

    /// <summary>
    /// The read batch — the commands of <see cref="ReolinkCommands"/>, each bare or
    /// param-tagged with <c>{ "channel": 0 }</c>.
    /// </summary>
    public static string ReolinkBatchBody()
        => JsonSerializer.Serialize(ReolinkCommands.Select(c => new Dictionary<string, object?>
        {
            ["cmd"] = c.Cmd,
            ["action"] = 0,
            ["param"] = c.Param ? new Dictionary<string, object?> { ["channel"] = 0 } : new(),
        }).ToList());

    /// <summary>
    /// The Login reply → (token name, failure detail, kind): the token plainly, else the
    /// error member's detail and rspCode; kind "auth" on rspCode -7 or a login-worded detail.
    /// </summary>
    public static (string? Token, string? Error, string? Kind) ParseReolinkLogin(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().FirstOrDefault()
                : doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return (null, "Login: unexpected reply", "other");
            if (root.TryGetProperty("value", out var value)
                && value.TryGetProperty("Token", out var tok)
                && tok.TryGetProperty("name", out var name)
                && name.ValueKind == JsonValueKind.String
                && name.GetString() is { Length: > 0 } token)
                return (token, null, null);
            var (detail, rspCode) = ReolinkError(root);
            var auth = rspCode == -7 || detail?.Contains("login", StringComparison.OrdinalIgnoreCase) == true;
            return (null, $"Login: {detail ?? "refused"}" + (rspCode is { } c ? $" (rspCode {c})" : ""), auth ? "auth" : "other");
        }
        catch (JsonException) { return (null, "Login: reply was not JSON", "other"); }
    }

    /// <summary>
    /// The batch reply → the device identity; writes the Reolink catalogue keys into
    /// <paramref name="into"/>. A refused item's error lands in <paramref name="notes"/>
    /// while the other commands keep their outcomes.
    /// </summary>
    public static Device? ParseReolinkBatch(string json, IDictionary<string, object?> into, DateTime nowUtc,
        List<string>? notes = null)
    {
        Device? device = null;
        JsonDocument parsed;
        try { parsed = JsonDocument.Parse(json); }
        catch (JsonException) { notes?.Add("reply was not JSON"); return null; }
        using var doc = parsed;
        if (doc.RootElement.ValueKind != JsonValueKind.Array) { notes?.Add("reply was not an array"); return null; }
        string? mac = null;
        var answered = new HashSet<string>();
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            var cmd = Str(item, "cmd");
            if (cmd is null) continue;
            answered.Add(cmd);
            if (!item.TryGetProperty("value", out var value) || value.ValueKind != JsonValueKind.Object)
            {
                // A refused request's reason still lands.
                var (detail, rspCode) = ReolinkError(item);
                notes?.Add($"{cmd}: code {IntOf(item, "code")?.ToString() ?? "?"} rspCode {rspCode?.ToString() ?? "?"} {detail ?? "(no value)"}");
                continue;
            }
            // A value without the command's required key is named instead of going silently absent.
            if (ReolinkValueKey(cmd) is { } required && !value.TryGetProperty(required, out _))
                notes?.Add($"{cmd}: value has no '{required}' — keys [{string.Join(", ", value.EnumerateObject().Select(p => p.Name))}]");
            switch (cmd)
            {
                case "GetDevInfo" when value.TryGetProperty("DevInfo", out var d):
                    device = new Device("Reolink", Str(d, "model"), Str(d, "firmVer"), Str(d, "serial"), null);
                    break;
                case "GetNetPort" when value.TryGetProperty("NetPort", out var n):
                    foreach (var (key, node) in new[] { ("http", "http"), ("https", "https"), ("rtsp", "rtsp"), ("rtmp", "rtmp"), ("onvif", "onvif") })
                    {
                        into[$"{key}_enabled"] = BoolOf(n, node + "Enable"); into[$"{key}_port"] = IntOf(n, node + "Port");
                    }
                    break;
                case "GetLocalLink" when value.TryGetProperty("LocalLink", out var l):
                    var mode = Str(l, "type")?.ToLowerInvariant();
                    into["address_mode"] = mode == "static" ? "static" : mode == "dhcp" ? "dhcp" : mode;
                    into["ip"] = l.TryGetProperty("static", out var fixedIp) ? Str(fixedIp, "ip") : null;
                    mac = Str(l, "mac");
                    var link = Str(l, "activeLink")?.ToLowerInvariant();
                    into["link"] = link is "lan" or "ethernet" ? "wired" : link;
                    break;
                case "GetNtp" when value.TryGetProperty("Ntp", out var ntp):
                    into["ntp_enabled"] = BoolOf(ntp, "enable"); into["ntp_server"] = Str(ntp, "server");
                    break;
                case "GetTime" when value.TryGetProperty("Time", out var time):
                    into["clock_offset_s"] = ReolinkClockOffset(time, value.TryGetProperty("Dst", out var dst) ? dst : null, nowUtc);
                    break;
                case "GetEnc" when value.TryGetProperty("Enc", out var enc):
                    foreach (var (prefix, node) in new[] { ("main", "mainStream"), ("sub", "subStream") })
                    {
                        if (!enc.TryGetProperty(node, out var stream) || stream.ValueKind != JsonValueKind.Object) continue;
                        var (w, h) = ReolinkSize(Str(stream, "size"));
                        var frameRate = IntOf(stream, "frameRate");
                        var gop = IntOf(stream, "gop");
                        into[$"{prefix}_codec"] = CodecToken(Str(stream, "vType"));
                        into[$"{prefix}_width"] = w;
                        into[$"{prefix}_height"] = h;
                        into[$"{prefix}_frame_rate"] = frameRate;
                        into[$"{prefix}_bitrate_kbps"] = IntOf(stream, "bitRate");
                        into[$"{prefix}_profile"] = ProfileToken(Str(stream, "profile"));
                        into[$"{prefix}_keyframe_interval_frames"] = gop is not null && frameRate is not null ? gop * frameRate : null;
                    }
                    break;
                case "GetIsp" when value.TryGetProperty("Isp", out var isp):
                    if (Str(isp, "encType") is { } encType) into["main_bitrate_mode"] = encType.Trim().ToLowerInvariant();
                    if (isp.TryGetProperty("constantFrameRate", out _)) into["frame_rate_mode"] = BoolOf(isp, "constantFrameRate") is { } f ? f ? "constant" : "auto" : null;
                    into["day_night"] = Str(isp, "dayNight")?.ToLowerInvariant() switch {
                        "color" => "color", "auto" => "auto", "black&white" or "black & white" or "bw" => "bw", var f2 => f2 };
                    into["anti_flicker"] = Str(isp, "antiFlicker")?.ToLowerInvariant() switch { "off" => "off", "50hz" => "50", "60hz" => "60", var f3 => f3 };
                    break;
                case "GetAutoFocus" when value.TryGetProperty("AutoFocus", out var af):
                    into["autofocus"] = BoolOf(af, "disable") is { } dis ? !dis : null; // the camera reports "disable"
                    break;
                case "GetIrLights" when value.TryGetProperty("IrLights", out var ir):
                    into["ir_lights"] = Str(ir, "state")?.ToLowerInvariant();
                    break;
                case "GetOsd" when value.TryGetProperty("Osd", out var osd):
                    into["osd_name_shown"] = osd.TryGetProperty("osdChannel", out var name) ? BoolOf(name, "enable") : null;
                    into["osd_time_shown"] = osd.TryGetProperty("osdTime", out var timeNode) ? BoolOf(timeNode, "enable") : null;
                    into["osd_watermark"] = BoolOf(osd, "watermark");
                    break;
                case "GetAiCfg":
                    // The config may be wrapped under value.AiCfg; bare-object replies fall back
                    // to the value itself. A body without aiTrack states nothing.
                    {
                        var cfg = value.TryGetProperty("AiCfg", out var wrapped) && wrapped.ValueKind == JsonValueKind.Object ? wrapped : value;
                        if (cfg.TryGetProperty("aiTrack", out _)) into["auto_tracking"] = BoolOf(cfg, "aiTrack");
                        else notes?.Add("GetAiCfg: no 'aiTrack' — keys [" + string.Join(", ", cfg.EnumerateObject().Select(p => p.Name)) + "]");
                    }
                    break;
            }
        }
        // The MAC from GetLocalLink joins the GetDevInfo identity; a MAC alone is an identity too.
        if (device is not null && mac is not null) device = device with { Mac = mac };
        else if (device is null && mac is not null) device = new("Reolink", null, null, null, mac);
        // Name every command the reply's items never answered, in send order.
        foreach (var answer in ReolinkCommands) if (!answered.Contains(answer.Cmd)) notes?.Add($"{answer.Cmd}: no entry in the reply");
        return device;
    }

    /// <summary>
    /// Each Reolink value command's required reply key. Contract drift names itself in the
    /// settings notes instead of going silently absent.
    /// </summary>
    private static string? ReolinkValueKey(string cmd) => cmd switch
    {
        "GetDevInfo" => "DevInfo", "GetLocalLink" => "LocalLink", "GetNetPort" => "NetPort",
        "GetNtp" => "Ntp", "GetTime" => "Time", "GetEnc" => "Enc", "GetIsp" => "Isp",
        "GetAutoFocus" => "AutoFocus", "GetIrLights" => "IrLights", "GetOsd" => "Osd",
        _ => null,
    };

    /// <summary>"W*H" or "WxH" → (W, H); anything else yields nulls.</summary>
    public static (int? W, int? H) ReolinkSize(string? size)
    {
        var parts = size?.Split(new[] { '*', 'x', 'X' }, 2);
        return parts?.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h)
            ? (w, h) : (null, null);
    }

    /// <summary>The Time service's wall clock and its DST view → camera-minus-client offset in seconds.</summary>
    public static int? ReolinkClockOffset(JsonElement time, JsonElement? dst, DateTime nowUtc)
    {
        if (IntOf(time, "year") is not { } year || IntOf(time, "mon") is not { } month
            || IntOf(time, "day") is not { } day || IntOf(time, "hour") is not { } hour
            || IntOf(time, "min") is not { } minute || IntOf(time, "sec") is not { } second
            || IntOf(time, "timeZone") is not { } zone) return null;
        try
        {
            var local = new DateTime(year, month, day, hour, minute, second);
            var clockUtc = local.AddSeconds(zone);
            // Prefer the camera's own `isDst` member; reproduce it from the rule only as the fallback.
            if ((BoolOf(time, "isDst") ?? dst is { } d && ReolinkDstInEffect(local, d) == true))
                clockUtc = clockUtc.AddHours(-(dst is { } rule ? IntOf(rule, "offset") ?? 1 : 1));
            return (int)Math.Round((clockUtc - nowUtc).TotalSeconds);
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>Is a device-local wall-clock time inside the DST rule's start..end window? Null = the rule is off or incomplete.</summary>
    public static bool? ReolinkDstInEffect(DateTime local, JsonElement dst)
    {
        if (BoolOf(dst, "enable") != true) return null;
        var start = ReolinkRuleInstant(local.Year, IntOf(dst, "startMon"), IntOf(dst, "startWeek"), IntOf(dst, "startWeekday"), IntOf(dst, "startHour"), IntOf(dst, "startMin"));
        var end = ReolinkRuleInstant(local.Year, IntOf(dst, "endMon"), IntOf(dst, "endWeek"), IntOf(dst, "endWeekday"), IntOf(dst, "endHour"), IntOf(dst, "endMin"));
        if (start is null || end is null) return null;
        return start < end ? local >= start && local < end : local >= start || local < end; // wrap-past-January is the southern-hemisphere shape
    }

    /// <summary>Resolve one day-code instant (week = nth occurrence of the weekday within the month; Sun=0..Sat=6; a week past the month's end falls back to the last occurrence).</summary>
    private static DateTime? ReolinkRuleInstant(int year, int? month, int? week, int? weekday, int? hour, int? minute)
    {
        if (month is not (>= 1 and <= 12) || week is not (>= 1 and <= 5) || weekday is not (>= 0 and <= 6)) return null;
        var first = new DateTime(year, month!.Value, 1);
        var toDay = ((weekday!.Value - (int)first.DayOfWeek) + 7) % 7;
        var day = first.AddDays(toDay + ((week!.Value - 1) * 7));
        if (day.Month != month) day = day.AddDays(-7);
        return day.AddHours(hour ?? 0).AddMinutes(minute ?? 0);
    }

    private static (string? Detail, int? RspCode) ReolinkError(JsonElement item)
        => item.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.Object
            ? (Str(e, "detail"), IntOf(e, "rspCode"))
            : (null, null);

    private static XDocument? Parse(string xml) { try { return XDocument.Parse(xml); } catch { return null; } }

    /// <summary>First direct child of a named node (local name, any namespace).</summary>
    private static XElement? Child(XElement? parent, string localName)
        => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

    /// <summary>XML text → bool ("true"/"1", "false"/"0"); anything else is null.</summary>
    private static bool? Bool(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "true" or "1" => true, "false" or "0" => false, _ => null,
    };
    private static int? Int(string? s) => int.TryParse(s?.Trim(), out var n) ? n : null;

    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static int? IntOf(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
    /// <summary>Enable members arrive as JSON bool or integers; an absent key or any other shape reads null, never an invented false.</summary>
    private static bool? BoolOf(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number when v.TryGetInt32(out var n) => n != 0,
            _ => null,
        };
    }

    /// <summary>XML-escapes a value placed into a request body.</summary>
    private static string Escape(string s) => System.Security.SecurityElement.Escape(s) ?? s;

}
