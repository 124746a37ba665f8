/*
 * Keeps one CaptureToast on each screen through a MultiScreenWindowSet, showing each toast without
 * activating it. Every status change and close is fanned out to all toasts on the UI thread, and
 * Lead exposes the set's lead toast.
 */
using WelmeTor.Helpers;

namespace WelmeTor.Dialogs;

public sealed class CaptureToastSet
{
    private readonly MultiScreenWindowSet<CaptureToast> _set;

    private CaptureToastSet(MultiScreenWindowSet<CaptureToast> set)
    {
        _set = set;
    }

    public CaptureToast Lead => _set.Lead;

    public static CaptureToastSet ShowPending(string title, string message)
    {
        // Each toast gets its screen in the factory, before the show callback runs, which is what
        // OnSourceInitialized relies on.
        return new CaptureToastSet(MultiScreenWindowSet<CaptureToast>.Open(
            screen => new CaptureToast(title, message) { TargetScreen = screen },
            (toast, screen) => ScreenPlacement.ShowUnactivatedOnScreen(toast, screen)));
    }

    public static CaptureToastSet ShowReady(string title, string message, Action onView)
    {
        // Marking the toasts ready straight after creating them replaces the two-minute fallback
        // with the fifteen-second countdown.
        var set = ShowPending(title, message);
        set.SetReady(message, onView);
        return set;
    }

    public void SetReady(string message, Action onView)
    {
        Fan(toast => toast.SetReady(message, onView));
    }

    public void SetFailed(string message)
    {
        Fan(toast => toast.SetFailed(message));
    }

    public void ShowCheckIn(Action onCheckIn)
    {
        Fan(toast => toast.ShowCheckIn(onCheckIn));
    }

    public void Close()
    {
        Dispatch(() => _set.CloseAll());
    }

    private void Fan(Action<CaptureToast> action)
    {
        Dispatch(() => _set.ForEach(action));
    }

    /// Runs the action on the UI thread, marshalling it there when called from
    /// a background task.
    private static void Dispatch(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no current Application, the action is dropped without running.
        if (dispatcher == null) return;
        // On the UI thread the action runs synchronously; from any other thread it is queued.
        if (dispatcher.CheckAccess())
        {
            action();
            return;
        }
        dispatcher.BeginInvoke(action);
    }
}
