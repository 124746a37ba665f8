using GspTools.Host;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// Detects shot rows in <c>currentRound.dat</c> that this client never claimed for upload. Rows
/// that stay unclaimed past <see cref="ConfirmAfter"/>, or that vanish from the file while still
/// unclaimed, are reported as one outbox event and logged.
///
/// Driven by the heartbeat, but the scan itself runs on a ThreadPool thread, at most every
/// <see cref="ScanInterval"/> or right after a requested scan, and never two at once.
/// </summary>
public sealed class ShotRowWatcher
{
    /// <summary>Time between scheduled scans, measured on the UTC wall clock.</summary>
    public static readonly TimeSpan ScanInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// How long a row must stay unclaimed before it counts. 60 min rides out a lagging poll
    /// cursor, never half a session.
    /// </summary>
    public static readonly TimeSpan ConfirmAfter = TimeSpan.FromMinutes(60);

    public const string EventName = "shots.rows_unclaimed";

    /// <summary>Sample of shot ids carried in the event context, not a page.</summary>
    public const int MaxShotIdsInContext = 20;

    private readonly IRoundSession _session;
    private readonly Func<string?> _liveRoundId;
    private readonly Func<(bool isActive, string? sourceRoundId)> _practiceState;

    /// Shot id → watched row, spanning ticks. Held only under <see cref="_suspects"/>.
    private readonly Dictionary<string, SuspectRow> _suspects = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _scan = new(1, 1);
    private DateTime _nextScanUtc;
    private volatile bool _scanRequested;

    public ShotRowWatcher(
        IRoundSession session,
        Func<string?> liveRoundId,
        Func<(bool isActive, string? sourceRoundId)> practiceState)
    {
        _session = session;
        _liveRoundId = liveRoundId;
        _practiceState = practiceState;
        _nextScanUtc = DateTime.UtcNow + ScanInterval;
    }

    /// <summary>
    /// Heartbeat. Cheap unless a scan is due: a due scan runs on a ThreadPool thread so the tick
    /// never waits on the shot read. A claim between now and the scan is caught by the worker's
    /// own registry check, so nothing extra is captured here.
    /// </summary>
    public void OnTick()
    {
        // Recording stood down: no scan, and the scan timer is not advanced either.
        if (RecordingStandDown.Held) return;

        var now = DateTime.UtcNow;
        var requested = _scanRequested;
        if (now < _nextScanUtc && !requested) return;
        // A scan still running: keep the request and timer so the next tick tries again.
        if (_scan.CurrentCount == 0) return;
        _scanRequested = false;
        _nextScanUtc = now + ScanInterval;
        _ = Task.Run(() => ScanAsync(requested ? "session_end" : "schedule"));
    }

    /// <summary>
    /// Session ended: scan on the next tick rather than waiting out the timer.
    /// </summary>
    public void RequestScan() => _scanRequested = true;

    public int SuspectCount { get { lock (_suspects) return _suspects.Count; } }

    private async Task ScanAsync(string trigger)
    {
        if (!await _scan.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            var snapshot = await _session.GetForwardableShotsAsync(
                true, true, false, CancellationToken.None).ConfigureAwait(false);
            var rows = new List<WatchedRow>(snapshot.Count);
            foreach (var s in snapshot) rows.Add(new WatchedRow(s.ShotId, s.RoundId));
            UnclaimedReport? unclaimed;
            int pending;
            lock (_suspects)
            {
                unclaimed = ShotRowWatchRules.Evaluate(
                    rows, ShotClaimRegistry.IsClaimed, _suspects, DateTime.UtcNow, ConfirmAfter);
                pending = _suspects.Count;
            }
            if (unclaimed is null)
            {
                App.Log("ShotWatch", $"scan ({trigger}): {rows.Count} row(s) in currentRound.dat, {pending} unclaimed suspect(s) pending, nothing to report");
                return;
            }
            var all = new List<WatchedRow>(unclaimed.Present.Count + unclaimed.Vanished.Count);
            all.AddRange(unclaimed.Present);
            all.AddRange(unclaimed.Vanished);
            var perRound = new Dictionary<string, object?>();
            foreach (var grp in all.GroupBy(r => r.RoundId).OrderBy(g => g.Key))
                perRound[grp.Key.ToString()] = grp.Count();
            var (practice, practiceSource) = _practiceState();
            var liveRound = _liveRoundId();
            BayEventOutbox.Emit(EventName, null, null, null, null, null,
                new Dictionary<string, object?>
                {
                    ["present"] = unclaimed.Present.Count,
                    ["vanished"] = unclaimed.Vanished.Count,
                    ["round_ids"] = perRound,
                    ["shot_ids"] = all.Take(MaxShotIdsInContext).Select(r => r.ShotId).ToList(),
                    ["live_round_id"] = liveRound,
                    ["practice_active"] = practice,
                    ["practice_source_round_id"] = practiceSource,
                    ["first_seen_at"] = WireTime.Iso(unclaimed.OldestFirstSeenUtc),
                    ["confirm_after_s"] = (int)ConfirmAfter.TotalSeconds,
                    ["trigger"] = trigger,
                });
            App.Log("ShotWatch", $"UNCLAIMED ROWS ({trigger}): " +
                $"{unclaimed.Present.Count} still in currentRound.dat, {unclaimed.Vanished.Count} gone from it, " +
                $"round ids [{string.Join(", ", perRound.Select(kv => $"{kv.Key}x{kv.Value}"))}]; " +
                $"live round {liveRound ?? "none"}, practice {(practice ? practiceSource ?? "active" : "none")}; " +
                $"sample {string.Join(",", all.Take(5).Select(r => r.ShotId))}");
        }
        catch (Exception ex) { App.Log("ShotWatch", $"scan ({trigger}) failed: {ex.Message}"); }
        finally { _scan.Release(); }
    }
}
