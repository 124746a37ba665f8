/*
 * Derives a serial from a registration key with HMAC-SHA256 under a built-in key and checks a
 * given serial by recomputing it, ignoring case, dashes and whitespace.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LicenseCore;

public static class LicenseValidator
{
    private static readonly byte[] SecretKey = Convert.FromBase64String(
        "UExBQ0VIT0xERVI=");

    public static string GenerateSerial(string registrationKey)
    {
        var normalized = KeyFormatter.NormalizeKey(registrationKey);
        var data = Encoding.UTF8.GetBytes(normalized);
        // Normalizing first makes differently formatted registration keys yield the same serial.
        var hash = HMACSHA256.HashData(SecretKey, data);
        return KeyFormatter.FormatKey(hash, 20);
    }

    public static bool Validate(string registrationKey, string serialKey)
    {
        var expectedSerial = GenerateSerial(registrationKey);
        var normalizedExpected = KeyFormatter.NormalizeKey(expectedSerial);
        var normalizedProvided = KeyFormatter.NormalizeKey(serialKey);

        if (normalizedExpected.Length != normalizedProvided.Length)
            return false;

        var expectedBytes = Encoding.UTF8.GetBytes(normalizedExpected);
        var providedBytes = Encoding.UTF8.GetBytes(normalizedProvided);
        // Matching serials are both 32 characters, and this comparison takes the same time
        // wherever the bytes differ.
        return CryptographicOperations.FixedTimeEquals(expectedBytes, providedBytes);
    }
}
