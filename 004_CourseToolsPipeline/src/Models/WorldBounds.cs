namespace CourseTools.Pipeline.Models;

/// <summary>
/// World bounds, in metres.
/// Base for <see cref="CourseBounds"/>
/// </summary>
/// <param name="Xmin">Minimum X (East--West) coordinate.</param>
/// <param name="Xmax">Maximum X (East--West) coordinate.</param>
/// <param name="Zmin">Minimum Z (North--South) coordinate.</param>
/// <param name="Zmax">Maximum Z (North--South) coordinate.</param>
public record WorldBounds(float Xmin, float Xmax, float Zmin, float Zmax)
{
	public float Width => Xmax - Xmin;

	public float Height => Zmax - Zmin;
}
