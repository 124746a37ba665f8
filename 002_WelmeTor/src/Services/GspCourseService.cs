using GspTools.Host;

namespace WelmeTor.Services;

/// <summary>
/// GSPro courses, read through a GspTools course session. This class only sorts the result.
/// Returns an empty list on any failure.
/// </summary>
public static class GspCourseService
{
    /// <summary>Course names, sorted, empty on any failure.</summary>
    public static List<string> LoadCourseNames()
    {
        try
        {
            using var courses = new CourseSession(null, null);
            return courses.CourseService.GetPlayableCoursesAsync().GetAwaiter().GetResult()
                .Select(c => c.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) { App.Log("GspCourseService", "LoadCourseNames failed: " + ex.Message); return new(); }
    }
}
