namespace WelmeTor.Services;

/// <summary>
/// The startup context for placing remembered windows: the key of the display the app started under,
/// its windowed state, and whether windows are remembered per mode.
/// </summary>
public sealed record AppStartedUnder(string DisplayKey, bool? Windowed, bool PerMode);
