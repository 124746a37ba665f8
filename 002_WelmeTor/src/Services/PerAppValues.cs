using WelmeTor.Services.Jallelia;
using SelraVik.Host;


namespace WelmeTor.Services;

/// <summary>
/// The app-mode action panel's per-app section reduced to the live facts it
/// renders: whether GSPro and the Jallelia surface are running, where each
/// one pins, and the launcher's window settings.
/// </summary>
public sealed record PerAppValues(
    bool? GsproRunning,
    bool HasJallelia,
    bool JalleliaRunning,
    JalleliaLauncherApp Jallelia,
    string? GsproScreen = null,
    bool? GsproWindowed = null,
    bool GsproFront = true,
    string? LauncherScreen = null,
    string? LauncherWindow = null,
    bool LauncherKeep = true,
    string? ViewScreen = null)
{
    /// <summary>
    /// Whether the guidance view runs: Jallelia is installed and running, and
    /// the lifecycle policy runs a view for the chosen launch surface.
    /// </summary>
    public bool RunsView =>
        HasJallelia && JalleliaRunning && JalleliaLifecyclePolicy.RunsView(Jallelia);
}
