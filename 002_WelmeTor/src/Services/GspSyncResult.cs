namespace WelmeTor.Services;

/// <summary>What one roster/settings sync into GSPro did: its outcome, the players added and
/// removed, and a message for the log or the staff screen.</summary>
public sealed record GspSyncResult(SyncResultKind Kind, int Added, int Removed, string? Message);
