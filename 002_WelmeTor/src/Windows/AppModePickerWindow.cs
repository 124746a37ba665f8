/*
 * Lets the guest switch what this bay plays, shown as a borderless, topmost overlay. Each Render
 * asks the _tiles callback for the current tiles and draws them in an AppModeCard inside a
 * PopupFrame. Tapping a tile whose mode ends a round first arms a confirmation; a second tap on
 * that tile, or the primary button, goes on to Switch. Switch hands the mode to _choose, then
 * polls _settled every 500 ms until AppModeRules.LockScreenSwitchOver lets the window close. Once
 * a switch has begun, taps, Cancel and loss of focus no longer close or change the picker.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WelmeTor.Controls;
using WelmeTor.Helpers;
using WelmeTor.Services;

namespace WelmeTor.Windows;

/// <summary>
/// The guest's pick of what this bay plays: an overlay of mode tiles in a PopupFrame, with a
/// confirmation step when the switch ends the round being played.
/// </summary>
public sealed class AppModePickerWindow : Window
{
    private readonly Func<AppMode, IReadOnlyList<AppModeTile>?> _tiles;
    private readonly Func<AppMode, bool> _endsARound;
    private readonly Action<AppMode> _choose;
    private readonly Func<bool> _settled;
    private readonly Action? _inForceTapped;   // the guest retapped what's already on
    private readonly PopupFrame _frame = new() { Title = "Switch what you're playing", PrimaryLabel = "", ReserveErrorLine = false, CardMaxWidth = 1400d };
    private readonly AppModeCard _card = new();
    /// <summary>
    /// Set by the first tap on a round-ending tile and cleared by Cancel or Switch. While it is
    /// set, Render shows the confirmation summary and a "Switch to …" primary label.
    /// </summary>
    private AppMode? _confirming;                  // under the in-play confirmation line, awaiting the second tap
    /// <summary>
    /// Set once by Switch and never cleared. It blocks further taps, Cancel, Confirm and the close
    /// on deactivation, and Render passes it to _tiles.
    /// </summary>
    private AppMode? _switching;                   // the tile just tapped: frame off, card saying Switching…
    private DispatcherTimer? _poll;
    /// <summary>
    /// Makes CloseSafely a no-op after its first call, so only one Close is ever queued.
    /// </summary>
    private bool _closing;

    public AppModePickerWindow(Func<AppMode, IReadOnlyList<AppModeTile>?> tiles, Func<AppMode, bool> endsARound,
        Action<AppMode> choose, Func<bool> settled, Action? inForceTapped = null)
    {
        _inForceTapped = inForceTapped;
        BrandPalette.ApplyTo(this);
        _tiles = tiles;
        _endsARound = endsARound;
        _choose = choose;
        _settled = settled;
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
        _frame.Items.Add(_card);
        _frame.CancelClicked += OnCancel;
        _frame.PrimaryClicked += OnConfirm;
        _card.Chosen += OnTile;
        Content = _frame;
        // The clip is rebuilt on every size change because SizeToContent resizes the frame
        // whenever the content changes. BayRadius.Large.TopLeft is used for both corner radii.
        _frame.SizeChanged += (_, e) => _frame.Clip = new RectangleGeometry(new Rect(e.NewSize), BayRadius.Large.TopLeft, BayRadius.Large.TopLeft);
        Render();
        // Tapping away dismisses the picker, but not mid-switch, so the Switching… card stays up
        // until the poll closes it. The IsLoaded check ignores deactivation before the window has
        // loaded.
        Deactivated += (_, _) => { if (_switching is null && IsLoaded) CloseSafely(); };
        Closed += (_, _) => _poll?.Stop();
    }

    /// <summary>Show on the bay's monitor, centred on its work area.</summary>
    public void ShowOn(System.Windows.Forms.Screen screen)
    {
        // The window is hinted onto the bay's screen before Show, and centred after Show, once
        // SizeToContent has measured it.
        ScreenPlacement.HintOnScreen(this, screen, 48);
        Show();
        ScreenPlacement.CenterOnWorkArea(this, screen.WorkingArea, 0, null, "AppMode");
        Activate();
    }

    private void Render()
    {
        var tiles = _tiles(_switching);
        // A null tile list means there is nothing to offer, so the window closes instead of
        // showing an empty card.
        if (tiles is null) { CloseSafely(); return; }
        _card.Render(tiles);
        // Uses the confirming tile's Status when it is non-empty, otherwise the fallback sentence,
        // and an empty summary when nothing awaits confirmation.
        _frame.Summary = _confirming is not null
            ? tiles.FirstOrDefault(t => t.Mode.SameApps(_confirming))?.Status is { Length: > 0 } ending
                ? ending
                : "GSPro closes and the round being played ends."
            : "";
        // Uses the tile's Title for the label, falling back to AppModeRules.NameOf when no tile
        // matches.
        _frame.PrimaryLabel = _confirming is { } def
            ? "Switch to " + (tiles.FirstOrDefault(t => t.Mode.SameApps(def))?.Title ?? AppModeRules.NameOf(def))
            : "";
        // Cancel is blank while switching, "Keep playing" while confirming, and "Cancel"
        // otherwise.
        _frame.CancelLabel = _switching is not null ? "" : _confirming is not null ? "Keep playing" : "Cancel";
    }

    private void OnTile(AppModeTile tile)
    {
        if (_switching is not null) return;
        if (tile.InForce) { _inForceTapped?.Invoke(); CloseSafely(); return; }
        // Example: the first tap on round-ending mode A arms A. Tapping A again matches through
        // SameApps and switches. Tapping round-ending B instead moves the confirmation to B.
        if (_endsARound(tile.Mode) && !tile.Mode.SameApps(_confirming)) { _confirming = tile.Mode; Render(); }
        else Switch(tile.Mode);
    }

    /// <summary>
    /// Screenshot hook: taps the tile showing the given mode, exactly as the guest would.
    /// </summary>
    public void TapForPreview(AppMode mode)
    {
        var tiles = _tiles(_switching);
        var tile = tiles?.FirstOrDefault(t => t.Mode.SameApps(mode));
        if (tile is not null) OnTile(tile);
    }

    private void OnConfirm()
    {
        var mode = _confirming ?? (AppMode?)null;
        if (mode is not null && _switching is null) Switch(mode);
    }

    private void OnCancel()
    {
        // From the confirmation step, Cancel returns to the plain picker. Otherwise it closes the
        // picker.
        if (_switching is not null) return;
        if (_confirming is not null) { _confirming = null; Render(); }
        else CloseSafely();
    }

    private void Switch(AppMode mode)
    {
        _confirming = null;
        // _switching is set before _choose and Render, so the render that follows shows the
        // switching state with a blank Cancel label.
        _switching = mode;
        App.Log("AppMode", "Guest menu: " + AppModeRules.NameOf(mode) + " chosen");
        _choose(mode);
        Render();
        // The stopwatch starts only after _choose returns, so the time _choose takes is not
        // counted.
        var waited = System.Diagnostics.Stopwatch.StartNew();
        _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _poll.Tick += (_, _) =>
        {
            var done = _settled();
            // Each tick passes whether the apps have settled and the elapsed time to
            // LockScreenSwitchOver. The window stays open until that returns true.
            if (!AppModeRules.LockScreenSwitchOver(done, waited.Elapsed)) return;
            App.Log("AppMode", done
                ? $"Guest menu: the apps are where {AppModeRules.NameOf(mode)} says after {waited.Elapsed.TotalSeconds:F0}s - closing"
                : $"Guest menu: the apps are not where {AppModeRules.NameOf(mode)} says after {waited.Elapsed.TotalSeconds:F0}s - closing anyway");
            CloseSafely();
        };
        _poll.Start();
    }

    // Close is deferred to the dispatcher and an InvalidOperationException from it is swallowed.
    private void CloseSafely() { if (_closing) return; _closing = true; _poll?.Stop(); Dispatcher.BeginInvoke(() => { try { Close(); } catch (InvalidOperationException) { } }); }
}
