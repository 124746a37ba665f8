using System;
using System.Collections.Generic;
using SelraVik.Host;

namespace WelmeTor.Services.Jallelia;

/// <summary>
/// The rules that keep WelmeTor from fighting the session bounce. The bounce stops the launcher so
/// the simulator relaunches it and the run connector re-reads launcher_settings.json on a clean start;
/// how the launcher itself stops and starts belongs to the host library.
///
/// Every decision here is a pure function of its inputs: the stop is one host call, the start is one
/// host call, and the only timing is <see cref="BounceRecovery"/>.
/// </summary>
public static class JalleliaLifecyclePolicy
{
    /// <summary>Said when setup is asked to undo a launcher while WelmeTor manages Jallelia on the bay.</summary>
    public const string RestoreWhileManaged = "WelmeTor manages Jallelia on this bay; set Booking.Jallelia RestartMode to None first";

    /// <summary>Said when it could not be told whether the launcher is running. Deliberately
    /// <b>distinct from "running"</b>.</summary>
    public const string ServiceUnavailable = "update_service_unavailable";

    // ===== The server-mode guards, now the host library's conditions =====

    /// <summary>
    /// True when <b>another application owns the Jallelia session on this bay</b>, and every session call
    /// of WelmeTor's stands down.
    ///
    /// Nothing is on another application unless a mode names one and the launcher is running.
    ///
    /// <b>View</b>: with the Evidence View <i>mode</i> active and a View running, an application that does
    /// not run the View is another application's session.
    ///
    /// <b>Standing</b>: otherwise, when the attachment was started on an application, the session is
    /// another application's when the mode names a different one. Without that record, the mode's
    /// application being GSPro is compared against whether a View is running.
    /// </summary>
    /// <param name="viewIsEvidence">True only when the Evidence View mode is active.</param>
    public static bool OnAnotherApp(JalleliaLauncherApp? modeApp, bool launcherRunning, JalleliaLauncherApp? startedOn, bool viewRunning, bool viewIsEvidence = false)
    {
        if (modeApp is not JalleliaLauncherApp app || !launcherRunning)
            return false;
        if (viewIsEvidence && viewRunning && !RunsView(app))
            return true;
        if (startedOn is JalleliaLauncherApp started)
            return started != app;
        return (app == JalleliaLauncherApp.View) != viewRunning;
    }

    /// <summary>Which application a boundary that is not per-mode naturally speaks with: the reply's
    /// <c>block_default_app</c> out of RequestAttachment, the <c>Jallelia.Run.App</c> setting for what is
    /// already running, and nothing when neither names one.</summary>
    public static JalleliaLauncherApp AppWhereNoModeNamesOne(JalleliaLauncherApp? blockDefaultApp, string? setting, out string source)
    {
        if (blockDefaultApp is JalleliaLauncherApp blocking)
        {
            source = "the default mode";
            return blocking;
        }
        if (!string.IsNullOrWhiteSpace(setting))
        {
            var app = JalleliaLauncherApps.Parse(setting, out var known);
            source = known ? "Jallelia.Run.App" : $"Jallelia.Run.App (unknown value '{setting}')";
            return app;
        }
        source = "no mode and no setting";
        return JalleliaLauncherApp.ThirdPartyConnector;
    }

    /// <summary>True when <paramref name="app"/> runs the View screen.</summary>
    public static bool RunsView(JalleliaLauncherApp app) => app is JalleliaLauncherApp.View or JalleliaLauncherApp.RefineWithView or JalleliaLauncherApp.RefinePlusWithView;

    /// <summary>Combines the launcher and view stop outcomes into the one the orchestrator reports:
    /// "stop_failed" wins over "stopped" wins over "not_running".</summary>
    public static string CombineStopOutcomes(string launcher, string view)
    {
        if (launcher == "stop_failed" || view == "stop_failed") return "stop_failed";
        if (launcher == "stopped" || view == "stopped") return "stopped";
        return "not_running";
    }

    /// <summary>How a shot relaunches the launcher WelmeTor closed for the bounce. An empty or
    /// unrecognised value reads as None; an unrecognised one also clears <paramref name="known"/>.</summary>
    public static JalleliaRestartMode ParseRestartMode(string? value, out bool known)
    {
        known = true;
        if (string.IsNullOrWhiteSpace(value)) return JalleliaRestartMode.None;
        switch (value.Trim().ToLowerInvariant())
        {
            case "none":
                return JalleliaRestartMode.None;
            case "withgspro":
                return JalleliaRestartMode.WithGspro;
            default:
                known = false;
                return JalleliaRestartMode.None;
        }
    }

    /// <summary>Whether the login task, the Run entries or the Startup-folder shortcuts would launch
    /// something at Windows logon. Any one of the three counts.</summary>
    public static bool AutostartPresent(JalleliaAutostartSnapshot s) =>
        s.Task is { } task && task != "absent" ||
        s.RunEntries is > 0 ||
        s.StartupShortcuts is > 0;

    /// <summary>Whether <c>standdown_autostart</c> removes the snapshot's autostart: only for a managed
    /// launcher that has not stood down, and only when something is present.</summary>
    public static bool ShouldRemoveAutostart(bool managed, bool stoodDown, JalleliaAutostartSnapshot s) =>
        managed && !stoodDown && AutostartPresent(s);

    /// <summary>Whether the bounce's SetSessionMode asks the launcher to stop. A launcher WelmeTor does
    /// not manage, or one that has stood down, is not interfered with.</summary>
    public static bool BounceStopsLauncher(bool managed, bool stoodDown) => managed && !stoodDown;

    /// <summary>Whether the bounce relaunches the launcher: only when managed, and then when it has not
    /// stood down or this bounce stopped it.</summary>
    public static bool BounceStartsLauncher(bool managed, bool stoodDown, bool stoppedByThisBounce) =>
        managed && (!stoodDown || stoppedByThisBounce);

    /// <summary>Decides whether the watch loop should start the launcher a bounce stopped: only a managed
    /// launcher that is not running, and only once <see cref="BounceRecovery"/> has passed since
    /// <paramref name="stoppedForBounceAtUtc"/>.</summary>
    public static bool ShouldStartLauncher(bool managed, bool running, DateTime? stoppedForBounceAtUtc, DateTime nowUtc)
    {
        if (!managed || running) return false;
        return stoppedForBounceAtUtc is { } at && nowUtc - at >= BounceRecovery;
    }

    /// <summary>How long the bounce waits for the launcher it stopped — a window, not a delay.</summary>
    public static readonly TimeSpan BounceRecovery = TimeSpan.FromMinutes(2);

    /// <summary>The value to write to the launcher settings store for its run connector, or null to write
    /// nothing.
    ///
    /// A launcher WelmeTor does not manage writes nothing, and neither does one whose current value is
    /// already recognised third-party software.</summary>
    public static string? ConnectorValueToWrite(string? current, bool managed) =>
        managed && !JalleliaLauncherSettings.IsRecognisedThirdPartySoftware(current) ? "GSPro" : null;

    /// <summary>A value that changes exactly when what the audit reports changes.</summary>
    public static string ChangeHash(bool managed, JalleliaAutostartSnapshot s) =>
        $"{managed}:{s.Task}:{s.TaskUser}:{s.RunEntries}:{s.StartupShortcuts}:{s.OpenOnPcStart}:{s.ThirdPartyAutoLaunch}:{s.ThirdPartyAutoTerminate}:{s.ThirdPartySoftware}:{s.Error}";

    /// <summary>The wire form of the autostart section.</summary>
    public static Dictionary<string, object?> ToWire(bool managed, JalleliaAutostartSnapshot s) => new()
    {
        ["managed"] = managed,
        ["task"] = s.Task,
        ["task_user"] = s.TaskUser,
        ["run_entries"] = s.RunEntries,
        ["startup_shortcuts"] = s.StartupShortcuts,
        ["open_on_pc_start"] = s.OpenOnPcStart,
        ["third_party_auto_launch"] = s.ThirdPartyAutoLaunch,
        ["third_party_auto_terminate"] = s.ThirdPartyAutoTerminate,
        ["third_party_software"] = s.ThirdPartySoftware,
        ["checked_at"] = WireTime.Iso(s.CheckedAtUtc),
        ["error"] = s.Error,
    };
}
