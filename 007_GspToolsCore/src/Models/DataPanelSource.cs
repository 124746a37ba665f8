namespace GspTools.Core.Models;

/// <summary>
/// Which ball/club telemetry field a data panel displays.
/// </summary>
public enum DataPanelSource
{
    CarryGame, CarryRaw, CarryLm, TotalDistance, PeakHeight, Offline, PuttSpeed, DescentAngle,
    BallSpeed, LaunchAngle, Azimuth, SpinAxis, TotalSpin, SideSpin, BackSpin, DistToPin,
    ClubSpeed, ClubPath, AngleOfAttack, FaceToTarget, FaceToPath, Lie, Loft, DynamicLoft,
    ClosureRate, HorizontalImpact, VerticalImpact, SmashFactor,
}
