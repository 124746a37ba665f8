namespace WelmeTor.Services;

/// <summary>
/// The pure rule behind a stand-down that covers the simulator.
/// </summary>
public static class SimulatorStandDownRules
{
    /// <summary>
    /// Whether the stand-down scope releases the GSPro database — true when
    /// a scope is given and it covers the simulator.
    /// </summary>
    public static bool ReleasesGsproDatabase(StandDownScope? after) =>
        after is { } scope && scope.Simulator;
}

public static class SimulatorStandDown
{
    public static bool Held => StandDownService.Covers(StandDownKey.Simulator);
}

/// <summary>
/// The same question, asked of the launch monitor: does a standing
/// stand-down cover this bay's launch monitor?
/// </summary>
public static class LaunchMonitorStandDown
{
    public static bool Held => StandDownService.Covers(StandDownKey.LaunchMonitor);
}
