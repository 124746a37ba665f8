using GspTools.Core;
using GspTools.Core.Configuration;
using GspTools.Core.Models;
using GspTools.Core.Services;

namespace GspTools.Host;

/// <summary>
/// Per-player settings management with GSPro notifications.
/// Wraps SettingsService with change events and game-process awareness.
/// </summary>
public class PlayerSession : IPlayerSession, IDisposable
{
    private readonly ISettingsService _settingsService;
    private readonly ISharedFileMonitor? _sharedMonitor;
    private readonly IGsProProcessDetector _gsProDetector;
    private IFileSubscription? _subscription;
    private string? _watchedPath;

    public IPlayerService PlayerService { get; }
    public GameSettings? Settings { get; private set; }
    public event EventHandler? SettingsChanged;

    public PlayerSession(
        ISettingsService? settings = null,
        IPlayerService? playerService = null,
        ISharedFileMonitor? monitor = null,
        IGsProProcessDetector? gsProDetector = null)
    {
        _settingsService = settings ?? new SettingsService(new BackupService(3));
        PlayerService = playerService ?? new PlayerService();
        _sharedMonitor = monitor;
        _gsProDetector = gsProDetector ?? new GsProProcessDetector();
    }

    /// <summary>Load settings from file and watch for external changes.</summary>
    public void Load(string? path = null)
    {
        path ??= GsProPaths.GetSettingsPath();
        Settings = _settingsService.Load(path);
        WatchPath(path);
    }

    /// <summary>Load settings from an existing object (e.g. already parsed).</summary>
    public void LoadFrom(GameSettings settings)
    {
        Settings = settings;
    }

    /// <summary>Suppress change events while this process writes the file.</summary>
    public void Suppress()
    {
        _sharedMonitor?.Suppress();
    }

    /// <summary>Resume change events after writing.</summary>
    public void Resume()
    {
        _sharedMonitor?.Resume();
    }

    // One write at a time. The gate opens before the game-closed check and
    // releases after the await, so the whole check-and-write sequence runs under it.
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    /// <summary>Save current settings to file, suppressing change events during write.</summary>
    public async Task SaveAsync(string? path = null, bool backup = true, bool force = false, CancellationToken cancellationToken = default)
    {
        if (Settings is null)
            throw new InvalidOperationException("No settings loaded. Call Load() or LoadFrom() before SaveAsync().");

        var effectivePath = path ?? _watchedPath;
        if (effectivePath is null)
            throw new InvalidOperationException("No target path. Pass an explicit path or Load() from a file first.");

        await _saveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Refuse while GSPro is running unless forced. Held under the gate,
            // so a write in flight cannot be landed on mid-flight.
            if (!force && _gsProDetector.Probe().State != GsProRunState.NotRunning)
                throw new GsProRunningException();

            _sharedMonitor?.Suppress();
            try
            {
                var settings = Settings;
                await Task.Run(() => _settingsService.Save(settings, effectivePath, backup), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _sharedMonitor?.Resume();
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>Get the active players for GSPro display.</summary>
    public IReadOnlyList<PlayerData> GetActivePlayers()
    {
        if (Settings is null) return Array.Empty<PlayerData>();
        return PlayerService.GetActivePlayers(Settings).Select(p => p.Data).ToList();
    }

    /// <summary>
    /// Resolve one player by NAME against the loaded settings. Null when no
    /// player of that name exists or no settings are loaded.
    /// </summary>
    public PlayerData? FindByName(string name)
    {
        if (Settings is null) return null;
        return PlayerService.FindPlayer(Settings, name);
    }

    /// <summary>
    /// Resolve several names to their player records, returning a map from name
    /// to record — the same <see cref="IPlayerService.FindPlayer"/> lookup as
    /// <see cref="FindByName"/>, done for all <paramref name="names"/> at once.
    /// Absent names are simply missing from the map; an empty map covers
    /// "no settings loaded" and an empty input.
    /// </summary>
    public IReadOnlyDictionary<string, PlayerData> FindByNames(IEnumerable<string> names)
    {
        if (Settings is null) return new Dictionary<string, PlayerData>();
        var found = new Dictionary<string, PlayerData>();
        foreach (var name in names)
        {
            if (found.ContainsKey(name)) continue;
            var player = PlayerService.FindPlayer(Settings, name);
            if (player is not null) found[name] = player;
        }
        return found;
    }

    /// <summary>Find a valid player by UID.</summary>
    public PlayerData? FindByUid(long uid)
    {
        if (Settings is null) return null;
        return Settings.PlayerData_a.FirstOrDefault(p => p is not null && p.valid && p.uid == uid);
    }

    public PlayerData? FindByGuid(Guid playerGuid)
    {
        if (Settings is null) return null;
        return Settings.PlayerData_a.FirstOrDefault(p => p is not null && p.valid && p.PlayerID == playerGuid);
    }

    public void Dispose()
    {
        _subscription?.Dispose();
        _saveGate.Dispose();
        GC.SuppressFinalize(this);
    }

    private void WatchPath(string path)
    {
        if (_watchedPath == path) return;
        _subscription?.Dispose();
        _watchedPath = path;

        if (_sharedMonitor is not null)
        {
            _subscription = _sharedMonitor.Subscribe(path, OnFileChanged);
        }
    }

    private void OnFileChanged()
    {
        try
        {
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
            // Subscriber error shouldn't kill the watcher thread
        }
    }
}
