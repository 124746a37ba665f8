namespace CourseTools.Pipeline.Models;
/// <summary>
/// A surface with ID and the polygons covering it.
/// </summary>
public sealed class VectorizedSurface
{
	/// <summary>
	/// The ID of the surface.
	/// </summary>
	public required int Id { get; init; }
	/// <summary>
	/// The name.
	/// </summary>
	public required string Name { get; init; }
	/// <summary>
	/// The list of polygons making up the surface.
	/// </summary>
	public required List<SurfacePolygon> Polygons { get; init; }
}
/// <summary>
/// Holds essential data about a raster (*.tif) file describing terrain data.
/// </summary>
public sealed class VectorizedRaster
{
	/// <summary>
	/// Array containing min X, min Z, max X, and max Z co-ordinates of the raster.
	/// </summary>
	public required float[] Extent { get; init; }

	/// <summary>
	/// Size of a raster point in metres.
	/// </summary>
	public required float Resolution { get; init; }

	/// <summary>
	/// The surfaces making up the raster (e.g. river, ground roughness, water, etc.)
	/// </summary>
	public required List<VectorizedSurface> Surfaces { get; init; }
}
