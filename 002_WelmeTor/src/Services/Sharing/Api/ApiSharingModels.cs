using System.Collections.Generic;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>needsLogin: join/shot uploads DEFER offline (durable retry
/// phase) else they vanish silently at a venue with no signal. The spool owns
/// <see cref="OpeningGameTypeIndex"/> (the device-local opening kind the cloud
/// resume guard needs) so a network drain can never read
/// GameManager.CurrentRoundGameType mid a course switch — the contaminator the
/// v1 drain hit and had to exclude. Orphan fenced by the wire GameType column
/// (the cloud never invents one).</summary>
public sealed record UploadRoundState(
    string SourceRoundId,
    IReadOnlyList<RoundPlayerSlot> Players,
    bool IsPractice,
    bool IsDrivingRange,
    int GameTypeIndex,
    object Snapshot)
{
    public int? OpeningGameTypeIndex { get; init; }
    /// <summary>Only ever true for spools persisted by a pre-latch build: "was
    /// resumed, class pinned by the cloud" — an audit marker, NOT a signal to
    /// skip keeping the class current any more.</summary>
    public bool IsResumed { get; init; }
}

/// <summary>Identity fields travel on EVERY update — the cloud's
/// first-update-creates stub creator reads them. A wire Players field
/// deliberately does NOT exist: the cloud's completed-only players backfill
/// (v4:4828) would permanently latch a partial lineup.</summary>
public sealed record UploadCourse(string Slug, string Name, string? SourceVersion);

/// <summary>One shot_data row. Body carries swingMetrics / clubData /
/// uploaderDeviceId / caddyTip (nulls preserved — JsonNull via the anonymous
/// object).</summary>
public sealed record UploadShotRow(
    string ShotId,
    int GlobalShot,
    Dictionary<string, object?> Body,
    string? ClubDataJson = null,
    int Revision = 0);

/// <summary>One round. Finished reflects the recorder's truth; "won" is a
/// DRAIN, so a late round end / re-finish re-sends through the identical
/// debounced path (the cloud ends the round exactly when a finished round
/// saves).</summary>
public sealed record DetachedRound(UploadRoundState State, bool Finished);
