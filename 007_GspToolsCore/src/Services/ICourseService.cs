using GspTools.Core.Models;

namespace GspTools.Core.Services;

/// <summary>
/// Provides access to GSPro course data (plugin_courses.json).
/// </summary>
public interface ICourseService
{
    /// <summary>
    /// Gets all courses from the plugin_courses.json file.
    /// </summary>
    Task<IReadOnlyList<Course>> GetAllCoursesAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets only courses that are enabled and not part of an operation.
    /// </summary>
    Task<IReadOnlyList<Course>> GetPlayableCoursesAsync(CancellationToken ct = default);

    /// <summary>
    /// Gets a course by its folder name.
    /// </summary>
    Task<Course?> GetCourseByFolderAsync(string courseFolder, CancellationToken ct = default);

    /// <summary>
    /// Resolves a course by key.
    /// </summary>
    /// <param name="courseKey">The course key, as GSPro's round-event payload or custom_course_key carries it.</param>
    /// <param name="ct">A token to cancel the load.</param>
    Task<Course?> GetCourseByKeyAsync(string? courseKey, CancellationToken ct = default);

    /// <summary>
    /// Resolves a course folder to the human-readable course name GSPro shows.
    /// </summary>
    Task<string> GetCourseDisplayNameAsync(string courseFolder, CancellationToken ct = default);

    /// <summary>
    /// Searches courses by name or key (case-insensitive).
    /// </summary>
    Task<IReadOnlyList<Course>> SearchCoursesAsync(string query, CancellationToken ct = default);

    /// <summary>
    /// Gets favorite courses (starts with *).
    /// </summary>
    Task<IReadOnlyList<Course>> GetFavoriteCoursesAsync(CancellationToken ct = default);
}
