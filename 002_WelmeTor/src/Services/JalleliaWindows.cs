namespace WelmeTor.Services;

/// <summary>
/// The remembered JalleLia windows: the simulator launcher's window (see <see cref="LauncherWindow"/>)
/// and the display JalleLia's viewer is on.
/// </summary>
public sealed record JalleliaWindows(LauncherWindow? Launcher = null, DisplayRef? ViewDisplay = null)
{
    /// <summary>True when there is nothing remembered to apply.</summary>
    public bool IsEmpty => (Launcher is null || Launcher.IsEmpty) && ViewDisplay is null;
}
