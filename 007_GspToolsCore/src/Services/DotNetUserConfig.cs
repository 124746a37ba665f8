using System.Xml;
using System.Xml.Linq;
using GspTools.Core.Configuration;

namespace GspTools.Core.Services;

/// <summary>
/// Manipulation for a .NET user.config file under
/// %LOCALAPPDATA%\&lt;Company>\&lt;ProductPath_Strong>\&lt;version>\user.config — the store GSPro reads
/// settings from. The version folder is discovered by a wildcard scan.
///
/// Reads go through SharedFile.OpenRead so a read racing GSPro's own write of
/// this file does not fail with a share violation. Writes are full rewrites
/// (backup then save).
/// </summary>
internal static class DotNetUserConfig
{
    /// <summary>
    /// Pick the best existing user.config path under companyRoot: when more
    /// than one version folder exists, prefer the most recently written config.
    /// Null when no version folder exists.
    /// </summary>
    public static string? ResolvePath(string companyRoot, string directoryPattern)
    {
        if (!Directory.Exists(companyRoot))
            return null;

        string? bestDir = null;
        var bestStamp = DateTime.MinValue;
        foreach (var outer in Directory.EnumerateDirectories(companyRoot, directoryPattern))
        {
            foreach (var inner in Directory.EnumerateDirectories(outer))
            {
                var cfg = Path.Combine(inner, "user.config");
                var stamp = File.Exists(cfg)
                    ? File.GetLastWriteTimeUtc(cfg)
                    : Directory.GetLastWriteTimeUtc(inner) - TimeSpan.FromDays(3650);
                if (bestDir == null || stamp > bestStamp)
                {
                    bestDir = inner;
                    bestStamp = stamp;
                }
            }
        }
        return bestDir == null ? null : Path.Combine(bestDir, "user.config");
    }

    private static XDocument Load(string configPath)
    {
        using var fs = SharedFile.OpenRead(configPath);
        return XDocument.Load(fs);
    }

    /// <summary>Flat name→value map of the settings section; empty when the file or section is absent.</summary>
    public static Dictionary<string, string> ReadValues(string configPath, string sectionName)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(configPath))
            return values;

        var doc = Load(configPath);
        var section = Section(doc, sectionName, create: false);
        foreach (var setting in section?.Elements("setting") ?? Enumerable.Empty<XElement>())
        {
            var name = (string?)setting.Attribute("name");
            if (name != null)
                values[name] = setting.Element("value")?.Value ?? "";
        }
        return values;
    }

    /// <summary>
    /// Update (or insert) the given settings and write the file back — backup
    /// first, then temp-and-rename so the file is rewritten in full.
    /// </summary>
    public static void WriteValues(
        string configPath,
        string sectionName,
        IReadOnlyDictionary<string, string> updates,
        IBackupService backup)
    {
        var doc = File.Exists(configPath) ? Load(configPath) : NewDocument(sectionName);
        var section = Section(doc, sectionName, create: true)!;

        foreach (var (name, value) in updates)
        {
            var setting = section.Elements("setting")
                .FirstOrDefault(e => (string?)e.Attribute("name") == name);
            if (setting == null)
            {
                setting = new XElement("setting",
                    new XAttribute("name", name),
                    new XAttribute("serializeAs", "String"),
                    new XElement("value"));
                section.Add(setting);
            }
            var valueEl = setting.Element("value");
            if (valueEl == null)
            {
                valueEl = new XElement("value");
                setting.Add(valueEl);
            }
            valueEl.RemoveNodes();
            if (value.Length > 0)
                valueEl.Value = value;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        if (backup != null && File.Exists(configPath))
            backup.CreateBackup(configPath);

        // Temp-and-rename: ReadValues takes SharedFile's share-all open, so a
        // direct overwrite could race a concurrent reader mid-write.
        var tempPath = configPath + ".newcfg";
        Save(doc, tempPath);
        File.Move(tempPath, configPath, overwrite: true);
    }

    private static void Save(XDocument doc, string path)
    {
        var settings = new XmlWriterSettings
        {
            Encoding = new System.Text.UTF8Encoding(false),
            Indent = true,
            IndentChars = "    ",
        };
        using var writer = XmlWriter.Create(path, settings);
        doc.Save(writer);
    }

    /// <summary>Returns configuration/userSettings/&lt;sectionName>; creates the chain when asked.</summary>
    private static XElement? Section(XDocument doc, string sectionName, bool create)
    {
        var root = doc.Root;
        if (root == null)
        {
            if (!create) return null;
            root = new XElement("configuration");
            doc.Add(root);
        }

        var userSettings = root.Element("userSettings");
        if (userSettings == null)
        {
            if (!create) return null;
            userSettings = new XElement("userSettings");
            root.Add(userSettings);
        }

        var section = userSettings.Element(sectionName);
        if (section == null)
        {
            if (!create) return null;
            section = new XElement(sectionName);
            userSettings.Add(section);
        }
        return section;
    }

    private static XDocument NewDocument(string sectionName)
    {
        return new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("configuration",
                new XElement("userSettings",
                    new XElement(sectionName))));
    }
}
