namespace CourseTools.Pipeline.Models;
/// <summary>
/// A polygon with an outer ring and optional hole rings, in the XZ plane.
/// </summary>
public sealed class SurfacePolygon
{
	/// <summary>Outer ring [x,z] pairs.</summary>
	public required List<float[]> Outer { get; init; }

	/// <summary>All hole rings.</summary>
	public List<List<float[]>> Holes { get; init; } = [];
}
