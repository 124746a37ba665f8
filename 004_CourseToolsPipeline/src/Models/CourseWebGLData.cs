using CourseTools.Pipeline.Generated;

namespace CourseTools.Pipeline.Models;
/// <summary>
/// Hole data and options for the course viewer's user interface.
/// </summary>
public sealed class HoleUIData
{
	public required List<HoleData> AllHoles { get; init; }
	public required List<string> TeeOptions { get; init; }
	public required List<string> PinOptions { get; init; }
	public required string Title { get; init; }
	public required string Designer { get; init; }
	public required float MarkerScale { get; init; }
	public required string HoleJson { get; init; }
}

/// <summary>
/// Geometry gathered from a spatial stream file.
/// </summary>
public sealed class StreamGeometry
{
	public required List<WaterSurface> Water { get; init; }
	public required List<TreeInstance> Trees { get; init; }
	public required List<BuildingMesh> Buildings { get; init; }
	public required Dictionary<int, List<SurfacePolygon>> Canopy { get; init; }
}


/// <summary>
/// All data needed to assemble a self-contained WebGL course viewer.
/// </summary>
public sealed class WebGLCourseData
{
	public required CourseConfig Config { get; init; }
	public required HoleUIData HoleUi { get; init; }
	public required IReadOnlyList<ViewerFile> Files { get; init; }
}
