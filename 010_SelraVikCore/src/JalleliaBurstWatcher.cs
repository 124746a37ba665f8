/*
 * Polls a camera image root every 100 ms on a long-running task and copies its CURRENT_0 and
 * CURRENT buffers into a per-burst stage directory whenever a combined last-write marker changes.
 * A stage is finalized once it holds parseable imageinfo.xml and shotinfo.json with a new Guid,
 * and the BurstStaged event then receives it. A stage with no copied files for more than six
 * seconds is deleted. Start begins polling, and DisposeAsync cancels and awaits the loop and then
 * deletes any unfinished stage.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SelraVik.Core;

public sealed class JalleliaBurstWatcher : IAsyncDisposable
{
    private const string LogSource = "Jallelia";
    private static readonly TimeSpan PollInterval    = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan StageAbandonAfter = TimeSpan.FromSeconds(6);
    private readonly string _scamImgRoot;
    private readonly string _stageRoot;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Injected clock used for idle timing and for the burst's received time.
    /// </summary>
    private readonly Func<DateTime> _nowUtc;
    private Task? _loop;

    private string? _activeStageDir;
    private DateTime _activeStageLastActivityUtc;

    /// <summary>
    /// A stage whose metadata repeats the previous burst's Guid is never finalized and eventually
    /// ages out as abandoned.
    /// </summary>
    private string? _lastSeenGuid;
    /// <summary>
    /// Starts at 0, and a 0 reading is never stored, so the first valid marker always triggers a
    /// sync.
    /// </summary>
    private long _lastMarker;

    public event Action<JalleliaStagedBurst>? BurstStaged;

    public JalleliaBurstWatcher(string scamImgRoot, string stageRoot, Func<DateTime> nowUtc)
    {
        _scamImgRoot = scamImgRoot;
        _stageRoot = stageRoot;
        _nowUtc = nowUtc;
    }

    public void Start()
    {
        if (_loop is not null) return;
        // Unwrap makes _loop the async loop's own task rather than an outer task that completes at
        // the first await, so DisposeAsync really waits for polling to stop.
        _loop = Task.Factory.StartNew(() => PollLoopAsync(_cts.Token),
            _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        JalleliaLog.Info(LogSource, "watching " + _scamImgRoot);
        using var timer = new PeriodicTimer(PollInterval);
        while (await SafeWaitAsync(timer, ct))
        {
            // A failing tick is logged and polling continues on the next interval.
            try { Tick(); }
            catch (Exception ex) { JalleliaLog.Error(LogSource, "poll tick failed: " + ex.Message); }
        }
    }

    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        // Cancellation ends the while loop by returning false instead of throwing.
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    private void Tick()
    {
        var marker = ReadMarker();
        // A marker of 0 means ReadMarker failed, so that tick copies nothing.
        if (marker != _lastMarker && marker != 0)
        {
            _lastMarker = marker;
            EnsureActiveStage();
            // Activity is refreshed only when files were actually copied, so idle time counts from
            // the last real copy.
            var moved = JalleliaFrameSequence.SyncInto(Path.Combine(_scamImgRoot, "CURRENT_0"), _activeStageDir!)
                      + JalleliaFrameSequence.SyncInto(Path.Combine(_scamImgRoot, "CURRENT"), _activeStageDir!);
            if (moved > 0)
                _activeStageLastActivityUtc = _nowUtc();
        }

        if (_activeStageDir is null) return;

        // This runs on every tick, including ticks with no marker change, so metadata that is
        // already staged is finalized without waiting for another change.
        if (TryFinalize()) return;

        // Example: if the last copy was at 10:00:00.0, the stage survives at 10:00:06.0 (not
        // greater than 6 s) and is deleted at 10:00:06.1.
        if (_nowUtc() - _activeStageLastActivityUtc > StageAbandonAfter)
        {
            JalleliaLog.Info(LogSource, "abandoning a stage that went idle without producing new metadata");
            TryDeleteDirectory(_activeStageDir);
            _activeStageDir = null;
        }
    }

    private long ReadMarker()
    {
        try
        {
            var root = Directory.GetLastWriteTimeUtc(_scamImgRoot).Ticks;
            var c0 = SafeDirTicks(Path.Combine(_scamImgRoot, "CURRENT_0"));
            var c1 = SafeDirTicks(Path.Combine(_scamImgRoot, "CURRENT"));
            // Timestamps are XORed with distinct multipliers, so a change in any one directory
            // normally changes the result. A missing subdirectory contributes 0.
            return root ^ (c0 * 31L) ^ (c1 * 1021L);
        }
        catch { return 0; }
    }

    private static long SafeDirTicks(string path)
    {
        try { return Directory.Exists(path) ? Directory.GetLastWriteTimeUtc(path).Ticks : 0; }
        catch { return 0; }
    }

    private void EnsureActiveStage()
    {
        if (_activeStageDir is not null) return;
        // The "N" format gives 32 hex digits, so [..22] keeps "burst-" plus 16 of them.
        _activeStageDir = Path.Combine(_stageRoot, $"burst-{Guid.NewGuid():N}"[..22]);
        _activeStageLastActivityUtc = _nowUtc();
        Directory.CreateDirectory(_activeStageDir);
    }

    private bool TryFinalize()
    {
        var stage = _activeStageDir!;
        var imageInfoPath = Path.Combine(stage, "imageinfo.xml");
        var shotInfoPath  = Path.Combine(stage, "shotinfo.json");
        // Until both files exist, the stage keeps collecting frames.
        if (!File.Exists(imageInfoPath) || !File.Exists(shotInfoPath))
            return false;

        JalleliaImageInfo? imageInfo;
        JalleliaShotInfo? shotInfo;
        try
        {
            imageInfo = JalleliaMetadata.ParseImageInfo(File.ReadAllText(imageInfoPath));
            shotInfo  = JalleliaMetadata.ParseShotInfo(File.ReadAllText(shotInfoPath));
        }
        catch
        {
            // An unreadable or unparseable file counts as not ready and is retried on a later
            // tick.
            return false;
        }

        if (imageInfo is null || shotInfo is null)
            return false;

        if (imageInfo.Guid == _lastSeenGuid)
            return false;

        // The stage is detached before the event fires, so the handler owns the directory. The
        // watcher no longer syncs into it or deletes it, and the next change starts a fresh stage.
        var finishedStage = _activeStageDir!;
        _lastSeenGuid = imageInfo.Guid;
        _activeStageDir = null;

        var machineUtc = _nowUtc();
        // A positive value means the sensor clock is ahead of the machine, logged for example as
        // +1.5s.
        var clockSkew = imageInfo.InstantUtc - machineUtc;
        JalleliaLog.Info(LogSource,
            $"[{imageInfo.Guid[..8]}] staged {Directory.GetFiles(finishedStage).Length} files, " +
            $"captured {imageInfo.InstantUtc:HH:mm:ss.fff}Z (sensor clock {clockSkew.TotalSeconds:+0.0;-0.0}s vs machine), " +
            $"cameras {imageInfo.CameraOrder}, " +
            $"impact={(shotInfo.BallImpactValid ? "declared" : "absent")}");

        try
        {
            // A throwing handler is only logged, and the burst still counts as finalized.
            BurstStaged?.Invoke(new JalleliaStagedBurst(
                imageInfo.Guid, imageInfo.InstantUtc, machineUtc,
                finishedStage, imageInfo, shotInfo));
        }
        catch (Exception ex)
        {
            JalleliaLog.Error(LogSource, $"[{imageInfo.Guid[..8]}] burst handler threw: {ex.Message}");
        }
        return true;
    }

    public static void TryDeleteDirectory(string? dir)
    {
        if (string.IsNullOrEmpty(dir)) return;
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch { /* retention is a best-effort cleanup */ }
    }

    public async ValueTask DisposeAsync()
    {
        try { await _cts.CancelAsync().ConfigureAwait(false); } catch { }
        if (_loop is not null)
        {
            try { await _loop.ConfigureAwait(false); } catch { }
        }
        // Only an unfinished stage is removed here, because finished stages belong to the event
        // handlers.
        TryDeleteDirectory(_activeStageDir);
        _cts.Dispose();
    }
}
