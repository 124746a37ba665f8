namespace WelmeTor.Services;

/// <summary>
/// Which simulator is in play on the bay and whether everything feeding it is running.
/// </summary>
/// <param name="Simulator">The simulator in play: the one that scored recently, the only one running, or the configured one when several are running. Null when none could be identified.</param>
/// <param name="Basis">How <paramref name="Simulator"/> was identified: "shot" (it just scored), "process" (it is the only one running), "configured" (it was saved as the one to run), or null.</param>
/// <param name="RunningSimulators">The simulators running right now, whether or not one was identified.</param>
/// <param name="Feeders">"ok" (everything upstream is running), "down" (some of it is not — see <paramref name="Down"/>), "none" (nothing feeds it), "unknown" (no simulator identified).</param>
/// <param name="Down">The products upstream that are not running. Null unless <paramref name="Feeders"/> is "down".</param>
public sealed record BayActivity(string? Simulator, string? Basis, System.Collections.Generic.IReadOnlyList<string> RunningSimulators, string Feeders, System.Collections.Generic.IReadOnlyList<string>? Down);
