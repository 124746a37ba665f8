/*
 * Display-binding enums: BackfillAction and DisplayMatchRule default to None, and RestartAction
 * defaults to Defer.
 */
namespace WelmeTor.Services.Display;

public enum BackfillAction
{
    None,
    Fill,
    KeepIntersecting,
    RejectDisjoint,
}

public enum DisplayMatchRule
{
    None,
    StableId,
    DeviceName,
    FriendlyName,
}

public enum RestartAction
{
    Defer,
    TargetMissing,
    KeepBinding,
    Rebind,
}
