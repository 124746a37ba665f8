/*
 * Subscribes two system-wide WinEvent hooks, one for foreground changes and one for z-order
 * reorders across all processes and threads, and routes both through one delegate to the caller's
 * action; Dispose removes whichever hooks were set.
 */
using System.Runtime.InteropServices;

namespace WelmeTor.Helpers;

/// <summary>
/// Calls back on the creating (UI) thread whenever another window comes to the foreground or the
/// z-order changes, until disposed.
/// </summary>
public sealed class WindowOrderWatch : IDisposable
{
    private readonly Action _changed;
    private readonly WinEventProc _proc;   // kept alive while the hook stands
    private readonly IntPtr _foregroundHook;
    private readonly IntPtr _reorderHook;

    public WindowOrderWatch(Action changed)
    {
        _changed = changed;
        // One delegate instance serves both hooks; holding it in a field gives the native callback
        // a rooted target for as long as this object lives.
        _proc = OnEvent;
        _foregroundHook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, _proc, 0, 0, WINEVENT_OUTOFCONTEXT);
        _reorderHook = SetWinEventHook(EVENT_OBJECT_REORDER, EVENT_OBJECT_REORDER, IntPtr.Zero, _proc, 0, 0, WINEVENT_OUTOFCONTEXT);
    }

    /// <summary>
    /// Every event argument is ignored, so the callback cannot tell a foreground change from a
    /// reorder and may run many times in a burst.
    /// </summary>
    private void OnEvent(IntPtr hook, uint evt, IntPtr hwnd, int idObject, int idChild, uint thread, uint time) => _changed();

    public void Dispose()
    {
        // A zero handle means SetWinEventHook did not set that hook, so there is nothing to
        // unhook.
        if (_foregroundHook != IntPtr.Zero) UnhookWinEvent(_foregroundHook);
        if (_reorderHook != IntPtr.Zero) UnhookWinEvent(_reorderHook);
    }

    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint EVENT_OBJECT_REORDER = 0x8004;
    private const uint WINEVENT_OUTOFCONTEXT = 0;

    private delegate void WinEventProc(IntPtr hook, uint evt, IntPtr hwnd, int idObject, int idChild, uint thread, uint time);

    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, WinEventProc proc, uint pid, uint thread, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr hook);
}
