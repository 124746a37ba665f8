/*
 * Holds the delivered GSPro launch options and writes them before GSPro starts. SetDesired stores
 * them, and Apply and MarkDeferred both go through Run. Run skips when start and stop is stood
 * down; otherwise, under one lock, RunLocked settles an outcome and the report is then rebuilt.
 * The writes go to the launcher's skip-screen setting and to the Unity display values in the
 * registry hive, planned against the values already there unless forced. The report, its JSON key
 * and the refresh flags share _gate; Refresh only rebuilds the report, and while status reads are
 * held it records that a refresh is owed.
 */
using System.Text.Json;
using GspTools.Core.Configuration;
using GspTools.Core.Services;
using Microsoft.Win32;
using WelmeTor.Models;
using Forms = System.Windows.Forms;

namespace WelmeTor.Services;

/// <summary>
/// Writes the delivered GSPro launch values — the launcher's screen-selection dialog and the
/// Unity display keys GSPro reads at startup (monitor, windowed, resolution, quality) — before
/// GSPro starts, and reports what GSPro will start with. Shaped like
/// <see cref="GsproRoundDefaultsApplier"/>.
/// </summary>
public sealed class GsproLaunchApplier
{
    private const string Category = "GsproLaunch";

    /// <summary>
    /// Both dependencies can be passed in; by default they are a new settings service and the
    /// current user's hive.
    /// </summary>
    private readonly GspLauncherSettingsService _launcher;
    private readonly RegistryKey _hive;
    private readonly object _gate = new();

    private GsproLaunchOptions? _desired;
    private bool _syncEnabled = true;
    /// <summary>
    /// Starts as "applied", so a report built before any Run shows applied with no reason.
    /// </summary>
    private string _status = "applied";
    private string? _reason;
    /// <summary>
    /// The serialized form of _report, or empty while there is no report.
    /// </summary>
    private string _reportKey = "";
    /// <summary>
    /// The last "status: reason" text, so an unchanged outcome is logged once rather than on every
    /// run.
    /// </summary>
    private string _lastLogged = "";
    private Dictionary<string, object?>? _report;
    /// <summary>
    /// Set when Refresh was skipped because reads were held. The next rebuild by either path clears
    /// it.
    /// </summary>
    private bool _refreshSkipped;
    private bool _reportBuilt;

    public GsproLaunchApplier(GspLauncherSettingsService? launcher = null, RegistryKey? hive = null)
    {
        _launcher = launcher ?? new GspLauncherSettingsService();
        _hive = hive ?? Registry.CurrentUser;
    }

    /// <summary>The app mode's startup values over the stored ones; <c>today</c> when the mode owns nothing.</summary>
    public Func<GsproLaunchOptions?, GsproLaunchOptions>? ModeStartup { get; set; }

    public Dictionary<string, object?>? Report
    {
        get { lock (_gate) return _report; }
    }

    public string ReportKey
    {
        get { lock (_gate) return _reportKey; }
    }

    public bool RefreshOwed
    {
        get { lock (_gate) return _refreshSkipped; }
    }

    /// <summary>
    /// True only when a refresh was skipped before any report had ever been built. A null report is
    /// then due to the hold, not to GSPro never having run.
    /// </summary>
    public bool ReportWithheld
    {
        get { lock (_gate) return _refreshSkipped && !_reportBuilt; }
    }

    /// <param name="launch">Null when nothing was delivered, which writes nothing.</param>
    /// <param name="settingsSyncEnabled">GSPro's "Sync settings" toggle. When off, nothing is written.</param>
    public void SetDesired(GsproLaunchOptions? launch, bool settingsSyncEnabled)
    {
        // Only stores the values; nothing is written until the next Apply or MarkDeferred.
        lock (_gate)
        {
            _desired = launch;
            _syncEnabled = settingsSyncEnabled;
        }
    }

    /// <summary>GSPro is about to start (or the displays changed): write the launch values.</summary>
    /// <param name="force">Write every value even where it already reads as wanted.</param>
    public void Apply(bool force = false) => Run(write: true, force);

    /// <summary>Checks and reports without writing.</summary>
    public void MarkDeferred() => Run(write: false, force: false);

    public void Refresh()
    {
        lock (_gate)
        {
            // This is a different hold from the stand-down checked in Run; it only stops the
            // report from being reread.
            if (SimulatorStatusReads.Held)
            {
                _refreshSkipped = true;
                return;
            }
            try { RebuildReport(); }
            catch (Exception ex) { App.LogError(Category, $"Refresh failed: {ex.Message}"); }
        }
    }

    void Run(bool write, bool force)
    {
        // Checked before the lock. Neither the outcome nor the report changes, so the report keeps
        // the last outcome.
        if (SimulatorStandDown.Held)
        {
            App.Log(Category, $"{(write ? "apply" : "deferral check")} skipped: GSPro start and stop is stood down");
            return;
        }
        lock (_gate)
        {
            // An exception from RunLocked becomes an "error" outcome, and the report is still
            // rebuilt so it carries that error.
            try { RunLocked(write, force); }
            catch (Exception ex)
            {
                SetOutcome("error", ex.Message);
                App.LogError(Category, $"Apply failed: {ex.Message}");
            }
            try { RebuildReport(); }
            catch (Exception ex) { App.LogError(Category, $"Report failed: {ex.Message}"); }
        }
    }

    void RunLocked(bool write, bool force)
    {
        // Outcomes are decided in order: sync off, then nothing asked for, then deferred, then the
        // writes. With sync off, even a deferral check reports not_applicable.
        if (!_syncEnabled)
        {
            SetOutcome("not_applicable", "GSPro settings sync is off");
            return;
        }
        // The app mode's hook, when set, decides the effective options from the stored ones.
        var desired = ModeStartup is { } mode ? mode(_desired) : _desired;
        if (desired is null || !desired.HasAny)
        {
            SetOutcome("applied", null);
            return;
        }
        // MarkDeferred stops here, so it reports deferred only when there is something that would
        // be written.
        if (!write)
        {
            SetOutcome("deferred_gspro_running", null);
            return;
        }

        var changed = new List<string>();
        // The skip-screen value is written only when the launcher's user config path resolves. The
        // setter's true return is counted as a change.
        if (desired.SkipScreenSelector is { } skip && _launcher.ResolveUserConfigPath() is not null
            && _launcher.SetSkipScreenDialog(skip, force: force))
        {
            changed.Add("skip_screen_selector");
        }

        // A problem can be returned alongside a target, for example an unknown quality next to a
        // valid resolution; it becomes the reason of the final "applied".
        var target = TargetOf(desired, out var problem);
        if (target is not null)
        {
            var current = UnityScreenStore.Read(_hive);
            // With force, Plan is given no current values to compare against.
            var writes = UnityScreenStore.Plan(force ? null : current, target);
            if (writes.Count > 0)
            {
                // A failed registry write ends the run as waiting_for_first_launch, and the Unity
                // keys are not added to the changed list.
                if (!UnityScreenStore.Write(_hive, writes))
                {
                    SetOutcome("waiting_for_first_launch", "GSPro has not saved its display settings on this account yet");
                    return;
                }
                changed.AddRange(writes.Keys);
            }
        }
        if (changed.Count > 0) App.Log(Category, "Wrote " + string.Join(", ", changed));
        SetOutcome("applied", problem);
    }

    /// <summary>The Unity values the delivered options ask for; null when they ask for none.</summary>
    static UnityScreenTarget? TargetOf(GsproLaunchOptions desired, out string? problem)
    {
        problem = null;
        // This yields the native flag, width, height and whether a resolution was asked for and
        // readable.
        desired.TryReadResolution(out var native, out var width, out var height, out var valid);
        int? quality = null;
        if (!string.IsNullOrWhiteSpace(desired.Quality))
        {
            // An unknown quality name gives null and records a problem; the other values are still
            // targeted.
            quality = GspTools.Core.Models.GsProQualityLevels.IndexOf(desired.Quality);
            if (quality is null) problem = $"unknown quality '{desired.Quality}'";
        }
        // A later problem replaces an earlier one, so when the quality is unknown and the display
        // is also missing, only the display is reported.
        int? monitor = null;
        if (desired.Display is { } display)
        {
            monitor = MonitorIndexOf(display);
            if (monitor is null) problem = $"display {display.MonitorFriendlyName ?? display.DeviceName} is not connected";
        }
        // Null only when none of the four values is asked for.
        if (desired.Windowed is null && !valid && quality is null && monitor is null) return null;
        // Width and height are 0 when the native resolution is asked for or no valid resolution
        // was given.
        return new UnityScreenTarget(
            Windowed: desired.Windowed,
            NativeResolution: valid ? native : null,
            Width: valid && !native ? width : 0,
            Height: valid && !native ? height : 0,
            QualityLevel: quality,
            MonitorIndex: monitor);
    }

    /// <summary>Unity numbers the monitors with the primary first, then in Windows' order.</summary>
    static int? MonitorIndexOf(SavedDisplay display)
    {
        // OrderByDescending is a stable sort, so the primary monitor moves first and the rest keep
        // the AllScreens order. For example, [D2, D1 primary, D3] becomes [D1, D2, D3], and D3
        // maps to index 2.
        var screens = Forms.Screen.AllScreens.OrderByDescending(s => s.Primary).ToList();
        var index = screens.FindIndex(s => string.Equals(s.DeviceName, display.DeviceName, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : null;
    }

    void SetOutcome(string status, string? reason)
    {
        _status = status;
        _reason = reason;
        // Only outcomes with a reason are logged, but _lastLogged is updated either way. So
        // "error: x", then "applied: ", then "error: x" again logs the error twice.
        var reported = $"{status}: {reason}";
        if (reason is not null && reported != _lastLogged) App.Log(Category, reported);
        _lastLogged = reported;
    }

    /// <summary>Null while GSPro has never run on this account; otherwise the outcome and what GSPro starts with.</summary>
    void RebuildReport()
    {
        // Set first, so a rebuild that ends with a null report still counts as built and clears
        // the owed refresh.
        _reportBuilt = true;
        _refreshSkipped = false;
        var launcher = _launcher.Read();
        var unity = UnityScreenStore.Read(_hive);
        // A null report with an empty key means neither the launcher settings nor the Unity values
        // exist yet.
        if (launcher is null && unity is null)
        {
            _report = null;
            _reportKey = "";
            return;
        }
        var report = new Dictionary<string, object?>
        {
            ["status"] = _status,
            ["reason"] = _reason,
            ["skip_screen_selector"] = launcher?.SkipScreenDialog,
            ["windowed"] = unity?.Windowed,
            ["native_resolution"] = unity?.UseNative,
            ["width"] = unity?.Width,
            ["height"] = unity?.Height,
            ["quality"] = unity?.QualityLevel is { } q ? GspTools.Core.Models.GsProQualityLevels.NameOf(q) : null,
            ["monitor_index"] = unity?.MonitorIndex,
        };
        _report = report;
        // The key is the JSON of the whole report, so any change in a value or in the outcome
        // gives a new key.
        _reportKey = JsonSerializer.Serialize(report);
    }
}
