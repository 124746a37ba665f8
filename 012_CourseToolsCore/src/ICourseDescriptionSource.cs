namespace CourseTools.Core;

using CourseTools.Core.Models;

/// <summary>
/// Abstraction for any source that can describe a course folder.
/// </summary>
public interface ICourseDescriptionSource
{
    Task<CourseDescription> DescribeAsync(string courseFolder, CancellationToken ct = default);
}
