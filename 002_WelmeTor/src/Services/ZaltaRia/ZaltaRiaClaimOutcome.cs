/*
 * ZaltaRiaClaimOutcome lists claim results; Bound is zero and the default.
 */
using System.Collections.Concurrent;
using WelmeTor.Models;
using GspTools.Core.Models;

namespace WelmeTor.Services.ZaltaRia;

public enum ZaltaRiaClaimOutcome
{
    Bound,
    ShotAlreadyBound,
    NoCandidates,
    NoneInWindow,
}
