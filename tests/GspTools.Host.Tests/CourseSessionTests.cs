namespace GspTools.Host.Tests;

public class CourseSessionTests
{
    private const string Gkd = """
        {"gkversion": 4.1, "CourseName": "Pine Hills", "par": 72, "BlackSR": "72.1/131",
         "Holes": [{"Enabled": true, "HoleNumber": 1, "Par": 4, "Index": 7,
           "Tees": [{"TeeType": "Blue", "Enabled": true, "Distance": "350.5", "Position": {"x": 1, "y": 2, "z": 3}}],
           "Pins": [{"Day": "Thursday", "Position": {"x": 4, "y": 5, "z": 6}}]}],
         "TeeTypeTotalDistance": [{"TeeType": "Blue", "Enabled": true, "Distance": 6000}],
         "Hazards": [{"pointCount": 2, "coords": [{"x": 0, "y": 0, "z": 0}, {"x": 1, "y": 0, "z": 1}], "hasDZ": true, "DZpos": {"x": 9, "y": 0, "z": 9}}],
         "pOOB": {"pointCount": 1, "coords": [{"x": 1, "y": 1, "z": 1}]}}
        """;

    [Fact]
    public async Task CourseSession_ListsPlayableCourses_AndReadsTheCourseFile()
    {
        using var dir = new TempDir();
        var db = new GspDatabase(dir.File("GSPro.db"));
        db.AddCourse("pine", "Pine Hills", 1, "1.2");
        db.AddCourse("old", "Old Links", 0, "0.9");
        var courses = Directory.CreateDirectory(dir.File("Crs")).FullName;
        var pine = Directory.CreateDirectory(Path.Combine(courses, "pine")).FullName;
        File.WriteAllText(Path.Combine(pine, "pine.gkd"), Gkd);
        File.WriteAllBytes(Path.Combine(pine, "cover.png"), [0]);
        File.WriteAllBytes(Path.Combine(pine, "image_altered_480_270cover.jpg"), [0]);

        using var session = new CourseSession(db.Path, courses);

        var playable = await session.CourseService.GetPlayableCoursesAsync();
        Assert.Equal(["Pine Hills"], playable.Select(c => c.Name));
        Assert.Equal("0.9", (await session.CourseService.GetCourseByFolderAsync("OLD"))!.LocalVersion);
        Assert.Equal(72, playable[0].Par);

        var detail = (await session.CourseDetailService.GetCourseDetailAsync("pine"))!;
        Assert.Equal(("4.1", "Pine Hills", "72.1/131"), (detail.GkVersionRaw, detail.CourseName, detail.BlackSR));
        var hole = Assert.Single(detail.Holes);
        Assert.Equal((1, 4, 7), (hole.HoleNumber, hole.Par, hole.Index));
        Assert.Equal(350.5f, hole.Tees[0].Distance);
        Assert.Equal(6, hole.Pins[0].Position!.Z);
        Assert.Equal(6000f, detail.TeeTypeTotalDistance[0].Distance);
        Assert.Equal(2, detail.Hazards[0].Coords.Count);
        Assert.Equal(9, detail.Hazards[0].DropZone!.X);
        Assert.Single(detail.PeripheralOOB!.Coords);

        Assert.Null(await session.CourseDetailService.GetCourseDetailAsync("old"));
        Assert.EndsWith("image_altered_480_270cover.jpg", session.CourseDetailService.GetCourseImagePath("pine", "cover.png"));
        Assert.Null(session.CourseDetailService.GetCourseImagePath("pine", "missing.png"));
    }
}
