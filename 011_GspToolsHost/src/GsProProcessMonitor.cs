/*
 * Polls for the GSPro-side processes and raises Started and Stopped events. StartAsync takes an
 * optional poll interval, and the monitor is disposed asynchronously.
 */
using GspTools.Core.Services;

namespace GspTools.Host;

public enum GsProComponent
{
    Launcher,
    Gspconnect,
    Gspro,
}

public interface IGsProProcessMonitor : IAsyncDisposable
{
    bool IsRunning { get; }
    event EventHandler? Started;
    event EventHandler? Stopped;
    
    Task StartAsync(
        TimeSpan? interval = null,
        CancellationToken ct = default);
    
    void Stop();
}

/// <summary>
/// Polls <see cref="IGsProProcessDetector.IsRunning"/> on an interval and raises Started/Stopped
/// on the edges only. No task runs until <see cref="StartAsync"/> is called.
/// </summary>
public sealed class GsProProcessMonitor : IGsProProcessMonitor
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(2);
    private readonly IGsProProcessDetector _detector;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private int _isRunning;

    public GsProProcessMonitor(IGsProProcessDetector? detector = null)
    {
        _detector = detector ?? new GsProProcessDetector();
    }

    /// <summary>True while the last observed tick saw the simulator running.</summary>
    public bool IsRunning => Volatile.Read(ref _isRunning) != 0;

    public event EventHandler? Started;
    public event EventHandler? Stopped;

    /// <summary>Begins observing until stopped or the token is cancelled; a second call is a no-op.</summary>
    public Task StartAsync(TimeSpan? interval = null, CancellationToken ct = default)
    {
        if (_loop is not null)
            return Task.CompletedTask;

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Volatile.Write(ref _isRunning, _detector.IsRunning() ? 1 : 0);
        _loop = Task.Run(() => PollAsync(interval ?? DefaultInterval, _cts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public void Stop() => _cts?.Cancel();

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
            int prev = Interlocked.Exchange(ref _isRunning, running ? 1 : 0);
            if (running && prev == 0)
                Started?.Invoke(this, EventArgs.Empty);
            else if (!running && prev == 1)
                Stopped?.Invoke(this, EventArgs.Empty);
        }
    }
}
