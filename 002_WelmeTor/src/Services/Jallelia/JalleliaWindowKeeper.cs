namespace WelmeTor.Services.Jallelia;

/// <summary>
/// Watches the launcher's main window and keeps it in the configured state. The state is applied
/// again whenever the launcher changes it. A visible window is also kept on the chosen display.
/// </summary>
public sealed class JalleliaWindowKeeper : IDisposable
    {
    private const string LogSource = "JalleliaWindows";

    /// <summary>How many ticks in a row the window may stay out of the configured state before the keeper reports a failure.</summary>
    public const int FailAfterTicks = 5;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long the launcher is left to apply its own stored state after its main window first
    /// appears, unless its window is seen in the configured state sooner.
    /// </summary>
    public static readonly TimeSpan LauncherShowGrace = TimeSpan.FromSeconds(30);

    // How long a check that found the window on the chosen display is trusted before it is made again.
    private static readonly TimeSpan ReverifyEvery = TimeSpan.FromSeconds(60);
    private readonly Func<JalleliaWindowChoice?> _choice;
    private readonly Func<bool> _keep;
    private readonly Func<bool> _held;
    private readonly Func<string, JalleliaScreenCheck?> _checkScreen;
    private readonly object _lock = new object();
    private System.Threading.Timer? _timer = null;
    private int _ticking = 0;
    private bool _disposed = false;
    private readonly HashSet<int> _pids = new HashSet<int>();
    private DateTime _freshAtUtc = DateTime.MinValue;
    private DateTime _lastMoveUtc = DateTime.MinValue;
    private DateTime _verifiedAtUtc = DateTime.MinValue;

    /// <summary>When the launcher's main window was first seen.</summary>
    private DateTime? _mainSeenAtUtc = null;

    /// <summary>Whether the launcher's window has been seen in the configured state since the launcher started.</summary>
    private bool _seenKept = false;

    /// <summary>
    /// Whether the wait for the launcher's own state has been logged. It is reset with each launcher
    /// start, so the wait is logged at most once per run of the launcher.
    /// </summary>
    private bool _loggedAwaiting = false;

    /// <summary>
    /// How many ticks in a row the launcher's main window has been seen in the configured state.
    /// A move sets it back to zero.
    /// </summary>
    private int _keptTicks = 0;

    /// <summary>
    /// How many times the window has been moved onto the chosen display since the launcher started.
    /// The keeper gives up after <see cref="JalleliaWindowRules.MaxMovesPerStart"/>.
    /// </summary>
    private int _moves = 0;

    private bool _gaveUp = false;
    private bool _startedJustNow = false;
    private bool _measuredThisStart = false;

    /// <summary>The monitor and bounds where the last check found the window on the chosen display.</summary>
    private string? _verifiedOn = null;
    private SelraVik.Host.JalleliaLauncherWindowInfo? _window = null;

    /// <summary>
    /// Set when staff show or hold the window from the menu. The configured state is then not
    /// applied until staff re-arm it or the launcher starts again.
    /// </summary>
    private bool _shownByStaff = false;

    /// <summary>Whether this process has changed the window's state since the launcher started.</summary>
    private bool _appliedByThisProcess = false;

    private int _failStreak = 0;
    private string? _applied = null;
    private string? _reason = null;

    /// <param name="checkScreen">
    /// Finds, from the device name of the monitor the window is on, whether the window is on the
    /// chosen display and what that display's bounds are. The default finds nothing.
    /// </param>
    public JalleliaWindowKeeper(Func<JalleliaWindowChoice?> choice, Func<bool> keep, Func<bool> held,
        Func<string, JalleliaScreenCheck?>? checkScreen = null)
    {
        _choice = choice;
        _keep = keep;
        _held = held;
        _checkScreen = checkScreen ?? ((_) => null);
    }

    public Action<SelraVik.Host.JalleliaLauncherWindowGeometry>? StartSettled {
        get;

        set;
    }

    public void Start()
    {
        lock (_lock) {
        if (_timer != null || _disposed) return;
        _timer = new System.Threading.Timer((_) => Tick(), null, TimeSpan.Zero, PollInterval);
        }
    }

    /// <summary>Whether the launcher has been seen running.</summary>
    public bool IsLauncherRunning
    {
        get
        {
            lock (_lock) return _pids.Count > 0;
        }
    }

    /// <summary>
    /// The menu label for the launcher's window. It is null while no state is chosen or the launcher
    /// is not running.
    /// </summary>
    public string? ToggleLabel
    {
        get
        {
            lock (_lock)
            {
                return JalleliaWindowRules.MenuLabel(_choice(), _pids.Count > 0, _shownByStaff);
            }
        }
    }

    public void Toggle()
    {
        switch (JalleliaWindowRules.MenuAction(_choice(), _shownByStaff)) {
        case JalleliaMenuAction.Show:
            ShowByStaff();
            break;
        case JalleliaMenuAction.Hold:
        default:
            HoldByStaff();
            break;
        case JalleliaMenuAction.Rearm:
            HideByStaff();
            break;
        }
    }
/// <summary>Leaves the window where staff put it, until staff re-arm the configured state or Jallelia starts again.</summary>
    public void HoldByStaff()
    {
        lock (_lock) {
            _shownByStaff = true;
            App.Log(LogSource, "launcher window held by staff; the configured state holds off until the launcher next starts");
        }
    }

    public void ShowByStaff()
    {
        lock (_lock) {
            _shownByStaff = true;

            foreach (var w in SelraVik.Host.JalleliaLauncherWindow.FindMainWindows(_pids)) {
                SelraVik.Host.JalleliaLauncherWindow.Restore(w);
            }

            App.Log(LogSource, "launcher window shown by staff; the configured state holds off until the launcher next starts");
        }
    }
/// <summary>Puts the configured state back in charge after staff showed or held the window.</summary>
    public void HideByStaff()
    {
        lock (_lock) {
            _shownByStaff = false;
            App.Log(LogSource, "launcher window: staff re-armed the configured state");
        }
    }
/// <summary>
    /// Called after the keeper minimises the window or hides it to the tray. The argument tells
    /// whether the window was in the foreground at that moment.
    /// </summary>
    public Action<bool>? AfterPutAway { get; set; }

    private void NotifyPutAway(bool wasForeground)
    {
        try {
            AfterPutAway?.Invoke(wasForeground);
        } catch (Exception ex) {
            App.LogError(LogSource, "after put-away: " + ex.Message);
        }
    }

    /// <summary>What the keeper is doing right now and why, for the Jallelia Launcher page.</summary>
    public (string? Applied, string? Reason) Live
    {
        get
        {
            lock (_lock) return (_applied, _reason);
        }
    }

    private void Tick()
    {
        if (_disposed || System.Threading.Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try {
            var pids = SelraVik.Host.JalleliaLauncherWindow.LauncherPids();
            lock (_lock) {
                if (_disposed) return; // a tick may have queued on the lock while Dispose was running

                if (pids.Any(p => !_pids.Contains(p))) {
                    // A launcher that started again is a fresh session: everything starts over.
                    _shownByStaff = false;
                    _appliedByThisProcess = false;
                    _failStreak = 0;
                    _window = null;
                    _freshAtUtc = DateTime.UtcNow;
                    _mainSeenAtUtc = null;
                    _seenKept = false;
                    _loggedAwaiting = false;
                    _keptTicks = 0;
                    _moves = 0;
                    _gaveUp = false;
                    _measuredThisStart = false;
                    _verifiedOn = null;
                    _startedJustNow = pids.Any(StartedWithin);
                }

                _pids.Clear();
                foreach (var p in pids) _pids.Add(p);

                var choice = _choice();

                if (_pids.Count == 0) {
                    _window = null;
                    _appliedByThisProcess = false;
                    _failStreak = 0;
                    Report(choice, running: false, found: false, kept: false);
                    return;
                }

                var held = _held();
                var keep = _keep();
                var windows = SelraVik.Host.JalleliaLauncherWindow.FindMainWindows(_pids);
                _window = windows.FirstOrDefault();

                if (_window == null) {
                    Report(choice, running: true, found: false, kept: false);
                    return;
                }

                // A maximised window is still shown, minimised and tray are not.
                var kept = choice != null && JalleliaWindowRules.IsKept(
                    choice.Value, _window.Visible, _window.Minimized, _window.Maximized);

                // With KeepWindow off, a window this process set once and that has since left the state is left alone.
                var released = !keep && _appliedByThisProcess && !kept;
                if (kept)
                    _seenKept = true;
                _mainSeenAtUtc ??= DateTime.UtcNow;
                var graceRunning = JalleliaWindowRules.LoadGraceRunning(_seenKept, _mainSeenAtUtc, DateTime.UtcNow, LauncherShowGrace);
                if (graceRunning && !_loggedAwaiting && JalleliaWindowRules.NeedsKeep(choice)) {
                    _loggedAwaiting = true;
                    App.Log(LogSource,
                        $"launcher window: the launcher is still loading; left to apply its own stored state for up to {LauncherShowGrace.TotalSeconds:0} s");
                }

                foreach (var wnd in windows) {
                    JalleliaKeepAction act = JalleliaWindowRules.Keep(choice, wnd.Visible, wnd.Minimized,
                        _shownByStaff, held, _appliedByThisProcess, keep, wnd.Maximized, graceRunning);

                    switch (act) {
                        case JalleliaKeepAction.Minimize: {
                            var was = GsproForegroundService.IsForeground(wnd.Handle);
                            SelraVik.Host.JalleliaLauncherWindow.Minimize(wnd);
                            _appliedByThisProcess = true;
                            NotifyPutAway(was);
                            break;
                        }
                        case JalleliaKeepAction.HideToTray: {
                            var was = GsproForegroundService.IsForeground(wnd.Handle);
                            if (!SelraVik.Host.JalleliaLauncherWindow.HideToTray(wnd)) {
                                App.Log(LogSource, "launcher window: the close request could not be queued (is the launcher running as administrator?)");
                            }
                            _appliedByThisProcess = true;
                            NotifyPutAway(was);
                            break;
                        }
                        case JalleliaKeepAction.Maximize:
                            SelraVik.Host.JalleliaLauncherWindow.Maximize(wnd);
                            _appliedByThisProcess = true;
                            break;
                        case JalleliaKeepAction.ShowNormal:
                            SelraVik.Host.JalleliaLauncherWindow.ShowNormal(wnd);
                            _appliedByThisProcess = true;
                            break;
                        case JalleliaKeepAction.Restore:
                            SelraVik.Host.JalleliaLauncherWindow.Restore(wnd);
                            _appliedByThisProcess = false;
                            App.Log(LogSource, "launcher window: no state is chosen any more; the window this process put away is shown again");
                            break;
                    }

                    if (act != JalleliaKeepAction.None && act != JalleliaKeepAction.Restore) {
                        App.Log(LogSource,
                            $"launcher window: {act} (visible={wnd.Visible}, minimized={wnd.Minimized}, maximized={wnd.Maximized})");
                    }
                }

                if (kept) {
                    _keptTicks++;
                } else {
                    _keptTicks = 0;
                }

                if (kept && choice is JalleliaWindowChoice.Maximized or JalleliaWindowChoice.Normal) {
                    CheckDisplay(_window!, choice.Value, held, keep);
                }

                if (JalleliaWindowRules.NeedsKeep(choice)) {
                    // Only a window the keeper is free to act on, and is not waiting for, counts towards a failure.
                    _failStreak = kept || _shownByStaff || held || released || graceRunning ? 0 : _failStreak + 1;
                } else {
                    _failStreak = 0;
                }

                Report(choice, running: true, found: true, kept: kept, released: released);
                if (_gaveUp && _reason == null)
                    _reason = "the launcher's window is not on the chosen display and did not stay there when moved";
            }
        } catch (Exception ex) {
            App.LogError(LogSource, $"keeper tick failed: {ex.Message}");
        }
        finally {
            System.Threading.Interlocked.Exchange(ref _ticking, 0);
        }
    }
private static bool StartedWithin(int pid)
    {
        try {
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            return DateTime.Now - p.StartTime < TimeSpan.FromSeconds(20);
        } catch {
            return false;
        }
    }
private void CheckDisplay(SelraVik.Host.JalleliaLauncherWindowInfo w, JalleliaWindowChoice choice, bool held, bool keep)
    {

        // Once per launcher start, this runs for a launcher that has just started and whose
        // maximised window has been in its state for two ticks without being moved. Its geometry
        // is then passed to StartSettled.
        var g = SelraVik.Host.JalleliaLauncherWindow.Measure(w);
        if (g == null) return;
        if (_keptTicks == 2 && _startedJustNow && !_measuredThisStart && _moves == 0 && w.Maximized) {
            _measuredThisStart = true;
            try { StartSettled?.Invoke(g); } catch (Exception ex) { App.LogError(LogSource, "start measurement: " + ex.Message); }
        }

            // A window already verified on the same monitor is checked again only after ReverifyEvery.
        var now = DateTime.UtcNow;
        var location = g.MonitorDevice + "|" + Describe(g.Monitor);
        if (_verifiedOn == location && now - _verifiedAtUtc < ReverifyEvery)
            return;

        if (_keptTicks < 2) return;

            // Found afresh on every check, because monitors can be swapped, renamed or unplugged.
            var screen = _checkScreen(g.MonitorDevice);
        switch (JalleliaWindowRules.MoveToChosen(
                choice, kept: true, keptTicks: _keptTicks, _shownByStaff, held, keep, _moves, screen?.OnChosen)) {
        case JalleliaMoveAction.Move: {
                var target = screen!.ChosenBounds;
                var at = SelraVik.Core.JalleliaWindowPlacement.CentreIn(target, g.Restore.Size);
                var moved = SelraVik.Host.JalleliaLauncherWindow.MoveTo(w, at, choice == JalleliaWindowChoice.Maximized);
                _moves++;
                _lastMoveUtc = now;
                _keptTicks = 0;
                _appliedByThisProcess = true;
                App.Log(LogSource,
                    $"launcher window: on {g.MonitorDevice} at {Describe(g.Monitor)}, not the chosen screen (by its stable IDs) at {Describe(screen.ChosenBounds)}; " +
                    $"{(moved ? "moved there" : "the move was refused")} ({_moves} of {JalleliaWindowRules.MaxMovesPerStart}; it was at {Describe(g.Frame)}, restoring to {Describe(g.Restore)})");
                return;
            }
        case JalleliaMoveAction.GaveUp:
            if (!_gaveUp) {
                _gaveUp = true;
                App.Log(LogSource,
                    $"launcher window: on {g.MonitorDevice} at {Describe(g.Monitor)} again after {_moves} moves to the chosen screen at {Describe(screen!.ChosenBounds)}; " +
                    $"left where it is until the launcher next starts, or until it has stayed on the chosen display for a minute");
            }
            break;
        default:
            // Verified where it should be. Remember it: until something moves the window again
            // there is nothing to check.
            if (screen != null && screen.OnChosen) {
                _verifiedOn = location;
                _verifiedAtUtc = now;
                _gaveUp = false;
                var credited = JalleliaWindowRules.MovesAfterStaying(_moves, _lastMoveUtc, now);
                if (credited != _moves) {
                    App.Log(LogSource,
                        $"launcher window: on the chosen display since the last move ({_moves} so far); the move limit starts again");
                    _moves = credited;
                }
            }
            break;
        }
    }
private static string Describe(System.Drawing.Rectangle r) => $"({r.X},{r.Y}) {r.Width}x{r.Height}";

    private void Report(JalleliaWindowChoice? choice, bool running, bool found, bool kept, bool released = false)
    {
        var (applied, reason) = JalleliaWindowRules.Applied(
            choice, running, found, kept, _shownByStaff, _failStreak, FailAfterTicks, released);
        _applied = applied;
        _reason = reason;

        // Logged only when it changes.
        var line = (_applied ?? "-") + (_reason != null ? ": " + _reason : "");
        if (line == _lastLogged) return;
        _lastLogged = line;
        if (_applied != null) App.Log(LogSource, $"launcher window: {line}");
    }

    private string _lastLogged = "";

    public void Dispose() { lock (_lock) { if (_disposed) return; _disposed = true; _timer?.Dispose(); _timer = null; } }
}

/// <summary>
/// What a display check found: whether the launcher's window is on the chosen display, and that
/// display's bounds, so a move can target it.
/// </summary>
/// <param name="OnChosen">Whether the launcher's window is already on that display.</param>
/// <param name="ChosenBounds">The chosen display's bounds.</param>
public sealed record JalleliaScreenCheck(bool OnChosen, System.Drawing.Rectangle ChosenBounds);
