namespace SelraVik.Core;

/// <summary>The launch monitor's operating mode.</summary>
public enum JalleliaMonitorMode
{
    Normal = 0,
    Putt = 1,
}
