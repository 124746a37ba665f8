/*
 * Projector control keyed by action strings. SupportsAction tests a key, ExecuteActionAsync runs
 * it, and the power and info queries are async and cancellable.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelmeTor.Services.Projector;

public interface IProjectorDriver
{
    bool SupportsAction(string actionKey);

    Task ExecuteActionAsync(string actionKey, CancellationToken ct = default);

    Task<ProjectorPowerResult> QueryPowerAsync(CancellationToken ct = default);

    Task<Dictionary<string, string>> QueryInfoAsync(bool poweredOn, CancellationToken ct = default);
}
