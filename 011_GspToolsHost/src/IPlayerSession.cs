/*
 * Holds one player-settings document in memory together with its service. Load or LoadFrom fills
 * Settings, edits go through the service, and SaveAsync writes the document back. Suppress and
 * Resume pause SettingsChanged around writes. The Find methods look players up by name, uid or
 * GUID.
 */
using GspTools.Core.Models;
using GspTools.Core.Services;

namespace GspTools.Host;

/// <summary>
/// A single player-settings document plus the service for it. The public surface exposes only
/// the service and the settings snapshot — no path, no disk state.
/// </summary>
public interface IPlayerSession : IDisposable
{
    IPlayerService PlayerService { get; }
    GameSettings Settings { get; }           // the in-memory copy

    void Load(string? path = null);          // a path targets a backup
    void LoadFrom(GameSettings settings);    // load from an already read document

    event EventHandler? SettingsChanged;

    void Suppress();
    void Resume();
    /// <summary>
    /// By default a save keeps a backup and does not force. A path targets a file other than the
    /// default one.
    /// </summary>
    Task SaveAsync(string? path = null, bool backup = true, bool force = false, CancellationToken cancellationToken = default);

    IReadOnlyList<PlayerData> GetActivePlayers();
    PlayerData? FindByName(string name);
    /// <summary>
    /// Returns a dictionary keyed by name for the names that match.
    /// </summary>
    IReadOnlyDictionary<string, PlayerData> FindByNames(IEnumerable<string> names);
    PlayerData? FindByUid(long uid);
    PlayerData? FindByGuid(Guid playerGuid);
}
