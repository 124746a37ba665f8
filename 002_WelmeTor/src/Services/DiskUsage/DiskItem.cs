namespace WelmeTor.Services.DiskUsage;

/// <summary>One selectable entry directly under a target's root: a file, or a folder
/// taken whole. <paramref name="LastWriteUtc"/> is the newest write inside it.</summary>
public sealed record DiskItem(string Path, bool IsDirectory, long Bytes, int Files, DateTime LastWriteUtc);
