namespace GspTools.Core.Services;

/// <summary>
/// Client for SGT's internal /api/v1/ service.
/// IMPORTANT: This is an UNDOCUMENTED/PRIVATE API - it may be deprecated/changed by the provider at any time.
/// </summary>
public interface ISgtPrivateApiV1Client
{
    /// <summary>
    /// Gets a club's members list via
    /// GET /api/v1/events/clubs/{clubId}/memberships?limit=...
    /// Applies offset/nextOffset pagination automatically - returns all members in one list.
    /// </summary>
    Task<IReadOnlyList<SgtClubMember>> GetClubMembersAsync(int clubId, CancellationToken ct = default);
}
