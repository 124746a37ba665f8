/*
 * Polls for the GSPro-side processes and raises Started and Stopped events. StartAsync takes an
 * optional poll interval, and the monitor is disposed asynchronously.
 */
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
