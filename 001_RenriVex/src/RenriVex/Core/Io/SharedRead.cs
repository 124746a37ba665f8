namespace RenriVex.Core.Io;

/// <summary>
/// Reads files the simulator still holds open for writing. Opening with
/// ReadWrite|Delete sharing lets the read proceed beside the simulator's own
/// handle instead of failing with a sharing violation.
/// </summary>
public static class SharedRead
{
    public static byte[] AllBytes(string path) => BytesFrom(path, 0, 1);

    /// <summary>The bytes from <paramref name="offset"/> to the current end of
    /// the file, trying up to <paramref name="attempts"/> times while the file is
    /// briefly locked.</summary>
    public static byte[] BytesFrom(string path, long offset, int attempts)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                long length = Math.Max(0, stream.Length - offset);
                var buffer = new byte[length];
                stream.Seek(offset, SeekOrigin.Begin);
                int read = 0;
                while (read < buffer.Length)
                {
                    int n = stream.Read(buffer, read, buffer.Length - read);
                    if (n == 0) break;
                    read += n;
                }
                return read == buffer.Length ? buffer : buffer[..read];
            }
            catch (IOException) when (attempt < attempts && File.Exists(path))
            {
                Thread.Sleep(50);
            }
        }
    }
}
