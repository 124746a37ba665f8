namespace GspTools.Core.Configuration;

/// <summary>
/// A GSPro licence key, the validity flag recorded for it, and when it was last modified.
/// </summary>
public sealed record GsProLicense(
    string? Key,
    bool IsValid,
    DateTime ModifiedAtUtc
);
