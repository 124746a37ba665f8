namespace SelraVik.Core;

/// <summary>
/// The outcome of binding a shot's artifact claim.
/// </summary>
public enum JalleliaClaimOutcome
{
    Bound,

    ShotAlreadyBound,

    NoCandidates,

    NoneInWindow,
}
