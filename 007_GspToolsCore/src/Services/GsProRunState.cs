namespace GspTools.Core.Services;

/// <summary>Whether GSPro is currently running.</summary>
public enum GsProRunState
{
    NotRunning = 0,
    Running = 1,
    Unknown = 2,
}
