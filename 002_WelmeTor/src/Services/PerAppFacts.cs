using SelraVik.Host;

namespace WelmeTor.Services;

/// <summary>
/// The raw per-app material the panel reads: every display choice, the
/// resolved mode windows, the connected-key lookup for a display, and the
/// optional keep-off check for a display key.
/// </summary>
public sealed record PerAppFacts(
    IReadOnlyList<AppScreenChoice> Screens,
    Func<AppMode, AppModeWindows> Resolved,
    Func<DisplayRef, string?> ConnectedKey,
    Func<string, bool>? KeepOff = null);
