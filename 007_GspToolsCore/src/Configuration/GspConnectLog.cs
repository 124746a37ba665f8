/*
 * Recognizes GSPconnect's rotated debug-log file names and reads the log4net root level from the
 * config file next to the connect executable. TryParseArchiveDate does the name parsing, and
 * IsArchiveFileName reduces it to a bool. ReadInstalledRootLevel finds the config through Folder
 * and hands its text to ReadRootLevel. Both readers turn any failure into null rather than
 * throwing.
 */
using System.Xml.Linq;

namespace GspTools.Core.Configuration;

public static class GspConnectLog
{
    public const string LiveFileName = "ConnectDebug.txt";
    public const string ConfigFileName = "GSPconnect.exe.config";
    public static string? Folder
    {
        get => Path.GetDirectoryName(GsProPaths.GetConnectPath());
    }

    public static bool IsArchiveFileName(string fileName)
    {
        return TryParseArchiveDate(fileName, out _);
    }

    /// <remarks>Archives are ConnectDebug.txt.yyyy-MM-dd, optionally
    /// followed by a dot and a numeric counter of up to four digits.</remarks>
    public static bool TryParseArchiveDate(string fileName, out DateOnly date)
    {
        date = default;
        const string prefix = LiveFileName + ".";
        // Guarantees at least ten characters after the prefix, so the suffix[..10] slice below
        // cannot throw; the prefix match ignores case.
        if (fileName.Length < prefix.Length + 10 || !fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var suffix = fileName[prefix.Length..];
        if (!DateOnly.TryParseExact(
            suffix[..10],
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out date))
        {
            return false;
        }
        if (suffix.Length == 10)
        {
            return true;
        }

        // After the date, only a dot plus one to four digits may follow. Suffix length 10 is date
        // only, 11 is a bare trailing dot and is rejected, and 12 to 15 carry the counter.
        if (suffix[10] != '.' || suffix.Length == 11 || suffix.Length > 15)
        {
            return false;
        }

        for (var index = 11; index < suffix.Length; ++index)
        {
            if (suffix[index] is < '0' or > '9')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Log4net root level from a GSPconnect.exe.config text, uppercased —
    /// null when it can't be determined.
    /// </summary>
    public static string? ReadRootLevel(string configXml)
    {
        try
        {
            var doc = XDocument.Parse(configXml);
            // Prefers log4net/root/level and falls back to a level under any root element; a value
            // of " debug " comes back as "DEBUG".
            var rootLevel = doc.Descendants("log4net").Elements("root").Elements("level").FirstOrDefault()
                ?? doc.Descendants("root").Elements("level").FirstOrDefault();
            var level = rootLevel?.Attribute("value")?.Value?.Trim();
            return string.IsNullOrEmpty(level) ? null : level.ToUpperInvariant();
        }
        catch
        {
            return null;
        }
    }

    public static string? ReadInstalledRootLevel()
    {
        try
        {
            // A null Folder makes Path.Combine throw, and the catch turns that into null, the same
            // as a missing file.
            var config = Path.Combine(Folder!, ConfigFileName);
            return File.Exists(config) ? ReadRootLevel(SharedFile.ReadAllText(config)) : null;
        }
        catch
        {
            return null;
        }
    }
}
