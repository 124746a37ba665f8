/*
 * Reads a binary collider stream and turns its records into course geometry: water outlines, tree
 * instances, canopy polygons and building meshes. A stream opens with a magic header, then holds
 * records of a surface byte, a vertex count with packed xyz floats, and a triangle count with
 * packed index triples. It may end in a footer carrying world bounds and a per-surface histogram.
 * The iterators peek at each record's start to tell the footer from another record. The extractors
 * and ExtractAll share those iterators and the hull and tree helpers, so each surface filter is
 * applied the same way in every path.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using CourseTools.Core.Models;
using CourseTools.Pipeline.Models;
using OpenCvSharp;

namespace CourseTools.Pipeline.IO;

/// <summary>
/// Reads binary collider streams (magic "GSPX03\n" + LE records, "GSPX03F\n" footer)
/// and applies the water / canopy / building surface filters.
/// </summary>
public static class ColliderStreamReader
{
    /// <summary>
    /// Surface byte values that route records: water goes to hull extraction, the canopy set to
    /// tree instances and canopy polygons, and building to raw meshes.
    /// </summary>
    private const int WaterId = 15;
    private const int BuildingId = 23;
    private static ReadOnlySpan<byte> StreamMagic => "GSPX03\n"u8;
    private static ReadOnlySpan<byte> FooterMagic => "GSPX03F\n"u8;
    private static readonly HashSet<int> CanopyIds = new() { 17, 21 };

    /// <summary>Iterate records in a stream file.</summary>
    public static IEnumerable<ColliderRecord> IterStream(string streamPath)
    {
        foreach (var (_, _, rec) in IterStreamWithOffsets(streamPath))
        {
            yield return rec;
        }
    }

    /// <summary>Iterate records and yield (offset, length, Record) for each record.</summary>
    public static IEnumerable<(long Offset, int Length, ColliderRecord Record)>
        IterStreamWithOffsets(string streamPath)
    {
        using var fs = File.OpenRead(streamPath);
        using var reader = new BinaryReader(fs);
        var magic = reader.ReadBytes(StreamMagic.Length);
        if (magic.Length != StreamMagic.Length
            || !magic.AsSpan().SequenceEqual(StreamMagic))
        {
            throw new InvalidDataException($"Bad stream magic in {streamPath}");
        }

        // The peek is as long as the footer magic so one read can both recognise the footer and
        // supply the 5-byte record header; any further peeked bytes are handed on as the start of
        // the record body.
        var peek = new byte[FooterMagic.Length];
        while (true)
        {
            // The offset is taken before the peek, so a yielded (offset, length) pair covers the
            // whole record and can be passed back to ReadRecordAt.
            long offset = fs.Position;
            int peekRead = reader.Read(peek, 0, peek.Length);
            // A clean end of file with no footer also ends iteration, so footerless streams are
            // accepted.
            if (peekRead == 0) break;
            if (peekRead == FooterMagic.Length && peek.AsSpan().SequenceEqual(FooterMagic))
            {
                break;  // reached footer
            }
            // Five bytes are the minimum for a surface byte plus the Int32 vertex count; between 5
            // and 7 bytes means a short final record and is left to the body reader to reject.
            if (peekRead < 5)
            {
                throw new InvalidDataException($"Truncated record header in {streamPath}");
            }

            var rec = ReadRecordBody(reader, peek, peekRead);
            yield return (offset, (int)(fs.Position - offset), rec);
        }
    }

    /// <summary>Random access by byte offset.</summary>
    public static ColliderRecord ReadRecordAt(FileStream fs, long offset)
    {
        fs.Seek(offset, SeekOrigin.Begin);
        // leaveOpen keeps the caller's FileStream usable for further random reads after this
        // reader is disposed.
        using var reader = new BinaryReader(fs, System.Text.Encoding.UTF8, leaveOpen: true);
        var peek = reader.ReadBytes(5);
        if (peek.Length != 5)
            throw new InvalidDataException("Truncated record header");
        return ReadRecordBody(reader, peek, peek.Length);
    }

    /// <summary>
    /// Rebuilds one record from header bytes already consumed into peek plus the rest of the
    /// stream. With an 8-byte peek, up to 3 bytes past the header may already belong to the body.
    /// For example, nv = 2 needs 24 vertex bytes: 3 come from peek and 21 are read.
    /// </summary>
    private static ColliderRecord ReadRecordBody(BinaryReader reader, byte[] peek, int peekRead)
    {
        byte surface = peek[0];
        int nv = BinaryPrimitives.ReadInt32LittleEndian(peek.AsSpan(1, 4));
        int peekedVerts = peekRead - 5;
        long vertBytesLong = (long)nv * 3 * 4;
        // Counts are checked against both the array size limit and the bytes left in the stream
        // before anything is allocated, so a corrupt count fails fast instead of allocating a huge
        // buffer.
        if (nv < 0 || vertBytesLong > Array.MaxLength
            || vertBytesLong - peekedVerts > RemainingBytes(reader))
            throw new InvalidDataException("Invalid vertex count");
        int vertBytesNeeded = nv * 3 * 4;

        var vertBytes = new byte[vertBytesNeeded];
        if (peekedVerts > 0)
        {
            Array.Copy(peek, 5, vertBytes, 0, Math.Min(peekedVerts, vertBytesNeeded));
        }
        int remaining = vertBytesNeeded - peekedVerts;
        if (remaining > 0 && reader.Read(vertBytes, peekedVerts, remaining) != remaining)
            throw new InvalidDataException("Truncated vertex payload");

        var vertices = new float[nv * 3];
        Buffer.BlockCopy(vertBytes, 0, vertices, 0, vertBytesNeeded);

        int nt;
        // This branch is taken only when nv is 0, since any nonzero nv needs at least 12 bytes,
        // more than the 3 that can be peeked. With nv = 0 and 3 peeked bytes, those 3 are the
        // start of the triangle count and 1 more byte is read.
        if (peekedVerts > vertBytesNeeded)
        {
            int extra = peekedVerts - vertBytesNeeded;
            var ntBytes = new byte[4];
            Array.Copy(peek, 5 + vertBytesNeeded, ntBytes, 0, extra);
            if (reader.Read(ntBytes, extra, 4 - extra) != 4 - extra)
                throw new InvalidDataException("Truncated triangle count");
            nt = BinaryPrimitives.ReadInt32LittleEndian(ntBytes);
        }
        else
        {
            // BinaryReader reads Int32 little-endian, which matches the header's explicit
            // little-endian vertex count.
            nt = reader.ReadInt32();
        }
        long triBytesLong = (long)nt * 3 * 4;
        if (nt < 0 || triBytesLong > Array.MaxLength || triBytesLong > RemainingBytes(reader))
            throw new InvalidDataException("Invalid triangle count");
        int triBytesNeeded = nt * 3 * 4;
        var triBytes = reader.ReadBytes(triBytesNeeded);
        if (triBytes.Length != triBytesNeeded)
            throw new InvalidDataException("Truncated triangle payload");
        var tris = new int[nt * 3];
        Buffer.BlockCopy(triBytes, 0, tris, 0, triBytesNeeded);

        return new ColliderRecord { Surface = surface, Vertices = vertices, Triangles = tris };
    }

    // ---- footer ----

    public static (WorldBounds Bounds, Dictionary<int, long> Hist)? ReadStreamFooter(string streamPath)
    {
        // Returns null rather than throwing whenever the footer cannot be found or parsed, so
        // callers can fall back to a full scan.
        var fileInfo = new FileInfo(streamPath);
        long fileSize = fileInfo.Length;
        if (fileSize < StreamMagic.Length + FooterMagic.Length)
            return null;

        using var fs = File.OpenRead(streamPath);
        // Only the last 4 KB are searched, so the footer must begin within that tail to be found.
        long scan = Math.Min(4096, fileSize);
        long scanStart = fileSize - scan;
        fs.Seek(scanStart, SeekOrigin.Begin);
        var buf = new byte[scan];
        int n = fs.Read(buf, 0, (int)scan);

        // Find last FooterMagic in buf.
        int idx = FindLastOccurrence(buf.AsSpan(0, n), FooterMagic);
        if (idx < 0) return null;

        int s = idx + FooterMagic.Length;
        // Needs the 24-byte bounds block plus the 1-byte entry count after the magic. The bounds
        // read floats at offsets 0, 4, 16 and 20; bytes 8 to 15 are skipped.
        if (s + 24 + 1 > n) return null;

        float minX = BitConverter.ToSingle(buf, s);
        float minZ = BitConverter.ToSingle(buf, s + 4);
        float maxX = BitConverter.ToSingle(buf, s + 16);
        float maxZ = BitConverter.ToSingle(buf, s + 20);
        s += 24;
        int k = buf[s]; s += 1;
        // Each histogram entry is 9 bytes: a 1-byte surface id then an Int64 little-endian count.
        // With k = 2 that is 18 bytes after the count byte.
        if (s + k * 9 > n) return null;

        var hist = new Dictionary<int, long>();
        for (int i = 0; i < k; i++)
        {
            int sid = buf[s];
            long cnt = BinaryPrimitives.ReadInt64LittleEndian(buf.AsSpan(s + 1, 8));
            hist[sid] = cnt;
            s += 9;
        }

        return (new WorldBounds(minX, minZ, maxX, maxZ), hist);
    }

    /// <summary>
    /// Uses the footer histogram when present. Otherwise it scans every record and sums triangle
    /// counts per surface byte.
    /// </summary>
    public static Dictionary<int, long> SurfaceHistogram(string streamPath)
    {
        if (ReadStreamFooter(streamPath) is { } footer)
            return footer.Hist;

        var fallback = new Dictionary<int, long>();
        foreach (var rec in IterStream(streamPath))
        {
            fallback[rec.Surface] = fallback.GetValueOrDefault(rec.Surface) + rec.TriangleCount;
        }
        return fallback;
    }

    // ---- spatial extractors ----

    public static List<WaterSurface> ExtractWaterSurfaces(string streamPath)
    {
        var result = new List<WaterSurface>();
        foreach (var rec in IterStream(streamPath))
        {
            // Records with fewer than three vertices cannot form an outline and are skipped before
            // the hull is computed.
            if (rec.Surface != WaterId || rec.VertexCount < 3) continue;
            var (xz, y) = ComputeWaterHull(rec);
            if (xz is null) continue;
            result.Add(new WaterSurface { Xz = xz, Y = y });
        }
        return result;
    }

    public static List<TreeInstance> ExtractTreeInstances(string streamPath)
    {
        var result = new List<TreeInstance>();
        foreach (var rec in IterStream(streamPath))
        {
            // The canopy filter here matches the one in ExtractAll, so both paths yield the same
            // trees.
            if (!CanopyIds.Contains(rec.Surface) || rec.VertexCount < 3) continue;
            var inst = ComputeTreeInstance(rec);
            if (inst is not null) result.Add(inst);
        }
        return result;
    }

    public static List<BuildingMesh> ExtractBuildingMeshes(string streamPath)
    {
        var result = new List<BuildingMesh>();
        foreach (var rec in IterStream(streamPath))
        {
            if (rec.Surface != BuildingId) continue;
            if (rec.VertexCount < 3 || rec.TriangleCount < 1) continue;
            result.Add(new BuildingMesh { Vertices = rec.Vertices, Triangles = rec.Triangles });
        }
        return result;
    }

    /// <summary>
    /// Does the work of all three extractors in one pass over the file. It also collects canopy
    /// outlines grouped by surface id.
    /// </summary>
    public static StreamGeometry ExtractAll(string streamPath)
    {
        var water = new List<WaterSurface>();
        var trees = new List<TreeInstance>();
        var buildings = new List<BuildingMesh>();
        var canopy = new Dictionary<int, List<SurfacePolygon>>();

        foreach (var rec in IterStream(streamPath))
        {
            if (rec.Surface == WaterId)
            {
                if (rec.VertexCount >= 3)
                {
                    var (xz, y) = ComputeWaterHull(rec);
                    if (xz is not null) water.Add(new WaterSurface { Xz = xz, Y = y });
                }
            }
            else if (CanopyIds.Contains(rec.Surface))
            {
                if (rec.VertexCount >= 3)
                {
                    var inst = ComputeTreeInstance(rec);
                    if (inst is not null) trees.Add(inst);

                    // Canopy polygons use the record's raw vertex XZ order, not a hull. The
                    // polygon is kept even when ComputeTreeInstance rejects the record as too
                    // small.
                    var outer = new List<float[]>(rec.VertexCount);
                    for (int i = 0; i < rec.VertexCount; i++)
                    {
                        outer.Add(new[] { rec.Vertices[i * 3], rec.Vertices[i * 3 + 2] });
                    }
                    if (!canopy.TryGetValue(rec.Surface, out var list))
                    {
                        list = new List<SurfacePolygon>();
                        canopy[rec.Surface] = list;
                    }
                    list.Add(new SurfacePolygon { Outer = outer });
                }
            }
            else if (rec.Surface == BuildingId
                     && rec.VertexCount >= 3 && rec.TriangleCount >= 1)
            {
                buildings.Add(new BuildingMesh { Vertices = rec.Vertices, Triangles = rec.Triangles });
            }
        }

        return new StreamGeometry
        {
            Water = water,
            Trees = trees,
            Buildings = buildings,
            Canopy = canopy,
        };
    }

    // ---- local helpers ----

    private static (float[]?, float) ComputeWaterHull(ColliderRecord rec)
    {
        int nv = rec.VertexCount;
        // The outline is projected onto XZ. The height is the mean Y of every vertex, not only the
        // hull points.
        var pts = new Point2f[nv];
        float sumY = 0;
        for (int i = 0; i < nv; i++)
        {
            int b = i * 3;
            pts[i] = new Point2f(rec.Vertices[b], rec.Vertices[b + 2]);
            sumY += rec.Vertices[b + 1];
        }
        float y = sumY / nv;
        var hull = Cv2.ConvexHull(pts);
        // OpenCV can return fewer than three hull points for collinear or repeated vertices. The
        // outline is then dropped, though the mean height is still returned.
        if (hull.Length < 3) return (null, y);
        // The hull is flattened into interleaved x, z pairs.
        var xz = new float[hull.Length * 2];
        for (int i = 0; i < hull.Length; i++)
        {
            xz[i * 2] = hull[i].X;
            xz[i * 2 + 1] = hull[i].Y;
        }
        return (xz, y);
    }

    /// <summary>
    /// The centre is the XZ centroid of the vertices and the radius is their mean distance from it.
    /// For example, corners at (±1, ±1) give centre (0, 0) and radius √2 ≈ 1.414. A radius under
    /// 0.3 yields no tree.
    /// </summary>
    private static TreeInstance? ComputeTreeInstance(ColliderRecord rec)
    {
        int nv = rec.VertexCount;
        float cx = 0, cz = 0;
        for (int i = 0; i < nv; i++)
        {
            cx += rec.Vertices[i * 3];
            cz += rec.Vertices[i * 3 + 2];
        }
        cx /= nv; cz /= nv;
        float sumR = 0;
        for (int i = 0; i < nv; i++)
        {
            float dx = rec.Vertices[i * 3] - cx;
            float dz = rec.Vertices[i * 3 + 2] - cz;
            sumR += MathF.Sqrt(dx * dx + dz * dz);
        }
        float radius = sumR / nv;
        if (radius < 0.3f) return null;
        return new TreeInstance(cx, cz, radius);
    }

    /// <summary>
    /// Stream length minus position; the body reader uses it to reject counts that claim more bytes
    /// than the file holds.
    /// </summary>
    private static long RemainingBytes(BinaryReader reader)
    {
        return reader.BaseStream.Length - reader.BaseStream.Position;
    }

    /// <summary>
    /// Scans backward from the last position where the pattern still fits. It returns -1 when there
    /// is no match, including when the pattern is longer than the data.
    /// </summary>
    private static int FindLastOccurrence(ReadOnlySpan<byte> data, ReadOnlySpan<byte> pattern)
    {
        for (int i = data.Length - pattern.Length; i >= 0; i--)
        {
            if (data.Slice(i).StartsWith(pattern))
                return i;
        }
        return -1;
    }
}
