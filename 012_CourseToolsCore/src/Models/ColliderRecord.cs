namespace CourseTools.Core.Models;

/// <summary>
/// A static collider mesh in world space. Vertices are flat xyz floats and triangles flat index
/// triples; <see cref="Surface"/> is the game's own surface material.
/// </summary>
public sealed class ColliderRecord
{
    public float[] Vertices { get; init; } = Array.Empty<float>();
    public int[] Triangles { get; init; } = Array.Empty<int>();
    public byte Surface { get; init; }

    public int VertexCount => Vertices.Length / 3;
    public int TriangleCount => Triangles.Length / 3;
}
