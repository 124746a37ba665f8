namespace WelmeTor.Services;

/// <summary>
/// What a person is asking of the bay, chosen once when they come on it: whether to start the simulator, whether to start the launch monitor, who declined, and the action behind the request.
/// </summary>
public readonly record struct BayUseOptions(bool StartSimulator, bool StartLaunchMonitor, string? DeclinedBy, string? ActionId = null)
{
    /// <summary>
    /// Start both the simulator and the launch monitor.
    /// </summary>
    public static readonly BayUseOptions Default = new(true, true, null);
}
