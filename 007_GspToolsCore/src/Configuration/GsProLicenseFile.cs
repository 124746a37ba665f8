/*
 * Locates, validates and reads the license key file. NormalizeKey is the one format check:
 * Contents uses it to build the bytes to write, and Read uses it to flag whether the stored text
 * passes.
 */
namespace GspTools.Core.Configuration;

/// <summary>
/// Reading and writing the license key file. The file holds the key
/// and nothing else.
/// </summary>
public static class GsProLicenseFile
{
    public const string FileName = "gsp.lic";
    public const int MaxKeyLength = 64;
    public const int MaxFileBytes = 4096;

    public static string GetPath(string? root = null)
    {
        return Path.Combine(root ?? "C:\\GSProV1", FileName);
    }

    /// <remarks>Format validation, not a license: accepts only ASCII
    /// letters, digits and hyphens, up to <see cref="MaxKeyLength"/>.</remarks>
    public static string? NormalizeKey(string? key)
    {
        var normalized = key?.Trim();
        // Trimming comes first, so " AB-12 " is accepted as "AB-12", while "AB_12", an all-space
        // key or 65 characters return null.
        if (string.IsNullOrEmpty(normalized) || normalized.Length > MaxKeyLength)
        {
            return null;
        }
        foreach (var character in normalized)
        {
            if (!char.IsAsciiLetterOrDigit(character) && character != '-')
            {
                return null;
            }
        }

        return normalized;
    }

    public static byte[] Contents(string key)
    {
        // Writes only the trimmed ASCII key with no newline; an invalid key throws
        // ArgumentException instead of producing any bytes.
        return System.Text.Encoding.ASCII.GetBytes(NormalizeKey(key) ?? throw new ArgumentException("not a license key", nameof(key)));
    }

    public static GsProLicense? Read(string? path = null)
    {
        var info = new FileInfo(path ?? GetPath(null));
        if (!info.Exists)
        {
            return null;
        }

        var lastChecked = info.LastWriteTimeUtc;
        // Oversized or blank files still yield a result with no key, so callers can tell a present
        // but unusable file from a missing one.
        if (info.Length > MaxFileBytes)
        {
            return new GsProLicense(null, false, lastChecked);
        }

        var key = SharedFile.ReadAllText(info.FullName).Trim();
        if (key.Length == 0)
        {
            return new GsProLicense(null, false, lastChecked);
        }

        // The text is already trimmed, so equality fails only when NormalizeKey rejects the
        // characters or the length.
        return new GsProLicense(key, NormalizeKey(key) == key, lastChecked);
    }
}
