using System.IO.Compression;

namespace CourseTools.Pipeline.IO;

/// <summary>
/// Shared gzip helpers — the viewer ships big course geometry as base64'd gzip.
/// Format is the same the browser's DecompressionStream("gzip") expects (RFC 1952).
/// </summary>
internal static class GzipHelper
{
    public static byte[] Compress(byte[] data)
    {
        using var ms = new MemoryStream(capacity: data.Length / 4);
        using (var gz = new GZipStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            gz.Write(data, 0, data.Length);

        return ms.ToArray();
    }
}
