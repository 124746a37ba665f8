/*
 * Stores rasterised course layers in a small binary file and reads them back, and turns OpenCV
 * Mats into the same in-memory form. Every layer is a flat row-major array of Rows×Cols pixels,
 * with one byte per surface or ground pixel and four per height pixel. Save writes a fixed header
 * and then the layers, and Load reads the same fields back in the same order. The flags byte tells
 * Load which optional layers follow the surface layer.
 */
using OpenCvSharp;
using CourseTools.Pipeline.Models;

namespace CourseTools.Pipeline.Raster;

public static class RasterCache
{
    /// <summary>
    /// Load checks that the file starts with these bytes before it reads anything else.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => "GSPC01\n"u8;

    /// <summary>
    /// Load reads the flags to decide whether the height and ground blocks are present, because the
    /// file has no length fields for them.
    /// </summary>
    [Flags]
    private enum CacheFlags : byte
    {
        None = 0,
        HasHeight = 1 << 0,
        HasGround = 1 << 1,
    }

    public sealed class CacheData
    {
        public required WorldBounds Extent { get; init; }
        public required float Resolution { get; init; }
        public required int Rows { get; init; }
        public required int Cols { get; init; }
        public required byte[] Surface { get; init; }
        public float[]? Height { get; init; }
        public byte[]? Ground { get; init; }
    }

    public static void Save(string path, byte[] surface, WorldBounds extent, float resolution, int rows, int cols, float[]? height = null, byte[]? ground = null)
    {
        using var fs = File.Create(path);
        using var bw = new BinaryWriter(fs);
        bw.Write(Magic);
        bw.Write(extent.Xmin);
        bw.Write(extent.Xmax);
        bw.Write(extent.Zmin);
        bw.Write(extent.Zmax);
        bw.Write(resolution);
        bw.Write(rows);
        bw.Write(cols);

        var flags = CacheFlags.None;
        if (height is not null) flags |= CacheFlags.HasHeight;
        if (ground is not null) flags |= CacheFlags.HasGround;
        // The header is 36 bytes: 7 magic bytes, four extent floats, the resolution float, the
        // rows and cols ints, then this flags byte.
        bw.Write((byte)flags);

        // Only raw bytes are written, with no length prefix, so Load finds each block's size from
        // rows×cols.
        bw.Write(surface);

        if (height is not null)
        {
            // Each float takes four bytes here; a 2×3 raster of 6 pixels gives a 24-byte height
            // block.
            var heightBytes = new byte[height.Length * 4];
            Buffer.BlockCopy(height, 0, heightBytes, 0, heightBytes.Length);
            bw.Write(heightBytes);
        }

        if (ground is not null)
        {
            bw.Write(ground);
        }
    }

    /// <summary>
    /// Copies the raw pixel memory of each Mat. Rows and cols come from the surface raster and set
    /// the copy size for all three layers.
    /// </summary>
    public static unsafe CacheData BuildFromMats(
        Mat surfaceRaster,
        WorldBounds extent,
        float resolution,
        Mat? heightmap = null,
        Mat? groundRaster = null)
    {
        var rows = surfaceRaster.Rows;
        var cols = surfaceRaster.Cols;
        var pixelCount = rows * cols;

        var surface = new byte[pixelCount];
        fixed (byte* ptr = surface)
        {
            Buffer.MemoryCopy((void*)surfaceRaster.DataPointer, ptr, pixelCount, pixelCount);
        }

        float[]? height = null;
        if (heightmap is not null)
        {
            height = new float[pixelCount];
            fixed (float* ptr = height)
            {
                var srcPtr = (float*)heightmap.DataPointer;
                // The height copy uses four bytes per pixel, to match the float array.
                Buffer.MemoryCopy(srcPtr, ptr, pixelCount * 4, pixelCount * 4);
            }
        }

        byte[]? ground = null;
        if (groundRaster is not null)
        {
            ground = new byte[pixelCount];
            fixed (byte* ptr = ground)
            {
                Buffer.MemoryCopy((void*)groundRaster.DataPointer, ptr, pixelCount, pixelCount);
            }
        }

        return new CacheData
        {
            Extent = extent,
            Resolution = resolution,
            Rows = rows,
            Cols = cols,
            Surface = surface,
            Height = height,
            Ground = ground
        };
    }

    public static CacheData Load(string path)
    {
        using var fs = File.OpenRead(path);
        using var br = new BinaryReader(fs);
        // The read fails here before any size fields are trusted.
        if (!br.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException($"Bad raster cache magic in {path}");
        var extent = new WorldBounds(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
        var resolution = br.ReadSingle();
        var rows = br.ReadInt32();
        var cols = br.ReadInt32();
        var flags = (CacheFlags)br.ReadByte();
        var surface = br.ReadBytes(rows * cols);

        float[]? height = null;
        if (flags.HasFlag(CacheFlags.HasHeight))
        {
            height = new float[rows * cols];
            Buffer.BlockCopy(br.ReadBytes(height.Length * 4), 0, height, 0, height.Length * 4);
        }

        // The ground block comes after the height block in the file, so it must be read last.
        var ground = flags.HasFlag(CacheFlags.HasGround) ? br.ReadBytes(rows * cols) : null;
        return new CacheData
        {
            Extent = extent,
            Resolution = resolution,
            Rows = rows,
            Cols = cols,
            Surface = surface,
            Height = height,
            Ground = ground
        };
    }

    /// <summary>
    /// Writes a loaded or built cache with the same layout as the field-by-field overload.
    /// </summary>
    public static void Save(string path, CacheData cache)
    {
        Save(path, cache.Surface, cache.Extent, cache.Resolution, cache.Rows, cache.Cols, cache.Height, cache.Ground);
    }
}
