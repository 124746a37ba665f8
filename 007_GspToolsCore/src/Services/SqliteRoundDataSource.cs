/*
 * Reads round records from a SQLite database opened read-only, the current round's shot samples
 * from a JSON file, and range scene state from a player log reader. Each query method opens its
 * own connection through OpenConnection and disposes it before returning. Paths come from the
 * constructor arguments or fall back to GsProPaths lookups. Most methods turn expected read
 * failures into null, empty or minimum values instead of throwing. A static helper clears pooled
 * connections for the database path so its file handle is released.
 */
using System.Data;
using System.Text.Json;
using GspTools.Core.Configuration;
using Microsoft.Data.Sqlite;

namespace GspTools.Core.Services;

public class SqliteRoundDataSource : IRoundDataSource
{
    private readonly string _dbPath;
    private readonly string _roundDatPath;
    private readonly PlayerLogSceneReader _sceneReader;

    public SqliteRoundDataSource(string? dbPath = null, string? roundDatPath = null, string? playerLogPath = null)
    {
        _dbPath = dbPath ?? GsProPaths.GetDatabasePath();
        _roundDatPath = roundDatPath ?? GsProPaths.GetCurrentRoundDatPath();
        // With no explicit log path, the method group is passed rather than called, so the reader
        // gets a delegate it can call later instead of a path fixed now.
        _sceneReader = playerLogPath != null
            ? new PlayerLogSceneReader(playerLogPath)
            : new PlayerLogSceneReader(GsProPaths.GetSceneLogPath);
    }

    public RangeSceneState GetRangeSceneState() => _sceneReader.Read();

    public async Task<RawRoundRow?> FetchActiveRoundAsync(CancellationToken ct = default)
    {
        await using var conn = OpenConnection();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT ID, PlayerName, CourseName, RoundStatus, RoundSettings, RoundData, DateModified
FROM Round
ORDER BY ID DESC
LIMIT 1
""";
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Only the newest row by ID is checked: if it is not in status 1, the result is null even
        // when an older row has status 1.
        if (!await reader.ReadAsync(ct))
            return null;
        var status = reader.GetInt32(3);
        if (status != 1)
            return null;
        // SQLite errors are not caught in this method, unlike the other query methods, so they
        // reach the caller.
        return new RawRoundRow(
            Id: reader.GetInt32(0),
            PlayerName: reader.GetString(1),
            CourseName: reader.GetString(2),
            RoundStatus: status,
            SettingsEncrypted: reader.IsDBNull(4) ? null : reader.GetString(4),
            DataEncrypted: reader.IsDBNull(5) ? null : reader.GetString(5),
            DateModified: reader.IsDBNull(6) ? null : reader.GetString(6)
        );
    }

    public async Task<RawRoundRow?> FetchRoundByIdAsync(int roundId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = OpenConnection();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = """
SELECT ID, PlayerName, CourseName, RoundStatus, RoundSettings, RoundData, DateModified
FROM Round
WHERE ID = @id
LIMIT 1
""";
            // The ID is bound as a parameter rather than built into the SQL text.
            cmd.Parameters.AddWithValue("@id", roundId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct))
                return null;
            // The row is returned whatever its RoundStatus is, so callers can also fetch rounds
            // that are no longer active.
            return new RawRoundRow(
                Id: reader.GetInt32(0),
                PlayerName: reader.GetString(1),
                CourseName: reader.GetString(2),
                RoundStatus: reader.GetInt32(3),
                SettingsEncrypted: reader.IsDBNull(4) ? null : reader.GetString(4),
                DataEncrypted: reader.IsDBNull(5) ? null : reader.GetString(5),
                DateModified: reader.IsDBNull(6) ? null : reader.GetString(6)
            );
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    public async Task<int?> FetchLatestRoundIdAsync(CancellationToken ct = default)
    {
        try
        {
            await using var conn = OpenConnection();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT MAX(ID) FROM Round";
            var val = await cmd.ExecuteScalarAsync(ct);
            // MAX over an empty table yields SQL NULL, which arrives as DBNull and maps to null.
            return val is null or DBNull ? null : Convert.ToInt32(val);
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<JsonElement>> ReadCurrentRoundShotsAsync(CancellationToken ct = default)
    {
        try
        {
            // GSPro hold&releases NOJSON_CurrentRound.dat between shots. FileShare.Read
            // would throw for the duration of settle since GSPro reopens with exclusive
            // access on every write — include Write + Delete so the poller just sees
            // a null-length read in that window instead of an IOException.
            await using var fs = new FileStream(
                _roundDatPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var doc = await JsonDocument.ParseAsync(fs, cancellationToken: ct);
            var shots = new List<JsonElement>();
            // Each element is cloned because the JsonDocument is disposed when this method
            // returns, and elements that are not cloned would point into its released buffer.
            foreach (var sample in doc.RootElement.EnumerateArray())
                shots.Add(sample.Clone());
            return shots;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // A missing file or a half-written JSON read gives an empty list, so a poller simply
            // tries again. Cancellation is not caught.
            return Array.Empty<JsonElement>();
        }
    }

    public DateTime GetCurrentRoundDatModifiedUtc()
    {
        try
        {
            return File.GetLastWriteTimeUtc(_roundDatPath);
        }
        catch (IOException)
        {
            // MinValue compares older than any real write time, so callers see no change.
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// OpenConnection and ReleasePooledConnections both build this exact string, so the pool key of
    /// opened connections matches one that gets cleared.
    /// </summary>
    public static string ReadOnlyConnectionString(string dbPath) =>
        $"Data Source={dbPath};Mode=ReadOnly";

    /// <summary>
    /// Release pooled connections for a DB path. Required after GsPro exits so
    /// the db file can be deleted during a reinstall/uninstall — the ADO.NET
    /// pool keeps the handle open across operations. Safe to call with no
    /// connections open; just resets the pool count.
    /// </summary>
    public static void ReleasePooledConnections(string? dbPath = null)
    {
        var path = dbPath ?? GsProPaths.GetDatabasePath();
        // Pool keys are (type, data source, pooling, options); we don't know
        // which variant was used, so clear every plausible variant.
        var connStrings = new[]
        {
            ReadOnlyConnectionString(path),
            $"Data Source={path}",
            $"Data Source={path};Mode=ReadWrite",
        };
        foreach (var cs in connStrings)
        {
            using var conn = new SqliteConnection(cs);
            // ClearPool works from the connection string alone, so the connection is never opened
            // here.
            SqliteConnection.ClearPool(conn);
        }
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it. busy_timeout makes SQLite
    /// retry for up to 2000 ms when the file is locked, rather than failing at once with a busy
    /// error.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(ReadOnlyConnectionString(_dbPath));
        conn.Open();
        using (var pragma = conn.CreateCommand())
        {
            pragma.CommandText = "PRAGMA busy_timeout = 2000;";
            pragma.ExecuteNonQuery();
        }
        return conn;
    }
}
