/*
 * Exposes a bag service and raises BagsChanged. Start and Stop bound the session, while Suppress
 * and Resume pause change notification between them.
 */
using GspTools.Core.Services;

namespace GspTools.Host;

/// <summary>A single bag reader + bag service. Same lifecycle as <see cref="IPlayerSession"/>.</summary>
public interface IBagSession : IDisposable
{
    IBagService BagService { get; }

    event EventHandler? BagsChanged;

    void Start();
    void Stop();
    void Suppress();
    void Resume();
}
