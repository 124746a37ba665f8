using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace WelmeTor.Services.Network;

/// <summary>One vendor reply, bounded. The read, never the camera, says <c>command</c>:
/// `Get`-prefixed only (<see cref="CameraReaderProfile.GetCommand"/>) — the camera is a relay
/// read through for diagnosis, never written from, restarted or remapped.</summary>
public static class CameraRawReadRules
{
    /// <summary>At most this many reply bytes are persisted; a larger one-page reply (a whole
    /// ONVIF profiles page, a streaming config) is cut and says so, rather than blowing the
    /// document up on one station's config.</summary>
    public const int MaxReplyBytes = 262_144;

    /// <summary>The fixed replacement for a secret — many cameras hand a <c>GetUsers</c>
    /// list back as if it were public.</summary>
    public const string Redacted = "[redacted]";

    /// <summary>ONVIF service label → its WSDL namespace. A small fixed set: the service the
    /// command runs on is the camera's to name, the doors it can open are ours and nothing else.</summary>
    public static readonly IReadOnlyDictionary<string, string> OnvifServices = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["device"] = "http://www.onvif.org/ver10/device/wsdl",
        ["media"] = "http://www.onvif.org/ver10/media/wsdl",
        ["media2"] = "http://www.onvif.org/ver20/media/wsdl",
        ["imaging"] = "http://www.onvif.org/ver20/imaging/wsdl",
        ["ptz"] = "http://www.onvif.org/ver20/ptz/wsdl",
        ["deviceio"] = "http://www.onvif.org/ver10/deviceIO/wsdl",
        ["analytics"] = "http://www.onvif.org/ver20/analytics/wsdl",
        ["events"] = "http://www.onvif.org/ver10/events/wsdl",
    };

    /// <summary>An XML element name: a parameter name becomes an element of the body, so it is
    /// held to the shape of one rather than splicing the body open.</summary>
    private static readonly Regex XmlName = new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);

    /// <summary>Turns a <c>camera_read</c> object into a request, or says what is wrong with
    /// it. Only reader/service/command/params are read — the rest of the object is not
    /// spent here, or acted on.</summary>
    public static (Request? Request, string? Error, string? Kind) ParseRequest(string readJson)
    {
        if (string.IsNullOrWhiteSpace(readJson))
            return (null, "The request carried no read object.", "refused");
        try
        {
            using var document = JsonDocument.Parse(readJson);
            var read = document.RootElement;
            if (read.ValueKind != JsonValueKind.Object)
                return (null, "read is not an object.", "refused");
            static string? Str(JsonElement o, string name) =>
                o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

            var reader = Str(read, "reader")?.Trim().ToLowerInvariant();
            var command = Str(read, "command")?.Trim();
            if (string.IsNullOrEmpty(reader))
                return (null, "read.reader is missing.", "refused");
            if (command == null || !CameraReaderProfile.GetCommand.IsMatch(command))
                return (null, $"Refused: '{command}' is not a Get command; nothing was sent to the camera.", "refused");

            string? service = null;
            if (reader == "onvif")
            {
                service = Str(read, "service")?.Trim().ToLowerInvariant() ?? "device";
                if (!OnvifServices.ContainsKey(service))
                    return (null, $"Unknown ONVIF service '{service}'; this build has: {string.Join(", ", OnvifServices.Keys)}.", "unsupported");
            }

            List<KeyValuePair<string, object?>>? parameters = null;
            if (read.TryGetProperty("params", out var p) && p.ValueKind != JsonValueKind.Null)
            {
                if (p.ValueKind != JsonValueKind.Object)
                    return (null, "read.params is not an object.", "refused");
                parameters = new List<KeyValuePair<string, object?>>();
                foreach (var item in p.EnumerateObject())
                {
                    object? value = item.Value.ValueKind switch
                    {
                        JsonValueKind.String => item.Value.GetString(),
                        JsonValueKind.Number => item.Value.TryGetInt64(out var i) ? (object)i : item.Value.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => Invalid.Value,
                    };
                    if (value is Invalid)
                        return (null, $"read.params.{item.Name} is not a scalar.", "refused");
                    if (reader == "onvif" && !XmlName.IsMatch(item.Name))
                        return (null, $"read.params.{item.Name} is not an element name.", "refused");
                    parameters.Add(new KeyValuePair<string, object?>(item.Name, value));
                }
            }
            return (new Request(reader, command, service, parameters), null, null);
        }
        catch (JsonException)
        {
            return (null, "read is not JSON.", "refused");
        }
    }

    /// <summary>The ONVIF bodies are namespace-qualified under their own service's WSDL and
    /// the element name is the operation, each parameter one child element.</summary>
    public static string OnvifOperationBody(Request request)
    {
        var sb = new StringBuilder();
        sb.Append('<').Append(request.Command).Append(" xmlns=\"").Append(OnvifServices[request.Service ?? "device"]).Append('"');
        if (request.Params is not { Count: > 0 } ps) return sb.Append("/>").ToString();
        sb.Append('>');
        foreach (var (name, value) in request.Params)
            sb.Append('<').Append(name).Append('>').Append(SecurityElement.Escape(ParamText(value))).Append("</").Append(name).Append('>');
        return sb.Append("</").Append(request.Command).Append('>').ToString();
    }

    /// <summary>The Reolink bodies carry the command in their own vocabulary.</summary>
    public static string ReolinkBody(Request request)
    {
        var param = request.Params != null
            ? request.Params.ToDictionary(kv => kv.Key, kv => kv.Value)
            : new Dictionary<string, object?> { ["channel"] = 0 };
        return JsonSerializer.Serialize(new[] { new Dictionary<string, object?> { ["cmd"] = request.Command, ["action"] = 0, ["param"] = param } });
    }

    /// <summary>What Reolink says about a command it does not support: a
    /// one-element array of <c>{"cmd":…,"error":{"rspCode":-9}}</c> — the capability, or
    /// its absence, told rather than guessed.</summary>
    public static bool IsReolinkNotSupported(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var element = document.RootElement.ValueKind == JsonValueKind.Array
                ? document.RootElement.EnumerateArray().FirstOrDefault() : document.RootElement;
            return element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.Object
                && error.TryGetProperty("rspCode", out var rsp)
                && rsp.ValueKind == JsonValueKind.Number
                && rsp.TryGetInt32(out var code) && code == -9;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>A secret's name: anything that says Password (or passwd / pwd / passphrase),
    /// or carries the other shapes a camera hands a credential under.</summary>
    public static bool IsSecretName(string localName)
    {
        var lower = localName.ToLowerInvariant();
        return lower.Contains("password") || lower.Contains("passwd") || lower.Contains("pwd")
            || lower.Contains("passphrase") || lower.Contains("secret") || lower.Contains("psk")
            || lower == "key";
    }

    /// <summary>The reply, redacted — and the form it was read in (a JSON or XML document is
    /// rewritten only when something in it was redacted).</summary>
    public static (string Format, string Text, IReadOnlyList<string> Redacted) Redact(string reply)
    {
        var trimmed = reply.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (trimmed.StartsWith('{') || trimmed.StartsWith('['))
        {
            JsonNode? node = null;
            try { node = JsonNode.Parse(trimmed); } catch (JsonException) { }
            if (node != null)
            {
                var paths = new List<string>();
                RedactJson(node, "", paths);
                return ("json", paths.Count == 0 ? reply : node.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), paths);
            }
        }
        if (trimmed.StartsWith('<'))
        {
            XDocument? document = null;
            try { document = XDocument.Parse(trimmed, LoadOptions.PreserveWhitespace); }
            catch (XmlException) { }
            if (document?.Root != null)
            {
                var paths = new List<string>();
                RedactXml(document.Root, document.Root.Name.LocalName, paths);
                return ("xml", paths.Count == 0 ? reply : document.Declaration != null
                    ? document.Declaration + document.ToString(SaveOptions.DisableFormatting)
                    : document.ToString(SaveOptions.DisableFormatting), paths);
            }
        }
        return ("text", reply, Array.Empty<string>());
    }

    private static void RedactJson(JsonNode node, string path, List<string> paths)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var name in obj.Select(kv => kv.Key).ToList())
                {
                    var here = path.Length == 0 ? name : path + "." + name;
                    if (IsSecretName(name))
                    {
                        obj[name] = Redacted;
                        paths.Add(here);
                    }
                    else if (obj[name] is { } child)
                        RedactJson(child, here, paths);
                }
                break;
            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                    if (arr[i] is { } child) RedactJson(child, $"{path}[{i}]", paths);
                break;
        }
    }

    private static void RedactXml(XElement el, string path, List<string> paths)
    {
        foreach (var attribute in el.Attributes())
        {
            if (attribute.IsNamespaceDeclaration || !IsSecretName(attribute.Name.LocalName)) continue;
            attribute.Value = Redacted;
            paths.Add(path + "/@" + attribute.Name.LocalName);
        }
        foreach (var child in el.Elements().ToList())
        {
            var here = path + "/" + child.Name.LocalName;
            if (IsSecretName(child.Name.LocalName))
            {
                child.RemoveNodes();
                child.Value = Redacted;
                paths.Add(here);
            }
            else RedactXml(child, here, paths);
        }
    }

    /// <summary>The reply's bytes kept under <see cref="MaxReplyBytes"/> (and the fact of
    /// truncation says so).</summary>
    public static (string Text, bool Truncated) Truncate(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length <= MaxReplyBytes) return (text, false);
        var length = MaxReplyBytes;
        while (length > 0 && (bytes[length] & 0xC0) == 0x80) length--;  // never a broken codepoint
        return (Encoding.UTF8.GetString(bytes, 0, length), true);
    }

    /// <summary>The wire body of one probe. <c>reply</c> depends on <c>format</c> — a
    /// JSON or XML document (rewritten where redacted), or the raw text for a reply that
    /// carried none.</summary>
    public static Dictionary<string, object?> Body(Request? request, string? readerToken, int? port, byte[]? raw, bool ok, string? error, string? errorKind, DateTime nowUtc)
    {
        string? format = null, text = null;
        IReadOnlyList<string> redacted = Array.Empty<string>();
        var truncated = false;
        if (raw != null)
        {
            (format, text, redacted) = Redact(Encoding.UTF8.GetString(raw));
            (text, truncated) = Truncate(text!);
        }
        return new Dictionary<string, object?>
        {
            ["probed_at"] = WireTime.Iso(nowUtc),
            ["ok"] = ok,
            ["error"] = ok ? null : error,
            ["error_kind"] = ok ? null : errorKind,
            ["reader"] = request?.Reader ?? readerToken,
            ["port"] = port,
            ["command"] = request?.Command,
            ["format"] = format,
            ["reply"] = text,
            ["reply_bytes"] = raw?.Length,
            ["truncated"] = truncated,
            ["redacted"] = redacted,
        };
    }

    private static string ParamText(object? value) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>The request, exactly as the camera is to be asked — every field held to a
    /// fixed shape first.</summary>
    public sealed record Request(string Reader, string Command, string? Service, IReadOnlyList<KeyValuePair<string, object?>>? Params);

    private sealed class Invalid { public static readonly Invalid Value = new(); }
}
