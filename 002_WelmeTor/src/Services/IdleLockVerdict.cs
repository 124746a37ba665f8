/*
 * Idle-lock decision outcomes; Proceed is zero and therefore the default.
 */
using Microsoft.Win32;
using WelmeTor.Models;

namespace WelmeTor.Services;

public enum IdleLockVerdict
{
    Proceed,
    AwaitFirstSnapshot,
    AwaitDeactivation,
    AwaitActivation,
}
