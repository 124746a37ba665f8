using Microsoft.Win32;

namespace SelraVik.Host;

/// <summary>
/// The vendor launcher's preferences, which live under <c>HKCU\SOFTWARE\Jallelia\Launcher</c>.
///
/// Every write is skipped when the value is unchanged.
/// </summary>
public static class JalleliaLauncherSettings
{
    public const string KeyPath = @"Software\Jallelia\Launcher";

    /// <summary>Whether the launcher opens when the PC starts.</summary>
    public const string OpenOnPcStart = "Setting_Preference_AutoStart";

    public const string ThirdPartyAutoLaunch = "Setting_Software_ThirdParty_AutoStart";
    public const string ThirdPartyAutoTerminate = "Setting_Software_ThirdParty_AutoClose";
    public const string ThirdPartySoftware = "Setting_Software_ThirdParty_Software";

    /// <summary>The recognised third-party software values, matched case-sensitively.</summary>
    public static readonly IReadOnlyList<string> ThirdPartySoftwareValues = new[]
    {
        "GSPro", "TGC2019", "E6Connect", "CreativeGolf3D", "ProteePlay",
    };

    public static bool IsRecognisedThirdPartySoftware(string? value) =>
        value is not null && ThirdPartySoftwareValues.Contains(value, StringComparer.Ordinal);

    public static string? ReadString(RegistryKey hiveRoot, string valueName)
    {
        try
        {
            using var key = hiveRoot.OpenSubKey(KeyPath);
            return key?.GetValue(valueName) as string;
        }
        catch
        {
            // Unreadable is treated as absent.
            return null;
        }
    }

    /// <summary>A string value the launcher stores as a string — unlike the <c>DWORD</c> flags beside it.</summary>
    public static bool WriteString(RegistryKey hiveRoot, string valueName, string value)
    {
        try
        {
            using var key = hiveRoot.OpenSubKey(KeyPath, writable: true);
            if (key is null) return false;
            if (string.Equals(ReadString(hiveRoot, valueName), value, StringComparison.Ordinal)) return true;
            key.SetValue(valueName, value, RegistryValueKind.String);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Read a flag, tolerating both a DWORD and a numeric string value; anything else is null.
    /// </summary>
    public static bool? Read(RegistryKey hiveRoot, string valueName)
    {
        bool? value;
        try
        {
            using var key = hiveRoot.OpenSubKey(KeyPath);
            var raw = key?.GetValue(valueName);
            value = raw switch
            {
                int i => i != 0,
                string s when int.TryParse(s, out var n) => n != 0,
                _ => (bool?)null,
            };
        }
        catch
        {
            value = null;
        }
        return value;
    }

    /// <summary>Write a flag as a DWORD, skipping the write when the value is already set.</summary>
    public static bool Write(RegistryKey hiveRoot, string valueName, bool on)
    {
        try
        {
            using var key = hiveRoot.OpenSubKey(KeyPath, writable: true);
            if (key is null) return false;
            if (Read(hiveRoot, valueName) == on) return true;
            key.SetValue(valueName, on ? 1 : 0, RegistryValueKind.DWord);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
