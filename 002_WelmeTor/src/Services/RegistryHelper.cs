/*
 * Opens the machine-wide application key in the 64-bit registry view, whatever the process
 * bitness; the caller owns each returned key and must dispose it.
 */
using Microsoft.Win32;

namespace WelmeTor.Services;

public static class RegistryHelper
{
    private const string KeyPath = @"SOFTWARE\WelmeTor";

    public static RegistryKey OpenOrCreate()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return hklm.CreateSubKey(KeyPath, true)!;
    }

    public static RegistryKey? OpenReadOnly()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // Returns null when the key is absent, whereas OpenOrCreate creates it.
        return hklm.OpenSubKey(KeyPath, false);
    }

    public static RegistryKey? OpenWritable()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return hklm.OpenSubKey(KeyPath, true);
    }
}
