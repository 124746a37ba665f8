namespace GspTools.Core.Configuration;

// Open GSPro's own settings file while the game may be rewriting it: read access that
// shares read, write and delete with whoever else holds the file.
public static class SharedFile
{
    private const FileShare Share = FileShare.Read | FileShare.Write | FileShare.Delete;

    public static FileStream OpenRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, Share);

    public static string ReadAllText(string path)
    {
        using FileStream stream = OpenRead(path);
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    public static async global::System.Threading.Tasks.Task<string> ReadAllTextAsync(
        string path, global::System.Threading.CancellationToken ct = default)
    {
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, Share, 4096, true);
        using StreamReader reader = new(stream);
        return await reader.ReadToEndAsync(ct);
    }
}
