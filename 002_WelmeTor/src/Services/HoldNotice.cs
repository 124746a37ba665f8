using System;
using System.Collections.Generic;

namespace WelmeTor.Services;

/// <summary>
/// Detects the edges of a hold, per key: only the first hold and the final
/// release are reported.
/// </summary>
public sealed class HoldNotice
{
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);

    public HoldEdge Observe(bool held, string key = "")
    {
        lock (_held)
        {
            if (held) return _held.Add(key) ? HoldEdge.Began : HoldEdge.None;
            return _held.Remove(key) ? HoldEdge.Ended : HoldEdge.None;
        }
    }
}
