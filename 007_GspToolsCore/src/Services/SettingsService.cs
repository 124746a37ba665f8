/*
 * Loads and saves GameSettings through SettingsSerializer, remembering the last path used so a
 * Save without a path writes back to the file last loaded or saved.
 */
using GspTools.Core.Configuration;
using GspTools.Core.Models;
using GspTools.Core.Serialization;

namespace GspTools.Core.Services;

public class SettingsService : ISettingsService
{
    private readonly IBackupService _backupService;
    private readonly SettingsSerializer _serializer = new();
    private string? _lastLoadedPath;

    public SettingsService(IBackupService backupService)
    {
        _backupService = backupService;
    }

    public string GetDefaultPath() => GsProPaths.GetSettingsPath();

    public bool DefaultFileExists() => GsProPaths.SettingsFileExists();

    public GameSettings Load(string? path = null)
    {
        path ??= GetDefaultPath();

        if (!File.Exists(path))
            throw new FileNotFoundException("Settings file not found.", path);

        var settings = _serializer.Load(path);
        // The path is recorded only after a successful read, so a failed load keeps the earlier
        // path.
        _lastLoadedPath = path;
        return settings;
    }

    public void Save(GameSettings settings, string? path = null, bool backup = true)
    {
        path ??= _lastLoadedPath ?? GetDefaultPath();

        // The backup is skipped when the target doesn't exist yet, for example on the first save
        // to a new path.
        if (backup && File.Exists(path))
            _backupService.CreateBackup(path);

        _serializer.Save(settings, path);
        _lastLoadedPath = path;
    }
}
