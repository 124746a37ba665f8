namespace WelmeTor.Services.Projector;

/// <summary>
/// The driver-neutral power state; the wire speaks exactly these five tokens
/// (see <see cref="ProjectorWire"/>).
/// </summary>
public enum ProjectorPowerState
{
    Unknown,   // no reading
    Off,       // standby
    On,        // powered and running
    Warming,   // powering up
    Cooling    // cooling down before standby
}

/// <summary>
/// The wire's projector-block vocabularies as pure functions: PowerToken —
/// off/on/warming/cooling/unknown; HealthToken — ok/unreachable/indeterminate.
/// </summary>
public static class ProjectorWire
{
    public static string PowerToken(ProjectorPowerState state) => state switch
    {
        ProjectorPowerState.Unknown => "unknown",
        ProjectorPowerState.Off => "off",
        ProjectorPowerState.On => "on",
        ProjectorPowerState.Warming => "warming",
        ProjectorPowerState.Cooling => "cooling",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "No wire token for this power state.")
    };

    public static string HealthToken(ProjectorReachability health) => health switch
    {
        ProjectorReachability.Ok => "ok",
        ProjectorReachability.Unreachable => "unreachable",
        ProjectorReachability.Indeterminate => "indeterminate",
        _ => throw new ArgumentOutOfRangeException(nameof(health), health, "No wire token for this reachability.")
    };
}

/// <summary>
/// The driver-neutral power reading.
/// </summary>
/// <param name="State">Where the projector stands.</param>
/// <param name="Health">The reachability reading.</param>
/// <param name="Detail">Optional one-line detail about the reading.</param>
public sealed record ProjectorPowerResult(ProjectorPowerState State, ProjectorReachability Health, string? Detail)
{
    /// <summary>
    /// "I read this state": (state, ok, no detail).
    /// </summary>
    public static ProjectorPowerResult Ok(ProjectorPowerState state) =>
        new(state, ProjectorReachability.Ok, null);

    /// <summary>
    /// "I could not read a power state through this driver": (unknown,
    /// indeterminate, detail).
    /// </summary>
    public static ProjectorPowerResult Indeterminate(string detail) =>
        new(ProjectorPowerState.Unknown, ProjectorReachability.Indeterminate,
            Detail: detail);
}

/// <summary>
/// A projector query that could not produce an observation.
/// </summary>
/// <param name="message">The cause.</param>
/// <param name="inner">The upstream exception, when there is one.</param>
public sealed class ProjectorDriverException(string message, Exception? inner = null)
    : Exception(message, inner)
{
}
