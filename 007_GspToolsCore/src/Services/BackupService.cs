namespace GspTools.Core.Services;

/// <summary>
/// Manages file backups with optional N-generation rolling support.
/// Backups are stored alongside the original file with .bak, .bak.1, .bak.2, etc. suffixes.
/// </summary>
public class BackupService : IBackupService
{
    /// <summary>
    /// Default number of backup generations to keep.
    /// </summary>
    public const int DefaultGenerations = 3;

    private readonly int _generations;

    public BackupService(int generations = DefaultGenerations)
    {
        _generations = Math.Max(1, generations);
    }

    /// <inheritdoc />
    public string GetBackupPath(string path)
    {
        return path + ".bak";
    }

    /// <summary>
    /// Create a backup of the file at <paramref name="path"/>.
    /// Rolls existing backups: .bak → .bak.1 → .bak.2 → deleted (oldest).
    /// Returns the backup file path.
    /// </summary>
    public string CreateBackup(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Cannot backup: file not found.", path);

        var backupPath = GetBackupPath(path);

        // Roll existing backups
        if (_generations > 1 && File.Exists(backupPath))
        {
            // Delete oldest (.bak.{_generations-1})
            var oldest = $"{backupPath}.{_generations - 1}";
            if (File.Exists(oldest)) File.Delete(oldest);

            // Shift: .bak.{n} → .bak.{n+1}
            for (int i = _generations - 2; i >= 1; i--)
            {
                var current = $"{backupPath}.{i}";
                if (File.Exists(current))
                    File.Move(current, $"{backupPath}.{i + 1}");
            }

            // .bak → .bak.1
            File.Move(backupPath, backupPath + ".1");
        }

        File.Copy(path, backupPath, overwrite: true);
        return backupPath;
    }

    /// <summary>
    /// Restore a backup over the target file.
    /// </summary>
    public void Restore(string backupPath, string targetPath)
    {
        if (!File.Exists(backupPath))
            throw new FileNotFoundException("Backup file not found.", backupPath);

        File.Copy(backupPath, targetPath, overwrite: true);
    }

    /// <summary>
    /// Check if a backup exists for the given file.
    /// </summary>
    public bool BackupExists(string path) => File.Exists(GetBackupPath(path));
}
