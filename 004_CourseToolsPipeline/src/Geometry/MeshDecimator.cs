namespace CourseTools.Pipeline.Geometry;

/// <summary>
/// Snaps mesh vertices to a grid of <c>cellSize</c> metres and merges any that land in the same cell
/// into the centroid of their source positions. Triangles that collapse because two or more of their
/// corners end up in the same cell are discarded.
/// </summary>
internal static class MeshDecimator
{
    /// <summary>
    /// Quantises <paramref name="vertices"/> onto the grid and remaps <paramref name="triangles"/>
    /// to the merged vertices.
    /// </summary>
    /// <param name="vertices">Interleaved xyz positions.</param>
    /// <param name="triangles">Triangle indices pointing into the pre-snapped <paramref name="vertices"/> array.</param>
    /// <param name="cellSize">Side length of snap cells in metres.</param>
    /// <returns>One centroid vertex per occupied cell and the indices of the surviving triangles.</returns>
    public static (float[] Vertices, int[] Triangles) Decimate(float[] vertices, int[] triangles,
        float cellSize)
    {
        int vCount = vertices.Length / 3;
        int tCount = triangles.Length / 3;
        float invCell = 1f / cellSize;

        // Snap each vertex to the nearest grid cell. MathF.Round rounds half-cell offsets to the
        // even neighbour.
        var snapped = new long[vCount * 3];
        for (int i = 0; i < vCount; i++)
        {
            snapped[i * 3]     = (long)MathF.Round(vertices[i * 3]     * invCell);
            snapped[i * 3 + 1] = (long)MathF.Round(vertices[i * 3 + 1] * invCell);
            snapped[i * 3 + 2] = (long)MathF.Round(vertices[i * 3 + 2] * invCell);
        }

        // First pass: assign each unique snapped cell a dense index and accumulate the sum and count
        // of source positions that landed there. The resulting centroid minimises positional error
        // compared to using the source vertex nearest to the cell centre.
        var cellMap = new Dictionary<(long, long, long), int>();
        var remap = new int[vCount];
        var sumX = new List<double>();
        var sumY = new List<double>();
        var sumZ = new List<double>();
        var counts = new List<int>();

        for (int i = 0; i < vCount; i++)
        {
            var key = (snapped[i * 3], snapped[i * 3 + 1], snapped[i * 3 + 2]);
            if (!cellMap.TryGetValue(key, out int cell))
            {
                cell = cellMap.Count;
                cellMap[key] = cell;
                sumX.Add(0); sumY.Add(0); sumZ.Add(0); counts.Add(0);
            }
            remap[i] = cell;
            sumX[cell] += vertices[i * 3];
            sumY[cell] += vertices[i * 3 + 1];
            sumZ[cell] += vertices[i * 3 + 2];
            counts[cell]++;
        }

        int newCount = cellMap.Count;
        var outVert = new float[newCount * 3];
        for (int c = 0; c < newCount; c++)
        {
            float n = counts[c];
            outVert[c * 3]     = (float)(sumX[c] / n);
            outVert[c * 3 + 1] = (float)(sumY[c] / n);
            outVert[c * 3 + 2] = (float)(sumZ[c] / n);
        }

        // Second pass: remap triangle vertex indices to their cells.
        var validRemapped = new List<int>(tCount * 3);
        for (int t = 0; t < tCount; t++)
        {
            int a = remap[triangles[t * 3]];
            int b = remap[triangles[t * 3 + 1]];
            int c = remap[triangles[t * 3 + 2]];
            // Skip triangles that now degenerate to a line or point because two or more of their
            // vertices land in the same cell.
            if (a != b && b != c && a != c)
            {
                validRemapped.Add(a);
                validRemapped.Add(b);
                validRemapped.Add(c);
            }
        }

        return (outVert, validRemapped.ToArray());
    }
}
