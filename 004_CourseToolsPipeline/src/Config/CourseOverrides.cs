namespace CourseTools.Pipeline.Config;

/// <summary>
/// Per-course overrides committed in courses.json. A property stays null when the
/// course has no override.
/// </summary>
public sealed record CourseOverrides
{
    /// <summary>Course-specific ocean plane height, or null when not overridden.</summary>
    public float? OceanHeight { get; init; }
}
