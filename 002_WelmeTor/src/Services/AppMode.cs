using WelmeTor.Models;
using SelraVik.Host;

namespace WelmeTor.Services;

/// <summary>
/// One selectable app mode: the apps this combination leaves running.
/// </summary>
/// <param name="Preset">The Preset dropdown's id for this combination.</param>
/// <param name="GsproRunning">null = leave GSPro alone; otherwise whether GSPro must be running.</param>
/// <param name="Jallelia">Which JalleliaApp is required; null = leave it alone (see <see cref="JalleliaClosed"/>).</param>
/// <param name="JalleliaClosed">Only meaningful when <see cref="Jallelia"/> is null:
/// JalleliaApp itself must be closed. False means "leave it alone".</param>
/// <param name="Windows">The mode's window settings; null when the mode sets none.</param>
public sealed record AppMode(
    string Preset,
    bool? GsproRunning,
    JalleliaLauncherApp? Jallelia,
    bool JalleliaClosed,
    AppModeWindows? Windows = null)
{
    /// <summary>Whether this mode touches JalleliaApp at all.</summary>
    public bool HasJallelia => Jallelia is not null || JalleliaClosed;

    /// <summary>Value-equality on the fields that decide which apps run (preset is
    /// the nice name, not part of the state).</summary>
    public bool SameApps(AppMode? other) =>
        other is not null && GsproRunning == other.GsproRunning && Jallelia == other.Jallelia
        && JalleliaClosed == other.JalleliaClosed;
}

/// <summary>
/// The cockpit's mode-control face: the offered modes and the current mode request.
/// </summary>
/// <param name="Offered">Every mode the venue offers, in display order.</param>
/// <param name="Default">The venue-default mode.</param>
/// <param name="Mode">The mode being requested; null when none is.</param>
/// <param name="Leave">The cockpit has been asked to close.</param>
/// <param name="Source">Human-readable description of the request.</param>
/// <param name="SinceUtc">When this request started.</param>
/// <param name="ChoiceId">Stable key for the selected mode.</param>
/// <param name="BookingId">Booking id behind the request, if any.</param>
/// <param name="EntryId">The choice's persisted dedupe key.</param>
/// <param name="SwingCameras">Whether this transition involves the swing cameras.</param>
/// <param name="Screens">The screens for this request; null when none are given.</param>
public sealed record AppModeInfo(
    System.Collections.Generic.IReadOnlyList<AppMode> Offered,
    AppMode Default,
    AppMode? Mode,
    bool Leave,
    string Source,
    System.DateTime? SinceUtc,
    string? ChoiceId,
    int? BookingId,
    string? EntryId,
    bool SwingCameras = false,
    System.Collections.Generic.IReadOnlyList<AppModeScreen>? Screens = null);

/// <summary>
/// One tile of the cockpit face — a mode-screen card's mirror, shipped as an exchanged value.
/// </summary>
/// <param name="Mode">The mode the tile stands for.</param>
/// <param name="Logo">Logo of what the mode runs.</param>
/// <param name="Title">The tile's name (the preset's title).</param>
/// <param name="Tag">Small tag line on the face (e.g. "OPEN PLAY").</param>
/// <param name="Status">Plain status line (e.g. "full access").</param>
/// <param name="InForce">This is the mode in force.</param>
/// <param name="Enabled">Runnable right now.</param>
/// <param name="Description">Longer description of the mode.</param>
/// <param name="Starting">The mode is being started.</param>
/// <param name="Badge">Badge shown on the tile.</param>
/// <param name="Note">Extra note shown on the tile.</param>
public sealed record AppModeTile(
    AppMode Mode,
    AppModeLogo Logo,
    string Title,
    string Tag,
    string Status,
    bool InForce,
    bool Enabled,
    string Description = "",
    bool Starting = false,
    AppModeBadge Badge = AppModeBadge.None,
    string Note = "");
