using System;
using System.Collections.Generic;
using System.Linq;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// The two questions the bay health display answers: which simulator is actually in play and is everything feeding it running.
///
/// The simulator is the one that scored recently, otherwise the only one running, otherwise the configured one when several are running. Its feeders are every product that feeds it, directly or through another product.
/// </summary>
public static class BayActivityRule
{
    /// <summary>How long after a shot that simulator is named as the one in play.</summary>
    public static readonly TimeSpan ShotWindow = TimeSpan.FromMinutes(15);

    /// <summary>The simulator that scored most recently decides play ahead of process state.</summary>
    public const string BasisShot = "shot";

    public const string BasisProcess = "process";
    public const string BasisConfigured = "configured";

    public const string FeedersOk = "ok";
    public const string FeedersDown = "down";
    public const string FeedersNone = "none";
    public const string FeedersUnknown = "unknown";

    /// <param name="products">The simulators and their feeds.</param>
    /// <param name="lastShot">The newest scored shot, or null.</param>
    /// <param name="nowUtc">Now, in UTC.</param>
    /// <param name="window">How recent the shot has to be to name a simulator. Defaults to <see cref="ShotWindow"/>.</param>
    /// <param name="configured">The simulator the computer is set up to run, used when two are running and nothing has scored yet.</param>
    public static BayActivity Evaluate(IReadOnlyList<BayActivityInput> products, LastShot? lastShot, DateTime nowUtc, TimeSpan? window = null, string? configured = null)
    {
        var within = window ?? ShotWindow;
        var running = products.Where(p => p.Kind == "simulator" && p.Running).Select(p => p.Id).ToList();
        string? simulator = null;
        string? basis = null;
        if (lastShot is not null && nowUtc - lastShot.AtUtc <= within && running.Contains(lastShot.ProductId))
        {
            simulator = lastShot.ProductId;
            basis = BasisShot;
        }
        else if (running.Count == 1)
        {
            simulator = running[0];
            basis = BasisProcess;
        }
        else if (running.Count > 1 && configured is not null && running.Contains(configured))
        {
            simulator = configured;
            basis = BasisConfigured;
        }
        if (simulator is null)
        {
            return new BayActivity(null, null, running, FeedersUnknown, null);
        }

        var feeders = new HashSet<string>(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal) { simulator };
        var queue = new Queue<string>();
        queue.Enqueue(simulator);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            foreach (var p in products)
            {
                if (p.Feeds != id || !seen.Add(p.Id))
                {
                    continue;
                }
                feeders.Add(p.Id);
                queue.Enqueue(p.Id);
            }
        }
        if (feeders.Count == 0)
        {
            return new BayActivity(simulator, basis, running, FeedersNone, null);
        }
        var down = products.Where(p => feeders.Contains(p.Id) && !p.Running).Select(p => p.Id).ToList();
        return down.Count > 0
            ? new BayActivity(simulator, basis, running, FeedersDown, down)
            : new BayActivity(simulator, basis, running, FeedersOk, null);
    }
}
