/*
 * Declares cancellable async reads and writes of per-user player bags, keyed by a user GUID
 * string, and of locker bags, which are looked up by name and deleted by numeric id.
 */
using GspTools.Core.Models;

namespace GspTools.Core.Services;

public interface IBagService
{
    Task<IReadOnlyList<PlayerBag>> GetAllPlayerBagsAsync(CancellationToken ct = default);
    Task<PlayerBag?> GetPlayerBagAsync(string userGuid, CancellationToken ct = default);
    /// <summary>
    /// Can take initial clubs, and its return type is non-nullable, unlike GetPlayerBagAsync.
    /// </summary>
    Task<PlayerBag> GetOrCreatePlayerBagAsync(string userGuid, List<ClubData>? clubs = null, bool backup = true, CancellationToken ct = default);
    Task SavePlayerBagAsync(PlayerBag bag, bool backup = true, CancellationToken ct = default);
    Task<IReadOnlyList<LockerBag>> GetLockerBagsAsync(CancellationToken ct = default);
    Task<LockerBag?> GetLockerBagByNameAsync(string bagName, CancellationToken ct = default);
    Task SaveLockerBagAsync(LockerBag bag, bool backup = true, CancellationToken ct = default);
    Task DeleteLockerBagAsync(int id, bool backup = true, CancellationToken ct = default);
}
