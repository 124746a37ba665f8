/*
 * Four outcomes a cloud sync can report, success among them.
 */
namespace WelmeTor.Services.CloudStorage;

public enum CloudSyncResult
{
    Success,
    Migrated,
    NoCloudSettings,
    VersionTooNew
}
