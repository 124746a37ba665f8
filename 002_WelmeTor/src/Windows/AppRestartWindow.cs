/*
 * Lets the guest pick which apps to restart, then waits for them in a borderless, topmost overlay.
 * When _offer yields an offer function, a RestartChoice starting at AppRestartScope.All is added,
 * and its Changed event re-renders the frame. Pressing Restart passes the chosen scope to
 * _restart, whose returned predicate is polled every 500 ms until
 * AppModeRules.LockScreenSwitchOver lets the window close. Before the restart starts, Keep playing
 * or loss of focus closes the window; after that, only the poll does.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using WelmeTor.Controls;
using WelmeTor.Helpers;
using WelmeTor.Services;

namespace WelmeTor.Windows;

/// <summary>The guest's pick of which apps to restart, then a wait until they are back.</summary>
public sealed class AppRestartWindow : Window
{
    // Returns null when restart isn't available.
    private readonly Func<Func<AppRestartScope, AppRestartOffer>?> _offer;
    /// <summary>
    /// A null result closes the window at once. Otherwise the returned predicate is polled until
    /// the apps are back.
    /// </summary>
    private readonly Func<AppRestartScope, Func<bool>?> _restart;
    private readonly PopupFrame _frame = new() { Title = "Restart the apps?", ReserveErrorLine = false, CardMaxWidth = 760d };
    /// <summary>
    /// Stays null when _offer returned null at construction, and Render then closes the window.
    /// </summary>
    private RestartChoice? _choice;
    private DispatcherTimer? _poll;
    /// <summary>
    /// Set once and never cleared. It blocks Cancel, a second Restart and the close on
    /// deactivation.
    /// </summary>
    private bool _restarting;
    private bool _closing;

    public AppRestartWindow(Func<Func<AppRestartScope, AppRestartOffer>?> offer,
        Func<AppRestartScope, Func<bool>?> restart)
    {
        BrandPalette.ApplyTo(this);
        _offer = offer;
        _restart = restart;
        Title = "WelmeTor";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Topmost = true;
        ShowInTaskbar = false;
        SetResourceReference(FontSizeProperty, "BayBodyFontSize");
        _frame.CancelClicked += OnCancel;
        _frame.PrimaryClicked += OnRestart;
        // The offer is read once here to build the choice. Render calls _offer again each time, so
        // the window closes if restart stops being available.
        var offerFn = offer();
        if (offerFn is not null)
        {
            _choice = new RestartChoice(offerFn, AppRestartScope.All);
            _choice.Changed += Render;
            _frame.Items.Add(_choice);
        }
        Content = _frame;
        _frame.SizeChanged += (_, e) => _frame.Clip = new RectangleGeometry(new Rect(e.NewSize), BayRadius.Large.TopLeft, BayRadius.Large.TopLeft);
        Render();
        // Loss of focus dismisses the window only before a restart has started and only after the
        // window has loaded.
        Deactivated += (_, _) => { if (!_restarting && IsLoaded) CloseSafely(); };
        Closed += (_, _) => _poll?.Stop();
    }

    /// <summary>Show on the bay's monitor, centred on its work area.</summary>
    public void ShowOn(System.Windows.Forms.Screen screen)
    {
        ScreenPlacement.HintOnScreen(this, screen, 48);
        Show();
        ScreenPlacement.CenterOnWorkArea(this, screen.WorkingArea, 0, null, "AppRestart");
        Activate();
    }

    private void Render()
    {
        // While restarting, the summary reads Restarting…, both button labels are blanked and the
        // choice is collapsed.
        if (_restarting)
        {
            _frame.Summary = "Restarting…";
            _frame.PrimaryLabel = "";
            _frame.CancelLabel = "";
            if (_choice is not null) _choice.Visibility = Visibility.Collapsed;
            return;
        }
        if (_choice is null || _offer() is null) { CloseSafely(); return; }
        var offer = _choice.Offer;
        _frame.Summary = offer.Says;
        _frame.PrimaryLabel = "Restart";
        // Restart stays disabled while the currently chosen offer has an empty plan.
        _frame.PrimaryEnabled = !offer.Plan.IsEmpty;
        _frame.CancelLabel = "Keep playing";
    }

    /// <summary>Screenshot hook: picks a scope in the choice control.</summary>
    public void ChooseForPreview(AppRestartScope scope) => _choice?.ChooseForPreview(scope);

    private void OnCancel() { if (!_restarting) CloseSafely(); }

    /// <summary>Screenshot hook: presses Restart.</summary>
    public void RestartForPreview() => OnRestart();

    // Advisory, like AppModePickerWindow: close when the chosen apps are back, or give up at the timeout.
    private void OnRestart()
    {
        // Also guards RestartForPreview, so a restart can start only once and never after closing
        // has begun.
        if (_restarting || _closing || _choice is null) return;
        // The scope is read at press time. _restarting is set only after _restart returns a
        // predicate.
        var wait = _restart(_choice.Scope);
        if (wait is null) { CloseSafely(); return; }
        _restarting = true;
        Render();
        var waited = System.Diagnostics.Stopwatch.StartNew();
        _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _poll.Tick += (_, _) =>
        {
            var done = wait();
            // Each tick passes the predicate's result and the elapsed time to
            // LockScreenSwitchOver, and the window closes once that returns true.
            if (!AppModeRules.LockScreenSwitchOver(done, waited.Elapsed)) return;
            App.Log("AppRestart", done
                ? $"Guest menu: the apps are back after {waited.Elapsed.TotalSeconds:F0}s - closing"
                : $"Guest menu: the apps are not back after {waited.Elapsed.TotalSeconds:F0}s - closing anyway");
            CloseSafely();
        };
        _poll.Start();
    }

    // Mirrors AppModePickerWindow.CloseSafely exactly - one close discipline, both overlays.
    private void CloseSafely() { if (_closing) return; _closing = true; _poll?.Stop(); Dispatcher.BeginInvoke(() => { try { Close(); } catch (InvalidOperationException) { } }); }
}
