/*
 * Encodes bytes as base-32 text over a 32-symbol alphabet lacking I, O, 0 and 1, splits it into
 * dash-separated groups of five, and normalizes keys by uppercasing and dropping dashes and
 * whitespace so comparisons ignore formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LicenseCore;

public static class KeyFormatter
{
    private static readonly char[] Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789".ToCharArray();

    public static string FormatKey(byte[] data, int byteCount)
    {
        var chars = Encode(data, byteCount);
        var groups = new List<string>();
        // For 20 bytes, 32 characters become six groups of five plus a last group of two.
        for (int i = 0; i < chars.Length; i += 5)
        {
            int len = Math.Min(5, chars.Length - i);
            groups.Add(new string(chars, i, len));
        }
        return string.Join("-", groups);
    }

    public static string FormatWithDashes(string key)
    {
        var normalized = NormalizeKey(key);
        var groups = new List<string>();
        for (int i = 0; i < normalized.Length; i += 5)
        {
            int len = Math.Min(5, normalized.Length - i);
            groups.Add(normalized.Substring(i, len));
        }
        return string.Join("-", groups);
    }

    public static string NormalizeKey(string key)
    {
        // For example "ab-cd e" becomes "ABCDE".
        return new string(key.ToUpperInvariant().Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray());
    }

    public static bool IsValidFormat(string key)
    {
        var normalized = NormalizeKey(key);
        // Empty input is invalid; lowercase passes because it is uppercased first.
        if (normalized.Length == 0) return false;
        return normalized.All(c => Array.IndexOf(Alphabet, c) >= 0);
    }

    private static char[] Encode(byte[] data, int byteCount)
    {
        // Rounds the bit count up to whole 5-bit characters: 20 bytes give (160+4)/5 = 32.
        int charCount = (byteCount * 8 + 4) / 5;
        var result = new char[charCount];
        for (int i = 0; i < charCount; i++)
        {
            int bitPos = i * 5;
            int bytePos = bitPos / 8;
            int bitOffset = bitPos % 8;

            int val;
            if (bytePos < byteCount - 1 || bitOffset <= 3)
            {
                // Takes 5 bits most-significant first: for i=1, bitPos 5 keeps the low 3 bits of
                // byte 0 on top, the next byte fills the following bits, and the shift by 3 leaves
                // 5 bits.
                val = (data[bytePos] << bitOffset) & 0xFF;
                if (bytePos + 1 < byteCount)
                    val |= data[bytePos + 1] >> (8 - bitOffset);
                val >>= 3;
            }
            else
            {
                // In the last byte the missing low bits are zero.
                val = (data[bytePos] << bitOffset) & 0xFF;
                val >>= 3;
            }
            result[i] = Alphabet[val & 0x1F];
        }
        return result;
    }
}
