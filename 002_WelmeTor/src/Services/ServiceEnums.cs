/*
 * Shared enums for bay, booking, PIN, projector, recording and staff state. Apart from
 * GuestLookupMethod, members take implicit values from zero in declaration order. Inserting or
 * reordering a member therefore shifts every later number and breaks anything that stores or casts
 * these as integers.
 */
namespace WelmeTor.Services;

/// <summary>
/// Running is zero, so default(AppAnswerState) reads as Running, whereas AppKeepKind puts Running
/// at 2.
/// </summary>
public enum AppAnswerState
{
    Running,
    Closed,
    Hold,
}

public enum AppKeepKind
{
    None,
    Pending,
    Running,
    Closed,
}

public enum AppModeBadge
{
    None,
    Recommended,
    Advanced,
}

public enum AppModeLogo
{
    None,
    Gspro,
    Jallelia,
    JalleliaWithGspro,
}

public enum AppModeSurface
{
    LockScreen,
    GuestMenu,
    Staff,
}

public enum AppRestartScope
{
    Gspro,
    Jallelia,
    All,
    Nothing,
}

/// <summary>
/// Internal, so visible only inside this assembly.
/// </summary>
internal enum ApplyTrigger
{
    SettingsDelivery,
    BookingActivated,
    BookingTransition,
    BookingPending,
    GsproStopped,
    FileChanged,
}

public enum BayAppRelaunchVerdict
{
    Off,
    NotNow,
    Hold,
    Fire,
}

public enum BayAppStartKind
{
    Started,
    CouldNotLaunch,
    NotOurs,
    NotCounted,
}

public enum BayHolder
{
    Nothing,
    Booking,
    StaffUse,
}

public enum BayUse
{
    Idle,
    InUse,
    Held,
}

public enum BookingDeactivationReason
{
    Expired,
    Cancelled,
    Replaced,
    EndedByStaff,
    Released,
}

public enum CachedAssetVerdict
{
    Serve,
    Refetch,
}

public enum ConfigSpanKind
{
    Punctuation,
    Name,
    String,
    Number,
    Keyword,
    More,
}

/// <summary>
/// StaffTileDot has the same names in a different order. Casting by number maps Bad (2) here to
/// StaffTileDot.Off (2).
/// </summary>
public enum ConsoleHealthLevel
{
    Good,
    Warn,
    Bad,
    Off,
}

public enum DeliveredUnlock
{
    Echo,
    Stale,
    Portal,
}

public enum GspConnectWindowMode
{
    Normal,
    Minimized,
    Hidden,
}

/// <summary>
/// Values combine, so Email | Phone is 3. Test with a mask rather than HasFlag(None), since
/// HasFlag(None) is true for every value.
/// </summary>
[Flags]
public enum GuestLookupMethod
{
    None  = 0,
    Email = 1,
    Phone = 2,
}

public enum HoldEdge
{
    None,
    Began,
    Ended,
}

/// <summary>
/// Held is zero and the default, so an unassigned LeaseVerdict reads as Held, not Unknown.
/// </summary>
public enum LeaseVerdict
{
    Held,
    Terminal,
    Lapsed,
    NotHeld,
    Unknown,
}

public enum PinMatch
{
    None,
    BookingPin,
    ManualPin,
}

/// <summary>
/// NoMatch is zero and the default.
/// </summary>
public enum PinOutcome
{
    NoMatch,
    Expired,
    Denied,
    Granted,
}

public enum PinPermission
{
    Unlock,
    StandDown,
    Console,
    Update,
    Unenroll,
    Exit,
    WindowsDesktop,
}

public enum ProcessGuardVerdict
{
    NotDenied,
    Allowed,
    Kill,
}

/// <summary>
/// Same layout as ProjectorDesire and ProjectorFollowTarget: None is 0, On is 1 and Off is 2.
/// </summary>
public enum ProjectorReading
{
    None,
    On,
    Off,
}

public enum PuttingModeAction
{
    None,
    EnterPutting,
    LeavePutting,
}

public enum RecorderStopStep
{
    Wait,
    Stop,
    StopExpired,
    Abandon,
}

public enum RecordingStandDownEdge
{
    None,
    Began,
    Ended,
}

/// <summary>
/// Intact is zero here and in RuntimeVerdict, so either enum reads as Intact when unset.
/// </summary>
public enum RuntimeIntegrityState
{
    Intact,
    Unknown,
    Removed,
    RemovedNoReplacement,
}

public enum RuntimeVerdict
{
    Intact,
    Unknown,
    Suspected,
    Restart,
    Stranded,
}

public enum SharedNameBannerLook
{
    Red,
    Amber,
}

/// <summary>
/// Several actions come in Ask/Apply pairs, such as ModeAsk with ModeApply and AppRestartAsk with
/// AppRestartApply.
/// </summary>
public enum StaffAction
{
    LockBay,
    UnlockBay,
    EndBooking,
    ProjectorOn,
    ProjectorOff,
    ProjectorRestart,
    ProjectorInput,
    ProjectorMore,
    ProjectorOnAsk,
    ProjectorOffAsk,
    ProjectorWindowApply,
    ProjectorAutomatic,
    GsproFront,
    ModeAsk,
    ModeApply,
    AppRestartAsk,
    AppRestartApply,
    StandDownOpen,
    StandDownApply,
    StandDownLift,
    DesktopOpen,
    DesktopApply,
    DesktopOff,
    OpenConsole,
    InstallUpdate,
    Exit,
}

public enum StaffAppVerdict
{
    NotManaged,
    Start,
    AlreadyRunning,
    Close,
    AlreadyClosed,
}

public enum StaffCoverAction
{
    None,
    Recover,
    Close,
}

public enum StaffDoorVerdict
{
    Ignore,
    OpenConsoleDirectly,
    NoPin,
    ShowExisting,
    PromptForPin,
}

public enum StaffProjectorPower
{
    Unknown,
    On,
    Off,
    Warming,
    Cooling,
}

public enum StaffTileDot
{
    Good,
    Warn,
    Off,
    Bad,
}

public enum StandDownKey
{
    SimLock,
    Projector,
    Simulator,
    LaunchMonitor,
    GuestOverlay,
    Recording,
    SimulatorStatus,
}

public enum StandDownTransitionKind
{
    Opened,
    Extended,
    ScopeChanged,
    Lifted,
    Expired,
}

/// <summary>
/// Applied is zero, so default(SyncResultKind) reads as Applied, not Failed.
/// </summary>
public enum SyncResultKind
{
    Applied,
    Deferred,
    Skipped,
    Failed,
}

public enum TaskbarAutoHideAction
{
    None,
    SetAutoHide,
    ClearAutoHide,
}

public enum UpdateTrigger
{
    Policy,
    Floor,
    Command,
}

public enum VendorUpdateTrigger
{
    Policy,
    Command,
}

public enum WindowOwner
{
    Bookings,
    StaffUse,
    StaffLock,
}

public enum WindowsDesktopAction
{
    None,
    End,
    Start,
}
