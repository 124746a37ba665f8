using System.Text.Json.Nodes;
using GspTools.Core.Encryption;
using Microsoft.Data.Sqlite;

namespace GspTools.Host.Tests;

/// <summary>A small copy of the simulator's database: its Round and CourseRepoCourse tables.</summary>
public sealed class GspDatabase
{
    private static readonly AesEncryptionService Aes = new();

    public GspDatabase(string path)
    {
        Path = path;
        Run("""
            CREATE TABLE Round(ID integer primary key autoincrement not null, PlayerName varchar, PlayerID varchar,
              CourseName varchar, CourseCode varchar, RoundStatus integer, RoundType integer, NumberOfPlayers integer,
              ActiveHole integer, DateCreated varchar, DateModified varchar, RoundSettings varchar, RoundData varchar);
            CREATE TABLE CourseRepoCourse(ID integer primary key autoincrement not null, CourseKey varchar, CourseFolder varchar,
              Name varchar, CourseServerName varchar, IsCoursePrivate integer, LocalVersion varchar, RemoteVersion varchar,
              GKDVersion varchar, Status integer, IsPlayable integer, CourseDesigner varchar, CourseLocation varchar,
              Description varchar, Country varchar, State varchar, City varchar, Par integer, Difficulty integer, Keywords varchar,
              KeywordBeginnerFriendly integer, KeywordCoastal integer, KeywordDesert integer, KeywordFantasy integer,
              KeywordHeathland integer, KeywordHistoric integer, KeywordLinks integer, KeywordLowPoly integer,
              KeywordMajorVenue integer, KeywordMountain integer, KeywordParkland integer, KeywordTourStop integer,
              KeywordTraining integer, KeywordTropical integer, IsFavoriteCourse integer, NumberOfPlays integer,
              IsArborist integer, HasAllArboristBundles integer, ArboristMinVersion real, CourseOfficial integer,
              IsJacksonKahnDesign integer, IsBlocked integer, IsExcludedFromPlayCount integer, LastModified datetime, LastUpdated datetime);
            """);
    }

    public string Path { get; }

    public void AddCourse(string folder, string name, int playable, string version) =>
        Run("INSERT INTO CourseRepoCourse (CourseKey, CourseFolder, Name, IsPlayable, LocalVersion, Par, LastModified) VALUES ($f, $f, $n, $p, $v, 72, '2026-01-02 03:04:05')",
            ("$f", folder), ("$n", name), ("$p", playable), ("$v", version));

    public void AddRound(string course, JsonObject settings, JsonObject data, int status = 1) =>
        Run("INSERT INTO Round (PlayerName, CourseName, RoundStatus, DateModified, RoundSettings, RoundData) VALUES ('Ann', $c, $s, '1/2/2026 3:04:05 PM', $rs, $rd)",
            ("$c", course), ("$s", status), ("$rs", Aes.Encrypt(settings.ToJsonString())), ("$rd", Aes.Encrypt(data.ToJsonString())));

    public void UpdateRound(int id, JsonObject data, int status = 1) =>
        Run("UPDATE Round SET RoundData = $rd, RoundStatus = $s WHERE ID = $id",
            ("$id", id), ("$s", status), ("$rd", Aes.Encrypt(data.ToJsonString())));

    public void DeleteRound(int id) => Run("DELETE FROM Round WHERE ID = $id", ("$id", id));

    private void Run(string sql, params (string Name, object Value)[] args)
    {
        using var conn = new SqliteConnection($"Data Source={Path};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }
}
