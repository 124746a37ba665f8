using Microsoft.Win32;

namespace GspTools.Core.Configuration;

/// <summary>
/// Reads and edits the per-user Unity display keys GSPro reads at startup — <c>HKCU\Software\GSPro\GSPro</c>.
/// The key holds far more than display settings, so this class writes single
/// <see cref="RegistryValueKind.DWord"/> values in place and never deletes or recreates the subkey.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class UnityScreenStore
{
    /// <summary>Unity value name for the horizontal playing-area size, in pixels.</summary>
    public const string WidthValue = "Screenmanager Resolution Width_h182942802";

    /// <summary>Unity value name for the vertical playing-area size, in pixels.</summary>
    public const string HeightValue = "Screenmanager Resolution Height_h2627697771";

    /// <summary>Unity value name for the "use native resolution" flag. 1 = on, 0 = off.</summary>
    public const string UseNativeValue = "Screenmanager Resolution Use Native_h1405027254";

    /// <summary>Unity value name for the display mode. 3 windowed, 1 borderless.</summary>
    public const string FullscreenModeValue = "Screenmanager Fullscreen mode_h3630240806";

    /// <summary>GSPro's quality key. An index into <see cref="GspTools.Core.Models.GsProQualityLevels.Stable"/>.</summary>
    public const string QualityValue = "UnityGraphicsQuality_h1669003810";

    /// <summary>GSPro's monitor selector. Zero-based Unity indexing.</summary>
    public const string MonitorValue = "UnitySelectMonitor_h17969598";

    /// <summary>
    /// Reads the Unity display values under the GSPro subkey of <paramref name="hiveRoot"/>. The
    /// root is taken as a parameter so tests can point it at a throwaway hive. Returns null when
    /// the GSPro key does not exist, and a <see cref="UnityScreenValues"/> whose every unset field
    /// is null otherwise.
    /// </summary>
    /// <param name="hiveRoot">The per-user hive root, normally <see cref="Registry.CurrentUser"/>.</param>
    /// <returns>The current Unity display values, or null when the GSPro key is missing.</returns>
    public static UnityScreenValues? Read(RegistryKey hiveRoot)
    {
        using var key = hiveRoot.OpenSubKey("Software\\GSPro\\GSPro");
        if (key is null)
            return null;

        return new UnityScreenValues(
            Int(key, WidthValue),
            Int(key, HeightValue),
            Int(key, UseNativeValue) is { } native ? native != 0 : null,
            Int(key, FullscreenModeValue),
            Int(key, QualityValue),
            Int(key, MonitorValue));
    }

    /// <summary>
    /// Works out which Unity DWords <paramref name="target"/> needs to set, relative to
    /// <paramref name="current"/>. Pure and side-effect free, so the switch can be
    /// planned and asserted without touching the registry.
    ///
    /// Only what the target asks for changes. A field already at the wanted value is left alone.
    /// </summary>
    /// <param name="current">The values GSPro currently persists, or null when the GSPro subkey is missing.</param>
    /// <param name="target">What the caller wants — any subset of the switcher modes.</param>
    /// <returns>Value name to DWord to write. Empty when nothing needs to change.</returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="target"/> asks for an explicit resolution (<see cref="UnityScreenTarget.NativeResolution"/> false) without a positive Width and Height,
    /// or carries an unknown quality level or monitor index.
    /// </exception>
    public static IReadOnlyDictionary<string, int> Plan(UnityScreenValues? current, UnityScreenTarget target)
    {
        var writes = new Dictionary<string, int>(StringComparer.Ordinal);

        void Want(string name, int value, int? have)
        {
            if (have != value)
                writes[name] = value;
        }

        if (target.Windowed is { } windowed)
            Want(FullscreenModeValue, windowed ? UnityScreenValues.WindowedMode : UnityScreenValues.FullScreenWindowMode, current?.FullscreenMode);

        if (target.NativeResolution is { } native && native)
        {
            // Turning native on is enough; the size keys are left as the user had them.
            Want(UseNativeValue, 1, current?.UseNative is { } wasNative ? wasNative ? 1 : 0 : null);
        }
        else if (target.NativeResolution is { } explicitSize && !explicitSize)
        {
            if (target.Width <= 0 || target.Height <= 0)
                throw new ArgumentOutOfRangeException(nameof(target), "An explicit resolution needs a positive width and height.");

            Want(WidthValue, target.Width, current?.Width);
            Want(HeightValue, target.Height, current?.Height);
            Want(UseNativeValue, 0, current?.UseNative is { } wasNative ? wasNative ? 1 : 0 : null);
        }

        if (target.QualityLevel is { } quality)
        {
            if (quality < 0 || quality >= GspTools.Core.Models.GsProQualityLevels.Stable.Count)
                throw new ArgumentOutOfRangeException(nameof(target), quality, "Unknown quality level.");

            Want(QualityValue, quality, current?.QualityLevel);
        }

        if (target.MonitorIndex is { } monitor)
        {
            if (monitor < 0 || monitor >= 8)
                throw new ArgumentOutOfRangeException(nameof(target), monitor, "Monitor index out of Unity's range.");

            Want(MonitorValue, monitor, current?.MonitorIndex);
        }

        return writes;
    }

    /// <summary>
    /// Writes the planned DWords in place, leaving the rest of the GSPro subkey
    /// untouched. Writes nothing when <paramref name="writes"/> is empty.
    /// </summary>
    /// <param name="hiveRoot">HKCU, normally.</param>
    /// <param name="writes">The output of <see cref="Plan"/> — Unity value name to DWord.</param>
    /// <returns>True when the GSPro subkey existed and the writes were applied; false when there is no subkey to write into.</returns>
    public static bool Write(RegistryKey hiveRoot, IReadOnlyDictionary<string, int> writes)
    {
        using var key = hiveRoot.OpenSubKey("Software\\GSPro\\GSPro", writable: true);
        if (key is null)
            return false;

        foreach (var (name, value) in writes)
            key.SetValue(name, value, RegistryValueKind.DWord);
        return true;
    }

    /// <summary>Reads an integer value, handling the three storage shapes a registry integer can take.</summary>
    private static int? Int(RegistryKey key, string name)
    {
        switch (key.GetValue(name))
        {
            case int i:
                return i;
            case long l when l is >= int.MinValue and <= int.MaxValue:
                return (int)l;
            case byte[] bytes when bytes.Length == 4:
                return BitConverter.ToInt32(bytes, 0);
            default:
                return null;
        }
    }
}
