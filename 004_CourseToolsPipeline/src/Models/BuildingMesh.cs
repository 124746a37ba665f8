namespace CourseTools.Pipeline.Models;
/// <summary>
/// Vertex data for a building mesh.
/// </summary>
public sealed class BuildingMesh
{	
	/// <summary>
	/// The number of vertices (a third of the length of the Vertices array).
	/// </summary>
	public int VertexCount => Vertices.Length / 3;
	/// <summary>
	/// The number of triangles (a third of the length of the Triangles array).
	/// </summary>
	public int TriangleCount => Triangles.Length / 3;
	/// <summary>
	/// Vertex positions [x, y, z, x, y, z, ...].
	/// </summary>
	public float[] Vertices { get; init; } = [];
	/// <summary>
	/// Triangle vertex indices [i0, i1, i2, i3, i4, i5, ...].
	/// </summary>
	public int[] Triangles { get; init; } = [];
}
