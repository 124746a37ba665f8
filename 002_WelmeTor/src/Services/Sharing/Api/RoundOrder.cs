/*
 * Computes per-shot round order numbers, offsetting one source's shots by a per-round base that is
 * stored process-wide once a resume is acknowledged.
 */
using System.Collections.Concurrent;

namespace WelmeTor.Services.Sharing.Api;

internal static class RoundOrder
{
    private static readonly ConcurrentDictionary<(string Source, string SourceRoundId), int> Bases = new();

    /// <summary>
    /// No base gives null. With base 10, counter 0 gives 10; without a counter, globalShot 3 gives
    /// 13.
    /// </summary>
    public static int? ForGsp(int? shotCounter, int globalShot, int? resumeBase)
    {
        if (resumeBase is not int b)
        {
            return null;
        }
        if (shotCounter is int sc)
        {
            return sc >= 0 ? sc + b : null;
        }
        return globalShot > 0 ? globalShot + b : null;
    }

    public static int? ForZaltaRia(int globalShot) => globalShot > 0 ? globalShot : null;

    public static int? BaseFor(string source, string sourceRoundId, bool resumed)
    {
        if (Bases.TryGetValue((source, sourceRoundId), out int b))
        {
            return b;
        }
        // A resumed round without an acknowledged base gets null, withholding orders until
        // ResumeAcknowledged runs.
        return resumed ? null : 0;
    }

    public static void ResumeAcknowledged(string source, string sourceRoundId, int? roundOrderBase)
    {
        Bases[(source, sourceRoundId)] = roundOrderBase ?? 0;
    }
}
