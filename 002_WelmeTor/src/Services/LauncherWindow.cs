namespace WelmeTor.Services;

/// <summary>
/// The simulator launcher's remembered window: the display it is on, the window, whether to keep
/// the window, and its maximized state.
/// </summary>
public sealed record LauncherWindow(DisplayRef? Display = null, string? Window = null, bool? KeepWindow = null, bool? Maximized = null)
{
    /// <summary>True when there is nothing remembered to apply.</summary>
    public bool IsEmpty => Display is null && Window is null && KeepWindow is null && Maximized is null;
}
