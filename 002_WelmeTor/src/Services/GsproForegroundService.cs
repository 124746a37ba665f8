using System.Runtime.InteropServices;

namespace WelmeTor.Services;

/// <summary>
/// Puts GSPro's window in front when a use begins, when a window that covered it is put away,
/// and on request from the guest menu. The decisions are <see cref="GsproForegroundRules"/>;
/// this class only watches the GSPro process and its window and raises it.
/// </summary>
public sealed class GsproForegroundService : IDisposable
{
    private const string Category = "GsproForeground";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly Func<bool> _held;
    private readonly object _gate = new();
    private System.Threading.Timer? _timer;

    private bool? _desired;
    private bool _inUse;
    private int _useGeneration;
    private DateTime? _useSinceUtc;
    private DateTime? _windowSinceUtc;
    private DateTime? _staffWindowClosedUtc;
    private DateTime? _lastAttemptUtc;
    private GsproForegroundRules.UseAndProcess? _lastGranted;
    private bool _windowPresent;

    private string _status = GsproForegroundRules.StatusIdle;
    private string _trigger = "";
    private string _window = "";
    private DateTime? _atUtc;
    private int _count;
    private string _detail = "";

    /// <param name="held">Whether GSPro start and stop is stood down; nothing is raised while it is.</param>
    public GsproForegroundService(Func<bool> held)
    {
        _held = held;
    }

    /// <summary>The app mode's bring-to-front over the stored setting; <c>today</c> when the mode owns nothing.</summary>
    public Func<bool?, bool?>? ModeBringToFront { get; set; }

    /// <summary>Whether GSPro's main window was present at the last poll.</summary>
    public bool GsproWindowPresent
    {
        get { lock (_gate) return _windowPresent; }
    }

    private bool Enabled
    {
        get
        {
            bool? desired;
            lock (_gate) desired = _desired;
            return GsproForegroundRules.Enabled(ModeBringToFront is { } mode ? mode(desired) : desired);
        }
    }

    public void Start()
    {
        lock (_gate)
        {
            _timer ??= new System.Threading.Timer(_ => Tick(), null, PollInterval, PollInterval);
        }
    }

    /// <summary>The delivered "put GSPro in front" setting; null means on.</summary>
    public void SetDesired(bool? bringToFront)
    {
        lock (_gate) _desired = bringToFront;
    }

    /// <summary>Whether a use of the bay is in progress. A new use owes one raise.</summary>
    public void Observe(bool inUse)
    {
        lock (_gate)
        {
            if (inUse && !_inUse)
            {
                _useGeneration++;
                _useSinceUtc = DateTime.UtcNow;
            }
            _inUse = inUse;
        }
    }

    /// <summary>The staff window covers GSPro while open; its closing restarts the retry window.</summary>
    public void SetStaffWindowOpen(bool open)
    {
        if (!open)
        {
            lock (_gate) _staffWindowClosedUtc = DateTime.UtcNow;
        }
    }

    /// <summary>A window WelmeTor put away (GSPconnect, the Jallelia launcher) was in front: GSPro gets the screen back.</summary>
    public void AfterPutAway(string window, bool wasForeground)
    {
        var gsproWindow = FindGsproWindow(out _);
        bool inUse;
        lock (_gate) inUse = _inUse;
        if (GsproForegroundRules.ShouldActivateAfterPutAway(Enabled, _held(), inUse, wasForeground, gsproWindow != IntPtr.Zero))
        {
            Raise(GsproForegroundRules.TriggerPutAway, window);
        }
    }

    /// <summary>The guest menu's "GSPro to front": raised at once, whatever the setting says.</summary>
    public void BringToFrontNow()
    {
        if (_held()) return;
        Raise(GsproForegroundRules.TriggerMenu, "");
    }

    /// <summary>The heartbeat block and its fingerprint.</summary>
    public (Dictionary<string, object?> Wire, string Fingerprint) Report
    {
        get
        {
            var enabled = Enabled;
            lock (_gate)
            {
                return GsproForegroundRules.Report(enabled, _status, _trigger, _window, _atUtc, _count, _detail);
            }
        }
    }

    private void Tick()
    {
        try
        {
            var hwnd = FindGsproWindow(out var pid);
            var now = DateTime.UtcNow;
            bool should;
            lock (_gate)
            {
                var present = hwnd != IntPtr.Zero;
                if (present && !_windowPresent) _windowSinceUtc = now;
                _windowPresent = present;
                var since = GsproForegroundRules.RetrySince(_windowSinceUtc, _useSinceUtc, _staffWindowClosedUtc);
                should = present && GsproForegroundRules.ShouldActivateForUse(
                    GsproForegroundRules.Enabled(ModeBringToFront is { } mode ? mode(_desired) : _desired),
                    _held(), _inUse, pid, _useGeneration, _lastGranted, since, _lastAttemptUtc, now);
            }
            if (should) Raise(GsproForegroundRules.TriggerUnlock, "");
        }
        catch (Exception ex)
        {
            App.LogError(Category, "tick failed: " + ex.Message);
        }
    }

    private void Raise(string trigger, string window)
    {
        var hwnd = FindGsproWindow(out var pid);
        var now = DateTime.UtcNow;
        string status;
        string detail = "";
        if (hwnd == IntPtr.Zero || pid is not int gsproPid)
        {
            status = GsproForegroundRules.StatusNoWindow;
        }
        else
        {
            if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
            SetForegroundWindow(hwnd);
            GetWindowThreadProcessId(GetForegroundWindow(), out var foregroundPid);
            status = GsproForegroundRules.Outcome((int)foregroundPid, gsproPid);
            if (status == GsproForegroundRules.StatusRefused) detail = "foreground is process " + foregroundPid;
        }

        lock (_gate)
        {
            _lastAttemptUtc = now;
            if (status == GsproForegroundRules.StatusGranted && pid is int granted)
                _lastGranted = new GsproForegroundRules.UseAndProcess(_useGeneration, granted);
            _status = status;
            _trigger = trigger;
            _window = window;
            _atUtc = now;
            _count++;
            _detail = detail;
        }
        App.Log(Category, $"{trigger}{(window.Length > 0 ? " (" + window + ")" : "")}: {status} {detail}".TrimEnd());
    }

    /// <summary>Whether <paramref name="hwnd"/> is the foreground window, read before a window is put away.</summary>
    public static bool IsForeground(IntPtr hwnd) => hwnd != IntPtr.Zero && GetForegroundWindow() == hwnd;

    private static IntPtr FindGsproWindow(out int? pid)
    {
        var window = GspTools.Screen.GsProWindow.Find();
        pid = window?.ProcessId;
        return window?.Handle ?? IntPtr.Zero;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    private const int SW_RESTORE = 9;
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}
