namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// Most-recent shot IDs this process has durably claimed this process lifetime,
/// living on past the <c>UploadShotStore.PurgeClaimed</c> retention. Only the
/// <c>ShotRowWatcher</c> reads it — a claimed row still sitting in
/// <c>currentRound.dat</c> is normal, never unclaimed. Lock-guarded, FIFO-bounded
/// the same way as <c>RoundPlayerLinker.Remember</c> so a long process life
/// can't grow an unbounded set; best-effort by design (evicted/forgotten entries
/// just mean the corresponding row eventually reports as unclaimed).
/// </summary>
public static class ShotClaimRegistry
{
    public const int MaxClaimedShotIds = 100_000;
    private static readonly object _lock = new();
    private static readonly HashSet<string> _claimed =
        new(StringComparer.Ordinal);
    private static readonly Queue<string> _order = new();

    public static void RecordClaimed(string shotId)
    {
        if (string.IsNullOrEmpty(shotId)) return;
        lock (_lock) AddLocked(shotId);
    }

    public static void RecordClaimed(IEnumerable<string> shotIds)
    {
        lock (_lock)
        {
            foreach (var id in shotIds)
                if (!string.IsNullOrEmpty(id)) AddLocked(id);
        }
    }

    public static bool IsClaimed(string shotId)
    {
        lock (_lock) return _claimed.Contains(shotId);
    }

    public static int Count { get { lock (_lock) return _claimed.Count; } }

    /// Tests only — the registry is process-global.
    public static void ResetForTests()
    {
        lock (_lock) { _claimed.Clear(); _order.Clear(); }
    }

    private static void AddLocked(string id)
    {
        if (!_claimed.Add(id)) return;
        _order.Enqueue(id);
        while (_order.Count > MaxClaimedShotIds) _claimed.Remove(_order.Dequeue());
    }
}
