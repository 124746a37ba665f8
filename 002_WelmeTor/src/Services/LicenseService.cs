/*
 * Handles serial-key licensing against the registration key from HardwareFingerprint.Generate: a
 * serial counts only if LicenseValidator accepts it for that key, and it is kept in the registry
 * value SerialKey.
 */
using Microsoft.Win32;
using LicenseCore;

namespace WelmeTor.Services;

public static class LicenseService
{
    private const string SerialKeyValue = "SerialKey";

    public static string GetRegistrationKey() => HardwareFingerprint.Generate();

    /// <summary>
    /// Re-validates on every call, so a stored serial that no longer matches the current
    /// registration key reads as unlicensed.
    /// </summary>
    public static bool IsLicensed()
    {
        var serial = GetStoredSerial();
        if (string.IsNullOrEmpty(serial)) return false;
        return LicenseValidator.Validate(GetRegistrationKey(), serial);
    }

    /// <summary>
    /// Validates the key as given but stores KeyFormatter's normalized form; nothing is written
    /// when validation fails.
    /// </summary>
    public static bool Activate(string serialKey)
    {
        if (!LicenseValidator.Validate(GetRegistrationKey(), serialKey))
            return false;

        StoreSerial(serialKey);
        return true;
    }

    private static void StoreSerial(string serialKey)
    {
        using var key = RegistryHelper.OpenOrCreate();
        key.SetValue(SerialKeyValue, KeyFormatter.NormalizeKey(serialKey), RegistryValueKind.String);
    }

    private static string? GetStoredSerial()
    {
        using var key = RegistryHelper.OpenReadOnly();
        return key?.GetValue(SerialKeyValue) as string;
    }

    public static bool ActivateElevated(string serialKey)
        => PinService.RunElevated($"--activate \"{KeyFormatter.NormalizeKey(serialKey)}\"");

    /// <summary>
    /// A missing registry key or value is ignored.
    /// </summary>
    public static void RemoveSerial()
    {
        using var key = RegistryHelper.OpenWritable();
        key?.DeleteValue(SerialKeyValue, throwOnMissingValue: false);
    }

    /// <summary>
    /// Writes without validating, unlike Activate.
    /// </summary>
    public static void StoreSerialDirect(string serialKey)
        => StoreSerial(serialKey);
}
