namespace CourseTools.Pipeline.Models;
/// <summary>
/// A single water surface (lake or loch) with its outline polygon.
/// </summary>
public sealed class WaterSurface
{
	/// <summary>Water surface elevation in Unity world space.</summary>
	public float Y { get; init; }

	/// <summary>
	/// Polygon outline as interleaved [x, z, x, z, ...] in Unity world space.
	/// </summary>
	public float[] Xz { get; init; } = [];

	/// <summary>Number of vertices in the polygon outline.</summary>
	public int PointCount => Xz.Length / 2;
}
