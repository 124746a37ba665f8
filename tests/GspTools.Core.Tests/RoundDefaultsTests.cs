using System.Globalization;
using GspTools.Core.Encryption;
using GspTools.Core.Services;
using Microsoft.Data.Sqlite;

namespace GspTools.Core.Tests;

public class RoundDefaultsTests
{
    private static void Insert(string db, string key, string date, string? settings)
    {
        using var conn = new SqliteConnection($"Data Source={db}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS CourseRoundSettings(ID integer primary key autoincrement not null,
              DateModified varchar, CourseKey varchar, CourseName varchar, RoundSettings varchar);
            INSERT INTO CourseRoundSettings (DateModified, CourseKey, CourseName, RoundSettings) VALUES ($d, $k, $k, $s);
            """;
        cmd.Parameters.AddWithValue("$d", date);
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$s", (object?)settings ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public void NextRoundDefaults_FoldIntoTheNewestPlayedRow_WriteTheManagedRow_ThenAreUpToDate()
    {
        using var dir = new TempDir();
        var db = dir.File("GSPro.db");
        var aes = new AesEncryptionService();
        var store = new CourseRoundSettingsStore(db, aes);
        var desired = new RoundDefaultsDesired(Stimp: 10, Wind: "Calm", Putting: "Bogus");
        Assert.Equal(RoundDefaultsPlanKind.WaitingForFirstRound, RoundDefaults.Build(desired, store.ReadAll(), CultureInfo.InvariantCulture).Kind);

        Insert(db, "OLD", "1/2/2025 3:04:05 PM", aes.Encrypt("""{"Gimmies":0,"Stimp":0}"""));
        Insert(db, "NEW", "1/2/2026 3:04:05 PM", aes.Encrypt("""{"Gimmies":1,"Stimp":2,"Tees":3,"TeesLabel":"Blue"}"""));
        Insert(db, "BAD", "1/2/2027 3:04:05 PM", "not encrypted");

        var rows = store.ReadAll();
        Assert.Null(rows[2].Settings);
        var plan = RoundDefaults.Build(desired, rows, CultureInfo.InvariantCulture);

        Assert.Equal(RoundDefaultsPlanKind.Write, plan.Kind);
        Assert.StartsWith("NEW", plan.CarriedFrom);
        Assert.Equal(["Putting=Bogus"], plan.Ignored);
        var row = plan.Row!;
        Assert.Equal((1, 4, 1, 0), ((int)row["Gimmies"]!, (int)row["Stimp"]!, (int)row["Wind"]!, (int)row["Tees"]!));
        Assert.False(row.ContainsKey("TeesLabel"));
        Assert.True((bool)row["BLI"]!);

        store.ReplaceAll(row);
        var managed = Assert.Single(store.ReadAll());
        Assert.Equal(CourseRoundSettingsStore.ManagedCourseKey, managed.CourseKey);
        Assert.Equal(RoundDefaultsPlanKind.UpToDate, RoundDefaults.Build(desired, store.ReadAll(), CultureInfo.InvariantCulture).Kind);
        var described = RoundDefaults.Describe(store.ReadAll());
        Assert.True(described.Managed);
        Assert.Equal("Calm", described.Values["wind"]);
        Assert.Equal(10, described.Values["stimp"]);
    }
}
