namespace CourseTools.Pipeline.Models;
/// <summary>
/// A file to be embedded in the WebGL output.
/// </summary>
public sealed class ViewerFile
{
	/// <summary>
	/// The name of the file relative to the WebGL course root.
	/// </summary>
	public required string Name { get; init; }
	/// <summary>
	/// The data making up the file.
	/// </summary>
	public required byte[] Data { get; set; }
}
