/*
 * Groups the course-database lookup service and the course-detail service behind one disposable
 * session that callers hold.
 */
using GspTools.Core.Services;

namespace GspTools.Host;

// Host-level cross-cutting concern: the course services for the course being played.
public interface ICourseSession : IDisposable
{
    ICourseService CourseService { get; }        // course-database lookups
    ICourseDetailService CourseDetailService { get; }  // course detail read/write
}
