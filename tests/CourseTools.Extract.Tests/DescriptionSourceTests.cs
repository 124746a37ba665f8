/*
 * Tests the two course description sources against files written into a temp root. The GKD source
 * reads one .gkd JSON file per course folder. The ZaltaRia source combines index.json, info.json
 * and objects in the folder's .unity3d bundle. The last test rewrites info.json in place and
 * describes the course again with the same source, which checks the newer info schema.
 */
using System.Text.Json;
using CourseTools.Extract.Gspro;
using CourseTools.Core.Models;
using CourseTools.Extract.ZaltaRia;

namespace CourseTools.Extract.Tests;

public sealed class DescriptionSourceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("describe-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// String content is written as-is and anything else is JSON-serialized. The folder is created
    /// if missing and files are overwritten, which the ZaltaRia test relies on to swap info.json.
    /// </summary>
    private string Write(string folder, string name, object content)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_root, folder)).FullName;
        File.WriteAllText(Path.Combine(dir, name), content as string ?? JsonSerializer.Serialize(content));
        return dir;
    }

    [Fact]
    public async Task Gkd_DescribesHolesHazardsAndBoundsFromTheCourseFile()
    {
        // Par arrives as the string "4" for hole 1 and as the number 3 for hole 2, so both forms
        // must parse. There is no RangeAim key, which must give null.
        Write("pines", "pines.gkd", """
            {"gkversion": 2.5, "coursename": "Pines", "Designer": "A. Builder",
             "RangeTee": {"X": 1, "Y": 2, "Z": 3},
             "pOOB": {"coords": [{"X": 0, "Z": 0}, {"X": 10, "Z": 0}, {"X": 10, "Z": 10}]},
             "Hazards": [{"coords": [{"X": 5, "Z": 5}, {"X": 6, "Z": 6}]}],
             "Holes": [{"Enabled": true, "HoleNumber": 1, "Par": "4",
                        "Tees": [{"TeeType": "Blue", "Enabled": true, "Distance": 350.5, "Position": {"X": 1, "Y": 0, "Z": 2}}],
                        "Pins": [{"Day": "Monday", "Position": {"X": 9, "Y": 1, "Z": 8}}]},
                       {"Enabled": false, "HoleNumber": 2, "Par": 3}]}
            """);
        var source = new GkdCourseDescriptionSource(_root);

        var course = await source.DescribeAsync("pines");

        Assert.NotNull(course);
        Assert.Equal(("Pines", "A. Builder", 2.5f), (course.CourseName, course.Designer, course.DefinitionVersion));
        Assert.Equal(new(1, 2, 3), course.RangeTee);
        Assert.Null(course.RangeAim);
        Assert.Equal(3, course.PeripheralOob.Coords.Count);
        Assert.Equal(2, Assert.Single(course.Hazards).Coords.Count);
        Assert.Equal([true, false], course.Holes.Select(h => h.Enabled));
        var hole = course.Holes[0];
        Assert.Equal(4, hole.Par);
        Assert.Equal(new DescribedTee("Blue", true, 350.5f, new(1, 0, 2)), Assert.Single(hole.Tees));
        Assert.Equal(new DescribedPin("Monday", new(9, 1, 8)), Assert.Single(hole.Pins));
        // A course folder that does not exist gives null rather than an exception.
        Assert.Null(await source.DescribeAsync("missing"));
    }

    [Fact]
    public async Task ZaltaRia_DescribesHolesFromTheIndexInfoAndBundle()
    {
        Write("bay", "index.json", new { name = "Pines Bay", holes = new[] { new { number = 1, par = 5 } } });
        var info = new { Holes = new[] { new { HoleNumber = 1, Pins = new { Default = new { x = 100, y = 5, z = 100 }, RightGreen = new { x = 0, y = 0, z = 0 } } } } };
        var dir = Write("bay", "info.json", info);

        var scene = new SceneFile();
        // Two green objects exist, but only 00H_GRN at (100, 5, 102) becomes the GreenCenterPoint;
        // the _R copy far away does not.
        scene.Collider(scene.GameObject("00H_GRN", (100, 5, 102)), scene.Mesh(SceneFile.Square(5), SceneFile.SquareTriangles));
        scene.Collider(scene.GameObject("00H_GRN_R", (300, 5, 300)), scene.Mesh(SceneFile.Square(5), SceneFile.SquareTriangles));
        // The test expects these two objects to become the Blue and Par3White tees, in that order.
        scene.GameObject("00H_POS_B", (10, 1, 10));
        scene.GameObject("00H_PA3_W", (40, 1, 40));
        scene.Waypoints(scene.GameObject("00H_WAY", (0, 0, 0)), (10, 0, 10), (40, 0, 40), (70, 0, 70), (100, 0, 100));
        // All nine samples are half of short.MaxValue under a height scale of 20, so the ground
        // lies at about 10. The aim point's height is therefore rounded to 2 decimals before
        // comparing.
        scene.Terrain(scene.GameObject("Terrain", (0, 0, 0)), 3, Enumerable.Repeat((short)(short.MaxValue / 2), 9).ToArray(), (100, 20, 100));
        scene.Save(Path.Combine(dir, "bay.unity3d"));
        var source = new ZaltaRiaCourseDescriptionSource(_root);

        var course = await source.DescribeAsync("bay");

        Assert.NotNull(course);
        Assert.Equal("Pines Bay", course.CourseName);
        var hole = Assert.Single(course.Holes);
        Assert.Equal((1, 5), (hole.HoleNumber, hole.Par));
        Assert.Equal(["Blue", "Par3White", "AimPoint1", "AimPoint2", "GreenCenterPoint"], hole.Tees.Select(t => t.TeeType));
        Assert.Equal(new(10, 1, 10), hole.Tees[0].Position);
        // Blue tee (10, 1, 10) to the Default pin (100, 5, 100): dx = 90, dy = 4, dz = 90, so the
        // distance is √(8100 + 16 + 8100) ≈ 127.34.
        Assert.Equal(Math.Sqrt(90 * 90 + 16 + 90 * 90), hole.Tees[0].Distance, 3);
        Assert.Equal((40, 10, 40), (hole.Tees[2].Position.X, Math.Round(hole.Tees[2].Position.Y, 2), hole.Tees[2].Position.Z));
        Assert.Equal(new(100, 5, 102), hole.Tees[4].Position);
        Assert.False(hole.Tees[4].Enabled);
        // Only the Default pin is described; the RightGreen entry at the origin is not listed.
        Assert.Equal("Default", Assert.Single(hole.Pins).Day);

        // The 2022 schema carries its tee positions in info.json.
        Write("bay", "info.json", """
            {"Par3TotalDistances": {}, "Holes": [{"HoleNumber": 1, "Pins": {"Default": {"x": 100, "y": 5, "z": 100}},
              "TeePositions": {"Red": {"Position": {"x": 20, "y": 1, "z": 20}}}}]}
            """);
        // The same source instance picks up the rewritten info.json. Its Red tee replaces the tees
        // taken from bundle objects, while the aim points and green centre remain.
        var schema = await source.DescribeAsync("bay");
        Assert.Equal(["Red", "AimPoint1", "AimPoint2", "GreenCenterPoint"], Assert.Single(schema!.Holes).Tees.Select(t => t.TeeType));
    }
}
