namespace GspTools.Core.Services;

/// <summary>
/// One observed divergence between two game.spdb schemas.
/// </summary>
public sealed record FieldDiff(
    string Section,
    string FieldName,
    object? CurrentValue,
    object? ProfileValue
);

/// <summary>
/// Abstraction over the data we need to drive the UI from — implemented both by the
/// real on-disk <c>GameDatabase</c> wrapper and by mock/test sources.
/// </summary>
public interface IRoundDataSource
{
    /// <summary>
    /// Fetches the active round for the player's current game session.
    /// </summary>
    Task<RawRoundRow?> FetchActiveRoundAsync(CancellationToken ct = default);

    /// <summary>
    /// Fetches a specific round by its numeric id, if present.
    /// </summary>
    Task<RawRoundRow?> FetchRoundByIdAsync(int roundId, CancellationToken ct = default);

    /// <summary>
    /// Returns the active round's shot rows. Returns an empty sequence when no round is open.
    /// </summary>
    Task<IReadOnlyList<System.Text.Json.JsonElement>> ReadCurrentRoundShotsAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the file's last-modified time (UTC) for the current round's saved data.
    /// Used by polling services to detect new event arrivals without decrypting the
    /// blob on every tick.
    /// </summary>
    DateTime GetCurrentRoundDatModifiedUtc();

    /// <summary>
    /// Synchronous snapshot of the process-wide scene + log-binding state this data
    /// source exposes.
    /// </summary>
    RangeSceneState GetRangeSceneState();

    /// <summary>
    /// Fetches the round id that is currently open or would be resumed next. Useful as
    /// a late-join fallback when no round event has been observed yet.
    /// Returns null when no such round exists; sources that cannot tell keep the default,
    /// which always returns null.
    /// </summary>
    public Task<int?> FetchLatestRoundIdAsync(CancellationToken ct = default)
    {
        return Task.FromResult<int?>(null);
    }
}

/// <summary>
/// Minimal representation of a round's DB columns. The encrypted blobs are still raw.
/// </summary>
public sealed record RawRoundRow(
    int Id,
    string? PlayerName,
    string? CourseName,
    int RoundStatus,
    string? SettingsEncrypted,
    string? DataEncrypted,
    string? DateModified = null
);

/// <summary>
/// One row of the cached SGT club roster. <c>Uid</c> is the game-DB uid.
/// </summary>
/// <param name="UserName">The player's name as the roster knows it.</param>
/// <param name="Uid">The player's uid in the game DB.</param>
public record SgtClubMember(string UserName, long Uid);

/// <summary>
/// Maps the names of a round's attendees to their handicaps from the player roster.
/// </summary>
public static class PlayerHandicaps
{
    /// <summary>
    /// Resolves each round attendee's handicap from the player roster — no decryption
    /// and no mapper config, just a join by name.
    ///
    /// A name missing from the roster, listed more than once in the round, or held by
    /// two different players maps to null: the caller falls back to other sources
    /// rather than guessing.
    /// </summary>
    public static IReadOnlyDictionary<string, int?> Resolve(
        IEnumerable<string?> roundPlayerNames,
        IEnumerable<Core.Models.PlayerData> players)
    {
        var wanted = roundPlayerNames.Where(n => !string.IsNullOrEmpty(n)).ToList();

        // A name that appears more than once in the round cannot be tied to a single
        // attendee, so it stays ambiguous and maps to null.
        var ambiguous = wanted
            .GroupBy(n => n!, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.Ordinal);

        // A roster with two valid players of the same name carries both handicaps; we
        // cannot say which one played.
        var byName = new Dictionary<string, int>(StringComparer.Ordinal);
        var duplicated = new HashSet<string>(StringComparer.Ordinal);
        foreach (var player in players)
        {
            if (player is null || !player.valid || string.IsNullOrEmpty(player.Name)) continue;
            if (!byName.TryAdd(player.Name, player.hcp))
                duplicated.Add(player.Name);
        }

        var resolved = new Dictionary<string, int?>(StringComparer.Ordinal);
        foreach (var name in wanted.Distinct(StringComparer.Ordinal))
        {
            resolved[name!] = !ambiguous.Contains(name!) &&
                              !duplicated.Contains(name!) &&
                              byName.TryGetValue(name!, out var hcp)
                ? GspTools.Core.Models.PlayerEncodings.DecodeHandicap(hcp)
                : null;
        }
        return resolved;
    }
}

/// <summary>
/// Snapshot of the process-wide scene + log-binding state.
/// <para>
/// <see cref="IsRangeCurrent"/> tells whether the rendered range scene belongs to the
/// current session; <see cref="RangeLoadCount"/> counts scene loads and
/// <see cref="RoundExitCount"/> counts round exits.
/// </para>
/// <para>
/// <see cref="IsLogBound"/> and <see cref="LogBindCount"/> describe whether and how often
/// the event log was bound this session. <see cref="IsCourseCurrent"/>,
/// <see cref="LoadedCourseName"/> and <see cref="LoadedCourseFolder"/> describe the loaded
/// course, and <see cref="ResumedRoundId"/> the round that was resumed, if any.
/// </para>
/// </summary>
public readonly record struct RangeSceneState(
    bool IsRangeCurrent,
    int RangeLoadCount,
    int RoundExitCount = 0,
    bool IsLogBound = false,
    int LogBindCount = 0,
    bool IsCourseCurrent = false,
    int? ResumedRoundId = null,
    string? LoadedCourseName = null,
    string? LoadedCourseFolder = null);

/// <summary>
/// Describes a game data schema: its <c>game_data</c> field count and a version label.
/// </summary>
public record SchemaInfo(int GameDataFieldCount, string VersionLabel);
