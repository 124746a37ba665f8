/*
 * Lets several callers subscribe to file paths with callbacks; Suppress and Resume apply to the
 * whole monitor.
 */
namespace GspTools.Host;

public interface ISharedFileMonitor : IDisposable
{
    IFileSubscription Subscribe(string filePath, Action callback);

    void Suppress();
    void Resume();
}
