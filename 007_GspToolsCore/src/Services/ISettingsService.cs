using GspTools.Core.Models;

namespace GspTools.Core.Services;

/// <summary>
/// GSPro config file reader and writer.
/// </summary>
public interface ISettingsService
{
    /// <summary>Reads settings from file and returns GameSettings object.</summary>
    GameSettings Load(string? path = null);

    /// <summary>Writes settings to file (with automatic backup).</summary>
    void Save(GameSettings settings, string? path = null, bool backup = true);

    /// <summary>Default path to config file.</summary>
    string GetDefaultPath();

    /// <summary>Does settings.cfg file exist at default path.</summary>
    bool DefaultFileExists();
}
