using GspTools.Core.Models.Round;

namespace GspTools.Host;

/// <summary>
/// Shared check for whether two shot rows have no launch between them.
/// </summary>
public static class ShotLaunch
{
    public static bool NoneBetween(
        NormalizedShot earlier,
        NormalizedShot later)
    {
        if (earlier.ShotCounter is int earlierCounter
            && later.ShotCounter is int laterCounter)
        {
            // With both counters known, the counter gap must match the GlobalShot gap.
            return laterCounter - earlierCounter == later.GlobalShot - earlier.GlobalShot;
        }
        return later.GlobalShot == earlier.GlobalShot;
    }
}
