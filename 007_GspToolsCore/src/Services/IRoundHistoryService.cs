using GspTools.Core.Models.Round;

namespace GspTools.Core.Services;

/// <summary>
/// Round history stored by GSPro locally (rounds.sqlite).
/// </summary>
public interface IRoundHistoryService
{
    /// <summary>Get all rounds from history.</summary>
    Task<IReadOnlyList<RoundSummary>> GetAllRoundsAsync(CancellationToken ct = default);

    /// <summary>Get completed rounds only (Status = "complete").</summary>
    Task<IReadOnlyList<RoundSummary>> GetCompletedRoundsAsync(CancellationToken ct = default);

    /// <summary>Get rounds for specific course.</summary>
    Task<IReadOnlyList<RoundSummary>> GetRoundsByCourseAsync(string courseName, CancellationToken ct = default);

    /// <summary>Get rounds in date range.</summary>
    Task<IReadOnlyList<RoundSummary>> GetRoundsByDateRangeAsync(
        DateTime from,
        DateTime to,
        CancellationToken ct = default);

    /// <summary>Get round by ID.</summary>
    Task<RoundSummary?> GetRoundByIdAsync(int roundId, CancellationToken ct = default);

    /// <summary>Get recent N rounds.</summary>
    Task<IReadOnlyList<RoundSummary>> GetRecentRoundsAsync(int count = 10, CancellationToken ct = default);
}
