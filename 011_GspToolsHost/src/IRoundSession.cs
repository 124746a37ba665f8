using GspTools.Core.Models.Round;
using GspTools.Core.Services;

namespace GspTools.Host;

/// <summary>
/// Host-level round lifecycle: owns the detector + analyzer + reader, runs the
/// background poll loop, and publishes snapshot/event notifications. Sits above
/// <see cref="IRoundReader"/> so the API layer uses host abstractions exclusively.
/// </summary>
public interface IRoundSession : IAsyncDisposable
{
    /// <summary>Synchronous snapshot reads. Safe to use independently of <see cref="StartAsync"/>.</summary>
    IRoundReader Reader { get; }

    /// <summary>Custom shot rules. Safe to use independently of <see cref="StartAsync"/>.</summary>
    IRoundMonitor Monitor { get; }

    /// <summary>Round history queries. Safe to use independently of <see cref="StartAsync"/>.</summary>
    IRoundHistoryService History { get; }

    bool IsRunning { get; }

    /// <summary>Raised on every poll where a snapshot was produced.</summary>
    event EventHandler<RoundSnapshot>? SnapshotChanged;

    /// <summary>Raised when the detector reports a boundary event, a custom rule fires, or a round ending is enriched.</summary>
    event EventHandler<RoundSessionEventArgs>? EventOccurred;

    /// <summary>Rules currently registered via <see cref="AddRule"/>.</summary>
    IReadOnlyList<ShotRule> Rules { get; }

    /// <summary>Register a custom rule. If the session is running, the rule activates on the next poll.</summary>
    void AddRule(ShotRule rule);

    /// <summary>Remove a rule by name. Returns false if no rule with that name exists.</summary>
    bool RemoveRule(string name);

    /// <summary>
    /// Open the DB if not already open and begin the background poll loop.
    /// </summary>
    Task StartAsync(TimeSpan? interval = null, CancellationToken ct = default);

    /// <summary>Stop background polling. The session remains open; snapshots are still readable.</summary>
    void Stop();

    /// <summary>
    /// Force-close the current round (if any) and reset to Idle with zero shots. If
    /// <paramref name="dbPath"/> differs from the currently-open path, swaps the live
    /// connection to the new DB — this is how a GSPro session swap is handled. If it matches,
    /// no-op. <paramref name="par3Detection"/> is passed through to the new connection; ignored
    /// when reusing an already-open session.
    /// </summary>
    Task ResetAsync(string? dbPath = null, bool par3Detection = false);

    /// <summary>
    /// The normalized, forwardable shots of the in-progress round.
    /// Only reliable while <see cref="IsRunning"/>.
    /// </summary>
    Task<IReadOnlyList<NormalizedShot>> GetForwardableShotsAsync(
        bool includeMulligans = true, bool includeGimmes = true,
        bool fixFlags = false, CancellationToken ct = default);

    /// <summary>
    /// The shot whose <c>PlayerName</c> is shared within the event's round, or
    /// <c>null</c>.
    /// </summary>
    Task<NormalizedShot?> FindSharedNameShotAsync(RoundSessionEventArgs e) => Task.FromResult<NormalizedShot?>(null);
}
