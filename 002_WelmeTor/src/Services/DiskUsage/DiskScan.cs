using System.Collections.Generic;
using System.IO;

namespace WelmeTor.Services.DiskUsage;

/// <param name="Include">
/// Which entries count toward the size. Null counts everything.
/// </param>
/// <param name="IsItem">
/// Whether an entry is a selectable item in its own right, as opposed to
/// something counted only because it lives inside one. Null means every
/// entry is an item.
/// </param>
/// <param name="Exclude">
/// Directories skipped outright, neither counted nor listed.
/// </param>
/// <param name="Detail">
/// Context this target wants to state alongside its size, because the size
/// alone misstates the situation.
/// </param>
public sealed record DiskTargetSpec(
    string Key, string Root, string? Profile, bool Cleanable,
    System.Func<FileSystemInfo, bool>? Include = null,
    System.Func<FileSystemInfo, bool>? IsItem = null,
    IReadOnlyCollection<string>? Exclude = null,
    System.Func<System.Collections.Generic.Dictionary<string, object>>? Detail = null,
    bool AccessDenied = false);

public sealed record DiskScan(
    DiskTargetSpec Spec,
    string Status,
    string? Error,
    long? Bytes,
    long? Files,
    IReadOnlyList<DiskItem> Items);

public sealed record DiskDeleteOutcome(
    int DeletedItems, int DeletedFiles, int FailedFiles,
    long FreedBytes, bool Interrupted, string? FirstError);
