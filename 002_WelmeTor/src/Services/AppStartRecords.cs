namespace WelmeTor.Services;

/// <summary>The running process's own start record, one boot per app, pure and thread-safe.</summary>
public sealed class AppStartRecords
{
    public const string Gspro = "gspro";
    public const string Launcher = "launcher";
    public const string View = "view";

    private readonly object _lock = new();
    private readonly Dictionary<string, AppStartedUnder> _under = [];
    private readonly HashSet<string> _seenRunning = [];

    /// <summary>A boot just happened; record it and require a fresh observed exit before the next one counts.</summary>
    public void Started(string app, AppStartedUnder under)
    {
        lock (_lock)
        {
            _under[app] = under;
            _seenRunning.Remove(app);
        }
    }

    /// <summary>Running observed; an exit only counts after a true was seen since the last boot, so a process still winding down can never be read as gone.</summary>
    public void Observe(string app, bool running)
    {
        lock (_lock)
        {
            if (running)
            {
                _ = _seenRunning.Add(app);
                return;
            }
            if (_seenRunning.Remove(app))
            {
                _ = _under.Remove(app);
            }
        }
    }

    public AppStartedUnder? Get(string app)
    {
        lock (_lock)
        {
            return _under.GetValueOrDefault(app);
        }
    }

    /// <summary>Forget knowledge of the app outright.</summary>
    public void Forget(string app)
    {
        lock (_lock)
        {
            _ = _under.Remove(app);
            _ = _seenRunning.Remove(app);
        }
    }
}
