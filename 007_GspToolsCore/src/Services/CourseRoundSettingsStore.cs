using System.Text.Json;
using System.Text.Json.Nodes;
using GspTools.Core.Configuration;
using GspTools.Core.Encryption;
using Microsoft.Data.Sqlite;

namespace GspTools.Core.Services;

/// <summary>
/// One row of the CourseRoundSettings table. Settings is the AES-decrypted
/// JSON object; null when the column is DBNull or the blob is corrupt.
/// </summary>
public sealed record CourseRoundSettingsRow(
    int Id,
    string? CourseKey,
    string? CourseName,
    string? DateModified,
    JsonObject? Settings);

/// <summary>
/// Reads and writes the CourseRoundSettings table.
/// </summary>
public sealed class CourseRoundSettingsStore
{
    public const string ManagedCourseKey = "WelmeTor";
    public const string ManagedDateModified = "9/9/9999 11:59:59 PM";

    private readonly string _dbPath;
    private readonly IAesEncryptionService _aes;

    public CourseRoundSettingsStore(string? dbPath = null, IAesEncryptionService? aes = null)
    {
        _dbPath = dbPath ?? GsProPaths.GetDatabasePath();
        _aes = aes ?? new AesEncryptionService();
    }

    /// <summary>The resolved database path — for diagnostics/logging.</summary>
    public string DatabasePath => _dbPath;

    /// <summary>
    /// Every CourseRoundSettings row, in ID order. A missing database or table
    /// reads as empty. Individual rows with a corrupt encrypted blob come
    /// back with Settings = null rather than throwing.
    /// </summary>
    public IReadOnlyList<CourseRoundSettingsRow> ReadAll()
    {
        if (!File.Exists(_dbPath))
            return Array.Empty<CourseRoundSettingsRow>();

        using var conn = new SqliteConnection($"Data Source={_dbPath};Mode=ReadOnly");
        conn.Open();

        if (!TableExists(conn))
            return Array.Empty<CourseRoundSettingsRow>();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT ID, CourseKey, CourseName, DateModified, RoundSettings FROM CourseRoundSettings ORDER BY ID";
        using var reader = cmd.ExecuteReader();

        var rows = new List<CourseRoundSettingsRow>();
        while (reader.Read())
        {
            rows.Add(new CourseRoundSettingsRow(
                Id: reader.GetInt32(0),
                CourseKey: reader.IsDBNull(1) ? null : reader.GetString(1),
                CourseName: reader.IsDBNull(2) ? null : reader.GetString(2),
                DateModified: reader.IsDBNull(3) ? null : reader.GetString(3),
                Settings: reader.IsDBNull(4) ? null : Parse(reader.GetString(4))));
        }

        return rows;
    }

    /// <summary>
    /// Replaces the whole CourseRoundSettings table with the single managed
    /// record, creating the table if needed. Uses DELETE + INSERT inside one
    /// transaction; the settings are stored AES-encrypted.
    /// </summary>
    public void ReplaceAll(JsonObject settings)
    {
        using var conn = new SqliteConnection($"Data Source={_dbPath}");
        conn.Open();

        using var tx = conn.BeginTransaction();

        using (var createCmd = conn.CreateCommand())
        {
            createCmd.Transaction = tx;
            createCmd.CommandText = """
                CREATE TABLE IF NOT EXISTS "CourseRoundSettings"(
                "ID" integer primary key autoincrement not null ,
                "DateModified" varchar ,
                "CourseKey" varchar ,
                "CourseName" varchar ,
                "RoundSettings" varchar )
                """;
            createCmd.ExecuteNonQuery();
        }

        using (var deleteCmd = conn.CreateCommand())
        {
            deleteCmd.Transaction = tx;
            deleteCmd.CommandText = "DELETE FROM CourseRoundSettings";
            deleteCmd.ExecuteNonQuery();
        }

        using (var insertCmd = conn.CreateCommand())
        {
            insertCmd.Transaction = tx;
            insertCmd.CommandText = "INSERT INTO CourseRoundSettings (DateModified, CourseKey, CourseName, RoundSettings) VALUES ($date, $key, $name, $settings)";
            insertCmd.Parameters.AddWithValue("$date", ManagedDateModified);
            insertCmd.Parameters.AddWithValue("$key", ManagedCourseKey);
            insertCmd.Parameters.AddWithValue("$name", ManagedCourseKey);
            insertCmd.Parameters.AddWithValue("$settings", _aes.Encrypt(settings.ToJsonString()));
            insertCmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    private static bool TableExists(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'CourseRoundSettings'";
        return cmd.ExecuteScalar() is not null;
    }

    private JsonObject? Parse(string encrypted)
    {
        try
        {
            var json = _aes.Decrypt(encrypted);
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (Exception ex) when (
            ex is FormatException or JsonException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }
}
