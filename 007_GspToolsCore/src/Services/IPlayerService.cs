/*
 * Declares player lookups and edits performed on a GameSettings object passed to every method,
 * with active players returned alongside their slot numbers.
 */
using GspTools.Core.Models;

namespace GspTools.Core.Services;

public interface IPlayerService
{
    IReadOnlyList<(int Slot, PlayerData Data)> GetActivePlayers(GameSettings settings);
    int AddPlayer(GameSettings settings, string name);
    void RemovePlayer(GameSettings settings, string name);
    int RemovePlayers(GameSettings settings, IReadOnlyList<string> names);
    /// <summary>
    /// Changes are supplied as a callback applied to the named player's data.
    /// </summary>
    void EditPlayer(GameSettings settings, string name, Action<PlayerData> changes);
    int CopyPlayer(GameSettings settings, string sourceName, string destName);
    PlayerData? FindPlayer(GameSettings settings, string name);
    SyncResult SyncClubMembers(GameSettings settings, IReadOnlyList<SgtClubMember> members);
    UpsertResult UpsertPlayer(GameSettings settings, PlayerUpsert player);
}
