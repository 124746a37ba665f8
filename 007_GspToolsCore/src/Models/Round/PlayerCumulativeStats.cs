namespace GspTools.Core.Models.Round;

/// <summary>
/// GSP's running per-player statistics for the round. Raw GSP counts;
/// derived rates (FWY%, GIR%, etc.) are left to consumers.
/// </summary>
public sealed class PlayerCumulativeStats
{
    public int HolesInOne { get; init; }
    public int Albatrosses { get; init; }
    public int Eagles { get; init; }
    public int Birdies { get; init; }
    public int Bogeys { get; init; }
    public int DoubleBogeys { get; init; }
    public int TotalPutts { get; init; }
    public int FairwaysHit { get; init; }
    public int FairwayAttempts { get; init; }
    public int Gir { get; init; }
    /// <summary>
    /// Best drive distance this round (course units).
    /// </summary>
    public double LongestDrive { get; init; }
    public int SandSaves { get; init; }
    public int SandAttempts { get; init; }
    public int Scrambling { get; init; }
}
