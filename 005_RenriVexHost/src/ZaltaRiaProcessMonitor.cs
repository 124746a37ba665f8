using System;
using System.Threading;
using System.Threading.Tasks;

namespace RenriVex.Host;

/// <summary>
/// Polls <see cref="IXGolfProcessDetector.IsRunning"/> on an interval and
/// raises Started/Stopped on edges (max one event per tick — no spam from
/// repeated observation). Pure observation. No task is spawned until
/// <see cref="StartAsync"/> is called.
/// </summary>
public sealed class ZaltaRiaProcessMonitor : IAsyncDisposable
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(2);
    private readonly IXGolfProcessDetector _detector;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private int _isRunning; // Interlocked-managed 0/1 flag

    public ZaltaRiaProcessMonitor(IXGolfProcessDetector? detector = null)
    {
        _detector = detector ?? new ZaltaRiaProcessDetector();
    }

    /// <summary>True while the last observed tick saw ZaltaRia.exe running.</summary>
    public bool IsRunning => Volatile.Read(ref _isRunning) != 0;

    /// <summary>The process was not running and an observed tick now sees it.</summary>
    public event EventHandler? Started;

    /// <summary>The process was running and an observed tick no longer sees it.</summary>
    public event EventHandler? Stopped;

    /// <summary>
    /// Begins observing on <paramref name="interval"/> (default 2s) until the
    /// given token is cancelled. Calling twice is a no-op.
    /// </summary>
    public Task StartAsync(
        TimeSpan? interval = null,
        CancellationToken ct = default)
    {
        if (_loop is not null)
            return Task.CompletedTask;

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Volatile.Write(ref _isRunning, _detector.IsRunning() ? 1 : 0);
        _loop = Task.Run(
            () => PollAsync(interval ?? DefaultInterval, _cts.Token),
            CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>Cancels the observation loop, raising no further events.</summary>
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

    private async Task PollAsync(TimeSpan interval, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(interval);
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            bool running = _detector.IsRunning();
            // Atomic swap latches Started/Stopped to exact edges.
            int prev = Interlocked.Exchange(ref _isRunning, running ? 1 : 0);
            if (running && prev == 0)
                Started?.Invoke(this, EventArgs.Empty);
            else if (!running && prev == 1)
                Stopped?.Invoke(this, EventArgs.Empty);
        }
    }
}
