using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace WelmeTor.Services;

#pragma warning disable CA1416 // Windows-only

/// <summary>
/// Generates a stable hardware identifier from CPU ID + Disk Serial + Windows Machine GUID.
/// Format: 32 base-32 chars.
/// </summary>
public static class HardwareIdService
{
    private static readonly char[] Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789".ToCharArray();

    /// <summary>
    /// Generate the hardware ID string for this machine.
    /// </summary>
    public static string Generate()
    {
        var sb = new StringBuilder();
        sb.Append(GetCpuId());
        sb.Append('|');
        sb.Append(GetDiskSerial());
        sb.Append('|');
        sb.Append(GetMachineGuid());

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return Encode(hash, 20); // 20 bytes = 160 bits → 32 chars base-32
    }

    /// <summary>
    /// Format the ID with dashes for display, in groups of 5 chars.
    /// </summary>
    public static string FormatWithDashes(string id)
    {
        // Remove any existing dashes and whitespace first
        var clean = new string(id.ToUpperInvariant().Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray());
        var groups = new List<string>();
        for (int i = 0; i < clean.Length; i += 5)
        {
            int len = Math.Min(5, clean.Length - i);
            groups.Add(clean.Substring(i, len));
        }
        return string.Join("-", groups);
    }

    /// <summary>
    /// Encode bytes to base-32 string (using custom alphabet, 32 chars per 20 bytes).
    /// </summary>
    private static string Encode(byte[] data, int byteCount)
    {
        // 20 bytes = 160 bits → ceil(160/5) = 32 chars
        int charCount = (byteCount * 8 + 4) / 5;
        var chars = new char[charCount];

        for (int i = 0; i < charCount; i++)
        {
            int bitIndex = i * 5;
            int byteIndex = bitIndex / 8;
            int bitOffset = bitIndex % 8;

            int value;
            if (byteIndex < byteCount - 1 || bitOffset <= 3)
            {
                value = (data[byteIndex] << bitOffset) & 0xFF;
                if (byteIndex + 1 < byteCount)
                    value |= data[byteIndex + 1] >> (8 - bitOffset);
                value >>= 3;
            }
            else
            {
                // Last partial bits — pad with zeros
                value = (data[byteIndex] << bitOffset) & 0xFF;
                value >>= 3;
            }

            chars[i] = Alphabet[value & 0x1F];
        }

        return new string(chars);
    }

    private static string GetCpuId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            foreach (var obj in searcher.Get())
            {
                return obj["ProcessorId"]?.ToString() ?? "";
            }
        }
        catch { }
        return "";
    }

    private static string GetDiskSerial()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0");
            foreach (var obj in searcher.Get())
            {
                return obj["SerialNumber"]?.ToString()?.Trim() ?? "";
            }
        }
        catch { }
        return "";
    }

    private static string GetMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? "";
        }
        catch { }
        return "";
    }
}

#pragma warning restore CA1416
