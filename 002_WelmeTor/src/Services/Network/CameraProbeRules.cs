using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WelmeTor.Services.Network;

/// <summary>What RTSP and WS-Discovery replies mean, apart from the sockets that carry them.</summary>
public static class CameraProbeRules
{
    static readonly Regex StatusLine = new(@"^RTSP/1\.\d\s+(\d{3})", RegexOptions.Compiled);

    /// <summary>The status code of an RTSP reply, or null when it is not RTSP.</summary>
    public static int? RtspStatus(string? reply)
    {
        if (string.IsNullOrEmpty(reply)) return null;
        var m = StatusLine.Match(reply.TrimStart());
        return m.Success ? int.Parse(m.Groups[1].Value) : null;
    }

    /// <summary>Any RTSP status line means an RTSP server listens, whatever it answered.</summary>
    public static bool IsRtspReply(string? reply) => RtspStatus(reply) is not null;

    /// <summary>A DESCRIBE on a path answered: served (2xx) or only held back by credentials (401).
    /// Not found (404) and every other status mean the path is not there.</summary>
    public static bool IsRtspPathReply(string? reply) => RtspStatus(reply) is >= 200 and < 300 or 401;

    /// <summary>The WS-Discovery Probe for ONVIF network video transmitters.</summary>
    public static string BuildOnvifProbe(Guid messageId) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
        "<e:Envelope xmlns:e=\"http://www.w3.org/2003/05/soap-envelope\" " +
        "xmlns:w=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" " +
        "xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" " +
        "xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">" +
        "<e:Header><w:MessageID>uuid:" + messageId + "</w:MessageID>" +
        "<w:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</w:To>" +
        "<w:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</w:Action></e:Header>" +
        "<e:Body><d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe></e:Body></e:Envelope>";

    /// <summary>The device-service addresses and scopes of a ProbeMatches reply; null when the
    /// text is not one.</summary>
    public static (IReadOnlyList<Uri> XAddrs, IReadOnlyList<string> Scopes)? ParseProbeMatch(string xml)
    {
        try
        {
            var doc = XDocument.Parse(xml);
            var match = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "ProbeMatch");
            if (match is null) return null;
            string Text(string name) => match.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
            var xaddrs = Text("XAddrs").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(a => Uri.TryCreate(a, UriKind.Absolute, out var u) ? u : null)
                .Where(u => u is not null && (u.Scheme == "http" || u.Scheme == "https"))
                .Select(u => u!).ToList();
            var scopes = Text("Scopes").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            return (xaddrs, scopes);
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }
}
