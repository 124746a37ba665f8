/*
 * Scan and Delete work on the same unit, the direct children of a target's root, so a scan's items
 * can be handed straight back for deletion. Delete re-checks each item's place and age, because
 * the disk can change between the two calls. Both use Measure, an iterative walk that does not
 * enter reparse-point folders. Scan passes the spec's filters to it; Delete passes none.
 */
namespace WelmeTor.Services.DiskUsage;

/// <summary>
/// File-system side of a disk target: sizes a tree and lists its items (direct
/// children of the root only), then deletes a selection of those items.
/// </summary>
public static class DiskTreeScanner
{
    /// <summary>
    /// An unreadable subfolder turns the result into Partial, with totals from what was readable.
    /// An exception that escapes the root loop discards everything and gives AccessDenied or Error.
    /// </summary>
    public static DiskScan Scan(DiskTargetSpec spec)
    {
        var items = new List<DiskItem>();
        long bytes = 0, files = 0;
        var denied = false;
        try
        {
            var root = new DirectoryInfo(spec.Root);
            foreach (var entry in root.EnumerateFileSystemInfos())
            {
                if (IsExcluded(spec, entry)) continue;
                // The denied flag is shared across all entries, so one unreadable folder anywhere
                // marks the whole scan partial.
                var (b, f, newest) = Measure(spec, entry, ref denied);
                bytes += b;
                files += f;
                // A null IsItem lists every child that is not excluded. Unlisted children still
                // count toward the totals. A folder with no files falls back to its own write
                // time.
                if (spec.IsItem == null || spec.IsItem(entry))
                    items.Add(new DiskItem(entry.FullName, entry is DirectoryInfo, b, (int)f,
                        newest ?? entry.LastWriteTimeUtc));
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            return new DiskScan(spec, DiskUsageRules.StatusAccessDenied, ex.Message, null, null, []);
        }
        catch (Exception ex)
        {
            return new DiskScan(spec, DiskUsageRules.StatusError, DiskUsageRules.Clip(ex.Message), null, null, []);
        }
        return new DiskScan(spec, denied ? DiskUsageRules.StatusPartial : DiskUsageRules.StatusOk,
            null, bytes, files, items);
    }

    /// <summary>Deletes the selected items. Each is re-checked before it goes: it must
    /// still be a direct child of <paramref name="root"/> and older than <paramref name="floorUtc"/>.</summary>
    public static DiskDeleteOutcome Delete(string root, IReadOnlyList<DiskItem> items, DateTime floorUtc,
        Func<bool> shouldStop)
    {
        int deletedItems = 0, deletedFiles = 0, failedFiles = 0;
        long freed = 0;
        string? firstError = null;
        foreach (var item in items)
        {
            // The stop check runs before each item. An early return reports the counts so far with
            // the stopped flag set.
            if (shouldStop())
                return new DiskDeleteOutcome(deletedItems, deletedFiles, failedFiles, freed, true, firstError);
            // An item that is no longer a direct child of the root is skipped silently and is not
            // counted as a failure.
            if (!DiskUsageRules.IsDirectChild(root, item.Path)) continue;
            var failedBefore = failedFiles;
            if (item.IsDirectory)
            {
                var dir = new DirectoryInfo(item.Path);
                if (!dir.Exists) continue;
                var denied = false;
                // With no spec, a newer file that the target's filters would hide still keeps its
                // folder.
                var (_, _, newest) = Measure(null, dir, ref denied);
                // An item written at or after the floor stays. For example, with the floor 30 days
                // back, a newest file from 29 days ago keeps it.
                if ((newest ?? dir.LastWriteTimeUtc) >= floorUtc) continue;
                // Files go one at a time so freed bytes are tallied. The final recursive delete
                // then removes the folders that are left, and its failure counts as one failed
                // file.
                foreach (var file in SafeFiles(dir))
                    DeleteFile(file, ref deletedFiles, ref failedFiles, ref freed, ref firstError);
                try { dir.Delete(true); }
                catch (Exception ex) { failedFiles++; firstError ??= ex.Message; }
            }
            else
            {
                var file = new FileInfo(item.Path);
                if (!file.Exists || file.LastWriteTimeUtc >= floorUtc) continue;
                DeleteFile(file, ref deletedFiles, ref failedFiles, ref freed, ref firstError);
            }
            // An item counts as deleted only if none of its files failed.
            if (failedFiles == failedBefore) deletedItems++;
        }
        return new DiskDeleteOutcome(deletedItems, deletedFiles, failedFiles, freed, false, firstError);
    }

    private static void DeleteFile(FileInfo file, ref int deleted, ref int failed, ref long freed, ref string? firstError)
    {
        try
        {
            // The length is read before the delete, because it cannot be read afterwards.
            var length = file.Length;
            file.Delete();
            deleted++;
            freed += length;
        }
        catch (Exception ex) { failed++; firstError ??= ex.Message; }
    }

    /// <summary>
    /// Only folders can match. Each exclusion is made absolute and compared without a trailing
    /// separator, ignoring case.
    /// </summary>
    private static bool IsExcluded(DiskTargetSpec? spec, FileSystemInfo entry) =>
        spec?.Exclude != null && entry is DirectoryInfo
        && spec.Exclude.Any(x => string.Equals(Path.GetFullPath(x).TrimEnd(Path.DirectorySeparatorChar),
            entry.FullName.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase));

    /// <summary>Counted bytes, files and newest write under one entry; unreadable
    /// folders set <paramref name="denied"/> and are left out.</summary>
    private static (long Bytes, long Files, DateTime? Newest) Measure(DiskTargetSpec? spec, FileSystemInfo entry, ref bool denied)
    {
        if (entry is FileInfo f)
            return spec?.Include == null || spec.Include(f) ? (f.Length, 1, f.LastWriteTimeUtc) : (0, 0, f.LastWriteTimeUtc);
        long bytes = 0, files = 0;
        DateTime? newest = null;
        var stack = new Stack<DirectoryInfo>();
        stack.Push((DirectoryInfo)entry);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            try
            {
                foreach (var child in dir.EnumerateFileSystemInfos())
                {
                    if (child is DirectoryInfo sub)
                    {
                        if (!IsExcluded(spec, sub) && !sub.Attributes.HasFlag(FileAttributes.ReparsePoint)) stack.Push(sub);
                        continue;
                    }
                    var file = (FileInfo)child;
                    // The newest time covers every file, including ones that Include drops, so the
                    // age check sees all of a folder's contents.
                    if (newest == null || file.LastWriteTimeUtc > newest) newest = file.LastWriteTimeUtc;
                    if (spec?.Include != null && !spec.Include(file)) continue;
                    bytes += file.Length;
                    files++;
                }
            }
            catch (UnauthorizedAccessException) { denied = true; }
            catch (IOException) { denied = true; }
        }
        return (bytes, files, newest);
    }

    private static IEnumerable<FileInfo> SafeFiles(DirectoryInfo dir)
    {
        // ToList forces the enumeration inside the try, so any error yields an empty list.
        try { return dir.EnumerateFiles("*", SearchOption.AllDirectories).ToList(); }
        catch { return []; }
    }
}
