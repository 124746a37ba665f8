namespace CourseTools.Pipeline.Models;

/// <summary>
/// All data needed to assemble a self-contained SVG hole plotter.
/// </summary>
public sealed class SvgCourseData
{
	/// <summary>
	/// Course content as an SVG string, or null.
	/// </summary>
	public required string? SvgContent { get; init; }

	/// <summary>Hillshade PNG bytes, or null if hillshade was disabled or failed.</summary>
	public byte[]? HillshadeImage { get; init; }

	/// <summary>Hillshade extent (XMin, XMax, ZMin, ZMax) in Unity world metres.</summary>
	public (float XMin, float XMax, float ZMin, float ZMax)? HillshadeExtent { get; init; }

	/// <summary>Hole metadata: names, tees, pins, aim points.</summary>
	public required HoleUIData HoleUi { get; init; }

	/// <summary>
	/// Files to embed in the output.
	/// </summary>
	public required IReadOnlyList<ViewerFile> Files { get; init; }
}
