using Microsoft.Win32;

namespace SelraVik.Host;

/// <summary>
/// Keeps <c>VIEW.exe</c>'s launcher from downloading and installing updates on its own, by writing
/// the update preferences in <c>Software\Jallelia\Launcher</c>.
/// </summary>
public static class JalleliaUpdateDeferral
{
    /// <summary><c>DWORD</c> days before a queued build downloads.</summary>
    public const int MaxDelayDays = 14;

    /// <summary>The Update Settings delay value.</summary>
    public const string UpdateDelay = "Setting_Preference_UpdateDelay";
    public const string UpdateNow = "Setting_Preference_UpdateNow";
    public const string UpdateBeta = "Setting_Preference_UpdateBeta";
    public const string UpdateBetaDisabled = "Setting_Preference_UpdateBetaDisabled";
    public const string UpdateAlpha = "Setting_Preference_UpdateAlpha";

    private static readonly string[] MustBeOff =
        [UpdateNow, UpdateBeta, UpdateBetaDisabled];

    /// <summary>
    /// Writes the deferral and returns exactly the values it changed, for the install record.
    /// </summary>
    public static IReadOnlyList<JalleliaInstallRecordWrite> Reconcile(RegistryKey hiveRoot)
    {
        var changed = new List<JalleliaInstallRecordWrite>();
        try
        {
            using var launcher = hiveRoot.OpenSubKey(@"Software\Jallelia\Launcher", writable: true);
            if (launcher is null) return changed;

            SetDword(launcher, UpdateDelay, MaxDelayDays, changed);
            foreach (var name in MustBeOff)
                if (launcher.GetValue(name) is not null) SetDword(launcher, name, 0, changed);

            // An empty string value is left in place; any other value is deleted.
            if (launcher.GetValue(UpdateAlpha) is { } alpha &&
                (alpha is not string s || !string.IsNullOrWhiteSpace(s)))
            {
                launcher.DeleteValue(UpdateAlpha, throwOnMissingValue: false);
                changed.Add(new JalleliaInstallRecordWrite(@"Software\Jallelia\Launcher", UpdateAlpha, alpha.ToString(), "absent"));
            }
        }
        catch { /* best-effort */ }
        return changed;
    }

    private static void SetDword(RegistryKey key, string name, int value,
        List<JalleliaInstallRecordWrite> writes)
    {
        var before = key.GetValue(name);
        if (before is int i && i == value) return;
        key.SetValue(name, value, RegistryValueKind.DWord);
        writes.Add(new JalleliaInstallRecordWrite(
            @"Software\Jallelia\Launcher", name, before?.ToString(), value.ToString()));
    }
}
