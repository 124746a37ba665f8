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
