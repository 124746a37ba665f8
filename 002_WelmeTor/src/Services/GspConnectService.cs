using System.Threading;
using System.Diagnostics;
using WelmeTor.Models;
using WelmeTor.Windows;
using GspTools.Core.Services;
using GspTools.Host;

namespace WelmeTor.Services;

/// <summary>
/// The GSPconnect window and its relaunch. With KeepRunning on, a GSPconnect that disappears while
/// GSPro runs with its window up is brought back by pressing RESET GSPRO CONNECT, once GSPro's screen
/// is a known one. With a window mode set, GSPconnect's windows are hidden, minimised or restored and
/// re-applied when they show again. A staff show or hide overrides the mode until GSPconnect restarts;
/// windows the mode put away are shown again at exit.
/// </summary>
public sealed class GspConnectService : IDisposable
{
    // Discovery of the connector processes is delegated to GspTools.
    private readonly IGsProProcessMonitor _monitor;
    private readonly GsProConnectResetService _reset;
    private readonly IGsProProcessDetector _detector;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ScreenCheckInterval = TimeSpan.FromSeconds(6);

    /// <summary>
    /// The relaunch's screen gate reads pixels, so it goes through one lazily created text reader
    /// shared by the whole process.
    /// </summary>
    private static readonly Lazy<GspTools.Screen.ScreenText?> Ocr =
        new(() => GspTools.Screen.ScreenText.TryCreate());
    private readonly Func<bool> _gsproWindowPresent;
    private readonly Func<string?> _screenGate;
    private readonly Lock _lock = new();
    private sealed class TrackedWindow { public GspConnectWindowMode? Applied; public bool HiddenByUs; public string Title = ""; }
    private Timer? _timer;
    private int _ticking;
    private bool _disposed;
    private bool _keepWindow = true;
    private string? _windowValue;
    private GspConnectWindowMode? _mode;
    private bool _unknownWindow;
    private readonly HashSet<int> _pids = [];
    private readonly Dictionary<IntPtr, TrackedWindow> _windows = new();
    private string _onScreen = "not_running";
    private bool _keepRunning;
    private readonly HoldNotice _standDownNotice = new();

    private int _released;
    private bool _shownByStaff, _hiddenByStaff;
    private string? _applyError;
    private string _relaunchStatus = "idle";
    private const int SW_HIDE = 0;
    private const int SW_SHOWNOACTIVATE = 4;
    private const int SW_SHOWMINNOACTIVE = 7;
    private const int SW_RESTORE = 9;
    private const uint GW_OWNER = 4;

    // The relaunch record.
    private DateTime? _lastSeenRunningUtc;
    private DateTime? _absentSinceUtc;
    private DateTime? _gsproWindowSinceUtc;
    private DateTime? _lastScreenCheckUtc;
    private string? _screenHold;
    private DateTime? _lastAttemptUtc;
    private DateTime? _lastSuccessUtc;
    private bool _resetInFlight;
    private string? _relaunchDetail;
    private DateTime? _relaunchAtUtc;
    private bool _noConnectorAfterReset;
    private int _consecutiveFailures;
    private int _count;

    public GspConnectService(IGsProProcessMonitor monitor, GsProConnectResetService reset,
        IGsProProcessDetector? detector = null, Func<bool>? gsproWindowPresent = null,
        Func<string?>? screenGate = null)
    {
        _monitor = monitor;
        _reset = reset;
        _detector = detector ?? new GsProProcessDetector();
        _gsproWindowPresent = gsproWindowPresent ?? (() => GspTools.Screen.GsProWindow.Find() != null);

        // The screen gate: read GSPro's screen, and act only on a known screen. It reads pixels,
        // so the tick calls it at most once per ScreenCheckInterval.
        _screenGate = screenGate ?? ReadGsproScreenGate;

        // GSPro starting clears the relaunch counters.
        _monitor.Started += OnGsproStarted;
    }

    public void Start()
    {
        if (_timer != null) return;
        _timer = new Timer(_ => Tick(), null, TimeSpan.Zero, PollInterval);
    }

    public void SetDesired(GsproConnectOptions? connect)
    {
        lock (_lock)
        {
            _windowValue = connect?.Window;
            _mode = GspConnectRules.ParseWindow(_windowValue, out _unknownWindow);
            _keepWindow = connect?.KeepWindow ?? true;
            _keepRunning = connect?.KeepRunning ?? false;
            _applyError = null;
            if (_unknownWindow)
                App.Log("GspConnect", "Connect.Window '" + _windowValue + "' is not a value this build knows; windows left alone");
        }
    }

    public bool IsConnectRunning
    {
        get
        {
            lock (_lock)
                return _pids.Count > 0;
        }
    }

    /// <summary>
    /// The Show/Hide toggle state comes from what the connector is actually showing: "Hide" while a
    /// tracked window is on screen in its normal state, "Show" otherwise.
    /// </summary>
    public string ToggleLabel
    {
        get
        {
            lock (_lock)
                return _onScreen == "normal" ? "Hide GSPro Connect" : "Show GSPro Connect";
        }
    }

    public void Toggle()
    {
        if (ToggleLabel.StartsWith("Hide", StringComparison.Ordinal))
            HideByStaff();
        else
            ShowByStaff();
    }
    /// <summary>
    /// Bring the tracked GSPconnect windows back and try to put one in front. SetForegroundWindow may
    /// be refused by Windows; the outcome is logged, never asserted.
    /// </summary>
    public void ShowByStaff()
    {
        IntPtr first = IntPtr.Zero;
        lock (_lock)
        {
            _shownByStaff = true; _hiddenByStaff = false;
            foreach (var (h, w) in _windows)
            {
                Restore(h);
                w.Applied = GspConnectWindowMode.Normal; w.HiddenByUs = false;
                first = h;
            }
            App.Log("GspConnect", "shown by staff (" + Titles() + "); the configured mode holds off until GSPconnect next starts");
            Observe();
        }
        if (first == IntPtr.Zero) return;
        BringWindowToTop(first);
        SetForegroundWindow(first);
        _ = Task.Run(async () =>
        {
            await Task.Delay(600).ConfigureAwait(false);
            GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
            bool fronted;
            lock (_lock) fronted = _pids.Contains((int)pid);
            App.Log("GspConnect", fronted
                ? "shown by staff: GSPconnect is in front"
                : "shown by staff: Windows kept the foreground where it was; GSPconnect is visible but may be behind the simulator");
        });
    }
    public void HideByStaff()
    {
        lock (_lock)
        {
            _hiddenByStaff = true; _shownByStaff = false;
            foreach (var (h, w) in _windows) { ShowWindow(h, SW_HIDE); w.Applied = GspConnectWindowMode.Hidden; w.HiddenByUs = true; }
            App.Log("GspConnect", "hidden by staff (" + Titles() + ")");
            Observe();
        }
    }

    private void Tick()
    {
        if (_disposed || Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var now = DateTime.UtcNow;
            var live = LiveConnectPids();
            lock (_lock)
            {
                if (_disposed) return;
                bool connectRunning = live.Count > 0;
                if (live.Any(p => !_pids.Contains(p)))
                {
                    // GSPconnect (re)started: the mode re-applies on its next appearance.
                    _windows.Clear();
                    _shownByStaff = _hiddenByStaff = false; _applyError = null;
                    _noConnectorAfterReset = false;
                    _consecutiveFailures = 0;
                    _lastSuccessUtc = null;
                    if (_relaunchStatus == "idle") _relaunchDetail = null;
                    App.Log("GspConnect", "GSPconnect running (pid " + string.Join(",", live) + "); mode " + (_mode?.ToString() ?? "unconfigured"));
                }
                _pids.Clear();
                foreach (var p in live) _pids.Add(p);
                // GSPro counts as present only with its window up.
                bool gsproPresent = _monitor.IsRunning && SafeGsproWindowPresent();
                _gsproWindowSinceUtc = gsproPresent ? _gsproWindowSinceUtc ?? now : null;

                if (connectRunning)
                {
                    _lastSeenRunningUtc = now;
                    _absentSinceUtc = null;
                    _screenHold = null;                 // presence re-arms the screen read
                    TrackAndApply(live);
                }
                else
                {
                    _absentSinceUtc ??= now;
                    // With the connector gone there is nothing to re-apply: the next one starts clean.
                    _windows.Clear();
                    _shownByStaff = _hiddenByStaff = false;   // gone means no window for a tap to show
                    if (_lastSuccessUtc is DateTime success && !_noConnectorAfterReset
                        && now - success >= GspConnectRelaunchRule.ConnectorAppearsWithin)
                    {
                        // Counted as a failed relaunch.
                        _noConnectorAfterReset = true;
                        _consecutiveFailures++;
                        _relaunchStatus = "failed";
                        _relaunchDetail = $"the reset succeeded but GSPro started no connector within {(int)GspConnectRelaunchRule.ConnectorAppearsWithin.TotalSeconds} s"
                            + " (mouse-control mode?); press RESET GSPRO CONNECT in GSPro (Settings > Game > System) after enabling simulator controls";
                        App.Log("GspConnect", "relaunch: " + _relaunchDetail);
                    }
                }
                Observe();
                bool standDown = SimulatorStandDown.Held;
                switch (_standDownNotice.Observe(standDown && _keepRunning, ""))
                {
                    case HoldEdge.Began:
                        App.LogAlways("GspConnect", "KeepRunning held: GSPro start and stop is stood down, so a GSPconnect that closes is not relaunched until the stand-down ends");
                        break;
                    case HoldEdge.Ended:
                        App.LogAlways("GspConnect", "KeepRunning no longer held by a stand-down: a GSPconnect gone while GSPro runs is relaunched again");
                        if (_relaunchDetail == "GSPro start and stop is stood down on this bay; not relaunching GSPconnect until the stand-down ends")
                            _relaunchDetail = null;
                        break;
                }
                var decision = GspConnectRelaunchRule.Decide(new GspConnectRelaunchInput(
                    KeepRunning: _keepRunning,
                    GsproRunning: _monitor.IsRunning,
                    GsproWindowPresent: gsproPresent,
                    ConnectRunning: connectRunning,
                    _absentSinceUtc,
                    GsproWindowSinceUtc: _gsproWindowSinceUtc,
                    NowUtc: now,
                    StoppedByWelmeTor: WelmeTorStops.StoppedBy("gspconnect", connectRunning) != null,
                    ResetInFlight: _resetInFlight,
                    ConsecutiveFailures: _consecutiveFailures,
                    LastAttemptUtc: _lastAttemptUtc,
                    LastSuccessUtc: _lastSuccessUtc,
                    NoConnectorAfterReset: _noConnectorAfterReset,
                    StoodDown: standDown));
                switch (decision.Verdict)
                {
                    case GspConnectRelaunchVerdict.Hold:
                        if (_relaunchStatus != "idle" || _relaunchDetail != decision.Detail)
                        {
                            _relaunchStatus = "idle"; _relaunchDetail = decision.Detail;
                            App.Log("GspConnect", "relaunch held: " + decision.Detail);
                        }
                        break;
                    case GspConnectRelaunchVerdict.Fire:
                        // The screen gate: the reset acts on a known GSPro screen, so the relaunch
                        // waits for one. Pixels are read at most once per ScreenCheckInterval.
                        if (_lastScreenCheckUtc is DateTime lastCheck && now - lastCheck < ScreenCheckInterval)
                            break;
                        _lastScreenCheckUtc = now;
                        var gate = SafeScreenGate();
                        if (gate != null)
                        {
                            if (_screenHold != gate)
                            {
                                _screenHold = gate; // one log per change, not per tick
                                App.Log("GspConnect", "relaunch waiting: " + gate);
                            }
                            _relaunchStatus = "idle";
                            _relaunchDetail = gate;
                            break;
                        }
                        _screenHold = null;
                        _resetInFlight = true;
                        _lastAttemptUtc = now;
                        _relaunchStatus = "running";
                        _relaunchDetail = null;
                        var seen = _lastSeenRunningUtc ?? _absentSinceUtc ?? now;
                        int downtime = (int)Math.Max(0, (now - seen).TotalSeconds);
                        App.Log("GspConnect", $"GSPconnect gone {downtime} s with GSPro running; pressing RESET GSPRO CONNECT");
                        _ = Task.Run(() => RelaunchAsync(downtime));
                        break;
                }
            }
        }
        catch (Exception ex) { App.LogError("GspConnect", "tick failed: " + ex.Message); }
        finally { Interlocked.Exchange(ref _ticking, 0); }
    }

    /// <summary>
    /// The relaunch, run off the tick thread: the reset runs against the live screen and blocks. The
    /// outcome lands under the lock and is observable through Report.
    /// </summary>
    private async Task RelaunchAsync(int downtimeSeconds)
    {
        GsProResetOutcome outcome;
        try { outcome = await _reset.ResetAsync().ConfigureAwait(false); }
        catch (Exception ex) { outcome = new GsProResetOutcome(false, ex.Message, false); }
        var at = DateTime.UtcNow;
        lock (_lock)
        {
            _resetInFlight = false;
            _relaunchAtUtc = at;
            // An attempt the reset reports as already running is not a relaunch: it is not counted
            // and the next attempt is not delayed by it.
            if (outcome.AlreadyRunning)
            {
                _relaunchStatus = "idle";
                _relaunchDetail = outcome.Detail;
                _lastAttemptUtc = null;
            }
            else if (outcome.Succeeded)
            {
                _count++;
                _relaunchStatus = "succeeded";
                _relaunchDetail = outcome.Detail;
                _consecutiveFailures = 0;
                _lastSuccessUtc = at;
            }
            else
            {
                _count++;
                _relaunchStatus = "failed";
                _relaunchDetail = outcome.Detail;
                _consecutiveFailures++;
            }
        }
        App.Log("GspConnect", "relaunch " + (outcome.Succeeded ? "succeeded" : outcome.AlreadyRunning ? "not ours" : "failed") + ": " + outcome.Detail);
        if (outcome.AlreadyRunning) return; // not counted, not reported
        BayEventOutbox.Emit("gspconnect.relaunched", null, null, null, null, null,
            new Dictionary<string, object?>
            {
                ["outcome"] = outcome.Succeeded ? "succeeded" : "failed",
                ["detail"] = outcome.Detail,
                ["downtime_seconds"] = downtimeSeconds,
            });
    }

    /// <summary>
    /// GSPro starting clears the relaunch counters; a reset still in flight keeps its status.
    /// </summary>
    private void OnGsproStarted(object? sender, EventArgs e)
    {
        lock (_lock)
        {
            _count = 0;
            _consecutiveFailures = 0;
            _noConnectorAfterReset = false;
            _lastSuccessUtc = null;
            _lastAttemptUtc = null;
            if (!_resetInFlight) { _relaunchStatus = "idle"; _relaunchDetail = null; }
        }
    }

    private bool SafeGsproWindowPresent()
    {
        try { return _gsproWindowPresent(); }
        catch { return false; }
    }

    /// <summary>
    /// The gate read: null lets the reset act; otherwise the reason the relaunch waits. A failed
    /// read is logged and left to the reset.
    /// </summary>
    private string? SafeScreenGate()
    {
        try { return _screenGate(); }
        catch (Exception ex)
        {
            App.Log("GspConnect", "screen check failed (" + ex.Message + "); leaving it to the reset");
            return null;
        }
    }

    /// <summary>
    /// What GSPro's screen says right now: null for a known screen, or why the relaunch waits.
    /// Without a text reader there is no gate.
    /// </summary>
    private static string? ReadGsproScreenGate()
    {
        var ocr = Ocr.Value;
        if (ocr == null)
            return null;
        var window = GspTools.Screen.GsProWindow.Find();
        if (window == null)
            return "GSPro has no window to read";
        var frame = window.Capture();
        if (frame == null)
            return "GSPro's screen could not be captured (no client area, or not in front)";
        var read = new GspTools.Screen.GsProScreenReader(ocr).ObserveAsync(frame).GetAwaiter().GetResult();
        return read.State != GspTools.Screen.GsProScreen.Unknown
            ? null
            : "GSPro is on a screen the reset can't read (starting, loading a course, or one not yet measured); waiting for a known screen";
    }

    private string Titles() { lock (_lock) return _windows.Count == 0 ? "no windows" : string.Join(", ", _windows.Values.Select(w => "'" + w.Title + "'")); }
    private List<int> LiveConnectPids()
    {
        // Discovery delegated to GspTools.Core; empty on its errors.
        var pids = new List<int>();
        Process[] procs;
        try { procs = _detector.GetConnectProcesses(); }
        catch { return pids; }
        foreach (var p in procs) { try { if (!p.HasExited) pids.Add(p.Id); } catch { } finally { p.Dispose(); } }
        return pids;
    }
    private void TrackAndApply(List<int> pids)
    {
        var present = new HashSet<IntPtr>();
        EnumWindows((hwnd, _) =>
        {
            try
            {
                GetWindowThreadProcessId(hwnd, out uint pid);
                if (!pids.Contains((int)pid)) return true;
                if (GetWindow(hwnd, GW_OWNER) != IntPtr.Zero) return true; // satellite, not the main window
                bool visible = IsWindowVisible(hwnd);
                if (!visible && !_windows.ContainsKey(hwnd)) return true;  // already hidden by something else
                present.Add(hwnd);
                if (!_windows.TryGetValue(hwnd, out var w))
                {
                    _windows[hwnd] = w = new TrackedWindow { Title = TitleOf(hwnd) };
                    App.Log("GspConnect", $"tracking '{w.Title}' (visible, {(IsIconic(hwnd) ? "minimized" : "normal")})");
                }
                else if (!visible && !w.HiddenByUs)
                {
                    // GSPconnect hid this window itself: not one to track or re-show.
                    App.Log("GspConnect", "'" + w.Title + "' hidden by GSPconnect itself; untracked");
                    _windows.Remove(hwnd); present.Remove(hwnd);
                    return true;
                }
                Apply(hwnd, w, visible);
            }
            catch (Exception ex) { _applyError = "couldn't read a GSPconnect window: " + ex.Message; }
            return true;
        }, IntPtr.Zero);
        // Forget windows that are gone, and a hidden LogIn form beside another window.
        foreach (var dead in _windows.Keys.Where(h => !present.Contains(h)).ToList()) _windows.Remove(dead);
        if (_windows.Count > 1)
            foreach (var (h, w) in _windows.Where(kv => !IsWindowVisible(kv.Key) && IsLogInForm(kv.Value.Title)).ToList())
            { App.Log("GspConnect", "'" + w.Title + "' is the LogIn form beside another window; untracked"); _windows.Remove(h); }
    }
    private static bool IsLogInForm(string title) => title == "LogIn" || title == "Connect Version 1.0";

    /// <summary>
    /// Run after a GSPconnect window is put away; its argument says whether that window was in the
    /// foreground when it went away.
    /// </summary>
    public Action<bool>? AfterPutAway { get; set; }

    private void Apply(IntPtr hwnd, TrackedWindow w, bool visible)
    {
        // A staff show/hide overrides the configured mode until GSPconnect restarts.
        if (_shownByStaff) return;
        if (_hiddenByStaff)
        {
            if (visible) PutAway(hwnd, SW_HIDE);
            w.Applied = GspConnectWindowMode.Hidden; w.HiddenByUs = true;
            return;
        }
        if (_mode is not GspConnectWindowMode mode) return;
        if (!GspConnectRules.ShouldReapply(mode, _keepWindow, w.Applied == mode)) return;
        switch (mode)
        {
            case GspConnectWindowMode.Hidden:
                // Re-hide only if it reappeared; doing it every cycle would steal focus repeatedly.
                if (visible) PutAway(hwnd, SW_HIDE);
                w.HiddenByUs = true;
                break;
            case GspConnectWindowMode.Minimized:
                // Minimise only if it reappeared visible; an already-minimised window gets no
                // ShowWindow at all. SW_SHOWMINNOACTIVE keeps the current foreground.
                if (visible && !IsIconic(hwnd)) PutAway(hwnd, SW_SHOWMINNOACTIVE);
                break;
            case GspConnectWindowMode.Normal:
                if (w.Applied is GspConnectWindowMode.Hidden or GspConnectWindowMode.Minimized)
                { Restore(hwnd); w.HiddenByUs = false; }
                break;
        }
        w.Applied = mode;
    }

    private void PutAway(IntPtr hwnd, int cmdShow)
    {
        bool wasInFront = GetForegroundWindow() == hwnd;
        ShowWindow(hwnd, cmdShow);
        try { AfterPutAway?.Invoke(wasInFront); }
        catch (Exception ex) { App.LogError("GspConnect", "after put-away: " + ex.Message); }
    }

    private static void Restore(IntPtr hwnd)
    {
        ShowWindow(hwnd, SW_SHOWNOACTIVATE);
        // SW_SHOWNOACTIVATE leaves a minimised window minimised, so it is restored explicitly.
        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
    }

    private void Observe()
    {
        int normal = 0, minimized = 0, released = 0;
        foreach (var (h, w) in _windows)
        {
            if (!IsWindowVisible(h)) continue;
            bool iconic = IsIconic(h);
            if (iconic) minimized++; else normal++;
            if (w.Applied == GspConnectWindowMode.Hidden || (w.Applied == GspConnectWindowMode.Minimized && !iconic)) released++;
        }
        _onScreen = GspConnectRules.OnScreen(_pids.Count > 0, normal, minimized);
        // Windows the applied mode put away that are on screen again.
        _released = released;
    }

    /// <summary>The window and relaunch state, for the station status.</summary>
    public Dictionary<string, object?> Report
    {
        get
        {
            lock (_lock)
            {
                var (status, reason) = GspConnectRules.WindowStatus(_mode, _unknownWindow, _windowValue,
                    _pids.Count > 0, _windows.Count, _shownByStaff, _applyError, _keepWindow, _released);
                return new Dictionary<string, object?>
                {
                    ["window"] = _onScreen, ["window_status"] = status, ["reason"] = reason,
                    ["relaunch"] = new Dictionary<string, object?>
                    {
                        ["status"] = _relaunchStatus, ["at"] = WireTime.Iso(_relaunchAtUtc),
                        ["detail"] = _relaunchDetail, ["count"] = _count,
                    },
                };
            }
        }
    }

    /// <summary>A change key over every fact the report shows.</summary>
    public string ReportKey
    {
        get
        {
            lock (_lock)
            {
                var (status, reason) = GspConnectRules.WindowStatus(_mode, _unknownWindow, _windowValue,
                    _pids.Count > 0, _windows.Count, _shownByStaff, _applyError, _keepWindow, _released);
                return $"{_onScreen}|{status}|{reason}|{_relaunchStatus}|{_relaunchAtUtc:O}|{_relaunchDetail}|{_count}";
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _monitor.Started -= OnGsproStarted;
        _timer?.Dispose();
        lock (_lock)
        {
            // The configured modes end with their process: a hidden/minimised GSPconnect is shown
            // again at exit.
            int shown = 0;
            foreach (var (h, w) in _windows)
            {
                if (w.Applied is not (GspConnectWindowMode.Hidden or GspConnectWindowMode.Minimized)) continue;
                if (!IsWindow(h)) continue;
                if (!IsWindowVisible(h) || IsIconic(h)) { Restore(h); shown++; }
            }
            if (shown > 0) App.Log("GspConnect", $"exit: {shown} hidden GSPconnect window(s) shown again");
            _windows.Clear();
        }
    }

    // ---- Win32 ----
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder text, int count);
    private static string TitleOf(IntPtr hwnd) { var sb = new System.Text.StringBuilder(128); GetWindowText(hwnd, sb, sb.Capacity); return sb.ToString(); }
}
