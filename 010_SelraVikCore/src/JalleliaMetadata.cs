using System.Globalization;
using System.Xml.Linq;

namespace SelraVik.Core;

/// <summary>
/// Parsers for a shot's <c>imageinfo.xml</c> and <c>shotinfo.json</c>.
/// </summary>
public static class JalleliaMetadata
{
    /// <summary>
    /// Parses one shot's <c>imageinfo.xml</c>. Returns <c>null</c> rather than
    /// throwing when the document is absent, empty, or has no usable
    /// <c>&lt;guid&gt;</c> / camera block.
    /// </summary>
    public static JalleliaImageInfo ParseImageInfo(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            var root = XDocument.Parse(xml).Root;
            if (root is null) return null;

            var guid = root.Element("guid")?.Value.Trim();
            if (string.IsNullOrEmpty(guid)) return null;

            var cameras = new List<JalleliaCameraBlock>();
            foreach (var cam in root.Elements("camera"))
            {
                var img = cam.Element("imagedata");
                if (img is null) continue;

                var frames = new List<JalleliaFrame>();
                foreach (var f in cam.Elements("images").Elements("image"))
                {
                    var name = f.Element("filename")?.Value.Trim();
                    if (string.IsNullOrEmpty(name)) continue;
                    frames.Add(new JalleliaFrame(name, ReadLong(f.Element("timetick_unix_us"))));
                }

                cameras.Add(new JalleliaCameraBlock(
                    ReadInt(cam.Attribute("id")?.Value),
                    ReadInt(img.Element("processmode")?.Value),
                    ReadInt(img.Element("width")?.Value),
                    ReadInt(img.Element("height")?.Value),
                    frames));
            }

            return cameras.Count == 0 ? null : new JalleliaImageInfo(guid, cameras);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses one shot's <c>shotinfo.json</c>. Returns <c>null</c> rather than
    /// throwing when the document is empty or not valid JSON.
    ///
    /// <c>BALLIMPACT.valid</c> equal to <c>"1"</c> marks a valid impact. Each
    /// known key found in <c>DATA</c> becomes a club metric, paired with its
    /// <c>Assurance_</c> value.
    /// </summary>
    public static JalleliaShotInfo ParseShotInfo(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;

            var valid = root.TryGetProperty("BALLIMPACT", out var impact)
                        && impact.TryGetProperty("valid", out var validEl)
                        && validEl.ValueKind == System.Text.Json.JsonValueKind.String
                        && validEl.GetString()?.Trim() == "1";

            IReadOnlyDictionary<string, JalleliaClubMetric> clubs = null;
            if (root.TryGetProperty("DATA", out var data) && data.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                var metrics = new Dictionary<string, JalleliaClubMetric>(StringComparer.Ordinal);
                foreach (var (fileKey, wireName) in JalleliaClubData.FileKeyToWireName)
                {
                    if (!TryReadPadded(data, fileKey, out var value)) continue;
                    TryReadPadded(data, "Assurance_" + fileKey, out var assurance);
                    metrics[wireName] = new JalleliaClubMetric(value, (int)assurance);
                }
                if (metrics.Count > 0) clubs = metrics;
            }

            return new JalleliaShotInfo(valid, clubs);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a <c>DATA</c> value. The value may be a string, which can be
    /// zero-padded, or a JSON number.
    /// </summary>
    private static bool TryReadPadded(
        System.Text.Json.JsonElement obj,
        string name,
        out double value)
    {
        value = 0;
        if (!obj.TryGetProperty(name, out var el)) return false;
        return el.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String =>
                double.TryParse(el.GetString()?.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value),
            System.Text.Json.JsonValueKind.Number => el.TryGetDouble(out value),
            _ => false
        };
    }

    private static int ReadInt(string raw) =>
        int.TryParse(raw?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    private static long ReadLong(XElement el) =>
        long.TryParse(el?.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
}
