/*
 * Plain mutable classes hold the persisted vendor update state: a root with a schema number and
 * one record per product token. Each product record holds its current state string and optional
 * sub-records: the remote answer, the staged files, the apply in flight, the last success, the
 * last failure and the attempt count for one target version. A null sub-record means there is
 * none. The available and staged records convert to and from the engine's value types, and every
 * dictionary they copy uses ordinal keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeTor.UpdateService.Vendor;

/// <summary>
/// <c>vendor-update-state.json</c>: the service owns the durable
/// attempts counter, the terminal apply record, and the per-product record of
/// the declared remote answer.
/// </summary>
internal sealed class VendorStateFile
{
    /// <summary>
    /// A fresh file starts at 1, and a loaded JSON file that carries no schema value keeps this
    /// default.
    /// </summary>
    public int Schema { get; set; } = 1;

    /// <summary>Keyed by the session-protocol product token.</summary>
    public Dictionary<string, VendorProductState> Products { get; set; }
        = new(StringComparer.Ordinal);
}

/// <summary>One product's state record.</summary>
internal sealed class VendorProductState
{
    /// <summary>
    /// A product seen for the first time starts idle, which the engine does not count as busy, so
    /// any verb may start work on it.
    /// </summary>
    public string State { get; set; } = VendorStates.Idle;

    public DateTime? CheckedAt { get; set; }

    public VendorAvailableRecord? Available { get; set; }

    public VendorStagedRecord? Staged { get; set; }

    public VendorApplyRecord? Apply { get; set; }

    public VendorAppliedRecord? LastApplied { get; set; }

    public VendorFailureRecord? LastFailure { get; set; }

    public VendorAttemptsRecord? Attempts { get; set; }
}

internal sealed class VendorAvailableRecord
{
    public string Version { get; set; } = "";

    public Dictionary<string, string> Files { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Release manifest SHA-256.</summary>
    public string? Release { get; set; }

    /// <summary>Payload component digests.</summary>
    public Dictionary<string, string>? Components { get; set; }

    /// <summary>Resolved release folder, display-only.</summary>
    public string? Folder { get; set; }

    /// <summary>
    /// The record's own dictionaries go to the constructor unchanged, and no copy is made here.
    /// </summary>
    public VendorAvailable ToAvailable()
        => new(Version, Files, Release, Components, Folder);

    /// <summary>
    /// Files and Components are copied into new ordinal dictionaries, so the stored record does not
    /// share the caller's dictionaries. A null Components stays null.
    /// </summary>
    public static VendorAvailableRecord From(VendorAvailable a) => new()
    {
        Version = a.Version,
        Files = new Dictionary<string, string>(a.Files, StringComparer.Ordinal),
        Release = a.Release,
        Components = a.Components is null
            ? null
            : new Dictionary<string, string>(a.Components, StringComparer.Ordinal),
        Folder = a.Folder,
    };
}

internal sealed class VendorStagedRecord
{
    public string Version { get; set; } = "";

    public List<VendorStagedFileRecord> Files { get; set; } = new();

    public DateTime VerifiedAt { get; set; }

    /// <summary>
    /// Rebuilds the engine's file values in list order. The constructor takes Length before Sha256,
    /// which differs from the field order in the record.
    /// </summary>
    public IReadOnlyList<VendorStagedFile> ToFiles() =>
        Files.Select(f => new VendorStagedFile(f.Name, f.Path, f.Length, f.Sha256)).ToList();
}

internal sealed class VendorStagedFileRecord
{
    public string Name { get; set; } = "";

    public string Path { get; set; } = "";

    public string Sha256 { get; set; } = "";

    public long Length { get; set; }
}

internal sealed class VendorApplyRecord
{
    public string Version { get; set; } = "";       // TARGET release

    public string? FromVersion { get; set; }        // the ORIGINAL version

    /// <summary>
    /// Stays null until the engine's apply callback reports a process id and saves it.
    /// </summary>
    public int? Pid { get; set; }

    public DateTime StartedAt { get; set; }

    public string? Log { get; set; }
}

internal sealed class VendorAppliedRecord
{
    public string Version { get; set; } = "";

    public string? FromVersion { get; set; }

    public DateTime At { get; set; }

    public Dictionary<string, string>? Components { get; set; }

    public string? Folder { get; set; }
}

internal sealed class VendorFailureRecord
{
    public DateTime At { get; set; }

    public string Stage { get; set; } = "";  // check | stage | verify | apply | relaunch

    public string Kind { get; set; } = "";

    public string Message { get; set; } = "";
}

internal sealed class VendorAttemptsRecord
{
    public string Version { get; set; } = "";  // attempts are per target version

    /// <summary>
    /// The engine sets this to 1 for a new target version and adds 1 when the same version is
    /// applied again. It is cleared when an apply lands.
    /// </summary>
    public int Count { get; set; }
}
