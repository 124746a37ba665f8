using CourseTools.Core.Models;

namespace CourseTools.Pipeline.IO;

/// <summary>
/// One pass over the collider record stream, re-binned on a regular world grid.
///
/// The stream file carries no spatial grouping, so every question that works per area
/// means scanning the whole file. Indexing once by position turns those into
/// "read the handful of records that touch this tile".
/// </summary>
public sealed class StreamTileIndex
{
    /// <summary>
    /// Where one record lives in the file. Sufficient to re-read its exact bytes.
    /// </summary>
    public readonly record struct RecordRef(
        int Index,
        long Offset,
        int Length,
        byte Surface,
        float Xmin,
        float Xmax,
        float Zmin,
        float Zmax,
        int TriangleCount);

    public required string StreamPath { get; init; }

    /// <summary>Edge-length bins are log2-spaced: [2^(i-3), 2^(i-2)) metres. Lengths outside the
    /// range are clamped into the first or last bin.</summary>
    public const int EdgeBuckets = 12;

    public static float BucketLowerM(int i) => MathF.Pow(2, i - 3);

    public static float BucketUpperM(int i) => MathF.Pow(2, i - 2);

    /// <summary>Tile edge in world units.</summary>
    public required float TileSizeM { get; init; }

    public required IReadOnlyList<RecordRef> Records { get; init; }

    public required IReadOnlyDictionary<(int Tx, int Tz), Tile> Tiles { get; init; }

    /// <summary>One grid cell: the records whose extent overlaps it, plus triangle statistics
    /// binned by triangle centroid.</summary>
    public sealed class Tile
    {
        public required int Tx { get; init; }

        public required int Tz { get; init; }

        public List<int> RecordIndices { get; } = [];

        public long Triangles { get; set; }

        /// <summary>Triangles in this tile that belong to ground-surface records.</summary>
        public long GroundTriangles { get; set; }

        public long[] GroundEdgeHistogram { get; } = new long[EdgeBuckets];

        /// <summary>Upper bound of the edge-length bucket reached at the given fraction of
        /// ground edges, or NaN when the tile has none.</summary>
        public float GroundEdgeQuantile(double fraction)
        {
            long total = 0;
            foreach (var v in GroundEdgeHistogram) total += v;

            if (total == 0) return float.NaN;

            var target = (long)Math.Ceiling(total * fraction);
            long acc = 0;

            for (var i = 0; i < EdgeBuckets; i++)
            {
                acc += GroundEdgeHistogram[i];
                if (acc >= target) return BucketUpperM(i);
            }

            return BucketUpperM(EdgeBuckets - 1);
        }

        public Dictionary<byte, long> GroundBySurface { get; } = [];
    }

    // Surface bytes that are not ground; they are excluded from the ground statistics.
    static readonly HashSet<byte> NotGround = [17, 21, 23, 15];

    public static StreamTileIndex Build(string streamPath, float tileSizeM = 512f)
    {
        var refs = new List<RecordRef>();
        var tiles = new Dictionary<(int, int), Tile>();

        var invTile = 1f / tileSizeM;

        Tile TileAt(int tx, int tz)
        {
            if (!tiles.TryGetValue((tx, tz), out var t))
                tiles[(tx, tz)] = t = new Tile { Tx = tx, Tz = tz };

            return t;
        }

        foreach (var (off, len, rec) in ColliderStreamReader.IterStreamWithOffsets(streamPath))
        {
            if (rec.VertexCount == 0) continue;

            var v = rec.Vertices;

            // Record XZ extent.
            var xmin = float.PositiveInfinity; var xmax = float.NegativeInfinity;
            var zmin = float.PositiveInfinity; var zmax = float.NegativeInfinity;

            for (var i = 0; i < rec.VertexCount; i++)
            {
                var x = v[i * 3];
                var z = v[i * 3 + 2];

                if (x < xmin) xmin = x;
                if (x > xmax) xmax = x;
                if (z < zmin) zmin = z;
                if (z > zmax) zmax = z;
            }

            if (!float.IsFinite(xmin) || !float.IsFinite(zmin)) continue;

            var refIdx = refs.Count;
            refs.Add(new RecordRef(refIdx, off, len, rec.Surface, xmin, xmax, zmin, zmax, rec.TriangleCount));

            var tx0 = (int)MathF.Floor(xmin * invTile);
            var tx1 = (int)MathF.Floor(xmax * invTile);
            var tz0 = (int)MathF.Floor(zmin * invTile);
            var tz1 = (int)MathF.Floor(zmax * invTile);

            for (var tz = tz0; tz <= tz1; tz++)
            for (var tx = tx0; tx <= tx1; tx++)
                TileAt(tx, tz).RecordIndices.Add(refIdx);

            var mergeable = !NotGround.Contains(rec.Surface);
            var t = rec.Triangles;

            for (var ti = 0; ti < rec.TriangleCount; ti++)
            {
                var a = t[ti * 3] * 3;
                var b = t[ti * 3 + 1] * 3;
                var c = t[ti * 3 + 2] * 3;

                // Bin by centroid so each triangle counts in exactly one tile.
                var cx = (v[a] + v[b] + v[c]) / 3f;
                var cz = (v[a + 2] + v[b + 2] + v[c + 2]) / 3f;

                var tile = TileAt((int)MathF.Floor(cx * invTile), (int)MathF.Floor(cz * invTile));
                tile.Triangles++;

                if (!mergeable) continue;

                tile.GroundTriangles++;
                tile.GroundBySurface[rec.Surface] = tile.GroundBySurface.GetValueOrDefault(rec.Surface) + 1;

                AddEdge(tile, v, a, b);
                AddEdge(tile, v, b, c);
                AddEdge(tile, v, c, a);
            }
        }

        return new StreamTileIndex
        {
            StreamPath = streamPath,
            TileSizeM = tileSizeM,
            Records = refs,
            Tiles = tiles,
        };
    }

    static void AddEdge(Tile tile, float[] v, int a, int b)
    {
        var dx = v[a] - v[b];
        var dy = v[a + 1] - v[b + 1];
        var dz = v[a + 2] - v[b + 2];
        var len = MathF.Sqrt(dx * dx + dy * dy + dz * dz);

        if (!(len > 0)) return;

        var bucket = (int)MathF.Floor(MathF.Log2(len)) + 3;
        tile.GroundEdgeHistogram[Math.Clamp(bucket, 0, EdgeBuckets - 1)]++;
    }
}
