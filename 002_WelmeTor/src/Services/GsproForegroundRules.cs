using System;
using System.Collections.Generic;

namespace WelmeTor.Services;

// The checkout device's "put GSPro in front" setting and the owed put-away, as
// PURE DECISIONS so tests can pin them without Win32 or a machine.
public static class GsproForegroundRules
{
    public const string StatusIdle = "idle";
    public const string StatusGranted = "granted";
    public const string StatusRefused = "refused";
    public const string StatusNoWindow = "no_window";
    public const string StatusOff = "off";

    public const string TriggerUnlock = "unlock";
    public const string TriggerPutAway = "put_away";
    public const string TriggerMenu = "menu";

    public const string WindowGspconnect = "gspconnect";
    public const string WindowJalleliaLauncher = "jallelia_launcher";

    /// <summary>A use generation paired with the GSPro process a raise was granted to.</summary>
    public readonly record struct UseAndProcess(int UseGeneration, int ProcessId);

    /// <summary>
    /// How long after the triggering moment a raise that didn't land is still retried.
    /// </summary>
    public static readonly TimeSpan RetryWindow = TimeSpan.FromSeconds(30);

    /// <summary>Spacing between attempts, so a refusal is not retried on every poll.</summary>
    public static readonly TimeSpan RetrySpacing = TimeSpan.FromSeconds(5);

    /// <summary>The single place "is this feature on" is decided. A settings file written
    /// before the setting existed has no field, and that must behave exactly as if it were on.</summary>
    public static bool Enabled(bool? bringToFront) => bringToFront ?? true;

    /// <summary>
    /// Raise GSPro's window for the use in progress?
    ///
    /// Only inside a use, only when this use and this GSPro process have not been
    /// granted the raise yet, only within <see cref="RetryWindow"/> of the moment
    /// it started, and no sooner than <see cref="RetrySpacing"/> after the last attempt.
    /// </summary>
    public static bool ShouldActivateForUse(
        bool enabled, bool held, bool inUse, int? gsproPid, int useGeneration,
        UseAndProcess? lastGranted,
        DateTime? sinceUtc, DateTime? lastAttemptUtc, DateTime nowUtc)
    {
        if (!enabled || held || !inUse || gsproPid is not int pid) return false;
        if (lastGranted == new UseAndProcess(useGeneration, pid))
            return false;                         // GSPro owns the screen for this use already
        if (sinceUtc is not DateTime since || nowUtc - since > RetryWindow) return false;
        if (lastAttemptUtc is DateTime last && nowUtc - last < RetrySpacing) return false;
        return true;
    }

    /// <summary>
    /// Raise GSPro now that the put-away window has departed?
    ///
    /// Departure has no time window: an owed put-away raise must fire whenever the
    /// put-away finally happens, as long as GSPro's window is present.
    /// </summary>
    public static bool ShouldActivateAfterPutAway(
        bool enabled, bool held, bool inUse, bool putAwayWindowWasForeground, bool gsproWindowPresent)
        => enabled && !held && inUse && putAwayWindowWasForeground && gsproWindowPresent;

    /// <summary>
    /// Is there a raise this device still owes for the current use? True while no raise
    /// has been granted to this use and this GSPro process.
    /// </summary>
    public static bool OwesForUse(
        bool enabled, bool held, bool inUse, int? gsproPid, int useGeneration, UseAndProcess? lastGranted)
        => enabled && !held && inUse && gsproPid is int pid
            && lastGranted != new UseAndProcess(useGeneration, pid);

    /// <summary>
    /// The latest of the given times, or null when none is set.
    /// </summary>
    public static DateTime? RetrySince(DateTime? windowSinceUtc, DateTime? useSinceUtc, DateTime? staffWindowClosedUtc)
    {
        DateTime? since = null;
        foreach (var t in new[] { windowSinceUtc, useSinceUtc, staffWindowClosedUtc })
        {
            if (t is DateTime v && (since is not DateTime s || v > s))
                since = v;
        }
        return since;
    }

    /// <summary>
    /// Does the current state owe GSPro a put-away raise: inside a use, GSPro's
    /// window present but not in front.
    /// </summary>
    public static bool MakesOwedPutAway(bool enabled, bool held, bool inUse, bool gsproWindowPresent, bool gsproIsForeground)
        => enabled && !held && inUse && gsproWindowPresent && !gsproIsForeground;

    /// <summary>"granted" when the foreground process is GSPro's, "refused" otherwise, judged after a raise attempt.</summary>
    public static string Outcome(int foregroundPid, int gsproPid)
        => foregroundPid == gsproPid ? StatusGranted : StatusRefused;

    /// <summary>
    /// What the heartbeat carries for the machine's most recent foreground attempt.
    /// "off" overrides whatever was recorded, so a setting change shows at once.
    /// </summary>
    public static (Dictionary<string, object?> Wire, string Fingerprint) Report(
        bool enabled, string status, string trigger, string window, DateTime? atUtc, int count, string detail)
    {
        if (!enabled) status = StatusOff;
        var fp = $"{status}|{trigger}|{window}|{WireTime.Iso(atUtc)}|{count}|{detail}";
        var wire = new Dictionary<string, object?>
        {
            ["status"] = status,
            ["trigger"] = trigger,
            ["window"] = window,
            ["at"] = WireTime.Iso(atUtc),
            ["count"] = count,
            ["detail"] = detail,
        };
        return (wire, fp);
    }
}
