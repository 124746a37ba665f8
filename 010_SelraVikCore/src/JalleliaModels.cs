using System;

namespace SelraVik.Core;

/// <summary>One camera frame: a file name plus shutter time in
/// MICROSECONDS since Unix epoch.</summary>
public sealed record JalleliaFrame(string FileName, long TimetickUnixUs);

/// <summary>A fully staged burst the watcher hands to the host.</summary>
public sealed record JalleliaStagedBurst(
    string Guid,
    DateTime InstantUtc,          // capture time reported by the sensor
    DateTime ReceivedUtc,         // machine time when the burst was staged
    string StageDir,              // .../burst-<id>/
    JalleliaImageInfo ImageInfo,
    JalleliaShotInfo ShotInfo);
