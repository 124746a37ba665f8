/*
 * Runs CoursePipeline over a TestCourse folder, using GKD descriptions and a skipped extract step.
 * The tests check the SVG and WebGL file sets and their JSON, that a stale cached stream forces
 * extraction again, and that a missing description or bundle yields null. Each test owns its
 * TestCourse and disposes it.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using CourseTools.Extract.Gspro;

namespace CourseTools.Pipeline.Tests;

public class CoursePipelineTests
{
    /// <summary>
    /// SkipExtract lets the pipeline reuse the test course's cached stream. Progress is optional
    /// and reports a stage name plus a second string.
    /// </summary>
    private static PipelineOptions Options(TestCourse course, Action<string, string>? progress = null) => new()
    {
        CoursesRoot = course.CoursesRoot,
        CacheDir = course.CacheDir,
        DescriptionSource = new GkdCourseDescriptionSource(course.CoursesRoot),
        SkipExtract = true,
        Resolution = 1f,
        OnProgress = progress,
    };

    [Fact]
    public async Task RunAsync_RendersTheCourseFolderToSvgAndWebGLFiles()
    {
        using var course = new TestCourse();
        var stages = new List<string>();
        var result = await new CoursePipeline(Options(course, (stage, _) => stages.Add(stage))).RunAsync(TestCourse.Folder);

        Assert.NotNull(result);
        Assert.Equal("Pines", result.CourseDescription.CourseName);
        // The Extract stage still reports progress when extraction is skipped.
        Assert.Contains("Extract", stages);
        // The returned path is the test course's cached stream, which shows the cache was used
        // rather than rebuilt.
        Assert.Equal(course.StreamPath, result.StreamPath);

        var svgFiles = result.SvgData!.Files.ToDictionary(f => f.Name, f => f.Data);
        Assert.Equal(["course.svg.gz", "hillshade.webp", "holes.json"], svgFiles.Keys.Order());
        using var svgStream = new GZipStream(new MemoryStream(svgFiles["course.svg.gz"]), CompressionMode.Decompress);
        var svg = new StreamReader(svgStream).ReadToEnd();
        Assert.StartsWith("<svg", svg);
        // No "${" may survive in the output, so every template placeholder was filled.
        Assert.DoesNotContain("${", svg);
        Assert.Contains("data-surface=\"Fairway\"", svg);
        Assert.Contains("data-surface=\"Green\"", svg);
        Assert.Contains("class=\"tee\" data-hole=\"1\" data-tee-type=\"Blue\"", svg);
        Assert.Contains("class=\"building\"", svg);
        // A WebP file is a RIFF container, so its first four bytes spell RIFF.
        Assert.Equal("RIFF", Encoding.ASCII.GetString(svgFiles["hillshade.webp"], 0, 4));

        var webgl = result.WebGLData!.Files.ToDictionary(f => f.Name, f => f.Data);
        foreach (var name in new[] { "config.json", "holes.json", "water.bin.gz", "buildings.bin.gz", "tree-instances.bin.gz",
                     "hazards.bin.gz", "oob.bin.gz", "terrain_height.bin.gz", "terrain_surface.webp", "terrain_sid.webp",
                     "terrain_shadow.webp", "detail-tiles.bin" })
            Assert.True(webgl.ContainsKey(name), name);
        using var config = JsonDocument.Parse(webgl["config.json"]);
        var root = config.RootElement;
        Assert.True(root.GetProperty("hasWater").GetBoolean());
        Assert.True(root.GetProperty("hasBuildings").GetBoolean());
        Assert.Equal(3, root.GetProperty("sourceVersion").GetProperty("gkVersion").GetDouble());
        var tile = Assert.Single(root.GetProperty("detailTiles").EnumerateArray());
        Assert.Equal([1], tile.GetProperty("holes").EnumerateArray().Select(h => h.GetInt32()));
        // With one tile, its length covers the whole detail-tiles.bin, and its part lengths must
        // add up to that same total.
        Assert.Equal(webgl["detail-tiles.bin"].Length, tile.GetProperty("length").GetInt32());
        Assert.Equal(tile.GetProperty("length").GetInt32(), tile.GetProperty("parts").EnumerateArray().Sum(p => p.GetInt32()));
        using var holes = JsonDocument.Parse(webgl["holes.json"]);
        var hole = Assert.Single(holes.RootElement.EnumerateArray());
        Assert.Equal("1", hole.GetProperty("number").GetString());
        Assert.Equal(3, hole.GetProperty("tees").GetProperty("Blue").GetArrayLength());
    }

    [Fact]
    public async Task RunAsync_ReExtractsWhenTheCachedStreamIsStale()
    {
        using var course = new TestCourse();
        var options = Options(course);
        var stale = new PipelineOptions
        {
            CoursesRoot = options.CoursesRoot, CacheDir = options.CacheDir, DescriptionSource = options.DescriptionSource,
            SkipExtract = true, DbVersions = new CourseDbVersions("7", null),
        };

        // The sidecar names no local version, so the encrypted bundle is extracted again and
        // fails for want of a key folder.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new CoursePipeline(stale).RunAsync(TestCourse.Folder));
    }

    [Fact]
    public async Task RunAsync_ReturnsNullWithoutADescriptionOrABundle()
    {
        using var course = new TestCourse();
        var pipeline = new CoursePipeline(Options(course));

        // An unknown folder has no description and gives null.
        Assert.Null(await pipeline.RunAsync("missing"));
        // The description is still present here, so the null that follows comes from the missing
        // bundle alone.
        File.Delete(Path.Combine(course.CoursesRoot, TestCourse.Folder, TestCourse.Folder + ".gspcrse"));
        Assert.Null(await pipeline.RunAsync(TestCourse.Folder));
    }
}
