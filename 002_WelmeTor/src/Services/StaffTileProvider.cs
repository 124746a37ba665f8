using System;

namespace WelmeTor.Services;

/// <summary>
/// One surface's tile for the staff panel tile strip, read on demand.
/// </summary>
public sealed class StaffTileProvider(Func<StaffTile> read) : IStaffTileProvider
{
    public StaffTile Read() => read();
}
