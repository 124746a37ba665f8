using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenriVex.Core.Configuration;
using RenriVex.Core.Models.Round;
using RenriVex.Core.Services;
using RenriVex.Core.Wire;

namespace RenriVex.Host;

/// <summary>
/// Follows the live ZaltaRia round: each tick runs <see cref="SessionDiscovery"/>,
/// polls the chosen session with a <see cref="SessionFileMonitor"/> and turns
/// successive snapshots into events with <see cref="RoundEventDetector"/>.
/// Leaving a round raises RoundCompleted with its end reason, then
/// SnapshotChanged(null). Pure observation, never writes.
/// </summary>
public sealed class ZaltaRiaRoundSession : IAsyncDisposable
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(1);
    private readonly SessionDiscovery _discovery;
    private readonly object _pollLock = new();
    private SessionFileMonitor? _monitor;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private volatile bool _baseline;

    /// <param name="discovery">Finds the live session; by default the process table
    /// and Player.log of <paramref name="paths"/>.</param>
    public ZaltaRiaRoundSession(ZaltaRiaPaths? paths = null, SessionDiscovery? discovery = null)
    {
        Paths = paths ?? ZaltaRiaPaths.ForCurrentUser();
        _discovery = discovery ?? new SessionDiscovery(Paths);
    }

    public ZaltaRiaPaths Paths { get; }

    /// <summary>The last tick's discovery, with the Player.log state.</summary>
    public DiscoveryResult? LastDiscovery { get; private set; }

    /// <summary>The live round's latest snapshot; null while no round is followed.</summary>
    public ZaltaRiaRoundSnapshot? Snapshot { get; private set; }

    public bool IsRunning => _loop is { IsCompleted: false };

    public event EventHandler<ZaltaRiaRoundSnapshot?>? SnapshotChanged;
    public event EventHandler<ZaltaRiaRoundEventArgs>? EventOccurred;

    /// <summary>Polls on <paramref name="interval"/> until stopped. Calling it
    /// while running is a no-op. A start takes the files as they then are: what
    /// changed while stopped raises no events.</summary>
    public Task StartAsync(TimeSpan? interval = null, CancellationToken ct = default)
    {
        if (IsRunning && _cts is { IsCancellationRequested: false })
            return Task.CompletedTask;

        _baseline = true;
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        CancellationToken token = _cts.Token;
        _loop = Task.Run(() => LoopAsync(interval ?? DefaultInterval, token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public void Stop()
    {
        _cts?.Cancel();
    }

    public async ValueTask DisposeAsync()
    {
        Stop();
        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // expected on Stop
            }
        }

        _cts?.Dispose();
    }

    /// <summary>One tick: discover the live session, poll it and raise what changed.</summary>
    public void PollOnce()
    {
        lock (_pollLock)
        {
            DiscoveryResult discovery = _discovery.Discover();
            LastDiscovery = discovery;

            if (_monitor is not null && discovery.Live?.Path != _monitor.SessionDirectory)
                EndRound();
            if (discovery.Live is null)
                return;

            if (_monitor is null)
            {
                _monitor = new SessionFileMonitor(discovery.Live.Path);
                Raise(new ZaltaRiaRoundEventArgs { Type = ZaltaRiaRoundEventType.OpenNewRound });
            }

            SessionPoll poll = _monitor.PollOnce();
            bool baseline = _baseline;
            if (poll.Error is null)
                _baseline = false;
            if (!poll.Changed || poll.Snapshot is not { } current)
                return;

            ZaltaRiaRoundSnapshot? previous = Snapshot;
            Snapshot = current;
            if (RoundEventDetector.HasChanged(previous, current))
                SnapshotChanged?.Invoke(this, current);
            if (previous is null)
                Raise(new ZaltaRiaRoundEventArgs { Type = ZaltaRiaRoundEventType.NewRoundStarted, Snapshot = current });

            foreach (ZaltaRiaRoundEventArgs e in RoundEventDetector.DetectChanges(baseline ? null : previous, current))
            {
                Raise(e);
                if (e.Type == ZaltaRiaRoundEventType.ShotTaken)
                    Raise(new ZaltaRiaRoundEventArgs
                    {
                        Type = ZaltaRiaRoundEventType.ShotRecorded,
                        Snapshot = current,
                        Shot = e.Shot,
                        Hole = e.Hole,
                        PlayerId = e.PlayerId
                    });
            }
        }
    }

    /// <summary>How a round that is no longer live ended, judged from its last snapshot.</summary>
    public static RoundEndReason EndReasonOf(ZaltaRiaRoundSnapshot? last)
    {
        if (last is null || last.IsDrivingRange)
            return RoundEndReason.Left;

        IReadOnlyList<int> playable = last.PlayableHoles.Count > 0
            ? last.PlayableHoles
            : last.Holes.Select(h => h.Number).ToList();
        if (playable.Count == 0)
            return RoundEndReason.Left;

        if (last.Players.Count > 0 && last.Players.All(p => playable.All(n =>
                p.Holes.Any(h => h.HoleNumber == n && h.HoledOut))))
            return RoundEndReason.AllPlayersFinished;

        if (playable.All(n => last.Holes.Any(h => h.Number == n && (h.Finished || h.Skipped))))
            return RoundEndReason.EndOfRound;

        return RoundEndReason.Left;
    }

    private void EndRound()
    {
        ZaltaRiaRoundSnapshot? last = Snapshot;
        _monitor = null;
        Snapshot = null;
        Raise(new ZaltaRiaRoundEventArgs
        {
            Type = ZaltaRiaRoundEventType.RoundCompleted,
            Snapshot = last,
            EndReason = EndReasonOf(last)
        });
        SnapshotChanged?.Invoke(this, null);
    }

    private void Raise(ZaltaRiaRoundEventArgs e) => EventOccurred?.Invoke(this, e);

    private async Task LoopAsync(TimeSpan interval, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(interval);
        do
        {
            try
            {
                PollOnce();
            }
            catch (Exception ex) when (ex is IOException or XgaFormatException
                                           or UnauthorizedAccessException)
            {
                // A file caught mid-write; the next tick reads it again.
            }
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }
}
