using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelmeTor.Services.Network;

/// <summary>
/// The writable keys a Reolink camera accepts, their GET/SET pair, and how a single
/// requested value is folded into the setting the camera reports. Pure logic, no I/O
/// or reader instance, so it is unit-testable.
///
/// This layer only <b>builds</b> the SET body and <b>judges</b> a reply; nothing here
/// sends a byte.
///
/// <para>A camera is not a store that keeps what it is given. The keyframe interval is
/// requested in <i>frames</i> but held by the camera in <i>seconds</i>, so it is
/// converted with the frame rate requested alongside it, or else the one the camera
/// reports.</para>
/// </summary>
public static class CameraApplyRules
{
    /// <summary>How the candidate's field is typed, so a value is never matched by spelling alone.</summary>
    private enum Kind { Bool, Int, Token, Text }

    /// <summary>One writable key: the GET it is read from, the SET it is written by, the
    /// field addressed inside that block, and how a requested value becomes a setting.</summary>
    private sealed record Spec(
        string GetCmd, string SetCmd, string Container, Kind Kind,
        Func<JsonObject, JsonElement, Plan, string?> Write);

    /// <summary>Past this many keys the batch is refused wholesale.</summary>
    public const int MaxChanges = 64;

    private static Dictionary<string, Spec> BuildSpecs()
    {
        var specs = new Dictionary<string, Spec>(StringComparer.Ordinal);

        foreach (var (prefix, stream) in new[] { ("main", "mainStream"), ("sub", "subStream") })
        {
            specs[prefix + "_frame_rate"] = new("GetEnc", "SetEnc", "Enc", Kind.Int,
                (b, t, _) => SetInt(b, stream, "frameRate", t, 1, 120));
            specs[prefix + "_bitrate_kbps"] = new("GetEnc", "SetEnc", "Enc", Kind.Int,
                (b, t, _) => SetInt(b, stream, "bitRate", t, 1, 65536));
            // Requested in frames; the camera holds it in seconds.
            specs[prefix + "_keyframe_interval_frames"] = new("GetEnc", "SetEnc", "Enc", Kind.Int,
                (b, t, plan) =>
                {
                    if (!TryInt(t, out var frames) || frames < 1) return "not a positive whole number of frames";
                    var fps = plan.Targets.TryGetValue(prefix + "_frame_rate", out var f) && TryInt(f, out var fv) && fv >= 1 && fv <= 120
                        ? fv : (b[stream] as JsonObject)?["frameRate"] is JsonValue jvFps && jvFps.TryGetValue(out int frv) ? frv : 0;
                    if (fps <= 0) return "the stream's frame rate is unknown";
                    if (frames % fps != 0) return $"{frames} frames at {fps} fps is not a whole multiple of the frame rate";
                    return SetField(b, stream, "gop", frames / fps);
                });
        }

        specs["frame_rate_mode"] = new("GetIsp", "SetIsp", "Isp", Kind.Token,
            (b, t, _) => Token(t) switch
            {
                "constant" => SetField(b, null, "constantFrameRate", 1),
                "auto" => SetField(b, null, "constantFrameRate", 0),
                _ => "target is not constant or auto",
            });
        specs["main_bitrate_mode"] = new("GetIsp", "SetIsp", "Isp", Kind.Token,
            (b, t, _) => Token(t) switch
            {
                "cbr" => SetToken(b, "encType", "CBR"),
                "vbr" => SetToken(b, "encType", "VBR"),
                _ => "target is not cbr or vbr",
            });
        specs["day_night"] = new("GetIsp", "SetIsp", "Isp", Kind.Token,
            (b, t, _) => Token(t) switch
            {
                "color" => SetToken(b, "dayNight", "Color"),
                "auto" => SetToken(b, "dayNight", "Auto"),
                "bw" => SetToken(b, "dayNight", "Black&White"),
                _ => "target is not color, auto or bw",
            });

        specs["autofocus"] = new("GetAutoFocus", "SetAutoFocus", "AutoFocus", Kind.Bool,
            (b, t, _) => TryBool(t, out var v) ? SetField(b, null, "disable", v ? 0 : 1) : "target is not a boolean");

        specs["ir_lights"] = new("GetIrLights", "SetIrLights", "IrLights", Kind.Token,
            (b, t, _) => Token(t) switch
            {
                "auto" => SetToken(b, "state", "Auto"),
                "off" => SetToken(b, "state", "Off"),
                "on" => SetToken(b, "state", "On"),
                _ => "target is not auto, off or on",
            });

        specs["osd_name_shown"] = new("GetOsd", "SetOsd", "Osd", Kind.Bool,
            (b, t, _) => SetBool(b, "osdChannel", "enable", t));
        specs["osd_time_shown"] = new("GetOsd", "SetOsd", "Osd", Kind.Bool,
            (b, t, _) => SetBool(b, "osdTime", "enable", t));
        specs["osd_watermark"] = new("GetOsd", "SetOsd", "Osd", Kind.Bool,
            (b, t, _) => SetBool(b, null, "watermark", t));

        specs["ntp_enabled"] = new("GetNtp", "SetNtp", "Ntp", Kind.Bool,
            (b, t, _) => SetBool(b, null, "enable", t));
        specs["ntp_server"] = new("GetNtp", "SetNtp", "Ntp", Kind.Text,
            (b, t, _) =>
            {
                if (t.ValueKind != JsonValueKind.String) return "target is not a host name";
                var v = t.GetString();
                return v is null || v.Length == 0 || v.Length > 128 || v.Any(char.IsWhiteSpace)
                    ? "target is not a host name" : SetField(b, null, "server", v);
            });

        foreach (var proto in new[] { "rtsp", "onvif" })
        {
            // A protocol may be switched on, never off: switching one off remotely can cut
            // off access to the camera.
            specs[proto + "_enabled"] = new("GetNetPort", "SetNetPort", "NetPort", Kind.Bool,
                (b, t, _) => t.ValueKind == JsonValueKind.True ? SetField(b, null, proto + "Enable", 1)
                    : proto.ToUpperInvariant() + " may be switched on, never off");
        }

        return specs;
    }

    private static readonly IReadOnlyDictionary<string, Spec> Specs = BuildSpecs();

    /// <summary>The keys this build knows how to write.</summary>
    public static IEnumerable<string> ImplementedKeys => Specs.Keys;

    /// <summary>The proven keys the camera's own reading carries, in ordinal order.</summary>
    public static List<string> Writable(IReadOnlyDictionary<string, object?> readSettings) =>
        ProvenKeys.Where(readSettings.ContainsKey).Order(StringComparer.Ordinal).ToList();

    /// <summary>The keys that may be written without allowing unproven ones.</summary>
    public static readonly IReadOnlySet<string> ProvenKeys = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Whether a key is implemented and, unless unproven keys are allowed, proven.</summary>
    private static bool Allowed(string key, bool allowUnproven) =>
        Specs.ContainsKey(key) && (allowUnproven || ProvenKeys.Contains(key));

    /// <summary>The order in which the SET commands of a plan are sent, one per block.</summary>
    public static readonly IReadOnlyList<string> CommandOrder =
        ["SetEnc", "SetIsp", "SetAutoFocus", "SetIrLights", "SetOsd", "SetNtp", "SetNetPort"];

    /// <summary>
    /// The GET commands that read the blocks the allowed requested keys live in,
    /// de-duplicated, in request order. Keys this build does not implement are ignored
    /// here; the plan reports them as unsupported.
    /// </summary>
    public static List<string> GetsFor(Request request, bool allowUnproven) =>
        request.Changes
            .Select(c => Allowed(c.Key, allowUnproven) && Specs.TryGetValue(c.Key, out var s) ? s.GetCmd : null)
            .Where(c => c is not null)
            .Distinct()
            .Select(c => c!)
            .ToList();

    /// <summary>
    /// Folds every requested key into a copy of the block the camera reported. A SET
    /// replaces its whole block, so the fields a requested key does not name are written
    /// back exactly as read. Keys that are unknown, refused or change nothing get a status;
    /// the rest are grouped into one command per block, in <see cref="CommandOrder"/>.
    /// </summary>
    public static Plan BuildPlan(Request request, string getBatchJson, bool allowUnproven)
    {
        var targets = request.Changes.Where(c => Allowed(c.Key, allowUnproven))
            .GroupBy(c => c.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.Ordinal);
        var plan = new Plan { Targets = targets };

        var body = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);

        try
        {
            if (JsonNode.Parse(getBatchJson) is JsonArray batch)
            {
                foreach (var item in batch.OfType<JsonObject>())
                {
                    if (item["cmd"] is not { } cmdNode || cmdNode.GetValueKind() != JsonValueKind.String) continue;
                    var cmd = cmdNode.GetValue<string>();
                    if (item["value"] is JsonObject value) body[cmd] = value;
                    else errors[cmd] = ReolinkErrorText(item) ?? "no value";
                }
            }
        }
        catch (JsonException) { } // an unparseable reply leaves every key without an entry

        var pending = new Dictionary<string, (JsonObject Block, List<string> Keys)>(StringComparer.Ordinal);

        foreach (var (key, wanted) in request.Changes)
        {
            if (!Specs.TryGetValue(key, out var spec))
            {
                plan.Statuses[key] = new("unsupported", "not writable by this reader");
                continue;
            }
            if (!allowUnproven && !ProvenKeys.Contains(key))
            {
                plan.Statuses[key] = new("unsupported", "not yet proven on the reference camera");
                continue;
            }
            if (!body.TryGetValue(spec.GetCmd, out var read) || read[spec.Container] is not JsonObject block)
            {
                plan.Statuses[key] = new("skipped", spec.GetCmd + ": " + (errors.GetValueOrDefault(spec.GetCmd) ?? "no entry in the reply"));
                continue;
            }

            if (!pending.TryGetValue(spec.SetCmd, out var slot))
                pending[spec.SetCmd] = slot = ((JsonObject)block.DeepClone(), new List<string>());

            var before = slot.Block.DeepClone();
            if (spec.Write(slot.Block, wanted, plan) is { } reason)
            {
                plan.Statuses[key] = new("unsupported", reason);
                continue;
            }
            if (JsonNode.DeepEquals(before, slot.Block)) { plan.Statuses[key] = new("unchanged"); continue; }
            slot.Keys.Add(key);
        }

        foreach (var cmd in CommandOrder)
        {
            if (!pending.TryGetValue(cmd, out var slot) || slot.Keys.Count == 0) continue;
            plan.Sets.Add(new(cmd, Specs[slot.Keys[0]].Container, slot.Block, slot.Keys));
        }
        return plan;
    }

    /// <summary>A SET reply is one command, `[{"cmd":str,"code":int,"value":.}]` with code 0,
    /// delivered as HTTP 200 even when the camera refuses.</summary>
    public static (bool Ok, string? Error) ParseSetReply(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonArray { Count: > 0 } list || list.First() is not JsonObject o)
                return (false, "reply was not a command list");
            int? code = o["code"] is { } n && n.GetValueKind() == JsonValueKind.Number ? o["code"]!.GetValue<int>() : null;
            return code == 0 && o["error"] is null ? (true, null) : (false, ReolinkErrorText(o) ?? $"code {code?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"}");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException) { return (false, "reply was not JSON"); }
    }

    /// <summary>
    /// Compares what the camera now reports against what was asked, so a write that the
    /// camera accepted but did not keep is reported as such rather than as success.
    /// </summary>
    public static KeyStatus Confirm(string key, JsonElement target, IReadOnlyDictionary<string, object?>? after)
    {
        if (after is null || !after.TryGetValue(key, out var got))
            return new("written", "accepted; the after-read could not confirm it");
        var want = target.ValueKind == JsonValueKind.String ? target.GetString() : target.ValueKind == JsonValueKind.True ? "true" : target.ValueKind == JsonValueKind.False ? "false" : target.GetRawText();
        var have = got is bool b ? (b ? "true" : "false") : got is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : got?.ToString();
        return string.Equals(want, have, StringComparison.OrdinalIgnoreCase)
            ? new("applied")
            : new("ignored", "accepted, but the camera reads " + (have ?? "nothing"));
    }

    /// <summary>One key's settled state. <c>skipped</c> means the camera offered no value to
    /// fold the request into and nothing was sent for it; <c>unsupported</c> means this reader
    /// does not implement or accept the key. The two are different gaps.</summary>
    public sealed record KeyStatus(string Status, string? Error = null);

    /// <summary>A SET body: one block and every key that write settles.</summary>
    public sealed record SetCommand(string Cmd, string Container, JsonObject Block, IReadOnlyList<string> Keys)
    {
        public string Body() => new JsonArray(new JsonObject
        {
            ["cmd"] = Cmd, ["action"] = 0,
            ["param"] = new JsonObject { [Container] = Block.DeepClone() },
        }).ToJsonString();
    }

    public sealed class Plan
    {
        internal IReadOnlyDictionary<string, JsonElement> Targets { get; init; } = new Dictionary<string, JsonElement>();
        public Dictionary<string, KeyStatus> Statuses { get; } = new(StringComparer.Ordinal);
        public List<SetCommand> Sets { get; } = new();
    }

    public sealed record Request(string Reader, IReadOnlyList<KeyValuePair<string, JsonElement>> Changes, bool Proof);

    /// <summary>Structural only; nothing here judges a value's content.</summary>
    public static (Request? Request, string? Error) ParseRequest(string? applyJson)
    {
        if (string.IsNullOrWhiteSpace(applyJson)) return (null, "The request carried no apply object.");
        try
        {
            using var doc = JsonDocument.Parse(applyJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (null, "apply is not an object.");
            var reader = root.TryGetProperty("reader", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString()?.Trim().ToLowerInvariant() : null;
            if (string.IsNullOrEmpty(reader)) return (null, "apply.reader is missing.");
            if (!root.TryGetProperty("changes", out var c) || c.ValueKind != JsonValueKind.Object) return (null, "apply.changes is not an object.");

            var changes = new List<KeyValuePair<string, JsonElement>>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var p in c.EnumerateObject())
            {
                if (!seen.Add(p.Name)) return (null, "apply.changes." + p.Name + " is named more than once.");
                if (p.Value.ValueKind is not (JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False))
                    return (null, "apply.changes." + p.Name + " is not a scalar.");
                changes.Add(new(p.Name, p.Value.Clone()));
            }
            if (changes.Count == 0) return (null, "apply.changes is empty.");
            if (changes.Count > MaxChanges) return (null, $"apply.changes has {changes.Count} keys; at most {MaxChanges}.");

            var proof = root.TryGetProperty("proof", out var pf) && pf.ValueKind == JsonValueKind.True;
            return (new(reader, changes, proof), null);
        }
        catch (JsonException) { return (null, "apply is not JSON."); }
    }

    private static string? SetField(JsonObject block, string? sub, string field, JsonNode value)
    {
        if (sub is not null)
        {
            if (block[sub] is not JsonObject s) return $"the camera's block has no {sub}";
            if (!s.ContainsKey(field)) return $"the camera's block has no {sub}.{field}";
            s[field] = value;
        }
        else
        {
            if (!block.ContainsKey(field)) return $"the camera's block has no {field}";
            block[field] = value;
        }
        return null;
    }

    private static string? SetInt(JsonObject block, string? sub, string field, JsonElement t, int min, int max) =>
        !TryInt(t, out var v) || v < min || v > max ? $"target is not a whole number in {min}..{max}" : SetField(block, sub, field, v);

    private static string? SetBool(JsonObject block, string? sub, string field, JsonElement t) =>
        !TryBool(t, out var v) ? "target is not a boolean" : SetField(block, sub, field, v ? 1 : 0);

    private static string? SetToken(JsonObject block, string field, string token) =>
        // A value the camera already holds is left as it is.
        block[field] is JsonValue held && held.TryGetValue<string>(out var now)
            && string.Equals(now, token, StringComparison.OrdinalIgnoreCase)
        ? null : SetField(block, null, field, token);

    private static string? Token(JsonElement t) => t.ValueKind == JsonValueKind.String ? t.GetString()?.Trim().ToLowerInvariant() : null;
    private static bool TryInt(JsonElement t, out int v) { v = 0; return t.ValueKind == JsonValueKind.Number && t.TryGetInt32(out v); }
    private static bool TryBool(JsonElement t, out bool v) { v = t.ValueKind == JsonValueKind.True; return t.ValueKind is JsonValueKind.True or JsonValueKind.False; }

    private static string? ReolinkErrorText(JsonObject item)
    {
        if (item["error"] is not JsonObject e) return null;
        var detail = e["detail"] is JsonNode d && d.GetValueKind() == JsonValueKind.String ? e["detail"]!.GetValue<string>() : null;
        var code = e["rspCode"] is JsonNode c && c.GetValueKind() == JsonValueKind.Number ? e["rspCode"]!.ToJsonString() : null;
        return code is null ? detail : "rspCode " + code + ": " + (detail ?? "error");
    }
}
