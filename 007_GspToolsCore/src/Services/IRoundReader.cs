using GspTools.Core.Models.Round;
using System.Text.Json;

namespace GspTools.Core.Services;

/// <summary>
/// Reads data about the current round from GSPro HTTP-API.
/// </summary>
public interface IRoundReader
{
    /// <summary>
    /// Reads /api/currentRoundData and returns RoundSnapshot.
    /// Doesn't access DB. Cached for ~1s to avoid hammering API while polling.
    /// </summary>
    Task<RoundSnapshot> GetSnapshotAsync(CancellationToken ct = default);

    /// <summary>
    /// Shot history of current round with deduplication and cleaning.
    /// </summary>
    /// <param name="player">Player (default - from config)</param>
    /// <param name="includeMulligans">Keep mulligans</param>
    /// <param name="includeGimmes">Keep gimmes</param>
    /// <param name="fixFlags">true = only position chain via angle/distance (no putter threshold)</param>
    /// <param name="last">Take only last N shots (by timestamp)</param>
    Task<IReadOnlyList<NormalizedShot>> GetShotsAsync(
        string? player = null,
        bool includeMulligans = true,
        bool includeGimmes = true,
        bool fixFlags = false,
        int? last = null,
        CancellationToken ct = default);

    /// <summary>
    /// Shots grouped by player. Applies deduplication and cleaning.
    /// </summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<NormalizedShot>>> GetShotsGroupedAsync(
        bool includeMulligans = true,
        bool includeGimmes = true,
        bool fixFlags = false,
        int? last = null,
        CancellationToken ct = default);

    /// <summary>
    /// Polls current state: snapshot + detects shot/hole/finish events.
    /// </summary>
    Task<PollResult> PollAsync(CancellationToken ct = default);

    /// <summary>
    /// Reads raw JSON data of round by ID directly from HTTP endpoint.
    /// IMPORTANT: GSPro redirects /api/roundData/{id} to /api/currentRoundData!
    /// Workaround: read from /api/currentRoundData, if the round is already complete, the server returns its data.
    /// Returns null if not available or server is unavailable.
    /// </summary>
    Task<JsonElement?> FetchRoundDataByIdAsync(int roundId, CancellationToken ct = default);

    /// <summary>
    /// Gets RoundSnapshot by round ID (analog of GetSnapshotAsync for historical rounds).
    /// </summary>
    Task<RoundSnapshot> GetSnapshotByIdAsync(int roundId, CancellationToken ct = default);

    /// <summary>
    /// Gets round status by ID (complete/inprogress/abnormal/notstarted), or null if round is unavailable.
    /// IMPORTANT: GSPro's /api/roundData/{id} redirects to /api/currentRoundData, so
    /// for the current round this returns its status (usually inprogress), NOT the historical status of round {roundId}.
    /// After joining a new round, the "notstarted" status appears - we accept it as transient.
    /// </summary>
    Task<int?> FetchRoundStatusByIdAsync(int roundId, CancellationToken ct = default);

    /// <summary>
    /// Overrides pars of one player's JSON object with non-zero keys from the Pars dictionary.
    /// Used to account for CourseLayoutOverride (GSPro sends nine in PlayerInfo, like back nine):
    /// if there are non-zero keys in Pars - use them, otherwise basePars.
    /// </summary>
    int[] GetPlayerPars(JsonElement player, int[] basePars);
}
