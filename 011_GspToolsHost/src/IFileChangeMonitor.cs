/*
 * Watches one file path at a time and raises FileChanged. Suppress and Resume pause events without
 * stopping the watch.
 */
namespace GspTools.Host;

public interface IFileChangeMonitor : IDisposable
{
    event EventHandler? FileChanged;

    void Watch(string filePath);
    void Suppress();
    void Resume();
    void Stop();
}
