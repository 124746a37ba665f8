using GspTools.Core.Models.Round;

namespace GspTools.Core.Services;

/// <summary>
/// Periodic poller of GSPro state. Fires events when we detect:
///   - A new shot appeared (currentShotNumber increased)
///   - Hole advanced
///   - Round finished (status -> "complete")
///   - Snapshot updated
/// </summary>
public interface IRoundMonitor : IAsyncDisposable
{
    /// <summary>Start polling with interval. If already running, does nothing.</summary>
    Task StartAsync(TimeSpan? interval = null, CancellationToken ct = default);

    /// <summary>Stop polling. Also stops background tasks.</summary>
    void Stop();

    /// <summary>True if polling is currently running.</summary>
    bool IsRunning { get; }

    /// <summary>Raised after each successful poll iteration.</summary>
    event EventHandler<PollResult> PollCompleted;
}
