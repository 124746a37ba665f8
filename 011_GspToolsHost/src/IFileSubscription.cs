/*
 * One callback registered with ISharedFileMonitor.Subscribe; disposing it unsubscribes.
 */
namespace GspTools.Host;

public interface IFileSubscription : IDisposable
{
}
