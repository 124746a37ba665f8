/*
 * Builds ONVIF SOAP requests and reads their responses as plain strings, with no network code.
 * SecurityHeader and the body constants are fragments that only become valid XML inside Envelope,
 * which declares the s, tds, trt and tt prefixes they use. The parsers take raw response text and
 * find elements by local name, so any namespace prefix a camera chooses works. Malformed XML or a
 * missing element yields null, or an empty list for profiles, rather than an exception.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace WelmeTor.Services.Network;

public static class OnvifRules
{
    /// <summary>
    /// These URIs are bound to prefixes in Envelope; the header and body fragments refer to them
    /// only through those prefixes.
    /// </summary>
    const string SoapNs = "http://www.w3.org/2003/05/soap-envelope";
    const string DeviceNs = "http://www.onvif.org/ver10/device/wsdl";
    const string MediaNs = "http://www.onvif.org/ver10/media/wsdl";
    const string SchemaNs = "http://www.onvif.org/ver10/schema";
    const string WsseNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    const string WsuNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

    /// <summary>
    /// Body fragments with the tds or trt prefix; on their own they are not well-formed XML,
    /// because the prefix is declared by Envelope.
    /// </summary>
    public const string GetSystemDateAndTimeBody = "<tds:GetSystemDateAndTime/>";
    public const string GetDeviceInformationBody = "<tds:GetDeviceInformation/>";
    public const string GetCapabilitiesBody = "<tds:GetCapabilities><tds:Category>Media</tds:Category></tds:GetCapabilities>";
    public const string GetProfilesBody = "<trt:GetProfiles/>";

    /// <summary>
    /// The digest is Base64(SHA1(nonce bytes, then UTF-8 created, then UTF-8 password)),
    /// concatenated in that order. With a 16-byte nonce and a 24-character created string, the blob
    /// is 40 bytes plus the password. The 20-byte hash becomes 28 Base64 characters. Created must
    /// be the exact string sent in wsu:Created.
    /// </summary>
    public static string PasswordDigest(byte[] nonce, string created, string password)
    {
        byte[] createdBytes = System.Text.Encoding.UTF8.GetBytes(created);
        byte[] passwordBytes = System.Text.Encoding.UTF8.GetBytes(password);
        byte[] blob = new byte[nonce.Length + createdBytes.Length + passwordBytes.Length];
        System.Buffer.BlockCopy(nonce, 0, blob, 0, nonce.Length);
        System.Buffer.BlockCopy(createdBytes, 0, blob, nonce.Length, createdBytes.Length);
        System.Buffer.BlockCopy(passwordBytes, 0, blob, nonce.Length + createdBytes.Length, passwordBytes.Length);
        return System.Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(blob));
    }

    /// <summary>
    /// Each call draws a fresh 16-byte nonce. The format writes createdUtc as given and appends a
    /// literal Z without converting it, so the value must already be UTC. The digest and the Nonce
    /// element share the same nonce and created string, so they stay consistent.
    /// </summary>
    public static string SecurityHeader(string username, string password, System.DateTime createdUtc)
    {
        byte[] nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        string created = createdUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        return "<s:Header>"
            + "<wsse:Security s:mustUnderstand=\"1\" xmlns:wsse=\"" + WsseNs + "\" xmlns:wsu=\"" + WsuNs + "\">"
            + "<wsse:UsernameToken>"
            + "<wsse:Username>" + Escape(username) + "</wsse:Username>"
            + "<wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest\">"
            + PasswordDigest(nonce, created, password) + "</wsse:Password>"
            + "<wsse:Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">"
            + System.Convert.ToBase64String(nonce) + "</wsse:Nonce>"
            + "<wsu:Created>" + created + "</wsu:Created>"
            + "</wsse:UsernameToken>"
            + "</wsse:Security>"
            + "</s:Header>";
    }

    /// <summary>
    /// The header is inserted verbatim, so an empty string gives an envelope with no header at all.
    /// </summary>
    public static string Envelope(string header, string body)
    {
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
            + "<s:Envelope xmlns:s=\"" + SoapNs + "\" xmlns:tds=\"" + DeviceNs + "\" xmlns:trt=\"" + MediaNs + "\" xmlns:tt=\"" + SchemaNs + "\">"
            + header + "<s:Body>" + body + "</s:Body></s:Envelope>";
    }

    /// <summary>
    /// Asks for an RTP-unicast stream over RTSP. The token is escaped because it comes from the
    /// camera's own profile list.
    /// </summary>
    public static string GetStreamUriBody(string profileToken)
    {
        return "<trt:GetStreamUri>"
            + "<trt:StreamSetup><tt:Stream>RTP-Unicast</tt:Stream><tt:Transport><tt:Protocol>RTSP</tt:Protocol></tt:Transport></trt:StreamSetup>"
            + "<trt:ProfileToken>" + Escape(profileToken) + "</trt:ProfileToken></trt:GetStreamUri>";
    }

    // True when xml is a SOAP envelope, so a camera that answers an ONVIF POST with an
    // HTML page is not taken for an ONVIF endpoint.
    public static bool IsSoap(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return false;
        // Only the root's local name is checked, so any SOAP envelope counts, fault envelopes
        // included.
        try { return XDocument.Parse(xml).Root?.Name.LocalName == "Envelope"; }
        catch { return false; }
    }

    /// <summary>
    /// Returns a time only when all six parts parse as integers. An impossible date, such as month
    /// 13, throws ArgumentOutOfRangeException and yields null.
    /// </summary>
    public static DateTime? ParseSystemUtc(string xml)
    {
        XElement? utc = Element(xml, "UTCDateTime");
        if (utc == null) return null;
        int? year = Part("Date", "Year"), month = Part("Date", "Month"), day = Part("Date", "Day");
        int? hour = Part("Time", "Hour"), minute = Part("Time", "Minute"), second = Part("Time", "Second");
        if (year == null || month == null || day == null || hour == null || minute == null || second == null) return null;
        try { return new DateTime(year.Value, month.Value, day.Value, hour.Value, minute.Value, second.Value, DateTimeKind.Utc); }
        catch (ArgumentOutOfRangeException) { return null; }

        // Looks through UTCDateTime's descendants for the first Date or Time element, then reads
        // that element's direct child, for example Date/Year.
        int? Part(string parent, string name)
        {
            XElement? group = utc.Descendants().FirstOrDefault(e => e.Name.LocalName == parent);
            return int.TryParse(group?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value, out int n) ? n : null;
        }
    }

    public sealed record Device(string? Manufacturer, string? Model, string? Firmware, string? Serial);

    /// <summary>
    /// Null when there is no GetDeviceInformationResponse. Each absent field stays null, and
    /// present ones are trimmed.
    /// </summary>
    public static Device? ParseDeviceInformation(string xml)
    {
        XElement? r = Element(xml, "GetDeviceInformationResponse");
        if (r == null) return null;
        return new Device(Field("Manufacturer"), Field("Model"), Field("FirmwareVersion"), Field("SerialNumber"));

        string? Field(string name)
            => r.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
    }

    public static string? ParseMediaXAddr(string xml)
    {
        // Takes the first element named Media anywhere in the document. In a GetCapabilities
        // reply, that is the media capability block. A blank XAddr becomes null.
        XElement? caps = Element(xml, "Media");
        string? value = caps?.Elements().FirstOrDefault(e => e.Name.LocalName == "XAddr")?.Value.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    public sealed record Profile(string Token, string? Name, string? Codec, int? Width, int? Height, double? FrameRate, int? BitrateKbps);

    /// <summary>
    /// A Profiles element without a token attribute is skipped, because every later request needs
    /// that token. Encoder fields stay null when VideoEncoderConfiguration is absent.
    /// </summary>
    public static IReadOnlyList<Profile> ParseProfiles(string xml)
    {
        var list = new List<Profile>();
        XDocument doc;
        try { doc = XDocument.Parse(xml); } catch { return list; }
        IEnumerable<XElement> profiles = doc.Descendants().Where(e => e.Name.LocalName == "Profiles");
        foreach (XElement p in profiles)
        {
            string? token = p.Attribute("token")?.Value;
            if (string.IsNullOrEmpty(token)) continue;
            string? name = p.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value.Trim();
            XElement? encoder = p.Elements().FirstOrDefault(e => e.Name.LocalName == "VideoEncoderConfiguration");
            string? codec = null;
            int? width = null, height = null, bitrate = null;
            double? frameRate = null;
            if (encoder != null)
            {
                codec = encoder.Elements().FirstOrDefault(e => e.Name.LocalName == "Encoding")?.Value.Trim();
                XElement? res = encoder.Elements().FirstOrDefault(e => e.Name.LocalName == "Resolution");
                width = IntOf(res, "Width");
                height = IntOf(res, "Height");
                XElement? rate = encoder.Elements().FirstOrDefault(e => e.Name.LocalName == "RateControl");
                // FrameRateLimit is parsed as an int and widened to double, so a value such as
                // "12.5" gives null.
                frameRate = IntOf(rate, "FrameRateLimit");
                bitrate = IntOf(rate, "BitrateLimit");
            }
            list.Add(new Profile(token!, name, codec, width, height, frameRate, bitrate));
        }
        return list;
    }

    public static string? ParseStreamUri(string xml)
    {
        XElement? mediaUri = Element(xml, "MediaUri");
        string? uri = mediaUri?.Elements().FirstOrDefault(e => e.Name.LocalName == "Uri")?.Value.Trim();
        // Only a non-blank Uri is passed through StripUserinfo.
        return string.IsNullOrEmpty(uri) ? null : StripUserinfo(uri!);
    }

    // ONVIF's GetStreamUri can hand back an rtsp:// URI with the camera's own
    // credentials embedded as userinfo.  The URI is passed on, shown and logged, so the
    // userinfo is dropped; credentials travel separately in the WS-Security header, and
    // an empty userinfo no longer leaves a bare '@'.
    public static string StripUserinfo(string url)
    {
        int schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0) return url;
        int at = url.IndexOf('@', schemeEnd + 3);
        int firstSlash = url.IndexOf('/', schemeEnd + 3);
        if (at < 0 || (firstSlash >= 0 && at > firstSlash)) return url; // no userinfo (or '@' is in the path)
        return url[..(schemeEnd + 3)] + url[(at + 1)..];
    }

    // SOAP fault from the endpoint, else null.  "Sender not Authorized" /
    // "NotAuthorized" means right endpoint, wrong username or digest; any other fault
    // text tells the probe plainly why the camera refused.
    public static string? ParseFault(string xml)
    {
        // Null means the reply holds no Fault element, or is not XML at all.
        XElement? fault = Element(xml, "Fault");
        if (fault == null) return null;
        // The fault's Text, else its Subcode — matched by local name, whatever prefix
        // the camera used.
        string? text = fault.Descendants().FirstOrDefault(e => e.Name.LocalName == "Text")?.Value.Trim();
        if (text == null)
            text = fault.Descendants().FirstOrDefault(e => e.Name.LocalName == "Subcode")?.Value.Trim() ?? "SOAP fault";
        return text;
    }

    /// <summary>
    /// A case-insensitive substring test on the fault text from ParseFault; null gives false.
    /// </summary>
    public static bool IsNotAuthorized(string? faultText)
        => faultText != null
           && (faultText.Contains("NotAuthorized", StringComparison.OrdinalIgnoreCase)
            || faultText.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase)
            || faultText.Contains("Sender not Authorized", StringComparison.OrdinalIgnoreCase)
            || faultText.Contains("FailedAuthentication", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each call parses the whole document again. A parse failure is reported as null, the same as
    /// an absent element.
    /// </summary>
    static XElement? Element(string xml, string localName)
    {
        try { return XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == localName); }
        catch { return null; }
    }

    // ONVIF's numbers are xs:int; anything that doesn't parse as one yields null.
    static int? IntOf(XElement? parent, string name)
        => int.TryParse(parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value, out int n) ? n : null;

    /// <summary>
    /// Escapes XML special characters so that a username or token cannot break the surrounding
    /// markup.
    /// </summary>
    static string Escape(string s) => System.Security.SecurityElement.Escape(s) ?? s;
}
