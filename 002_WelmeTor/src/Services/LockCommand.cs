/*
 * Default values are StaffUse for PerAppHolder and Locked for LockCommandOutcome.
 */
namespace WelmeTor.Services;

public enum PerAppHolder
{
    StaffUse,
    Lock,
    Change,
}

public enum LockCommandOutcome
{
    Locked,
    AlreadyLocked,
    ActionsOnly,
    Refused,
}
