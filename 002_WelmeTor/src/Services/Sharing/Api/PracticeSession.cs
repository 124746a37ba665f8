/*
 * RoundReconcileAction lists reconcile results; None is zero and the default.
 */
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Scorecard;
using WelmeTor.Services.Sharing;

namespace WelmeTor.Services.Sharing.Api;

public enum RoundReconcileAction
{
    None,
    Continuing,
    Forget,
    Complete,
    Incomplete,
    Wait,
}
