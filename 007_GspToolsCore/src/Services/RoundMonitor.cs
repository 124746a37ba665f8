/*
 * Runs a background loop that calls the reader's PollAsync immediately and then on every tick (3
 * seconds by default), raising PollCompleted with each result. One cancellation source and one
 * loop task are shared by start, stop and disposal.
 */
using GspTools.Core.Models.Round;

namespace GspTools.Core.Services;

/// <summary>
/// Monitors GSPro for round state changes by polling the database.
/// </summary>
public class RoundMonitor : IRoundMonitor, IAsyncDisposable
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(3);

    private readonly IRoundReader _reader;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;

    public event EventHandler<PollResult>? PollCompleted;

    public bool IsRunning => _loopTask is { IsCompleted: false };

    public RoundMonitor(IRoundReader reader)
    {
        _reader = reader;
    }

    public Task StartAsync(TimeSpan? interval = null, CancellationToken ct = default)
    {
        // Starting again while the loop runs is a no-op. After Stop, though, a loop still winding
        // down counts as running with a cancelled source, so a second loop starts beside it.
        if (IsRunning && _cts is { IsCancellationRequested: false })
            return Task.CompletedTask;

        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var effectiveInterval = interval ?? DefaultInterval;

        // The loop runs on the thread pool, so PollCompleted handlers run there too.
        _loopTask = Task.Run(() => PollLoopAsync(effectiveInterval, _cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    public void Stop()
    {
        // Only requests cancellation and does not wait for the loop; DisposeAsync waits.
        _cts?.Cancel();
    }

    public async ValueTask DisposeAsync()
    {
        Stop();
        if (_loopTask is not null)
        {
            // The loop can end with a cancellation exception, which is expected during disposal.
            try { await _loopTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _cts?.Dispose();
    }

    private async Task PollLoopAsync(TimeSpan interval, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(interval);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await _reader.PollAsync(ct);
                // Exceptions thrown by handlers are also swallowed by the general catch below.
                PollCompleted?.Invoke(this, result);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // Ignore poll errors (DB locked, missing, etc.)
            }

            // Cancellation while waiting throws from here, outside the try, which ends the loop
            // task as cancelled.
            await timer.WaitForNextTickAsync(ct);
        }
    }
}
