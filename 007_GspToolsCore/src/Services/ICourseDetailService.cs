/*
 * Loads a course's detail by folder, possibly null, and builds its folder and image paths.
 */
using GspTools.Core.Models;

namespace GspTools.Core.Services;

public interface ICourseDetailService
{
    Task<CourseDetail?> GetCourseDetailAsync(string courseFolder, CancellationToken ct = default);
    string GetCourseImagePath(string courseFolder, string imageFileName);
    string GetCoursePath(string courseFolder);
}
