/*
 * Shows a 64-DIP round lettered chip as a borderless, topmost, non-activating window and places it
 * on its display by two fractions of that display's work area. The constructor only parks the chip
 * at the work area's corner. Once the native window exists, Place measures the chip in physical
 * pixels and moves it, and Reposition does the same for new fractions. Taps by mouse or touch
 * raise Tapped with the chip itself. PlayLandingPulse animates the scale transform shared with the
 * chip's border.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WelmeTor.Helpers;
using WelmeTor.Services.Display;
using Drawing = System.Drawing;

namespace WelmeTor.Windows;

/// <summary>
/// The guest overlay's chip: a small round button that floats over the simulator on one
/// display, at a fraction of that display's work area. Tapping it opens the guest menu.
/// </summary>
public sealed class GuestOverlayIconWindow : Window
{
    private const double SizeDip = 64;
    /// <summary>
    /// The transform is centred on the chip's middle (32, 32), so the pulse grows out from the
    /// centre rather than from the top-left corner.
    /// </summary>
    private readonly ScaleTransform _pulse = new(1, 1, SizeDip / 2, SizeDip / 2);
    private double _xFraction;
    private double _yFraction;

    public GuestOverlayIconWindow(LogicalDisplayInfo display, Drawing.Rectangle workArea, double xFraction, double yFraction)
    {
        Display = display;
        WorkArea = workArea;
        _xFraction = xFraction;
        _yFraction = yFraction;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Width = Height = SizeDip;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // This is only a starting spot; Place sets the exact position once the handle exists.
        Left = workArea.Left;
        Top = workArea.Top;

        var chip = new Border
        {
            CornerRadius = new CornerRadius(SizeDip / 2),
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.White,
            RenderTransform = _pulse,
            Child = new TextBlock
            {
                Text = "W",
                FontSize = 28,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
            Cursor = Cursors.Hand,
        };
        chip.SetResourceReference(Border.BackgroundProperty, "AccentBg");
        chip.MouseLeftButtonUp += (_, _) => Tapped?.Invoke(this);
        // Marking the touch as handled keeps WPF from promoting it to a mouse event, so one tap
        // raises Tapped only once.
        chip.TouchUp += (_, e) => { e.Handled = true; Tapped?.Invoke(this); };
        Content = chip;

        SourceInitialized += (_, _) =>
        {
            Place();
            OverlayTopmostGuard.Attach(this);
        };
    }

    public LogicalDisplayInfo Display { get; }

    /// <summary>The work area of the chip's screen, in physical pixels.</summary>
    public Drawing.Rectangle WorkArea { get; }

    public event Action<GuestOverlayIconWindow>? Tapped;

    /// <summary>Moves the chip to new fractions of the work area.</summary>
    public void Reposition(double xFraction, double yFraction)
    {
        _xFraction = xFraction;
        _yFraction = yFraction;
        Place();
    }

    /// <summary>
    /// Place uses this measured rectangle to work out the free space in physical pixels.
    /// </summary>
    public Drawing.Rectangle CurrentPhysicalRect() => ScreenPlacement.PhysicalRect(this);

    /// <summary>Physical pixels per DIP on the chip's monitor.</summary>
    public double DpiScale() => VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>A short grow-and-settle pulse: something just landed on the chip.</summary>
    public void PlayLandingPulse()
    {
        // Starts at 1.25 scale and eases back to 1 over 320 ms, overshooting slightly because of
        // BackEase; a repeated call starts again from 1.25.
        var pulse = new DoubleAnimation(1.25, 1, TimeSpan.FromMilliseconds(320)) { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut } };
        _pulse.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
        _pulse.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
    }

    private void Place()
    {
        var rect = CurrentPhysicalRect();
        // Until the window has a measurable rectangle, there is nothing to place.
        if (rect.IsEmpty) return;
        // The fractions are clamped to 0..1 of the free space, so the chip stays inside the work
        // area. With a 1920-pixel area at left 0 and a 96-pixel chip, a fraction of 1 gives 1824
        // and 0.5 gives 912. Max(0, ...) keeps the offset from going negative when the chip is
        // wider than the area.
        int x = WorkArea.Left + (int)Math.Round(Math.Clamp(_xFraction, 0, 1) * Math.Max(0, WorkArea.Width - rect.Width));
        int y = WorkArea.Top + (int)Math.Round(Math.Clamp(_yFraction, 0, 1) * Math.Max(0, WorkArea.Height - rect.Height));
        ScreenPlacement.MoveToPhysical(this, x, y);
    }
}
