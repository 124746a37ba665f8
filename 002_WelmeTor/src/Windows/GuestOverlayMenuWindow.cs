/*
 * Builds the guest menu once from a single GetMenuState snapshot, as a column of tile buttons with
 * an optional strokes block at the end; the snapshot is not read again while the menu is open. An
 * optional action that is null leaves its item out, and each item's enabled flag and note come
 * from the snapshot. Every button starts the fade-out close and then runs its action. After
 * layout, the menu is placed beside the chip's rectangle inside the work area, and losing
 * activation or pressing Escape closes it the same way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelmeTor.Helpers;
using WelmeTor.Services;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace WelmeTor.Windows;

/// <summary>
/// The guest overlay's menu, opened from the chip beside it: capture, view last shot, scorecard,
/// check-in, the GSPro Connect and Jallelia windows, mode switch, restart and staff. Each item is
/// enabled from the menu state the actions report; any pick closes the menu.
/// </summary>
public sealed class GuestOverlayMenuWindow : Window
{
    private readonly GuestOverlayActions _actions;
    private readonly Forms.Screen _screen;
    private readonly Drawing.Rectangle _iconRect;
    private readonly Drawing.Rectangle _workArea;
    /// <summary>
    /// Set on the first close request, so later requests, such as a Deactivated that arrives during
    /// the fade, do nothing.
    /// </summary>
    private bool _fading;

    public GuestOverlayMenuWindow(GuestOverlayActions actions, Forms.Screen screen, Drawing.Rectangle iconRect, Drawing.Rectangle workArea)
    {
        _actions = actions;
        _screen = screen;
        _iconRect = iconRect;
        _workArea = workArea;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The target screen is handed over before the window is shown; PlaceBesideIcon sets the
        // final spot once the menu has its size.
        ScreenPlacement.HintOnScreen(this, screen, 48);

        // This one snapshot drives every enabled flag, label and note below.
        var state = actions.GetMenuState();
        var items = new StackPanel { MinWidth = 300 };
        // The two capture items are always enabled.
        Add(items, "Take a screenshot", true, actions.TakeScreenshot);
        Add(items, "Save a video clip", true, actions.CaptureVideo);
        // Actions that take a screen are passed the menu's own screen.
        Add(items, "View last shot", state.CanViewLast, () => actions.ViewLastShot(screen));
        Add(items, "Scorecard", state.CanShowScorecard, () => actions.ShowScorecard(screen));
        Add(items, "Check in players", state.CanIdentifyPlayers, actions.IdentifyPlayers);
        if (actions.BringGsproToFront is { } front) Add(items, "Bring GSPro to the front", state.CanBringGsproToFront, front);
        // Each of these toggles appears only when both the action and its label exist, and its
        // wording comes from the snapshot.
        if (actions.ToggleGspConnectWindow is { } connect && state.ConnectWindowLabel is { } connectLabel) Add(items, connectLabel, true, connect);
        if (actions.ToggleJalleliaWindow is { } jallelia && state.JalleliaWindowLabel is { } jalleliaLabel) Add(items, jalleliaLabel, true, jallelia);
        Add(items, "Restart GSPro Connect", state.CanRestartConnect, actions.RestartGspConnect);
        if (actions.SwitchMode is { } mode)
            Add(items, $"{AppModeRules.GuestMenuGlyph} {AppModeRules.GuestMenuItem}", state.CanSwitchMode, () => mode(screen), state.ModeWhyNot ?? state.ModeNow);
        if (actions.RestartApps is { } restart) Add(items, "Restart apps", state.CanRestartApps, () => restart(screen), state.RestartWhyNot);
        if (actions.OpenStaff is { } staff) Add(items, "Staff…", true, () => staff(screen));
        // The strokes block is plain text under the buttons: an optional heading, one "name:
        // value" line per player, and an optional notice.
        if (state.Strokes is { } strokes)
        {
            var block = new StackPanel { Margin = new Thickness(12, 8, 12, 8) };
            if (strokes.Heading is { } heading) block.Children.Add(Line(heading, "TouchSectionLabel"));
            foreach (var line in strokes.Lines) block.Children.Add(Line($"{line.PlayerName}: {line.Value}", "TouchSummary"));
            if (strokes.Notice is { } notice) block.Children.Add(Line(notice, "TouchRadioSub"));
            items.Children.Add(block);
        }

        var card = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(8), Child = items };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBg");
        card.SetResourceReference(Border.BorderBrushProperty, "ControlBorder");
        card.BorderThickness = new Thickness(1);
        Content = card;

        // Placement waits for Loaded, when SizeToContent has given the menu a size that can be
        // measured.
        Loaded += (_, _) => PlaceBesideIcon();
        SourceInitialized += (_, _) => OverlayTopmostGuard.Attach(this);
        // Losing activation to any other window closes the menu.
        Deactivated += (_, _) => CloseWithFade();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) CloseWithFade(); };
    }

    /// <summary>Fades the menu out and closes it.</summary>
    public void CloseWithFade()
    {
        if (_fading) return;
        _fading = true;
        // Close is handed to FadeOutThen as the step to run once the fade is done.
        UiAnimations.FadeOutThen(this, Close);
    }

    private void Add(Panel items, string label, bool enabled, Action act, string? note = null)
    {
        var button = new Button
        {
            Content = note is { Length: > 0 } ? $"{label}\n{note}" : label,
            IsEnabled = enabled,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(2),
        };
        button.SetResourceReference(StyleProperty, "TouchTileButton");
        button.Click += (_, _) =>
        {
            // Closing starts before the action runs, so the menu closes on every pick even if the
            // action throws.
            CloseWithFade();
            act();
        };
        items.Children.Add(button);
    }

    private static TextBlock Line(string text, string style)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(StyleProperty, style);
        return block;
    }

    // Beside the chip, on the work area's inner side, kept inside the work area.
    private void PlaceBesideIcon()
    {
        var menu = ScreenPlacement.PhysicalRect(this);
        if (menu.IsEmpty) return;
        // The menu opens toward the work area's centre: when the chip's centre lies right of the
        // area's centre, the menu goes on the chip's left.
        var toLeft = _iconRect.Left + _iconRect.Width / 2 > _workArea.Left + _workArea.Width / 2;
        // For example, with an area of 0..1920, a chip at 1824 that is 96 wide (centre 1872) and a
        // menu 450 wide, x = 1824 - 450 - 8 = 1366.
        int x = toLeft ? _iconRect.Left - menu.Width - 8 : _iconRect.Right + 8;
        // This centres the menu vertically on the chip.
        int y = _iconRect.Top + _iconRect.Height / 2 - menu.Height / 2;
        // Clamping keeps the menu inside the work area. Max pins a menu that is too large to the
        // left or top edge, because Math.Clamp would throw if its maximum were below its minimum.
        x = Math.Clamp(x, _workArea.Left, Math.Max(_workArea.Left, _workArea.Right - menu.Width));
        y = Math.Clamp(y, _workArea.Top, Math.Max(_workArea.Top, _workArea.Bottom - menu.Height));
        ScreenPlacement.MoveToPhysical(this, x, y);
    }
}
