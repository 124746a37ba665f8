using System.Drawing;
using System.Text;
using GspTools.Core.Configuration;
using GspTools.Core.Models;
using GspTools.Core.Services;

namespace GspTools.Core.Tests;

public class ConfigurationTests
{
    [Fact]
    public void CourseFolder_LogWinsThenSettingThenInstallCourses()
    {
        var present = new HashSet<string> { "/log/Crs", "/set/Crs", Path.Combine("/inst", "Courses") };
        Assert.Equal("/log/Crs", GsProPaths.ChooseCourseFolder("/log/Crs", "/set/Crs", "/inst", "/base", present.Contains));
        Assert.Equal("/set/Crs", GsProPaths.ChooseCourseFolder("/gone", "/set/Crs", "/inst", "/base", present.Contains));
        Assert.Equal(Path.Combine("/inst", "Courses"), GsProPaths.ChooseCourseFolder(null, null, "/inst", "/base", present.Contains));
        Assert.Null(GsProPaths.ChooseCourseFolder(null, null, "/none", "/base", _ => false));
        Assert.Equal("E:\\Courses", GsProPaths.ParseCourseFolderLines(["Course Folder D:\\Old", "noise", "Course Folder  E:\\Courses "]));
    }

    [Fact]
    public void BuildFacts_FindSettingsFileAndV4MarkerInTheInstallFolder()
    {
        using var dir = new TempDir();
        var managed = Directory.CreateDirectory(Path.Combine(dir.Path, "GSPro_Data", "Managed")).FullName;
        File.WriteAllBytes(Path.Combine(managed, "Kamgam.SettingsGenerator.dll"), [0]);
        File.WriteAllBytes(Path.Combine(managed, "Assembly-CSharp.dll"),
            [.. new byte[100], .. Encoding.Unicode.GetBytes(GsProBuildFacts.RoundSettingsV4Marker), .. new byte[10]]);

        var facts = GsProBuildFacts.Read(dir.Path);

        Assert.True(facts.RoundSettingsV4);
        Assert.Equal(Path.Combine(dir.Path, "GSPro_Data", "Settings.GSPro.json"), facts.SettingsFilePath);
        Assert.False(GsProBuildFacts.Read(Path.Combine(dir.Path, "missing")).RoundSettingsV4);
    }

    [Fact]
    public void LicenseFile_ReadsKeyAndChecksItsFormat()
    {
        using var dir = new TempDir();
        var path = GsProLicenseFile.GetPath(dir.Path);
        Assert.Null(GsProLicenseFile.Read(path));

        File.WriteAllBytes(path, GsProLicenseFile.Contents("  ABCD-1234-efgh \r\n"));
        var license = GsProLicenseFile.Read(path)!;
        Assert.Equal("ABCD-1234-efgh", license.Key);
        Assert.True(license.IsValid);

        File.WriteAllText(path, "not a key!");
        Assert.False(GsProLicenseFile.Read(path)!.IsValid);
        File.WriteAllText(path, new string('A', GsProLicenseFile.MaxFileBytes + 1));
        Assert.Null(GsProLicenseFile.Read(path)!.Key);
        Assert.Throws<ArgumentException>(() => GsProLicenseFile.Contents(new string('A', GsProLicenseFile.MaxKeyLength + 1)));
    }

    [Fact]
    public void Products_PointAtTheirOwnExecutableAndVersionFile()
    {
        Assert.Equal("GSPconnect", GsProProduct.Connect.ProcessName);
        Assert.Equal(GsProPaths.GetConnectVersionFilePath(), GsProProduct.Connect.VersionFilePath());
        Assert.EndsWith("GSPro.exe", GsProProduct.Simulator.ExecutablePath());
    }

    [Fact]
    public void DisplayIndex_PrimaryFirstThenLeftToRight_OnlyForOneMatch()
    {
        Rectangle left = new(-1920, 0, 1920, 1080), primary = new(0, 0, 1920, 1080), right = new(1920, 0, 1920, 1080);
        Rectangle[] displays = [right, left, primary];

        Assert.Equal(0, UnityScreenSelector.IndexOf(displays, primary));
        Assert.Equal(1, UnityScreenSelector.IndexOf(displays, left));
        Assert.Equal(2, UnityScreenSelector.IndexOf(displays, right));
        Assert.Null(UnityScreenSelector.IndexOf([primary, primary], primary));
    }

    [Fact]
    public void LauncherUserConfig_ReadsAndWritesItsSettings_RefusedWhileLauncherRuns()
    {
        using var dir = new TempDir();
        var configDir = Directory.CreateDirectory(Path.Combine(dir.Path, "GSPLauncher", "GSPLauncher.exe_Url_abc", "1.0.0.0")).FullName;
        var config = Path.Combine(configDir, "user.config");
        File.WriteAllText(config, """
            <?xml version="1.0" encoding="utf-8"?>
            <configuration><userSettings><GSPLauncher.Properties.Settings>
            <setting name="SkipScreenDialog" serializeAs="String"><value>False</value></setting>
            <setting name="ActiveFolder" serializeAs="String"><value>GSP</value></setting>
            </GSPLauncher.Properties.Settings></userSettings></configuration>
            """);
        bool running = false;
        var service = new GspLauncherSettingsService(localAppDataOverride: dir.Path, launcherRunning: () => running);

        Assert.Equal(config, service.ResolveUserConfigPath());
        Assert.True(service.SetActiveFolder("GSP35"));
        Assert.False(service.SetActiveFolder("GSP35"));
        Assert.Equal("GSP35", service.Read()!.ActiveFolder);

        running = true;
        Assert.Throws<GsProRunningException>(() => service.SetSkipScreenDialog(true));
        Assert.True(service.SetSkipScreenDialog(true, force: true));
        Assert.True(service.Read()!.SkipScreenDialog);
        Assert.Throws<ArgumentException>(() => service.SetActiveFolder(".."));
    }

    [Fact]
    public void ProcessDetection_ReportsNothingRunningHere()
    {
        var detector = new GsProProcessDetector();
        Assert.Equal(GsProRunState.NotRunning, detector.Probe().State);
        Assert.Equal(new GsProProcessCounts(0, 0), ((IGsProProcessDetector)detector).Count());
        var (gspro, connect) = GsProProcessTree.Snapshot();
        Assert.Empty(gspro);
        Assert.Empty(connect);
    }

    [Fact]
    public void UpdateTracks_KeepSameTrackBuild_RequestTokenAcrossTracks()
    {
        Assert.Equal(GsProTrack.PublicBeta, GsProUpdateTrack.TrackOf("public-beta-1.2"));
        Assert.Equal("FORCE", GsProUpdateTrack.RequestVersion(GsProTrack.Stable, "public-beta-1.2"));
        Assert.Equal("4.1.2", GsProUpdateTrack.RequestVersion(GsProTrack.Stable, " 4.1.2 "));
        Assert.Equal("BETA", GsProUpdateTrack.RequestVersion(GsProTrack.PublicBeta, "Init"));
        Assert.Equal("GSP", GsProUpdateTrack.StableFolderOf("v3.9"));
        Assert.Null(GsProUpdateTrack.StableFolderOf("-1"));
    }

    [Fact]
    public void Handicaps_JoinByName_AmbiguousNamesGiveNull()
    {
        PlayerData Player(string name, int hcp) => new() { valid = true, Name = name, hcp = hcp };
        var roster = new[] { Player("Ann", 12), Player("Bob", 5), Player("Bob", 7), Player("Cy", -3), new PlayerData { Name = "Dee", hcp = 1 } };

        var result = PlayerHandicaps.Resolve(["Ann", "Bob", "Cy", "Dee", "Eve", "Eve"], roster);

        Assert.Equal(12, result["Ann"]);
        Assert.Equal(-3, result["Cy"]);
        Assert.Null(result["Bob"]);
        Assert.Null(result["Dee"]);
        Assert.Null(result["Eve"]);
    }
}
