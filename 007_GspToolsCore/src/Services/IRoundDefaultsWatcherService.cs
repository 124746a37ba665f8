namespace GspTools.Core.Services;

/// <summary>
/// Plan of converting one API round to GSPro's RoundDefaults.json format.
/// </summary>
public enum RoundDefaultsPlanKind
{
    UpToDate,
    /// <summary>File should be written (building it needed).</summary>
    Write,
    WaitingForFirstRound,
}

public enum RoundDefaultsLayout
{
    Unity2018 = 0,
    V4 = 1
}

/// <summary>
/// How one field was handled when all-player settings are applied to a non-match round.
/// </summary>
public enum OverlayFieldStatus
{
    /// <summary>Value taken from all-player settings</summary>
    Applied,
    /// <summary>Value equals the existing one - no changes needed</summary>
    Unchanged,
    /// <summary>Key missing from the source object (e.g. Unity not written it yet) - field fell back to real values</summary>
    SkippedUnknown,
    /// <summary>Field isn't managed by all-player settings (radar, voice) - left as is</summary>
    SkippedUnmanaged,
    /// <summary>Source value has a wrong type/format - left as is</summary>
    SkippedInvalid
}
