/*
 * Reads and writes player and locker club bags in a SQLite file, storing each bag's club list as a
 * JSON string in a Clubs column. Reads open a read-only connection and turn a missing-table error
 * into an empty list or null. Writes open a read-write connection that switches to WAL journaling
 * and creates both tables if absent before running the statement. Each write can first ask the
 * backup service to copy the database file. Every public call opens and disposes its own
 * connection, so the only state shared between calls is the database path and the backup service.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using GspTools.Core.Configuration;
using GspTools.Core.Models;

namespace GspTools.Core.Services;

/// <summary>
/// Reads PlayerBag and LockerBag from the GSPro SQLite database.
/// PlayerBag maps UserGuid -> per-club yardage settings.
/// LockerBag is the named set of clubs available in the practice locker.
/// </summary>
public class BagService : IBagService
{
    /// <summary>
    /// Used both in every connection string and as the file handed to the backup service, so
    /// backups always copy the same file this class edits.
    /// </summary>
    private readonly string _dbPath;
    private readonly IBackupService _backupService;

    // The database may exist without these tables. Read helpers treat a
    // missing-table error as an empty result; write helpers create the tables
    // if they are missing.
    private const string CreateTablesSql =
        "create table if not exists \"PlayerBag\"(\n\"ID\" integer primary key autoincrement not null,\n\"UserGuid\" varchar(36),\n\"Clubs\" varchar);\n" +
        "create table if not exists \"LockerBag\"(\n\"ID\" integer primary key autoincrement not null,\n\"BagName\" varchar,\n\"Clubs\" varchar);";

    /// <summary>
    /// A null dbPath falls back to GsProPaths.GetDatabasePath(), resolved once here rather than per
    /// call.
    /// </summary>
    public BagService(IBackupService backupService, string? dbPath = null)
    {
        _backupService = backupService;
        _dbPath = dbPath ?? GsProPaths.GetDatabasePath();
    }

    // ── PlayerBag ────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<PlayerBag>> GetAllPlayerBagsAsync(CancellationToken ct = default)
    {
        // Only the missing-table SQLite error is absorbed; any other SQLite error, and JSON errors
        // from DeserializeClubs, reach the caller.
        try
        {
            await using var conn = OpenRead();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT ID, UserGuid, Clubs FROM PlayerBag";
            var bags = new List<PlayerBag>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                bags.Add(new PlayerBag
                {
                    Id = reader.GetInt32(0),
                    UserGuid = reader.GetString(1),
                    Clubs = DeserializeClubs(reader.GetString(2)),
                });
            }
            return bags;
        }
        catch (SqliteException ex) when (IsMissingTable(ex))
        {
            // An existing but empty table also yields an empty list, so callers cannot tell the
            // two cases apart.
            return Array.Empty<PlayerBag>();
        }
    }

    public async Task<PlayerBag?> GetPlayerBagAsync(string userGuid, CancellationToken ct = default)
    {
        try
        {
            await using var conn = OpenRead();
            await using var cmd = conn.CreateCommand();
            // The schema puts no unique constraint on UserGuid, and there is no ORDER BY, so if
            // several rows share a guid, SQL does not fix which one is returned.
            cmd.CommandText = "SELECT ID, UserGuid, Clubs FROM PlayerBag WHERE UserGuid = @guid LIMIT 1";
            cmd.Parameters.AddWithValue("@guid", userGuid);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct))
                return null;
            return new PlayerBag
            {
                Id = reader.GetInt32(0),
                UserGuid = reader.GetString(1),
                Clubs = DeserializeClubs(reader.GetString(2)),
            };
        }
        catch (SqliteException ex) when (IsMissingTable(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Retrieves the PlayerBag for the given userGuid, creating one with default club
    /// settings and saving it if none exists. Returns the (possibly newly created) bag.
    /// </summary>
    public async Task<PlayerBag?> GetOrCreatePlayerBagAsync(
        string userGuid,
        List<ClubData>? clubs = null,
        bool backup = true,
        CancellationToken ct = default)
    {
        // Read, then save, then read again, so the returned bag carries the ID that SQLite's
        // autoincrement assigned on insert.
        var bag = await GetPlayerBagAsync(userGuid, ct);
        if (bag is not null)
            return bag;

        // When clubs is null, the new bag gets a fresh 14-slot list from DefaultClubs.
        var newBag = new PlayerBag
        {
            UserGuid = userGuid,
            Clubs = clubs ?? DefaultClubs(),
        };
        // The backup flag is passed through, so a backup is made only when a bag is actually
        // created; finding an existing bag writes nothing and backs up nothing.
        await SavePlayerBagAsync(newBag, backup, ct);
        return await GetPlayerBagAsync(userGuid, ct);
    }

    public async Task SavePlayerBagAsync(PlayerBag bag, bool backup = true, CancellationToken ct = default)
    {
        // The backup runs before the write connection opens, so the copy holds the state before
        // this save and before any tables are created.
        if (backup)
            _backupService.CreateBackup(_dbPath);

        var clubsJson = SerializeClubs(bag.Clubs);
        await using var conn = OpenWrite();
        await using var check = conn.CreateCommand();
        // Player bags are keyed by UserGuid, not by bag.Id; an Id set on the incoming bag plays no
        // part in choosing insert or update.
        check.CommandText = "SELECT ID FROM PlayerBag WHERE UserGuid = @guid LIMIT 1";
        check.Parameters.AddWithValue("@guid", bag.UserGuid);
        // Null here means no row matched the guid, which selects the INSERT branch.
        var existing = await check.ExecuteScalarAsync(ct);

        await using var cmd = conn.CreateCommand();
        if (existing is not null)
        {
            // Rewrites Clubs on every row carrying this guid, not just the first.
            cmd.CommandText = "UPDATE PlayerBag SET Clubs = @clubs WHERE UserGuid = @guid";
            cmd.Parameters.AddWithValue("@clubs", clubsJson);
            cmd.Parameters.AddWithValue("@guid", bag.UserGuid);
        }
        else
        {
            cmd.CommandText = "INSERT INTO PlayerBag (UserGuid, Clubs) VALUES (@guid, @clubs)";
            cmd.Parameters.AddWithValue("@guid", bag.UserGuid);
            cmd.Parameters.AddWithValue("@clubs", clubsJson);
        }
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // ── LockerBag ────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<LockerBag>> GetLockerBagsAsync(CancellationToken ct = default)
    {
        try
        {
            await using var conn = OpenRead();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT ID, BagName, Clubs FROM LockerBag";
            var bags = new List<LockerBag>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                bags.Add(new LockerBag
                {
                    Id = reader.GetInt32(0),
                    BagName = reader.GetString(1),
                    Clubs = DeserializeClubs(reader.GetString(2)),
                });
            }
            return bags;
        }
        catch (SqliteException ex) when (IsMissingTable(ex))
        {
            return Array.Empty<LockerBag>();
        }
    }

    public async Task<LockerBag?> GetLockerBagByNameAsync(string bagName, CancellationToken ct = default)
    {
        try
        {
            await using var conn = OpenRead();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT ID, BagName, Clubs FROM LockerBag WHERE BagName = @name LIMIT 1";
            cmd.Parameters.AddWithValue("@name", bagName);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct))
                return null;
            return new LockerBag
            {
                Id = reader.GetInt32(0),
                BagName = reader.GetString(1),
                Clubs = DeserializeClubs(reader.GetString(2)),
            };
        }
        catch (SqliteException ex) when (IsMissingTable(ex))
        {
            return null;
        }
    }

    public async Task SaveLockerBagAsync(LockerBag bag, bool backup = true, CancellationToken ct = default)
    {
        if (backup)
            _backupService.CreateBackup(_dbPath);

        var clubsJson = SerializeClubs(bag.Clubs);
        await using var conn = OpenWrite();
        await using var cmd = conn.CreateCommand();
        // Locker bags are keyed by Id; 0 marks an unsaved bag because autoincrement IDs start at
        // 1. BagName is not checked, so saving two new bags with the same name makes two rows.
        if (bag.Id == 0)
        {
            cmd.CommandText = "INSERT INTO LockerBag (BagName, Clubs) VALUES (@name, @clubs)";
            cmd.Parameters.AddWithValue("@name", bag.BagName);
            cmd.Parameters.AddWithValue("@clubs", clubsJson);
        }
        else
        {
            // An Id that matches no row updates nothing and raises no error.
            cmd.CommandText = "UPDATE LockerBag SET BagName = @name, Clubs = @clubs WHERE ID = @id";
            cmd.Parameters.AddWithValue("@id", bag.Id);
            cmd.Parameters.AddWithValue("@name", bag.BagName);
            cmd.Parameters.AddWithValue("@clubs", clubsJson);
        }
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task DeleteLockerBagAsync(int id, bool backup = true, CancellationToken ct = default)
    {
        if (backup)
            _backupService.CreateBackup(_dbPath);

        await using var conn = OpenWrite();
        await using var cmd = conn.CreateCommand();
        // Deleting an ID that does not exist changes no rows and does not throw.
        cmd.CommandText = "DELETE FROM LockerBag WHERE ID = @id";
        cmd.Parameters.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Makes a statement wait up to 2000 ms for a lock held by another connection before failing
    /// with a busy error.
    /// </summary>
    private static void SetBusyTimeout(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA busy_timeout = 2000;";
        cmd.ExecuteNonQuery();
    }

    private SqliteConnection OpenRead()
    {
        // The read path never runs CreateTablesSql, which is why the read methods must handle the
        // missing-table error.
        var conn = new SqliteConnection($"Data Source={_dbPath};Mode=ReadOnly");
        conn.Open();
        SetBusyTimeout(conn);
        return conn;
    }

    private SqliteConnection OpenWrite()
    {
        // Mode=ReadWrite opens an existing file but does not create one, so writes fail if the
        // database file is absent.
        var conn = new SqliteConnection($"Data Source={_dbPath};Mode=ReadWrite");
        conn.Open();
        SetBusyTimeout(conn);

        using (var pragma = conn.CreateCommand())
        {
            // WAL mode is stored in the database file itself, and it lets readers keep reading
            // while this connection writes.
            pragma.CommandText = "PRAGMA journal_mode=WAL";
            pragma.ExecuteNonQuery();
        }

        using var cmd = conn.CreateCommand();
        // Creating the tables here guarantees that the INSERT, UPDATE and DELETE statements that
        // follow never hit a missing table.
        cmd.CommandText = CreateTablesSql;
        cmd.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// Code 1 is SQLite's generic error, so the message text is what narrows the match to a missing
    /// table rather than, say, a syntax error.
    /// </summary>
    private static bool IsMissingTable(SqliteException ex) =>
        ex.SqliteErrorCode == /*SQLITE_ERROR*/ 1
        && ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 14 club slots with default yardages, stored as GSPro carry metres.
    /// AverageDistance = yards × 0.9144.
    /// </summary>
    public static List<ClubData> DefaultClubs()
    {
        // Builds a new list on each call, so callers may change it freely. ClubIndex runs 0 to 13
        // without gaps, while GSProClubIndex skips values (0, 2, 8, then 16 to 26). The last slot
        // has distance 0.
        return
        [
            new ClubData { ClubIndex = 0, GSProClubIndex = 0,   AverageDistance = YardsToMeters(300) }, // 300 → 274.32 m
            new ClubData { ClubIndex = 1, GSProClubIndex = 2,   AverageDistance = YardsToMeters(250) }, // 250 → 228.60 m
            new ClubData { ClubIndex = 2, GSProClubIndex = 8,   AverageDistance = YardsToMeters(220) }, // 220 → 201.17 m
            new ClubData { ClubIndex = 3, GSProClubIndex = 16,  AverageDistance = YardsToMeters(200) }, // 200 → 182.88 m
            new ClubData { ClubIndex = 4, GSProClubIndex = 17,  AverageDistance = YardsToMeters(190) }, // 190 → 173.74 m
            new ClubData { ClubIndex = 5, GSProClubIndex = 18,  AverageDistance = YardsToMeters(180) }, // 180 → 164.59 m
            new ClubData { ClubIndex = 6, GSProClubIndex = 19,  AverageDistance = YardsToMeters(170) }, // 170 → 155.45 m
            new ClubData { ClubIndex = 7, GSProClubIndex = 20,  AverageDistance = YardsToMeters(160) }, // 160 → 146.30 m
            new ClubData { ClubIndex = 8, GSProClubIndex = 21,  AverageDistance = YardsToMeters(150) }, // 150 → 137.16 m
            new ClubData { ClubIndex = 9, GSProClubIndex = 22,  AverageDistance = YardsToMeters(130) }, // 130 → 118.87 m
            new ClubData { ClubIndex = 10, GSProClubIndex = 23, AverageDistance = YardsToMeters(115) }, // 115 → 105.16 m
            new ClubData { ClubIndex = 11, GSProClubIndex = 24, AverageDistance = YardsToMeters(105) }, // 105 → 96.01 m
            new ClubData { ClubIndex = 12, GSProClubIndex = 25, AverageDistance = YardsToMeters(90) },  // 90  → 82.30 m
            new ClubData { ClubIndex = 13, GSProClubIndex = 26, AverageDistance = YardsToMeters(0) },
        ];
    }

    /// <summary>
    /// For example, 150 yards × 0.9144 = 137.16 metres, held as a float, so the stored value is
    /// only close to that decimal.
    /// </summary>
    private static float YardsToMeters(float yards) => yards * 0.9144f;

    // ── JSON helpers ─────────────────────────────────────────────────────────

    private static List<ClubData> DeserializeClubs(string json) =>
        System.Text.Json.JsonSerializer.Deserialize<List<ClubData>>(json) ?? [];

    /// <summary>
    /// Uses default serializer options, the same as DeserializeClubs, so property names round-trip
    /// with matching case.
    /// </summary>
    private static string SerializeClubs(List<ClubData> clubs) =>
        System.Text.Json.JsonSerializer.Serialize(clubs);
}
