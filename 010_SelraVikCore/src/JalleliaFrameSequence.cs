using System;
using System.Collections.Generic;
using System.IO;

namespace SelraVik.Core;

public sealed record JalleliaSequence(string Pattern, int FrameCount, int ExpectedCount, int Width, int Height)
{
    public bool IsComplete => FrameCount == ExpectedCount;
}

public static class JalleliaFrameSequence
{
    /// <summary>
    /// Mirrors one of the camera's CURRENT buffers into the stage.
    /// Files can vanish or be replaced between the listing and the copy,
    /// so each file goes through TryCopyWithoutBlockingDelete and a failed
    /// copy is simply skipped. Files already staged with matching size and
    /// timestamp are skipped rather than re-read. Returns the number of
    /// files copied.
    /// </summary>
    public static int SyncInto(string sourceDir, string stageDir)
    {
        int copied = 0;
        try
        {
            System.IO.Directory.CreateDirectory(stageDir);
            foreach (var src in System.IO.Directory.EnumerateFiles(sourceDir))
            {
                var name = System.IO.Path.GetFileName(src);
                var dst = System.IO.Path.Combine(stageDir, name);
                try
                {
                    var srcInfo = new System.IO.FileInfo(src);
                    var dstInfo = new System.IO.FileInfo(dst);
                    if (IsAlreadyStaged(srcInfo, dstInfo))
                        continue;
                }
                catch { }
                if (TryCopyWithoutBlockingDelete(src, dst))
                    copied++;
            }
        }
        catch (System.IO.DirectoryNotFoundException) { }
        catch { }
        return copied;
    }

    public static bool IsAlreadyStaged(System.IO.FileInfo source, System.IO.FileInfo staged)
        => staged.Exists && staged.Length == source.Length && staged.LastWriteTimeUtc == source.LastWriteTimeUtc;

    /// <summary>
    /// Copies a camera file into the stage without blocking the camera
    /// software from writing, renaming or deleting the source meanwhile.
    /// On failure the partial destination is removed and false is returned;
    /// on success the destination takes the source's last write time.
    /// </summary>
    public static bool TryCopyWithoutBlockingDelete(string source, string destination)
    {
        DateTime lastWriteUtc;
        try
        {
            // Share read, write and delete so the camera software is never
            // blocked by this reader.
            using var src = new System.IO.FileStream(
                source,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete,
                bufferSize: 64 * 1024,
                System.IO.FileOptions.SequentialScan);
            lastWriteUtc = System.IO.File.GetLastWriteTimeUtc(src.SafeFileHandle);
            using var dst = new System.IO.FileStream(
                destination,
                System.IO.FileMode.Create,
                System.IO.FileAccess.Write,
                System.IO.FileShare.None,
                bufferSize: 64 * 1024,
                System.IO.FileOptions.SequentialScan);
            src.CopyTo(dst);
        }
        catch
        {
            try { if (System.IO.File.Exists(destination)) System.IO.File.Delete(destination); }
            catch { /* reclaimed with the discarded stage */ }
            return false;
        }
        try { System.IO.File.SetLastWriteTimeUtc(destination, lastWriteUtc); }
        catch { }
        return true;
    }

    /// <summary>
    /// Builds a contiguous seq_%04d.jpg sequence from the burst's camera
    /// frames, in the order of frameNames. Returns null when no camera
    /// contributed a frame.
    /// </summary>
    public static JalleliaSequence? Build(string stageDir, string seqDir, IReadOnlyList<string> frameNames)
    {
        Directory.CreateDirectory(seqDir);
        int emitted = 0;
        int width = 0, height = 0;
        int total = frameNames.Count;

        for (int i = 0; i < total; i++)
        {
            var source = Path.Combine(stageDir, frameNames[i]);
            if (!File.Exists(source) || !LooksLikeCompleteJpeg(source))
                continue;

            var destination = Path.Combine(seqDir, $"seq_{emitted:D4}.jpg");
            try { File.Copy(source, destination, overwrite: true); }
            catch { continue; }

            if (width == 0 && TryReadJpegSize(destination, out var frameWidth, out var frameHeight))
            {
                // first readable frame defines the sequence size
                width = frameWidth;
                height = frameHeight;
            }
            emitted++;
        }

        return emitted == 0 ? null : new JalleliaSequence(Path.Combine(seqDir, "seq_%04d.jpg"), emitted, total, width, height);
    }

    /// <summary>
    /// True when the file starts with a JPEG start-of-image marker and ends
    /// with an end-of-image marker, so a partially written frame is rejected.
    /// </summary>
    public static bool LooksLikeCompleteJpeg(string path)
    {
        // FileShare.Delete so the camera software can still delete or
        // replace the file while it is being checked.
        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            if (stream.Length < 4) return false;
            Span<byte> head = stackalloc byte[2];
            if (stream.Read(head) != 2) return false;
            if (head[0] != 0xFF || head[1] != 0xD8) return false;
            stream.Seek(-2, SeekOrigin.End);
            Span<byte> tail = stackalloc byte[2];
            if (stream.Read(tail) != 2) return false;
            return tail[0] == 0xFF && tail[1] == 0xD9;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryReadJpegSize(string path, out int width, out int height)
    {
        // Same sharing rule as LooksLikeCompleteJpeg above.
        width = height = 0;
        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new BinaryReader(stream);
            if (reader.ReadByte() != 0xFF || reader.ReadByte() != 0xD8)
                return false;
            while (stream.Position < stream.Length - 1)
            {
                if (reader.ReadByte() != 0xFF)
                    continue;
                byte marker;
                do { marker = reader.ReadByte(); } while (marker == 0xFF);
                if (marker == 0xD8 || marker == 0xD9)
                    continue;
                if (marker >= 0xD0 && marker <= 0xD7)
                    continue;
                int length = (reader.ReadByte() << 8) | reader.ReadByte();
                if (length < 2) return false;
                bool startOfFrame = marker >= 0xC0 && marker <= 0xCF
                    && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (startOfFrame)
                {
                    reader.ReadByte(); // sample precision
                    height = (reader.ReadByte() << 8) | reader.ReadByte();
                    width = (reader.ReadByte() << 8) | reader.ReadByte();
                    return width > 0 && height > 0;
                }
                stream.Seek(length - 2, SeekOrigin.Current);
            }
        }
        catch
        { }
        return false;
    }
}
