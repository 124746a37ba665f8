/*
 * Declares making, locating, checking and restoring backups keyed by a path.
 */
namespace GspTools.Core.Services;

public interface IBackupService
{
    string CreateBackup(string path);
    void Restore(string backupPath, string targetPath);
    bool BackupExists(string path);
    string GetBackupPath(string path);
}
