/*
 * Holds the string vocabulary for window mode, on-screen state, status and relaunch state, and the
 * pure choices built on it. ParseWindow turns configured text into a GspConnectWindowMode and
 * flags text it does not know. OnScreen summarises counted windows, WindowStatus ranks conditions
 * into one status with detail, and ShouldReapply tells the periodic tick whether to place windows
 * again. None of them touches a window; the caller supplies the counts and flags it has observed.
 */
namespace WelmeTor.Services;

/// <summary>
/// The decision half of GSPconnect window placement — UI side effects stay
/// elsewhere, so the behaviour can be tested without touching a window.
/// </summary>
public static class GspConnectRules
{
    /// <summary>
    /// ParseWindow matches these with exact case, so "normal" is unknown rather than Normal.
    /// </summary>
    public const string WindowNormal = "Normal";
    public const string WindowMinimized = "Minimized";
    public const string WindowHidden = "Hidden";

    /// <summary>
    /// The reported on-screen values are lower case, unlike the capitalised configured names.
    /// </summary>
    public const string OnScreenNormal = "normal";
    public const string OnScreenMinimized = "minimized";
    public const string OnScreenHidden = "hidden";
    public const string OnScreenNotRunning = "not_running";

    public const string StatusApplied = "applied";
    public const string StatusPending = "pending";
    public const string StatusShownByStaff = "shown_by_staff";
    public const string StatusReleased = "released";
    public const string StatusNotConfigured = "not_configured";
    public const string StatusError = "error";

    public const string RelaunchIdle = "idle";
    public const string RelaunchRunning = "running";
    public const string RelaunchSucceeded = "succeeded";
    public const string RelaunchFailed = "failed";

    /// <summary>
    /// The configured window mode, or null when it is not set. unknown reports a
    /// value that is not recognised, which the caller must not confuse with
    /// "not set". Case-sensitive.
    /// </summary>
    public static GspConnectWindowMode? ParseWindow(string? value, out bool unknown)
    {
        unknown = false;
        switch (value)
        {
            // Null and empty both mean not set and never raise the unknown flag.
            case null or "": return null;
            case WindowNormal: return GspConnectWindowMode.Normal;
            case WindowMinimized: return GspConnectWindowMode.Minimized;
            case WindowHidden: return GspConnectWindowMode.Hidden;
            // An unknown value returns null just as not set does; only the out flag tells them
            // apart.
            default: unknown = true; return null;
        }
    }

    /// <summary>
    /// What the windows are doing right now. A visible window beats a hidden one,
    /// so the status never hides a window a guest can see.
    /// </summary>
    public static string OnScreen(bool connectRunning, int visibleNormal, int visibleMinimized)
    {
        // Not running wins over any window counts passed in.
        if (!connectRunning) return OnScreenNotRunning;
        // Example: 0 normal and 2 minimized report minimized; 1 normal and 2 minimized report
        // normal.
        if (visibleNormal > 0) return OnScreenNormal;
        if (visibleMinimized > 0) return OnScreenMinimized;
        return OnScreenHidden;
    }

    /// <summary>
    /// The window_status field and its detail. An unknown value is an error; then
    /// not configured, shown by staff, an apply error, pending while GSPconnect is
    /// not running or its window is not found, released when KeepWindow is off and
    /// windows were released, and applied otherwise.
    /// </summary>
    public static (string Status, string? Detail) WindowStatus(
        GspConnectWindowMode? configured,
        bool unknownValue,
        string rawValue,
        bool connectRunning,
        int windowsTracked,
        bool shownByStaff,
        string? applyError,
        bool keepWindow = true,
        int windowsReleased = 0)
    {
        // The order sets precedence: an unknown value is reported even while the connector is
        // stopped, and each later check runs only when every earlier one passed.
        if (unknownValue)
            return (StatusError, $"unknown Window value '{rawValue}'; the windows are left as GSPro opens them");
        if (configured is null)
            return (StatusNotConfigured, null);
        // Shown-by-staff outranks an apply error and the running and tracking checks.
        if (shownByStaff)
            return (StatusShownByStaff,
                "shown from the bay's menu; holds until GSPconnect next starts");
        if (applyError is not null)
            return (StatusError, applyError);
        if (!connectRunning)
            return (StatusPending, "GSPconnect is not running");
        if (windowsTracked == 0)
            return (StatusPending, "GSPconnect is running and its window has not been found yet");
        // Released needs KeepWindow off and at least one release; with KeepWindow on, the released
        // count is ignored and the status falls through to applied.
        if (!keepWindow && windowsReleased > 0)
            return (StatusReleased, "put away once; someone brought it back, and it stays until GSPconnect next starts (KeepWindow is off)");
        return (StatusApplied, null);
    }

    /// <summary>
    /// Whether the periodic tick should put windows back: a mode is set, and
    /// KeepWindow is on — or it is off and the windows have never been applied.
    /// </summary>
    public static bool ShouldReapply(GspConnectWindowMode? mode, bool keepWindow, bool appliedBefore) =>
        mode is not null && (keepWindow || !appliedBefore);
}
