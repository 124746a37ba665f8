using System.Runtime.InteropServices;

namespace WelmeTor.Services;

/// <summary>
/// What the heartbeat's taskbar block means, and what the next poll should do about it.
/// </summary>
/// <remarks>
/// The three decisions, kept here as pure rules: what the poll should do, what to
/// report, what to say in the log. Only "desired on, actual off" writes. The state this
/// app set itself is cleared when it is no longer wanted; a taskbar that was hidden on its
/// own is left exactly as it was found.
/// </remarks>
public static class TaskbarAutoHideRules
{
    public const string StatusApplied = "applied";
    /// <summary>
    /// A request that hasn't taken yet, and hasn't failed often enough to count as an error.
    /// </summary>
    public const string StatusPending = "pending";
    /// <summary>
    /// The taskbar is wanted visible, so there is nothing to arrange.
    /// </summary>
    public const string StatusOff = "off";
    public const string StatusError = "error";

    public static TaskbarAutoHideAction Decide(bool desired, bool? actual, bool setByUs)
    {
        if (actual is not bool state) return TaskbarAutoHideAction.None;  // unreadable: nothing to do until it is back

        if (desired)
            return state ? TaskbarAutoHideAction.None : TaskbarAutoHideAction.SetAutoHide;

        return setByUs && state
            ? TaskbarAutoHideAction.ClearAutoHide
            : TaskbarAutoHideAction.None;
    }

    public static (string Status, string? Detail) Status(bool desired, bool? actual, int failedAttempts, int failAfter)
    {
        if (actual is not bool state) return (StatusError, "the taskbar state could not be read (is Explorer running?)");
        if (!desired) return (StatusOff, null);
        if (state) return (StatusApplied, null);
        return failedAttempts < failAfter
            ? (StatusPending, null)
            : (StatusError, "Windows did not take the auto-hide state after repeated requests");
    }

    /// <returns>
    /// The block to send, and a signature of what it says.
    /// </returns>
    public static (Dictionary<string, object?> Block, string Signature) Report(
        bool desired, bool? actual, string status, bool setByUs, DateTime? atUtc, string? detail)
    {
        var block = new Dictionary<string, object?>
        {
            ["desired"] = desired,
            ["actual"] = actual,
            ["status"] = status,
            ["set_by_welmetor"] = setByUs,
            ["at"] = WireTime.Iso(atUtc),
            ["detail"] = detail
        };
        return (block, $"{desired}|{actual}|{status}|{setByUs}|{WireTime.Iso(atUtc)}|{detail}");
    }
}

/// <summary>
/// Keeps the Windows taskbar's auto-hide state in the state the bay's booking asked for.
/// </summary>
/// <remarks>
/// Polls on its own timer, off the UI thread, for as long as the service runs. The
/// state is logged only when the line describing it changes.
/// </remarks>
public sealed class TaskbarAutoHideService : IDisposable
{
    const string LogSource = "Kiosk";

    /// <summary>
    /// Consecutive polls that wanted the state and did not get it before the status reads "error".
    /// </summary>
    public const int FailAfterAttempts = 3;

    readonly object _lock = new();
    System.Threading.Timer? _timer;
    int _ticking;
    bool _disposed;
    bool _desired = true;
    bool? _actual;
    bool _setByUs;
    int _failedAttempts;
    string _status = TaskbarAutoHideRules.StatusPending;
    DateTime? _atUtc;
    string? _detail;
    string _lastLogged = "";

    /// <summary>
    /// When this returns true, the poll skips its tick and leaves the taskbar alone.
    /// </summary>
    public Func<bool>? DesktopIsOff { get; set; }

    static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    const uint ABM_GETSTATE = 4;
    const uint ABM_SETSTATE = 10;
    const int ABS_AUTOHIDE = 1;

    [StructLayout(LayoutKind.Sequential)]
    struct APPBARDATA
    {
        public uint cbSize;
        public nint hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public RECT rc;
        public nint lParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("shell32.dll")]
    static extern nint SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint FindWindow(string lpClassName, string? lpWindowName);

    public void Start()
    {
        if (_timer != null || _disposed) return;
        // First poll after 5 seconds, then every PollInterval.
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(5), PollInterval);
    }

    /// <summary>
    /// What the bay's current booking wants. Takes effect on the next poll rather than immediately.
    /// </summary>
    public void SetDesired(bool? taskbarAutoHide)
    {
        lock (_lock) _desired = taskbarAutoHide.GetValueOrDefault(true);
    }

    /// <summary>
    /// The block for the next heartbeat, or null before the service has anything to say.
    /// </summary>
    public (Dictionary<string, object?>? Block, string Signature) BuildBlock()
    {
        lock (_lock)
        {
            if (_actual == null && _atUtc == null && _status == TaskbarAutoHideRules.StatusPending)
                return (null, "");
            var (block, sig) = TaskbarAutoHideRules.Report(_desired, _actual, _status, _setByUs, _atUtc, _detail);
            return (new Dictionary<string, object?>
            {
                ["reported_at"] = WireTime.Iso(DateTime.UtcNow),
                ["taskbar_auto_hide"] = block
            }, sig);
        }
    }

    void Tick()
    {
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            if (DesktopIsOff?.Invoke() == true) return;

            lock (_lock)
            {
                if (_disposed) return;

                _actual = ReadAutoHide();
                switch (TaskbarAutoHideRules.Decide(_desired, _actual, _setByUs))
                {
                    case TaskbarAutoHideAction.SetAutoHide:
                        WriteAutoHide(true);
                        _setByUs = true;
                        _atUtc = DateTime.UtcNow;
                        _actual = ReadAutoHide();
                        _failedAttempts = _actual == true ? 0 : _failedAttempts + 1;
                        break;
                    case TaskbarAutoHideAction.ClearAutoHide:
                        WriteAutoHide(false);
                        _setByUs = false;
                        _atUtc = DateTime.UtcNow;
                        _actual = ReadAutoHide();
                        break;
                    default:
                        if (_actual == true) _failedAttempts = 0;
                        break;
                }

                (_status, _detail) = TaskbarAutoHideRules.Status(_desired, _actual, _failedAttempts, FailAfterAttempts);
                var line = $"taskbar auto-hide: desired {(_desired ? "on" : "off")}, actual {(_actual == null ? "unreadable" : _actual == true ? "on" : "off")}, {_status}{(_detail != null ? " — " + _detail : "")}";
                if (line != _lastLogged) { App.Log(LogSource, line); _lastLogged = line; }
            }
        }
        catch (Exception ex) { App.LogError(LogSource, "tick failed: " + ex.Message); }
        finally { Interlocked.Exchange(ref _ticking, 0); }
    }

    static bool? ReadAutoHide()
    {
        var data = new APPBARDATA { cbSize = (uint)Marshal.SizeOf<APPBARDATA>() };
        // No taskbar window means the state is unknown, not off.
        if (FindWindow("Shell_TrayWnd", null) == nint.Zero) return null;
        var state = SHAppBarMessage(ABM_GETSTATE, ref data);
        return (state.ToInt64() & ABS_AUTOHIDE) != 0;
    }

    static void WriteAutoHide(bool autoHide)
    {
        var data = new APPBARDATA
        {
            cbSize = (uint)Marshal.SizeOf<APPBARDATA>(),
            lParam = autoHide ? ABS_AUTOHIDE : 0
        };
        SHAppBarMessage(ABM_SETSTATE, ref data);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _timer?.Dispose();
        _timer = null;
    }
}
