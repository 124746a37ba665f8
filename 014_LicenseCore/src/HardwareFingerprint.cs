/*
 * Builds a machine identifier by joining the first processor ID, the serial of disk index 0 and
 * the Windows MachineGuid with '|' and hashing the result, so the same hardware gives the same
 * 32-character key.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LicenseCore;

public static class HardwareFingerprint
{
    public static string Generate()
    {
        var sb = new StringBuilder();

        sb.Append(GetCpuId());
        sb.Append('|');
        sb.Append(GetDiskSerial());
        sb.Append('|');
        sb.Append(GetMachineGuid());

        // Each lookup returns "" on any failure, so a missing part still keeps its separator;
        // SHA-256 yields 32 bytes, of which only the first 20 are encoded.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // Dashes are stripped again, leaving 32 undashed characters.
        return KeyFormatter.NormalizeKey(KeyFormatter.FormatKey(hash, 20));
    }

    private static string GetCpuId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            // Only the first result is used.
            foreach (var item in searcher.Get())
            {
                return item["ProcessorId"]?.ToString() ?? "";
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
            foreach (var item in searcher.Get())
            {
                return item["SerialNumber"]?.ToString()?.Trim() ?? "";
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
