/*
 * The course catalogue (the sim's database) and the course files (the course folder) for callers
 * that hold them together for a while.
 */
using GspTools.Core.Services;

namespace GspTools.Host;

public sealed class CourseSession : ICourseSession
{
    /// <param name="dbPath">The sim's database; null uses its default place.</param>
    /// <param name="courseFolderPath">The folder holding the course folders; null finds it.</param>
    public CourseSession(string? dbPath = null, string? courseFolderPath = null)
    {
        CourseService = new CourseService(dbPath);
        CourseDetailService = new CourseDetailService(courseFolderPath);
    }

    public ICourseService CourseService { get; }
    public ICourseDetailService CourseDetailService { get; }

    // Both services open their files per call, so nothing stays open.
    public void Dispose()
    {
    }
}
