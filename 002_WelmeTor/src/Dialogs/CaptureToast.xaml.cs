/*
 * Shows a capture-status toast that starts out pending and is later switched to ready, failed or
 * check-in through methods that queue their work on the toast's dispatcher. A single timer closes
 * the toast after a two-minute fallback. Once the toast is marked ready or failed, the timer
 * restarts at fifteen seconds with a visible countdown bar. Every close is first cancelled so a
 * fade-out can play, and the fade then closes the window for real. The toast joins the right-edge
 * stack when its window handle is created and leaves it on close.
 */
using WelmeTor.Helpers;
using WelmeTor.Services;
using System.Windows;
using System.Windows.Threading;

namespace WelmeTor.Dialogs;

/// The "Done — saved / Preview ready" toast that pops up after a capture,
/// fanned out to every connected screen (see CaptureToastSet) so the manager
/// sees it wherever they're working. It never steals focus.
public partial class CaptureToast
{
    /// <summary>
    /// One timer for the whole lifetime. RestartAutoClose swaps its interval rather than creating a
    /// new one.
    /// </summary>
    private readonly DispatcherTimer _autoCloseTimer;
    private static readonly TimeSpan AutoCloseAfterReady = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan AutoCloseFallback = TimeSpan.FromMinutes(2);
    private Action? _onView;
    private Action? _onCheckIn;
    private bool _fadeOutDone; // stops the Closing handler re-cancelling the same close in a loop

    /// Which screen this particular toast instance belongs to — set by
    /// CaptureToastSet right after construction, before Show().
    internal System.Windows.Forms.Screen? TargetScreen { get; set; }

    public CaptureToast(string title, string message)
    {
        BrandPalette.ApplyTo(this);
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;

        // Without this, a toast whose capture never reports ready or failed would stay open; it
        // now closes after two minutes.
        _autoCloseTimer = new DispatcherTimer { Interval = AutoCloseFallback };
        _autoCloseTimer.Tick += (_, _) => Close();
        _autoCloseTimer.Start();

        Loaded += (_, _) => UiAnimations.PlayToastEntrance(RootBorder, SlideTransform, settleAtFullOpacity: false);
    }

    /// <summary>
    /// The first close request is cancelled and starts the fade, whose callback calls Close again.
    /// On that second pass _fadeOutDone is true, so the close goes through. This applies to the
    /// timer and every button.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_fadeOutDone)
        {
            e.Cancel = true;
            _fadeOutDone = true;
            UiAnimations.FadeOutThen(RootBorder, Close);
        }
        base.OnClosing(e);
    }

    public void SetReady(string message, Action onView)
    {
        // BeginInvoke makes this callable from a background thread. The update is queued, not
        // applied before the method returns.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _onView = onView;
            MessageText.Text = message;
            ViewButton.IsEnabled = true;
            RestartAutoClose(AutoCloseAfterReady);
        }));
    }

    public void ShowCheckIn(Action onCheckIn)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _onCheckIn = onCheckIn;
            CheckInButton.Visibility = Visibility.Visible;
        }));
    }

    public void SetFailed(string message)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            MessageText.Text = message;
            ViewButton.IsEnabled = false;
            RestartAutoClose(AutoCloseAfterReady);
        }));
    }

    private void RestartAutoClose(TimeSpan interval)
    {
        _autoCloseTimer.Stop();
        _autoCloseTimer.Interval = interval;
        _autoCloseTimer.Start();
        CountdownBar.Visibility = Visibility.Visible;
        UiAnimations.StartCountdown(CountdownScale, interval);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Placement reads TargetScreen here, so it has to be set before the window is shown.
        ToastStack.RightEdge.Add(this, TargetScreen);
        OverlayTopmostGuard.Attach(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopped first so a pending tick cannot call Close on a window that has already closed.
        _autoCloseTimer.Stop();
        base.OnClosed(e);
        ToastStack.RightEdge.Remove(this);
    }

    private void ViewButton_Click(object sender, RoutedEventArgs e)
    {
        // The callback is captured before Close, which at this point only starts the fade. It
        // therefore runs while the toast is still fading out.
        var onView = _onView;
        Close();
        onView?.Invoke();
    }

    private void CheckInButton_Click(object sender, RoutedEventArgs e)
    {
        var onCheckIn = _onCheckIn;
        Close();
        onCheckIn?.Invoke();
    }

    private void DismissButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
