/*
 * Packs an outer ring and its hole rings into one flat x/z coordinate array and triangulates it
 * with EarCut. It returns those coordinates as floats together with triangle indices into them.
 */
using MadWorldNL.EarCut.Logic;
using CourseTools.Pipeline.Models;
using CourseTools.Pipeline.Raster;

namespace CourseTools.Pipeline.Geometry;

public static class PolygonTriangulator
{
    /// <param name="outer">Flat vertex list as [[x, z], …] tuples.</param>
    /// <param name="holes">Interior ring vertices with the same [[x, z]] convention as <paramref name="outer"/>.</param>
    public static (float[] Vertices, int[] Triangles) Triangulate(
        List<float[]> outer,
        List<List<float[]>>? holes = null)
    {
        int totalVerts = outer.Count;
        var holeIndices = new List<int>();

        if (holes is not null)
        {
            foreach (var ring in holes)
            {
                // Rings with fewer than three vertices are skipped here and again when filling
                // coords, so hole start indices match the packed data.
                if (ring.Count < 3) continue;
                // Records the vertex position where this hole starts. For example, an outer ring
                // of 4 and holes of 3 and 5 give [4, 7] and 12 vertices.
                holeIndices.Add(totalVerts);
                totalVerts += ring.Count;
            }
        }

        // Earcut needs a flat coordinate array.
        var coords = new double[totalVerts * 2];
        int ci = 0;
        foreach (var v in outer) { coords[ci++] = v[0]; coords[ci++] = v[1]; }
        if (holes is not null)
        {
            foreach (var ring in holes)
            {
                if (ring.Count < 3) continue;
                foreach (var v in ring) { coords[ci++] = v[0]; coords[ci++] = v[1]; }
            }
        }

        var tris = EarCut.Tessellate(coords,
            holeIndices.Count > 0 ? holeIndices.ToArray() : null, 2);

        // Vertex order equals the input order, so the returned indices refer to the caller's
        // vertices.
        var verts = new float[totalVerts * 2];
        for (int i = 0; i < coords.Length; i++) verts[i] = (float)coords[i];

        return (verts, tris.ToArray());
    }
}
