/*
 * Jallelia window and menu action enums. Most default to None, but JalleliaMenuAction defaults to
 * Show and JalleliaWindowChoice to Maximized.
 */
using WelmeTor.Models;

namespace WelmeTor.Services.Jallelia;

public enum JalleliaMenuAction
{
    Show,
    Hold,
    Rearm,
}

public enum JalleliaKeepAction
{
    None,
    Minimize,
    HideToTray,
    Maximize,
    ShowNormal,
    Restore,
}

public enum JalleliaWindowChoice
{
    Maximized,
    Normal,
    Minimized,
    Tray,
}

public enum JalleliaMoveAction
{
    None,
    Move,
    GaveUp,
}

public enum JalleliaRestartMode
{
    None,
    WithGspro,
}
