/*
 * Projector state enums. ProjectorDesire defaults to None, PendingDisposition to Keep, and
 * ProjectorAnswerPower to On, so an unset answer reads as On.
 */
namespace WelmeTor.Services.Projector;

public enum PendingDisposition
{
    Keep,
    Consume,
    Extend,
}

public enum ProjectorAnswerPower
{
    On,
    Off,
    Hold,
}

public enum ProjectorCommandOrigin
{
    ManualTab,
    Portal,
    Automation,
    StaffUnlock,
    RemoteUnlock,
    UnlockEnd,
    LockRequest,
    StandDownEnd,
    StandingManual,
}

public enum ProjectorDesire
{
    None,
    On,
    Off,
}

public enum ProjectorReachability
{
    Ok,
    Unreachable,
    Indeterminate,
}
