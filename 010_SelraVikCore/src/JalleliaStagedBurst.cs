/*
 * Holds one staged burst: its id, times, staging directory and parsed metadata.
 */
namespace SelraVik.Core;

public sealed record JalleliaStagedBurst(
    string Guid,
    DateTime InstantUtc,
    DateTime ObservedUtc,
    string StageDir,
    JalleliaImageInfo Info,
    JalleliaShotInfo Shot);
