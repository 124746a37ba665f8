/*
 * Builds a left-edge toast that lists per-hole stroke adjustments, with one grid row per content
 * line. The league line and the notice appear only when they are not blank. A DispatcherTimer
 * closes the window after the given time, 10 seconds by default, and the same duration drives the
 * countdown bar once the window loads. The first close is intercepted so a fade-out can play
 * before the real close. The window joins ToastStack.LeftEdge once it has a handle and leaves the
 * stack after closing, and ShowOnAllScreens opens one instance per monitor, each tagged with its
 * screen.
 */
using Forms = System.Windows.Forms;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WelmeTor.Controls;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Dialogs;

/// <summary>
/// The automatic per-hole stroke toast: one row per player line, with the
/// league line and the notice beneath. Left-edge slide-in, countdown bar, and
/// click-to-dismiss.
/// </summary>
public partial class HoleStrokesToast : Window
{
    /// <summary>
    /// Fixed name width, so long names are trimmed with an ellipsis and every row's adjustment
    /// column starts at the same x.
    /// </summary>
    private const double NameColumnWidth = 240;
    private readonly DispatcherTimer _autoCloseTimer;

    /// <summary>Monitor this toast is shown on; drives <see cref="ToastStack.LeftEdge"/>.</summary>
    internal Forms.Screen? TargetScreen { get; set; }

    public HoleStrokesToast(HoleStrokesToastContent content, TimeSpan? autoDismiss = null)
    {
        BrandPalette.ApplyTo(this);
        InitializeComponent();
        TitleText.Text = $"Hole {content.HoleNumber} — strokes";
        // Resource lookup with guards: a missing theme brush falls back to
        // plain white.
        var green = TryFindResource("LinkFg") as Brush ?? Brushes.White;
        var red = TryFindResource("StatusWarnFg") as Brush ?? Brushes.White;
        var nameBrush = TryFindResource("LabelFg") as Brush ?? Brushes.White;
        // Rows follow the order of content.Lines, and an empty list still shows the title.
        foreach (var line in content.Lines)
            LinesPanel.Children.Add(BuildRow(line, green, red, nameBrush));
        if (!string.IsNullOrWhiteSpace(content.LeagueLine))
        {
            LeagueText.Text = content.LeagueLine;
            LeagueText.Visibility = Visibility.Visible;
        }
        if (!string.IsNullOrWhiteSpace(content.Notice))
        {
            NoticeText.Text = content.Notice;
            NoticeText.Visibility = Visibility.Visible;
        }
        var autoCloseDuration = autoDismiss ?? TimeSpan.FromSeconds(10);
        _autoCloseTimer = new DispatcherTimer { Interval = autoCloseDuration };
        _autoCloseTimer.Tick += (_, _) => Close();
        // The timer starts here, but the countdown bar only starts on Loaded, so the bar can lag
        // the actual close slightly.
        _autoCloseTimer.Start();
        Loaded += (_, _) =>
        {
            UiAnimations.PlayToastEntrance(RootBorder, SlideTransform, true);
            UiAnimations.StartCountdown(CountdownScale, autoCloseDuration);
        };
    }

    // Plus/minus pip beside the sentence.
    private static Grid BuildRow(HoleStrokesLine line, Brush receive, Brush giveBack, Brush nameFg)
    {
        var row = new Grid { Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.None, BayStep.Close) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(NameColumnWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var name = new TextBlock
        {
            Text = line.PlayerName,
            Foreground = nameFg,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(name, 0);
        row.Children.Add(name);

        var adjust = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        const double pipHeightRatio = 1.4;
        FrameworkElement? pip = line.IsTeam
            ? null // a team line gets no per-player pip
            : StrokePip.Build(line.Adjust, receive, giveBack, pipHeightRatio);
        // Handles both the team case and any null returned by StrokePip.Build, so a null pip never
        // gets a margin or a slot.
        if (pip is not null)
        {
            pip.Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.Gap, BayStep.None);
            adjust.Children.Add(pip);
        }
        // A negative Adjust uses the give-back brush (StatusWarnFg), while zero or a positive
        // value uses receive (LinkFg); for example, -1 is colored with StatusWarnFg and 2 with
        // LinkFg.
        adjust.Children.Add(new TextBlock
        {
            Text = StrokeFormat.Sentence(line.Adjust, line.IsTeam),
            Foreground = line.Adjust < 0 ? giveBack : receive,
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(adjust, 1);
        row.Children.Add(adjust);
        return row;
    }

    /// <summary>
    /// Shows the toast on every attached monitor at once.
    /// </summary>
    public static MultiScreenWindowSet<HoleStrokesToast> ShowOnAllScreens(
        HoleStrokesToastContent content, TimeSpan? autoDismiss = null) =>
        MultiScreenWindowSet<HoleStrokesToast>.Open(
            screen => new HoleStrokesToast(content, autoDismiss) { TargetScreen = screen },
            (toast, screen) => ScreenPlacement.ShowUnactivatedOnScreen(toast, screen));

    // OnClosing, not Closed: Closed fires after the window is gone, too late to
    // animate.
    private bool _fadeOutDone;

    /// <summary>
    /// The first call cancels the close and starts the fade. FadeOutThen then calls Close again,
    /// which goes through because the flag is already set.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_fadeOutDone)
        {
            e.Cancel = true;
            _fadeOutDone = true;
            UiAnimations.FadeOutThen(RootBorder, Close);
        }
        base.OnClosing(e);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Registration waits until now, when the window has a handle, and uses TargetScreen to
        // choose the stack's monitor.
        ToastStack.LeftEdge.Add(this, TargetScreen);
        WelmeTor.Helpers.OverlayTopmostGuard.Attach(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the timer so no later Tick calls Close on a window that is already gone, then
        // removes the toast from the stack.
        _autoCloseTimer.Stop();
        base.OnClosed(e);
        ToastStack.LeftEdge.Remove(this);
    }

    private void DismissButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
