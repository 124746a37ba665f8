using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// The per-app KeepOff setting for GSPro (<c>"gspro"</c>) or JalleliaApp
/// (any other id). Read straight off settings at the moment of need, so
/// flipping it takes effect on the next read. Unset means on.
/// </summary>
public static class AppKeepOffSetting
{
    public static bool IsOn(AppConfiguration? settings, string app)
    {
        bool? keepOff = app == "gspro" ? settings?.Gspro?.Run?.KeepOff : settings?.Jallelia?.Run?.KeepOff;
        return keepOff ?? true;
    }

    /// <summary>Production default — resolved off the live settings of the
    /// running app. <see cref="Probe"/> overrides this for tests that need
    /// a stubbed value.</summary>
    public static bool IsOn(string app) =>
        Probe?.Invoke(app) ?? IsOn((System.Windows.Application.Current as App)?.CurrentSettings, app);

    /// <summary>Fixture/test hook: when set, <see cref="IsOn(string)"/>
    /// returns this instead of reading settings. Left `null` in production.</summary>
    public static Func<string, bool>? Probe { get; set; }
}
