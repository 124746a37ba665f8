/*
 * Checks three lookups. ZaltaRiaInstall's search for the release folder starts beside the running
 * exe and then falls back to program-files roots. ZaltaRiaPaths lays out the save folder under a
 * profile. CourseCatalog reads an index.json in each course folder and still finds a course whose
 * index cannot be parsed, or one added after the catalogue was built.
 */
using RenriVex.Core.Configuration;
using RenriVex.Core.Services;

namespace RenriVex.Core.Tests;

public class InstallTests
{
    [Fact]
    public void Install_is_looked_for_beside_the_running_exe_then_under_program_files()
    {
        string exe = Path.Combine("C:", "Games", "Release", ZaltaRiaInstall.ExecutableName);

        // The exe's folder is the first candidate and the PF86 root the second; a null root adds
        // no candidate.
        var candidates = ZaltaRiaInstall.CandidateReleaseDirectories(() => exe, "PF86", null).ToList();

        Assert.Equal(2, candidates.Count);
        Assert.Equal(Path.GetDirectoryName(exe), candidates[0]);
        Assert.StartsWith("PF86", candidates[1]);
        // A process that can't be inspected leaves the program-files guesses.
        Assert.Single(ZaltaRiaInstall.CandidateReleaseDirectories(() => throw new InvalidOperationException(), null, "PF"));
    }

    [Fact]
    public void Save_folder_paths_sit_under_the_profile()
    {
        var paths = ZaltaRiaPaths.ForProfile("home");

        // Root is the full path of the game's LocalLow app-data folder under the profile, and an
        // event log lies at gameSessions/<id>/events/<id>.xga.
        Assert.Equal(Path.GetFullPath(Path.Combine("home", "AppData", "LocalLow", "ZaltaRia America", "ZaltaRia")), paths.Root);
        Assert.Equal(Path.Combine(paths.Root, "gameSessions", "s1", "events", "s1.xga"), paths.EventLog("s1"));
    }

    [Fact]
    public void Course_catalog_finds_courses_by_code_and_folder_name()
    {
        string dir = Path.Combine(Path.GetTempPath(), "renrivex-courses-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(Path.Combine(dir, "PineHills"));
            File.WriteAllText(Path.Combine(dir, "PineHills", "index.json"), """{"id":12,"name":"Pine Hills","version":"3"}""");
            Directory.CreateDirectory(Path.Combine(dir, "Broken"));
            File.WriteAllText(Path.Combine(dir, "Broken", "index.json"), "{ not json");

            var catalog = new CourseCatalog(dir);

            // The folder name is the key, and the id, name and version come from index.json.
            Assert.Equal(new ZaltaRiaCourse("PineHills", 12, "Pine Hills", "3"), catalog.ByCode(12));
            // Key lookup ignores case.
            Assert.Equal("PineHills", catalog.ByKey("pinehills")?.Key);
            // An index that cannot be parsed still gives a course named after its folder, with no
            // code and no version.
            Assert.Equal(new ZaltaRiaCourse("Broken", null, "Broken", null), catalog.ByKey("Broken"));
            Assert.Null(catalog.ByCode(99));

            // A course downloaded after the catalogue was read is still found.
            Directory.CreateDirectory(Path.Combine(dir, "Oak"));
            // The id here is the string "99", and lookup by code 99 still finds it without a new
            // catalogue.
            File.WriteAllText(Path.Combine(dir, "Oak", "index.json"), """{"id":"99","name":"Oak"}""");
            Assert.Equal("Oak", catalog.ByCode(99)?.Name);
        }
        finally
        {
            // Removal is in finally, so the folder is deleted even when an assert fails.
            Directory.Delete(dir, true);
        }
    }
}
