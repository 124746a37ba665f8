namespace CourseTools.Extract;

/// <summary>Reads course files that the game may hold open.</summary>
internal static class SharedSource
{
    /// <summary>The whole file as text, opened for reading while others read or write it.</summary>
    public static async Task<string> ReadAllTextAsync(string path, CancellationToken ct = default)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, useAsync: true);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync(ct);
    }
}
