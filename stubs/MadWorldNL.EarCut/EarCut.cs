// Stand-in for the MadWorldNL.EarCut package (not served): EarCut.Tessellate, a polygon
// triangulation by ear clipping. Holes are first bridged into the outer ring, each through its
// nearest visible vertex, so one ring is clipped.
namespace MadWorldNL.EarCut.Logic;

public static class EarCut
{
    /// <summary>
    /// Triangulates a polygon given as flat coordinates (outer ring first, then each hole ring).
    /// </summary>
    /// <param name="data">Flat coordinates, <paramref name="dim"/> per vertex; the first two are used.</param>
    /// <param name="holeIndices">The vertex index where each hole ring starts, or null.</param>
    /// <param name="dim">Coordinates per vertex.</param>
    /// <returns>Vertex indices, three per triangle; empty for a degenerate polygon.</returns>
    public static IEnumerable<int> Tessellate(double[] data, int[]? holeIndices, int dim = 2)
    {
        int n = data.Length / dim;
        var result = new List<int>();
        if (n < 3) return result;

        double X(int i) => data[i * dim];
        double Y(int i) => data[i * dim + 1];

        var starts = new List<int> { 0 };
        if (holeIndices is not null) starts.AddRange(holeIndices);
        var rings = new List<List<int>>();
        for (int r = 0; r < starts.Count; r++)
        {
            int end = r + 1 < starts.Count ? starts[r + 1] : n;
            var ring = Enumerable.Range(starts[r], Math.Max(0, end - starts[r])).ToList();
            // The outer ring runs counter-clockwise, the holes clockwise.
            if (ring.Count >= 3 && (SignedArea(ring, X, Y) > 0) != (r == 0)) ring.Reverse();
            rings.Add(ring);
        }

        var outer = rings[0];
        if (outer.Count < 3) return result;
        var holes = rings.Skip(1).Where(h => h.Count >= 3)
            .OrderByDescending(h => h.Max(i => X(i))).ToList();
        for (int h = 0; h < holes.Count; h++)
            outer = Bridge(outer, holes[h], holes.Skip(h + 1).ToList(), X, Y);

        Clip(outer, result, X, Y);
        return result;
    }

    private static double SignedArea(List<int> ring, Func<int, double> x, Func<int, double> y)
    {
        double sum = 0;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            sum += (x(ring[j]) - x(ring[i])) * (y(ring[j]) + y(ring[i]));
        return -sum / 2;
    }

    private static double Cross(double ax, double ay, double bx, double by, double cx, double cy) =>
        (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);

    private static bool SegmentsCross(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        double d1 = Cross(ax, ay, bx, by, cx, cy), d2 = Cross(ax, ay, bx, by, dx, dy);
        double d3 = Cross(cx, cy, dx, dy, ax, ay), d4 = Cross(cx, cy, dx, dy, bx, by);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    /// <summary>Joins a hole into the ring through a cut from its rightmost vertex.</summary>
    private static List<int> Bridge(List<int> ring, List<int> hole, List<List<int>> otherHoles,
        Func<int, double> x, Func<int, double> y)
    {
        int hm = 0;
        for (int i = 1; i < hole.Count; i++)
            if (x(hole[i]) > x(hole[hm])) hm = i;
        int m = hole[hm];

        bool Visible(int ringPos)
        {
            int v = ring[ringPos];
            int prev = ring[(ringPos - 1 + ring.Count) % ring.Count], next = ring[(ringPos + 1) % ring.Count];
            // The cut must leave v into the polygon's interior.
            bool convex = Cross(x(prev), y(prev), x(v), y(v), x(next), y(next)) >= 0;
            double toPrev = Cross(x(v), y(v), x(m), y(m), x(prev), y(prev));
            double toNext = Cross(x(v), y(v), x(next), y(next), x(m), y(m));
            bool inside = convex ? toPrev <= 0 && toNext <= 0 : !(toPrev > 0 && toNext > 0);
            if (!inside) return false;
            foreach (var edges in otherHoles.Append(ring).Append(hole))
                for (int i = 0, j = edges.Count - 1; i < edges.Count; j = i++)
                    if (SegmentsCross(x(m), y(m), x(v), y(v), x(edges[j]), y(edges[j]), x(edges[i]), y(edges[i])))
                        return false;
            return true;
        }

        var order = Enumerable.Range(0, ring.Count)
            .OrderBy(p => (x(ring[p]) - x(m)) * (x(ring[p]) - x(m)) + (y(ring[p]) - y(m)) * (y(ring[p]) - y(m)));
        int at = order.FirstOrDefault(Visible, -1);
        if (at < 0) at = order.First();

        var joined = new List<int>(ring.Count + hole.Count + 2);
        joined.AddRange(ring.Take(at + 1));
        for (int k = 0; k <= hole.Count; k++) joined.Add(hole[(hm + k) % hole.Count]);
        joined.Add(ring[at]);
        joined.AddRange(ring.Skip(at + 1));
        return joined;
    }

    /// <summary>Clips ears off a counter-clockwise ring until one triangle is left.</summary>
    private static void Clip(List<int> ring, List<int> result, Func<int, double> x, Func<int, double> y)
    {
        var poly = new List<int>(ring);
        int stall = 0, i = 0;
        while (poly.Count > 3)
        {
            int count = poly.Count;
            i %= count;
            int a = poly[(i - 1 + count) % count], b = poly[i], c = poly[(i + 1) % count];
            double turn = Cross(x(a), y(a), x(b), y(b), x(c), y(c));
            if (turn == 0 && stall < count)
            {
                // A straight or doubled-back corner adds no area: drop it.
                poly.RemoveAt(i);
                stall = 0;
                continue;
            }
            bool ear = turn > 0 && !poly.Any(p => p != a && p != b && p != c
                && !(Same(p, a) || Same(p, b) || Same(p, c))
                && InTriangle(x(a), y(a), x(b), y(b), x(c), y(c), x(p), y(p)));
            if (ear || stall >= 2 * count)
            {
                // When no ear is left (self-touching input), the corner is cut anyway.
                if (turn != 0) { result.Add(a); result.Add(b); result.Add(c); }
                poly.RemoveAt(i);
                stall = 0;
                continue;
            }
            i++;
            stall++;
        }

        if (poly.Count == 3 && Cross(x(poly[0]), y(poly[0]), x(poly[1]), y(poly[1]), x(poly[2]), y(poly[2])) != 0)
            result.AddRange(poly);

        bool Same(int p, int q) => x(p) == x(q) && y(p) == y(q);
    }

    private static bool InTriangle(double ax, double ay, double bx, double by, double cx, double cy, double px, double py) =>
        Cross(ax, ay, bx, by, px, py) >= 0 && Cross(bx, by, cx, cy, px, py) >= 0 && Cross(cx, cy, ax, ay, px, py) >= 0;
}
