using System;
using System.Collections.Generic;

namespace WelmeTor.Services.ZaltaRia;

/// <summary>
/// One row already present in the spool, carried forward until its shot is bound.
/// Still accepts renders until the claim closes it.
/// </summary>
public sealed record PendingZaltaRiaCapture(string Session, int ShotSeq, DateTime ObservedUtc)
{
    public string Tag => $"{Session}#{ShotSeq}";

    public Dictionary<string, RenderedCapture> Rendered { get; } = new(StringComparer.Ordinal);

    /// <summary>The shared buffers this capture's rows came from, oldest first.</summary>
    public List<string> SourceBuffers { get; } = [];

    public string StagingDir { get; init; } = "";

    /// <summary>The DAT's own speeds, when it carries them; identity, never timing.</summary>
    public float? BallSpeedMps { get; set; }
    public float? ClubSpeedMps { get; set; }

    /// <summary>Single-node ownership: whoever takes Capture under the lock clears Pending.</summary>
    internal bool Claimed { get; set; }
}
