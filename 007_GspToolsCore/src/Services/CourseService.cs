/*
 * Reads course records from a SQLite course database that is opened read-only, with a fresh
 * connection for every call. Each public query gets a connection from OpenRead, builds a command
 * that selects the fixed AllColumns list with its own filter and order, and passes it to
 * ReadCoursesAsync, which maps each row by position into a Course. The display-name lookup skips
 * that mapper and reads a single scalar value instead. The only state shared across calls is the
 * database path, which is fixed at construction.
 */
using GspTools.Core.Models;
using Microsoft.Data.Sqlite;

namespace GspTools.Core.Services;

/// <summary>
/// SQLite-backed service for browsing and searching GSPro courses.
/// Connects to GSPro's GolfCourses.db in read-only mode.
/// </summary>
public class CourseService : ICourseService
{
    private readonly string _dbPath;

    public CourseService(string? dbPath = null)
    {
        // A null argument falls back to the configured default path. An empty string is not null,
        // so it is kept as given.
        _dbPath = dbPath ?? Configuration.GsProPaths.GetDatabasePath();
    }

    public async Task<IReadOnlyList<Course>> GetAllCoursesAsync(CancellationToken ct = default)
    {
        // Each call opens its own connection, and `await using` disposes both the connection and
        // the command when the method returns.
        await using var conn = OpenRead();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT " + AllColumns + " FROM CourseRepoCourse ORDER BY Name";
        return await ReadCoursesAsync(cmd, ct);
    }

    public async Task<IReadOnlyList<Course>> GetPlayableCoursesAsync(CancellationToken ct = default)
    {
        await using var conn = OpenRead();
        await using var cmd = conn.CreateCommand();
        // Only rows whose IsPlayable is exactly 1 are returned, so rows holding NULL or any other
        // value are left out.
        cmd.CommandText = "SELECT " + AllColumns + " FROM CourseRepoCourse WHERE IsPlayable = 1 ORDER BY Name";
        return await ReadCoursesAsync(cmd, ct);
    }

    public async Task<Course?> GetCourseByFolderAsync(string courseFolder, CancellationToken ct = default)
    {
        await using var conn = OpenRead();
        await using var cmd = conn.CreateCommand();
        // COLLATE NOCASE makes the folder match ignore case. SQLite's NOCASE folds only ASCII
        // letters. If several rows share a folder, LIMIT 1 keeps whichever row SQLite produces
        // first.
        cmd.CommandText = "SELECT " + AllColumns + " FROM CourseRepoCourse WHERE CourseFolder = @folder COLLATE NOCASE LIMIT 1";
        cmd.Parameters.AddWithValue("@folder", courseFolder);
        var courses = await ReadCoursesAsync(cmd, ct);
        // When no row matches, ReadCoursesAsync returns an empty list and this method returns
        // null.
        return courses.Count > 0 ? courses[0] : null;
    }

    public async Task<Course?> GetCourseByKeyAsync(string courseKey, CancellationToken ct = default)
    {
        await using var conn = OpenRead();
        await using var cmd = conn.CreateCommand();
        // There is no COLLATE clause here, unlike the folder lookups, so the key is compared with
        // the column's own collation.
        cmd.CommandText = "SELECT " + AllColumns + " FROM CourseRepoCourse WHERE CourseKey = @key LIMIT 1";
        cmd.Parameters.AddWithValue("@key", courseKey);
        var courses = await ReadCoursesAsync(cmd, ct);
        return courses.Count > 0 ? courses[0] : null;
    }

    /// <summary>
    /// Resolve a course folder name (e.g. "augusta2") to its display name
    /// from CourseRepoCourse.Name. Returns null when the folder is empty or
    /// the course is not in the database; the caller falls back to the
    /// folder name in that case.
    /// </summary>
    public async Task<string?> GetCourseDisplayNameAsync(string courseFolder, CancellationToken ct = default)
    {
        // Returns early for null or empty input, before any connection is opened.
        if (string.IsNullOrEmpty(courseFolder))
            return null;
        await using var conn = OpenRead();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Name FROM CourseRepoCourse WHERE CourseFolder = @folder COLLATE NOCASE LIMIT 1";
        cmd.Parameters.AddWithValue("@folder", courseFolder);
        // ExecuteScalarAsync yields null when no row matches and DBNull when Name is NULL. The `as
        // string` cast turns both, and any non-text value, into null.
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    public async Task<IReadOnlyList<Course>> SearchCoursesAsync(string query, CancellationToken ct = default)
    {
        await using var conn = OpenRead();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT " + AllColumns + @" FROM CourseRepoCourse
WHERE Name LIKE @q OR CourseDesigner LIKE @q OR Keywords LIKE @q
    OR Country LIKE @q OR State LIKE @q OR City LIKE @q
ORDER BY Name";
        // Wraps the query for a substring match. For example, "pine" becomes "%pine%", which
        // matches a name like "Pine Valley". SQLite's LIKE ignores ASCII case by default. An empty
        // query becomes "%%", which matches any row with at least one non-NULL value in the six
        // searched columns. Because the input is not escaped, % and _ typed by the user act as
        // wildcards.
        cmd.Parameters.AddWithValue("@q", "%" + query + "%");
        return await ReadCoursesAsync(cmd, ct);
    }

    public async Task<IReadOnlyList<Course>> GetFavoriteCoursesAsync(CancellationToken ct = default)
    {
        await using var conn = OpenRead();
        await using var cmd = conn.CreateCommand();
        // Favourites are rows whose IsFavoriteCourse is exactly 1.
        cmd.CommandText = "SELECT " + AllColumns + " FROM CourseRepoCourse WHERE IsFavoriteCourse = 1 ORDER BY Name";
        return await ReadCoursesAsync(cmd, ct);
    }

    #region Private Helpers

    // Columns are listed explicitly in this service (no SELECT *) so older or newer
    // GSPro databases that add/remove columns never shift the ordinal mapping below.
    private const string AllColumns = @"ID, CourseKey, CourseFolder, Name, CourseServerName, IsCoursePrivate,
LocalVersion, RemoteVersion, GKDVersion,
Status, IsPlayable,
CourseDesigner, CourseLocation, Description, Country, State, City,
Par, Difficulty, Keywords,
KeywordBeginnerFriendly, KeywordCoastal, KeywordDesert, KeywordFantasy,
KeywordHeathland, KeywordHistoric, KeywordLinks, KeywordLowPoly,
KeywordMajorVenue, KeywordMountain, KeywordParkland, KeywordTourStop,
KeywordTraining, KeywordTropical,
IsFavoriteCourse, NumberOfPlays,
IsArborist, HasAllArboristBundles, ArboristMinVersion,
CourseOfficial, IsJacksonKahnDesign, IsBlocked, IsExcludedFromPlayCount,
LastModified, LastUpdated";

    /// <summary>
    /// Reads by ordinal, so each index below must match that column's position in AllColumns.
    /// Adding or reordering a column means changing both places. All rows are buffered into a list,
    /// so the result stays usable after the reader and connection are disposed.
    /// </summary>
    private static async Task<IReadOnlyList<Course>> ReadCoursesAsync(SqliteCommand cmd, CancellationToken ct)
    {
        var courses = new List<Course>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // NULL columns become defaults rather than failing: strings become "", integers 0,
            // flags false, ArboristMinVersion 0.0, and timestamps DateTime.MinValue. ID at ordinal
            // 0 is read without a NULL check.
            courses.Add(new Course
            {
                Id = reader.GetInt32(0),
                CourseKey = GetStringSafe(reader, 1),
                CourseFolder = GetStringSafe(reader, 2),
                Name = GetStringSafe(reader, 3),
                CourseServerName = GetStringSafe(reader, 4),
                IsCoursePrivate = !reader.IsDBNull(5) && reader.GetBoolean(5),
                LocalVersion = GetStringSafe(reader, 6),
                RemoteVersion = GetStringSafe(reader, 7),
                GKDVersion = GetStringSafe(reader, 8),
                Status = reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                IsPlayable = reader.IsDBNull(10) ? 0 : reader.GetInt32(10),
                CourseDesigner = GetStringSafe(reader, 11),
                CourseLocation = GetStringSafe(reader, 12),
                Description = GetStringSafe(reader, 13),
                Country = GetStringSafe(reader, 14),
                State = GetStringSafe(reader, 15),
                City = GetStringSafe(reader, 16),
                Par = reader.IsDBNull(17) ? 0 : reader.GetInt32(17),
                Difficulty = reader.IsDBNull(18) ? 0 : reader.GetInt32(18),
                Keywords = GetStringSafe(reader, 19),
                KeywordBeginnerFriendly = !reader.IsDBNull(20) && reader.GetBoolean(20),
                KeywordCoastal = !reader.IsDBNull(21) && reader.GetBoolean(21),
                KeywordDesert = !reader.IsDBNull(22) && reader.GetBoolean(22),
                KeywordFantasy = !reader.IsDBNull(23) && reader.GetBoolean(23),
                KeywordHeathland = !reader.IsDBNull(24) && reader.GetBoolean(24),
                KeywordHistoric = !reader.IsDBNull(25) && reader.GetBoolean(25),
                KeywordLinks = !reader.IsDBNull(26) && reader.GetBoolean(26),
                KeywordLowPoly = !reader.IsDBNull(27) && reader.GetBoolean(27),
                KeywordMajorVenue = !reader.IsDBNull(28) && reader.GetBoolean(28),
                KeywordMountain = !reader.IsDBNull(29) && reader.GetBoolean(29),
                KeywordParkland = !reader.IsDBNull(30) && reader.GetBoolean(30),
                KeywordTourStop = !reader.IsDBNull(31) && reader.GetBoolean(31),
                KeywordTraining = !reader.IsDBNull(32) && reader.GetBoolean(32),
                KeywordTropical = !reader.IsDBNull(33) && reader.GetBoolean(33),
                IsFavoriteCourse = reader.IsDBNull(34) ? 0 : reader.GetInt32(34),
                NumberOfPlays = reader.IsDBNull(35) ? 0 : reader.GetInt32(35),
                IsArborist = !reader.IsDBNull(36) && reader.GetBoolean(36),
                HasAllArboristBundles = !reader.IsDBNull(37) && reader.GetBoolean(37),
                ArboristMinVersion = reader.IsDBNull(38) ? 0.0 : reader.GetDouble(38),
                CourseOfficial = !reader.IsDBNull(39) && reader.GetBoolean(39),
                IsJacksonKahnDesign = !reader.IsDBNull(40) && reader.GetBoolean(40),
                IsBlocked = !reader.IsDBNull(41) && reader.GetBoolean(41),
                IsExcludedFromPlayCount = !reader.IsDBNull(42) && reader.GetBoolean(42),
                LastModified = reader.IsDBNull(43) ? DateTime.MinValue : reader.GetDateTime(43),
                LastUpdated = reader.IsDBNull(44) ? DateTime.MinValue : reader.GetDateTime(44)
            });
        }
        return courses;
    }

    private static string GetStringSafe(SqliteDataReader reader, int ordinal)
    {
        // A NULL text column becomes the empty string, so string properties on Course are never
        // null from this mapper.
        return reader.IsDBNull(ordinal) ? "" : reader.GetString(ordinal);
    }

    private SqliteConnection OpenRead()
    {
        // Mode=ReadOnly rejects writes on this connection. In this mode SQLite does not create a
        // missing file, so Open throws when the path does not exist.
        var conn = new SqliteConnection($"Data Source={_dbPath};Mode=ReadOnly");
        conn.Open();
        // GSPro writes to GolfCourses.db regularly; without a busy timeout a
        // read that collides with a write fails immediately with SQLITE_BUSY.
        using var cmd = conn.CreateCommand();
        // SQLite waits up to 2000 milliseconds for a lock to clear before it reports SQLITE_BUSY.
        cmd.CommandText = "PRAGMA busy_timeout = 2000;";
        cmd.ExecuteNonQuery();
        // The caller owns the returned open connection and must dispose it, which each query
        // method does with `await using`.
        return conn;
    }

    #endregion
}
