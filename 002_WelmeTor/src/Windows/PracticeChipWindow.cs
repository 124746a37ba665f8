using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelmeTor.Helpers;
using Drawing = System.Drawing;

namespace WelmeTor.Windows;

/// <summary>
/// One practice chip beside the guest chip: a caption (Player, Type, Club) over the current value.
/// Tapping it opens its picker; the controller lays the chips out in physical pixels.
/// </summary>
public sealed class PracticeChipWindow : Window
{
    private readonly TextBlock _value = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };

    public PracticeChipWindow(PracticeChipKind kind, string caption)
    {
        Kind = kind;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;

        var label = new TextBlock { Text = caption.ToUpperInvariant(), FontSize = 11 };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TouchSubFg");
        var stack = new StackPanel();
        stack.Children.Add(label);
        stack.Children.Add(_value);
        var chip = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 6, 12, 6),
            BorderThickness = new Thickness(1),
            MinWidth = 72,
            Child = stack,
            Cursor = Cursors.Hand,
        };
        chip.SetResourceReference(Border.BackgroundProperty, "SurfaceBg");
        chip.SetResourceReference(Border.BorderBrushProperty, "ControlBorder");
        chip.MouseLeftButtonUp += (_, _) => Tapped?.Invoke(this);
        chip.TouchUp += (_, e) => { e.Handled = true; Tapped?.Invoke(this); };
        Content = chip;

        SizeChanged += (_, _) => ContentResized?.Invoke(this);
        SourceInitialized += (_, _) => OverlayTopmostGuard.Attach(this);
    }

    public PracticeChipKind Kind { get; }

    public event Action<PracticeChipWindow>? Tapped;

    public event Action<PracticeChipWindow>? ContentResized;

    /// <summary>Shows the value, or the placeholder when there is none.</summary>
    public void SetValue(string? value, string placeholder) =>
        _value.Text = string.IsNullOrEmpty(value) ? placeholder : value;

    /// <summary>Moves the chip's top-left corner to a physical point.</summary>
    public void MoveTo(int x, int y) => ScreenPlacement.MoveToPhysical(this, x, y);

    public Drawing.Rectangle CurrentPhysicalRect() => ScreenPlacement.PhysicalRect(this);
}
