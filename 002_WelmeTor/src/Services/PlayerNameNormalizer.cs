/*
 * Builds a comparable name by trimming, decomposing to FormD, dropping nonspacing marks and
 * recomposing to FormC; null or empty input returns an empty string.
 */
using System.Globalization;
using System.Text;

namespace WelmeTor.Services;

/// <summary>
/// Stable display name for server-side dedupe: trim + strip diacritics + Unicode NFC.
/// </summary>
public static class PlayerNameNormalizer
{
    public static string Normalize(string? name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;
        var trimmed = name.Trim();
        var d = trimmed.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var c in d)
        {
            // For example, "é" decomposes to "e" plus a combining acute accent, which is skipped,
            // leaving "e".
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            sb.Append(c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
