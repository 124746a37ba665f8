using System.Collections.Generic;

namespace WelmeTor.Services;

/// <summary>
/// The tile providers of the staff panel tile strip, one per surface.
/// </summary>
public sealed record StaffTileProviders(
    IStaffTileProvider Bay,
    IStaffTileProvider Projector,
    IStaffTileProvider WindowsDesktop,
    IStaffTileProvider Gspro,
    IStaffTileProvider Jallelia,
    IStaffTileProvider StandDown)
{
    /// <summary>
    /// The strip's providers in display order: bay, projector, Windows
    /// desktop, GSPro, Jallelia, then stand-down.
    /// </summary>
    public IReadOnlyList<IStaffTileProvider> InOrder =>
        [Bay, Projector, WindowsDesktop, Gspro, Jallelia, StandDown];
}
