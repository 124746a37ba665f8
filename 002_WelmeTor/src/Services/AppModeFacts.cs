namespace WelmeTor.Services;

/// <summary>
/// The facts <see cref="AppModeRules"/> reasons from, gathered once: the mode in force, the one being
/// switched to, whether a round is live, and how GSPro restarts. The window hands these over and gets a plan.
/// </summary>
public sealed record AppModeFacts(
    AppMode InForce,
    AppMode Switching,
    bool RoundLive,
    bool SwingCameras = false,
    Func<AppMode, bool>? GsproRestarts = null);
