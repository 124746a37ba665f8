using System.Globalization;
using System.Text.Json;

namespace WelmeTor.Services;

/// <summary>
/// Keeps the Windows desktop (Explorer) off on a bay that asks for it, except while a desktop
/// window stands (opened from the portal or at the bay with a PIN) or a stand-down holds the bay.
/// The decisions are <see cref="WindowsDesktopRules"/>; this class runs the loop, ends and starts
/// Explorer through <see cref="ExplorerShell"/>, and writes its report to windows-desktop.json,
/// which the watchdog reads to give the desktop back after a crash.
/// </summary>
public sealed class WindowsDesktopService
{
    private const string LogSource = "WindowsDesktop";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly Func<DateTime> _serverNowUtc;
    private readonly Func<bool> _standDownStanding;
    private readonly string _path;
    private readonly object _gate = new();
    private readonly List<DateTime> _ends = new();
    private System.Threading.Timer? _timer;

    private DesktopWindowState _state = DesktopWindowState.None;
    private bool _option;
    private bool _endedByUs;
    private bool _startFailed;
    private (string Status, string? Detail) _status = (WindowsDesktopRules.StatusDisabled, null);
    private Dictionary<string, object?>? _report;
    private string _signature = "";
    private DateTime? _atUtc;

    public WindowsDesktopService(Func<DateTime> serverNowUtc, Func<bool> standDownStanding, string? path = null)
    {
        _serverNowUtc = serverNowUtc;
        _standDownStanding = standDownStanding;
        _path = path ?? Path.Combine(AppConfigurationService.SettingsDir, "windows-desktop.json");
        // A previous run that ended Explorer and did not put it back still owns that end.
        _endedByUs = ReadEndedByUs(_path);
    }

    /// <summary>Whether this bay turns the Windows desktop off.</summary>
    public bool Option
    {
        get { lock (_gate) return _option; }
    }

    /// <summary>Whether Explorer is off because this app ended it.</summary>
    public bool EndedByUs
    {
        get { lock (_gate) return _endedByUs; }
    }

    /// <summary>The status and its detail as of the last pass.</summary>
    public (string Status, string? Detail) Status
    {
        get { lock (_gate) return _status; }
    }

    /// <summary>The desktop window that stands now, if any.</summary>
    public DesktopWindow? StandingWindow
    {
        get
        {
            lock (_gate)
                return WindowsDesktopRules.Stands(_state.Window, _serverNowUtc()) ? _state.Window : null;
        }
    }

    public void SetOption(bool? desktopOff)
    {
        lock (_gate) _option = desktopOff == true;
        Reconsider();
    }

    public void Start()
    {
        lock (_gate)
            _timer ??= new System.Threading.Timer(_ => Pass(), null, TimeSpan.Zero, PollInterval);
    }

    /// <summary>Something the decision reads changed (a stand-down, a window): run a pass now.</summary>
    public void Reconsider() => _ = Task.Run(Pass);

    /// <summary>The heartbeat's <c>desktop_window</c>: <c>{id, expires_at, updated_at}</c>, or null for none.</summary>
    public void ApplyDelivered(string? json)
    {
        var delivered = ParseDelivered(json);
        lock (_gate) _state = WindowsDesktopRules.Reconcile(_state, delivered, _serverNowUtc());
        Reconsider();
    }

    /// <summary>Staff opened the desktop at the bay until <paramref name="expiresAtUtc"/>.</summary>
    public void OpenAtBay(DateTime expiresAtUtc, PinPrincipal? pin)
    {
        var id = Guid.NewGuid().ToString();
        lock (_gate) _state = WindowsDesktopRules.OpenAtBay(id, expiresAtUtc, _serverNowUtc());
        BayEventOutbox.Emit("windows_desktop.opened", context: Context(pin, new Dictionary<string, object?>
        {
            ["window_id"] = id,
            ["expires_at"] = WireTime.Iso(expiresAtUtc),
        }));
        Reconsider();
    }

    /// <summary>Staff turned the desktop off again at the bay.</summary>
    public void CloseAtBay(PinPrincipal? pin)
    {
        lock (_gate) _state = WindowsDesktopRules.CloseAtBay(_serverNowUtc());
        BayEventOutbox.Emit("windows_desktop.closed", context: Context(pin, null));
        Reconsider();
    }

    /// <summary>The kiosk block's <c>windows_desktop</c> entry and its change signature; null before the first pass.</summary>
    public (Dictionary<string, object>? Entry, string Signature) BuildEntry()
    {
        lock (_gate)
        {
            return _report is null
                ? (null, "")
                : (_report.ToDictionary(kv => kv.Key, kv => kv.Value!), _signature);
        }
    }

    private void Pass()
    {
        try
        {
            lock (_gate)
            {
                var now = _serverNowUtc();
                var window = _state.Window;
                var want = WindowsDesktopRules.Want(new WindowsDesktopInputs(
                    _option, WindowsDesktopRules.Stands(window, now), _standDownStanding()));
                _ends.RemoveAll(t => DateTime.UtcNow - t > WindowsDesktopRules.EndsWindow);
                var running = ExplorerShell.Running;
                string? detail = null;
                switch (WindowsDesktopRules.Decide(want.Want, running, _endedByUs, _ends.Count))
                {
                    case WindowsDesktopAction.End:
                        _ends.Add(DateTime.UtcNow);
                        if (ExplorerShell.End(out detail))
                        {
                            _endedByUs = true;
                            running = false;
                            App.Log(LogSource, "Explorer ended: the Windows desktop is off");
                        }
                        else App.LogError(LogSource, "Explorer could not be ended: " + detail);
                        break;
                    case WindowsDesktopAction.Start:
                        if (ExplorerShell.Start(out detail))
                        {
                            _endedByUs = false;
                            _startFailed = false;
                            running = true;
                            App.Log(LogSource, $"Explorer started again ({want.Status})");
                        }
                        else
                        {
                            _startFailed = true;
                            App.LogError(LogSource, "Explorer could not be started again: " + detail);
                        }
                        break;
                }
                _status = WindowsDesktopRules.Status(want, running, _endedByUs, _ends.Count, _startFailed);
                var (report, signature) = WindowsDesktopRules.Report(
                    _option, _status.Status, running, _endedByUs, window, _atUtc, _status.Detail);
                if (signature == _signature) return;
                _atUtc = DateTime.UtcNow;
                (report, signature) = WindowsDesktopRules.Report(
                    _option, _status.Status, running, _endedByUs, window, _atUtc, _status.Detail);
                _report = report;
                _signature = signature;
                Write(_path, report);
            }
        }
        catch (Exception ex)
        {
            App.LogError(LogSource, "pass failed: " + ex.Message);
        }
    }

    private static Dictionary<string, object>? Context(PinPrincipal? pin, Dictionary<string, object?>? fields)
    {
        var context = fields?.ToDictionary(kv => kv.Key, kv => kv.Value!);
        return ManagedPinRules.Attribute(pin, context);
    }

    /// <summary>The delivered window; null for none or a shape without an id and an expiry.</summary>
    public static DesktopWindow? ParseDelivered(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var id = root.TryGetProperty("id", out var i)
                ? i.ValueKind == JsonValueKind.String ? i.GetString() : i.GetRawText()
                : null;
            var expires = Time(root, "expires_at");
            if (string.IsNullOrEmpty(id) || expires is null) return null;
            return new DesktopWindow(id, expires.Value, Time(root, "updated_at") ?? DateTime.MinValue, false);
        }
        catch (JsonException)
        {
            return null;
        }

        static DateTime? Time(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            && DateTime.TryParse(v.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
                ? t : null;
    }

    /// <summary>
    /// The app is quitting for good (an installer is about to replace it): a desktop this app
    /// turned off is given back, and the file says so, so the watchdog does not start it twice.
    /// </summary>
    /// <param name="onBayMonitor">Told what happened, for a notice on the bay monitor.</param>
    public static void RestoreAfterQuit(Action<string>? onBayMonitor = null)
    {
        var path = Path.Combine(AppConfigurationService.SettingsDir, "windows-desktop.json");
        if (!ReadEndedByUs(path)) return;
        if (!ExplorerShell.Running && !ExplorerShell.Start(out var detail, waitSeconds: 10))
        {
            App.LogError(LogSource, "Explorer could not be started on quit: " + detail);
            return;
        }
        var (report, _) = WindowsDesktopRules.Report(false, WindowsDesktopRules.StatusDisabled, true, false,
            null, DateTime.UtcNow, null);
        Write(path, report);
        onBayMonitor?.Invoke("The Windows desktop is back on.");
    }

    private static bool ReadEndedByUs(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("ended_by_welmetor", out var e) && e.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void Write(string path, Dictionary<string, object?> report)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(report));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.LogError(LogSource, "could not write windows-desktop.json: " + ex.Message);
        }
    }
}
