/*
 * Reads rows from GSPro's Round table over a read-only SQLite connection and maps each one to a
 * RoundSummary. Every public query goes through QueryAsync with the same column list, and the
 * lists come back ordered by descending ID. SQLite errors are swallowed, so callers get an empty
 * or partial list instead of an exception.
 */
using System.Globalization;
using GspTools.Core.Configuration;
using GspTools.Core.Models.Round;
using Microsoft.Data.Sqlite;

namespace GspTools.Core.Services;

/// <summary>
/// Reads round history from GSPro's GSProGame.db.
/// </summary>
public class RoundHistoryService : IRoundHistoryService
{
    /// <summary>
    /// The column order must match the ordinals 0–10 read in QueryAsync.
    /// </summary>
    private const string SelectColumns =
        "ID, PlayerName, PlayerID, CourseName, CourseCode, RoundStatus, RoundType, NumberOfPlayers, ActiveHole, DateCreated, DateModified";

    private readonly string _dbPath;

    public RoundHistoryService(string? dbPath = null)
    {
        // Null falls back to the default GSPro database path.
        _dbPath = dbPath ?? GsProPaths.GetDatabasePath();
    }

    public async Task<IReadOnlyList<RoundSummary>> GetAllRoundsAsync(CancellationToken ct = default) =>
        await QueryAsync($"SELECT {SelectColumns} FROM Round ORDER BY ID DESC", ct);

    public async Task<IReadOnlyList<RoundSummary>> GetCompletedRoundsAsync(CancellationToken ct = default) =>
        await QueryAsync(
            $"SELECT {SelectColumns} FROM Round WHERE RoundStatus = 2 ORDER BY ID DESC", ct);

    public async Task<IReadOnlyList<RoundSummary>> GetRoundsByCourseAsync(string courseName, CancellationToken ct = default) =>
        await QueryAsync(
            $"SELECT {SelectColumns} FROM Round WHERE CourseName = @course ORDER BY ID DESC",
            ct,
            ("@course", courseName));

    /// <summary>
    /// Filtering happens in memory after reading every row. Both bounds are inclusive, and rows
    /// with a null DateCreated never match because lifted comparisons with null are false.
    /// </summary>
    public async Task<IReadOnlyList<RoundSummary>> GetRoundsByDateRangeAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        var all = await QueryAsync($"SELECT {SelectColumns} FROM Round ORDER BY ID DESC", ct);
        return all.Where(r => r.DateCreated >= from && r.DateCreated <= to).ToList();
    }

    public async Task<RoundSummary?> GetRoundByIdAsync(int roundId, CancellationToken ct = default)
    {
        // No matching row gives null.
        var results = await QueryAsync($"SELECT {SelectColumns} FROM Round WHERE ID = @id", ct, ("@id", roundId));
        return results.Count > 0 ? results[0] : null;
    }

    /// <summary>
    /// Only rows with status 2 count, and the limit is bound as a parameter.
    /// </summary>
    public async Task<IReadOnlyList<RoundSummary>> GetRecentRoundsAsync(int count = 10, CancellationToken ct = default) =>
        await QueryAsync(
            $"SELECT {SelectColumns} FROM Round WHERE RoundStatus = 2 ORDER BY ID DESC LIMIT @count",
            ct,
            ("@count", count));

    private async Task<IReadOnlyList<RoundSummary>> QueryAsync(string sql, CancellationToken ct, params (string name, object value)[] parameters)
    {
        // The list is created outside the try, so rows read before a SqliteException are still
        // returned.
        var results = new List<RoundSummary>();

        try
        {
            await using var conn = new SqliteConnection($"Data Source={_dbPath};Mode=ReadOnly");
            conn.Open();

            await using (var pragmaCmd = conn.CreateCommand())
            {
                // Makes SQLite retry for up to 2000 ms on a locked database before it reports
                // busy.
                pragmaCmd.CommandText = "PRAGMA busy_timeout = 2000;";
                pragmaCmd.ExecuteNonQuery();
            }

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // AddWithValue infers each parameter type from the boxed value.
            foreach (var (name, value) in parameters)
                cmd.Parameters.AddWithValue(name, value);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Nullable integer columns read as 0 and nullable text columns as "", but Id is
                // read without a null check.
                results.Add(new RoundSummary
                {
                    Id = reader.GetInt32(0),
                    PlayerName = GetStringSafe(reader, 1),
                    PlayerId = GetStringSafe(reader, 2),
                    CourseName = GetStringSafe(reader, 3),
                    CourseCode = GetStringSafe(reader, 4),
                    RoundStatus = reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                    RoundType = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                    NumberOfPlayers = reader.IsDBNull(7) ? 0 : reader.GetInt32(7),
                    ActiveHole = reader.IsDBNull(8) ? 0 : reader.GetInt32(8),
                    DateCreated = ParseDate(reader, 9),
                    DateModified = ParseDate(reader, 10),
                });
            }
        }
        catch (SqliteException)
        {
            // Database locked by GSPro or missing table; return empty
        }

        return results;
    }

    private static string GetStringSafe(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? "" : reader.GetString(ordinal);
    }

    private static DateTime? ParseDate(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal)) return null;
        // Assumes the date columns hold text.
        var value = reader.GetString(ordinal);

        // Prefer the US-style stored format; otherwise fall back to culture parsing.
        if (DateTime.TryParseExact(value, "M/d/yyyy h:mm:ss tt",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var strict))
            return strict;

        // This fallback uses the current culture, and text it cannot parse becomes null.
        return DateTime.TryParse(value, out var date) ? date : null;
    }
}
