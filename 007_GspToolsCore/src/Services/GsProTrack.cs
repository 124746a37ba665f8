namespace GspTools.Core.Services;

/// <summary>The GSPro release track.</summary>
public enum GsProTrack
{
    Stable = 0,
    PublicBeta = 1,
    Unstable = 2,
}
