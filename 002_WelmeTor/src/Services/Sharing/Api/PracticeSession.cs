using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Scorecard;
using WelmeTor.Services.Sharing;

namespace WelmeTor.Services.Sharing.Api;

public enum PracticeFinalUpload
{
    Upload,
    SkipNothingToReport,
    SkipHandoverUnused,
}

public enum PracticeCloseReason
{
    RealRoundStarted,
    GsProExited,
    ReturnedToMenu,
    InactivityTimeout,
    Shutdown,
}

public enum PracticeResumeAction
{
    Start,
    Continue,
    CloseThenStart,
}

public enum RoundReconcileAction
{
    None,
    Continuing,
    Forget,
    Complete,
    Incomplete,
    Wait,
}
