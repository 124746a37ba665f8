using System.Globalization;
using Microsoft.Win32;
using SelraVik.Core;

namespace SelraVik.Host;

/// <summary>
/// Value-level access to the launcher's window-state values under the fixed
/// <c>Software\Jallelia\Launcher</c> path of the given hive root. Writes touch only the named values.
/// The readers never throw: a missing key, an unreadable hive or an unparsable value all read as
/// "not recorded".
/// </summary>
public static class JalleliaWindowStore
{
    /// <summary>The VIEW display monitor value. String value; absent = not recorded.</summary>
    public const string ViewDisplayMonitor = "Setting_Software_Jallelia_View_DisplayMonitor";

    public static JalleliaWindowValues? ReadWindow(RegistryKey hiveRoot, string prefix)
    {
        try
        {
            using var launcher = hiveRoot.OpenSubKey(@"Software\Jallelia\Launcher");
            if (launcher is null) return null;
            // Top/Left/Width/Height are all or none: a partial write must read as
            // "not recorded", not as a zero-sized window on-screening.
            var top = Int(launcher.GetValue($"{prefix}Top"));
            var left = Int(launcher.GetValue($"{prefix}Left"));
            var width = Int(launcher.GetValue($"{prefix}Width"));
            var height = Int(launcher.GetValue($"{prefix}Height"));
            var maximized = Int(launcher.GetValue($"{prefix}Maximized"));
            if (top is null || left is null || width is null || height is null) return null;
            var state = maximized is 1 or 2 ? (JalleliaWindowState)maximized.Value : JalleliaWindowState.Normal;
            return new JalleliaWindowValues(left.Value, top.Value, width.Value, height.Value, state);
        }
        catch { return null; }
    }

    /// <summary>Writes the four geometry values as strings and <c>Maximized</c> as a DWORD.</summary>
    public static bool WriteWindow(RegistryKey hiveRoot, string prefix, JalleliaWindowValues values)
    {
        try
        {
            using var launcher = hiveRoot.OpenSubKey(@"Software\Jallelia\Launcher", writable: true);
            if (launcher is null) return false;
            launcher.SetValue($"{prefix}Top", values.Top.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
            launcher.SetValue($"{prefix}Left", values.Left.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
            launcher.SetValue($"{prefix}Width", values.Width.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
            launcher.SetValue($"{prefix}Height", values.Height.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
            launcher.SetValue($"{prefix}Maximized", (int)values.State, RegistryValueKind.DWord);
            return true;
        }
        catch { return false; }
    }

    public static string? ReadViewMonitor(RegistryKey hiveRoot)
    {
        try { using var k = hiveRoot.OpenSubKey(@"Software\Jallelia\Launcher"); return k?.GetValue(ViewDisplayMonitor) as string; }
        catch { return null; }
    }

    public static bool WriteViewMonitor(RegistryKey hiveRoot, string text)
    {
        try
        {
            using var k = hiveRoot.OpenSubKey(@"Software\Jallelia\Launcher", writable: true);
            if (k is null) return false;
            k.SetValue(ViewDisplayMonitor, text, RegistryValueKind.String);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Whether the hive carries the launcher key.</summary>
    public static bool HasLauncherKey(RegistryKey hiveRoot)
    {
        try
        {
            using var launcher = hiveRoot.OpenSubKey(@"Software\Jallelia\Launcher");
            return launcher is not null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Number reader: accepts a DWORD or a numeric string (exponent forms included), rounded
    /// away from zero; anything else reads as null.
    /// </summary>
    private static int? Int(object? value) => value switch
    {
        int i => i,
        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            && !double.IsNaN(d) && !double.IsInfinity(d) => (int)Math.Round(d, MidpointRounding.AwayFromZero),
        _ => null,
    };
}
