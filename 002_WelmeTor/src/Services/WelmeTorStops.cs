using System;
using System.Collections.Concurrent;

namespace WelmeTor.Services;

/// <summary>
/// Remembers which processes WelmeTor stopped, so that while they stay down they can be
/// reported as stopped by it rather than as having died.
/// </summary>
public static class WelmeTorStops
{
    public const string Token = "welmetor";

    private static readonly ConcurrentDictionary<string, byte> Recorded = new(StringComparer.Ordinal);

    /// <summary>Idempotent.</summary>
    public static void Record(string productId) => Recorded[productId] = 0;

    /// <summary>The token for <paramref name="productId"/> while it is still not running, or
    /// null. The record is dropped the moment the process is seen running again, so a later
    /// death is not attributed to an earlier stop.</summary>
    public static string? StoppedBy(string productId, bool running)
    {
        if (running)
        {
            Recorded.TryRemove(productId, out _);
            return null;
        }
        return Recorded.ContainsKey(productId) ? Token : null;
    }

    internal static void Reset() => Recorded.Clear();
}
