using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.Json;
using GspTools.Core.Models;
using GspTools.Core.Serialization;
using GspTools.Core.Services;
using GspTools.Core.Validation;

namespace GspTools.Core.Tests;

public class SettingsTests
{
    internal static GameSettings NewSettings(int slots = 4) => new()
    {
        Game_s = new GameData { CourseFolder = @"D:\Crs", AutoPuttRingOnePutt = 2, AutoPuttRingTwoPutt = 6 },
        PlayerData_a = Enumerable.Range(0, slots).Select(_ => new PlayerData()).ToArray(),
    };

    [Fact]
    public void SettingsFile_SavesUnderTheSimsAssemblyAndLoadsBack_KeepingRollingBackups()
    {
        using var dir = new TempDir();
        var path = dir.File("Settings.vgs");
        var service = new SettingsService(new BackupService(2));
        var settings = NewSettings();
        new PlayerService().AddPlayer(settings, "Ann");

        service.Save(settings, path);
        settings.Game_s.AutoPuttRingTwoPutt = 9;
        service.Save(settings, path);
        service.Save(settings, path);

        Assert.Contains("Assembly-CSharp", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        var loaded = service.Load(path);
        Assert.Equal(9, loaded.Game_s.AutoPuttRingTwoPutt);
        Assert.Equal("Ann", loaded.PlayerData_a[0].Name);
        Assert.True(File.Exists(path + ".bak"));
        Assert.True(File.Exists(path + ".bak.1"));
        Assert.False(File.Exists(path + ".bak.2"));
        Assert.Equal(6, service.Load(path + ".bak.1").Game_s.AutoPuttRingTwoPutt);
        Assert.Throws<FileNotFoundException>(() => service.Load(dir.File("none.vgs")));
    }

    [Fact]
    public void SettingsFile_RefusesTypesTheSimDoesNotWrite()
    {
        using var stream = new MemoryStream();
        new BinaryFormatter().Serialize(stream, new List<int> { 1 });
        stream.Position = 0;

        Assert.Throws<SerializationException>(() => new SettingsSerializer().Load(stream));
    }

    [Fact]
    public void Roster_UpsertAddsThenMatchesByUidOrNormalizedName()
    {
        var settings = NewSettings(2);
        var players = new PlayerService();

        var added = players.UpsertPlayer(settings, new PlayerUpsert("Ann  Lee", 42, 12.4m, "blue", "left"));
        Assert.Equal(UpsertOutcome.Added, added.Outcome);
        var ann = settings.PlayerData_a[added.SlotIndex];
        Assert.Equal((42L, 12, 1, false), (ann.uid, ann.hcp, ann.prefTee, ann.hand));

        Assert.Equal(UpsertOutcome.Unchanged, players.UpsertPlayer(settings, new PlayerUpsert("Ann  Lee", 42)).Outcome);
        Assert.Equal(UpsertOutcome.Updated, players.UpsertPlayer(settings, new PlayerUpsert(" ann lee ")).Outcome);
        Assert.Equal("ann lee", ann.Name);
        var renamed = players.UpsertPlayer(settings, new PlayerUpsert("Ann Lee-Smith", 42, TeeLabel: "Mauve"));
        Assert.Equal(UpsertOutcome.Updated, renamed.Outcome);
        Assert.Equal(added.SlotIndex, renamed.SlotIndex);
        Assert.Contains(renamed.Messages, m => m.Contains("Unknown tee label"));

        // A placeholder uid is dropped; a second valid uid never replaces the first.
        var bob = players.UpsertPlayer(settings, new PlayerUpsert("Bob", PlayerEncodings.PlaceholderUid));
        Assert.Equal(PlayerEncodings.PlaceholderUid, settings.PlayerData_a[bob.SlotIndex].uid);
        Assert.Contains(bob.Messages, m => m.StartsWith("Ignoring uid"));
        players.UpsertPlayer(settings, new PlayerUpsert("Ann Lee-Smith", 43));
        Assert.Equal(42, ann.uid);

        Assert.Throws<InvalidOperationException>(() => players.UpsertPlayer(settings, new PlayerUpsert("Cy")));
        players.RemovePlayer(settings, "Bob");
        Assert.Single(players.GetActivePlayers(settings));
    }

    [Fact]
    public void Overlay_AppliesSchemaFields_SkipsUnknownUnmanagedAndInvalid()
    {
        var settings = NewSettings();
        var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
            """{"AutoPuttRingOnePutt": 3.5, "AutoPuttRingTwoPutt": 6, "MinStroke_s": 20, "CourseFolder": "X:\\", "Nope": 1, "MinStroke_s ": "x"}""")!
            .ToDictionary(kv => kv.Key, kv => (object)kv.Value);

        var result = new SettingsOverlayService().ApplyGameData(settings, values);
        OverlayFieldStatus StatusOf(string key) => result.Fields.Single(f => f.Field == key).Status;

        Assert.Equal(OverlayFieldStatus.Applied, StatusOf("AutoPuttRingOnePutt"));
        Assert.Equal(3.5f, settings.Game_s.AutoPuttRingOnePutt);
        Assert.Equal(OverlayFieldStatus.Unchanged, StatusOf("AutoPuttRingTwoPutt"));
        Assert.Equal(OverlayFieldStatus.Applied, StatusOf("MinStroke_s"));
        Assert.Contains("outside range", result.Fields.Single(f => f.Field == "MinStroke_s").Message);
        Assert.Equal(OverlayFieldStatus.SkippedUnmanaged, StatusOf("CourseFolder"));
        Assert.Equal(@"D:\Crs", settings.Game_s.CourseFolder);
        Assert.Equal(OverlayFieldStatus.SkippedUnknown, StatusOf("Nope"));
        Assert.Equal(2, result.AppliedCount);
    }

    [Fact]
    public void Overlay_UnconvertibleValueIsSkipped_AndValidatorFlagsRingOrder()
    {
        var settings = NewSettings();
        var bad = new Dictionary<string, object> { ["AutoPuttRingOnePutt"] = JsonDocument.Parse("\"far\"").RootElement };

        Assert.Equal(OverlayFieldStatus.SkippedInvalid, new SettingsOverlayService().ApplyGameData(settings, bad).Fields[0].Status);
        Assert.Empty(new SettingsValidator().Validate(settings));

        settings.Game_s.AutoPuttRingTwoPutt = 1;
        var finding = Assert.Single(new SettingsValidator().Validate(settings));
        Assert.Equal(ValidationSeverity.Warning, finding.Severity);
        Assert.Equal(1, FieldMetadataProvider.Instance.SchemaVersion);
    }

    [Fact]
    public void DataPanels_SaveAndLoadBack()
    {
        using var dir = new TempDir();
        var path = dir.File("dpsV2x3.gss");
        var panels = new DataPanelsSetting();
        panels.datasource[3] = (int)DataPanelSource.BallSpeed;
        panels.penabled[11] = true;

        new DataPanelsSerializer().Save(panels, path);
        var loaded = new DataPanelsSerializer().Load(path);

        Assert.Equal((int)DataPanelSource.BallSpeed, loaded.datasource[3]);
        Assert.True(loaded.penabled[11]);
        Assert.Equal(12, loaded.metric.Length);
    }
}
