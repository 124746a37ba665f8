/*
 * Shows the machine's displays as scaled panes on a canvas, placed by their desktop coordinates,
 * and lets the user select one. EnumerateDisplays reads the layout from DisplayLayoutService and
 * keeps the label and enabled flag of displays already listed, matched by DeviceName. It captures
 * a screenshot thumbnail for each display, replaces the Displays collection and redraws.
 * RenderCanvas rebuilds every pane from Displays and the selected index on each call. Setting
 * SelectedIndex raises SelectionChanging with the old index, toggles the settings panel, redraws,
 * then raises SelectionChanged with the new index.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>
/// A display shown in the selector, with its user label and enabled flag.
/// </summary>
public class DisplayItem : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields for the two mutable properties; each setter raises PropertyChanged on every
    /// assignment, even when the value is unchanged.
    /// </summary>
    private string _label = "";
    private bool _enabled;

    public string DeviceName { get; init; } = "";
    /// <summary>
    /// Used both to place the pane relative to the other displays and as the screen region copied
    /// for the thumbnail.
    /// </summary>
    public System.Windows.Rect Bounds { get; init; }
    public BitmapSource? Thumbnail { get; set; }
    public System.Collections.Generic.IReadOnlyList<string> StableIds { get; init; } = System.Array.Empty<string>();
    public string FriendlyName { get; init; } = "";
    public int MonitorCount { get; init; } = 1;

    /// <summary>
    /// Recomputed on every access; shown as the pane title and in the identify overlay.
    /// </summary>
    public string CanonicalName => Services.Display.DisplayNames.Canonical(FriendlyName, DeviceName, MonitorCount);

    public string Label { get => _label; set { _label = value; PropertyChanged?.Invoke(this, new(nameof(Label))); } }

    /// <summary>
    /// Whether this display is enabled for capture. Defaults to false.
    /// </summary>
    public bool Enabled { get => _enabled; set { _enabled = value; PropertyChanged?.Invoke(this, new(nameof(Enabled))); } }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Visual display layout selector. Shows each display as a labeled thumbnail pane,
/// mimicking the Windows display arrangement screen. Clicking a pane selects it.
/// </summary>
public partial class DisplaySelectorPanel : UserControl
{
    public static readonly DependencyProperty SettingsContentProperty =
        DependencyProperty.Register(nameof(SettingsContent), typeof(object), typeof(DisplaySelectorPanel));

    public object? SettingsContent
    {
        get => GetValue(SettingsContentProperty);
        set => SetValue(SettingsContentProperty, value);
    }
    public ObservableCollection<DisplayItem> Displays { get; } = [];

    /// <summary>
    /// -1 means no selection; any index with no matching item highlights no pane and gives a null
    /// SelectedDisplay.
    /// </summary>
    private int _selectedIndex = -1;
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Assigning the current index again raises no events and does not redraw, so clicking
            // the already selected pane is a no-op.
            if (_selectedIndex == value)
                return;

            // Raised before the field changes, so handlers still see the previous item through
            // SelectedDisplay.
            SelectionChanging?.Invoke(this, _selectedIndex);
            _selectedIndex = value;
            SettingsPanel.Visibility = value >= 0 ? Visibility.Visible : Visibility.Collapsed;
            // Redraws before SelectionChanged, so the new outline is already drawn when handlers
            // run.
            RenderCanvas();
            SelectionChanged?.Invoke(this, value);
        }
    }

    /// <summary>
    /// The bounds check returns null when Displays has shrunk below the stored index.
    /// </summary>
    public DisplayItem? SelectedDisplay =>
        _selectedIndex >= 0 && _selectedIndex < Displays.Count ? Displays[_selectedIndex] : null;

    public event EventHandler<int>? SelectionChanging;
    public event EventHandler<int>? SelectionChanged;

    public DisplaySelectorPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Enumerate displays. Label and enabled state of displays already listed
    /// are kept, matched by DeviceName.
    /// </summary>
    public void EnumerateDisplays()
    {
        // Snapshot of the current items, taken before the list is cleared, so their Label and
        // Enabled can be carried over.
        var existing = Displays.ToDictionary(d => d.DeviceName);
        // Items are built in a separate list, and Displays is replaced only after the whole loop
        // finishes. An exception therefore leaves the old list in place.
        var fresh = new System.Collections.Generic.List<DisplayItem>();

        try
        {
            var paths = DisplayLayoutService.GetDisplayLayout();
            for (int i = 0; i < paths.Count; i++)
            {
                var p = paths[i];
                var bounds = new Rect(p.X, p.Y, p.Width, p.Height);
                // Known device: the label and enabled flag are kept, but bounds, thumbnail, ids
                // and names come from this enumeration.
                if (existing.TryGetValue(p.DeviceName, out var prev))
                {
                    var item = new DisplayItem
                    {
                        DeviceName   = p.DeviceName,
                        Bounds       = bounds,
                        Thumbnail    = CaptureDisplayThumbnail(bounds),
                        StableIds    = p.StableIds,
                        FriendlyName = p.FriendlyName,
                        MonitorCount = p.Monitors.Count,
                        Label        = prev.Label,
                        Enabled      = prev.Enabled,
                    };
                    fresh.Add(item);
                }
                else
                {
                    // New device: the label is derived from its 1-based layout position, so the
                    // third path gets "Display 3". Enabled stays at its default of false.
                    fresh.Add(new DisplayItem
                    {
                        DeviceName   = p.DeviceName,
                        Bounds       = bounds,
                        Thumbnail    = CaptureDisplayThumbnail(bounds),
                        StableIds    = p.StableIds,
                        FriendlyName = p.FriendlyName,
                        MonitorCount = p.Monitors.Count,
                        Label        = $"Display {i + 1}",
                    });
                }
            }

            Displays.Clear();
            foreach (var d in fresh)
                Displays.Add(d);
        }
        catch
        {
            // Ignore enumeration errors gracefully
        }

        // Runs even after a failed enumeration, redrawing whatever list remains.
        RenderCanvas();
    }

    /// <summary>
    /// Panes are not bound to the items, so a change to Label or Enabled appears only after this
    /// runs again.
    /// </summary>
    public void RenderCanvas()
    {
        DisplayCanvas.Children.Clear();

        if (Displays.Count == 0)
        {
            var noData = new TextBlock
            {
                Text = "No displays detected",
                Foreground = (Brush)FindResource("SecondaryFg"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            Canvas.SetLeft(noData, 10);
            Canvas.SetTop(noData, 60);
            DisplayCanvas.Children.Add(noData);
            return;
        }

        // Compute bounding box of all displays
        double minX = Displays.Min(d => d.Bounds.Left);
        double minY = Displays.Min(d => d.Bounds.Top);
        double maxX = Displays.Max(d => d.Bounds.Right);
        double maxY = Displays.Max(d => d.Bounds.Bottom);
        // Size of the union of all displays. For example, two 1920x1080 displays at x=0 and x=1920
        // give 3840 by 1080.
        double totalW = maxX - minX;
        double totalH = maxY - minY;

        // ActualWidth is 0 before the first layout pass, so 400 is used. The height comes from the
        // Height property, which must be set explicitly because an unset Height is NaN.
        double canvasW = DisplayCanvas.ActualWidth > 0 ? DisplayCanvas.ActualWidth : 400;
        double canvasH = DisplayCanvas.Height;
        // With canvas 400x200 and the 3840x1080 union, the scale is min(360/3840, 160/1080) =
        // 0.09375. Each 1920x1080 display becomes a 180 by 101.25 pane.
        double padding = 20;

        // Scale to fit while preserving aspect ratio
        double scale = Math.Min((canvasW - padding * 2) / totalW, (canvasH - padding * 2) / totalH);

        for (int i = 0; i < Displays.Count; i++)
        {
            var display = Displays[i];
            bool isEnabled = display.Enabled;
            bool isSelected = (i == _selectedIndex);

            Brush thumb;
            if (display.Thumbnail is not null)
            {
                // UniformToFill keeps the screenshot's aspect and crops any overflow; freezing
                // makes the brush immutable.
                var imageBrush = new ImageBrush(display.Thumbnail) { Stretch = Stretch.UniformToFill };
                imageBrush.Freeze();
                thumb = imageBrush;
            }
            else
            {
                // Without a thumbnail, the fill colour itself shows whether the display is
                // enabled.
                thumb = isEnabled ? (Brush)FindResource("AccentBg") : (Brush)FindResource("SurfaceBg");
            }

            // Tag stores the pane's index in Displays, which DisplayRect_Click reads back to
            // select it.
            var border = new Border
            {
                Width = display.Bounds.Width * scale,
                Height = display.Bounds.Height * scale,
                Background = thumb,
                BorderBrush = isSelected ? Brushes.White : (Brush)FindResource("ControlBorder"),
                BorderThickness = new Thickness(isSelected ? 2 : 1),
                CornerRadius = new CornerRadius(3),
                Cursor = Cursors.Hand,
                Tag = i,
                ClipToBounds = true,
            };

            var label = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            label.Children.Add(new TextBlock
            {
                Text = display.CanonicalName,
                Foreground = Brushes.White,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // Shows "Off" when disabled; otherwise the label, or "Enabled" when the label is
            // empty.
            label.Children.Add(new TextBlock
            {
                Text = display.Enabled ? (string.IsNullOrEmpty(display.Label) ? "Enabled" : display.Label) : "Off",
                Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
                FontSize = 9,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });

            // A translucent black strip sits behind the text only over a thumbnail; over a plain
            // fill the strip is fully transparent.
            var labelBg = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(display.Thumbnail is not null ? (byte)0x99 : (byte)0x00, 0x00, 0x00, 0x00)),
                VerticalAlignment = VerticalAlignment.Bottom,
                Padding = new Thickness(4, 2, 4, 2),
                Child = label,
            };

            // Only show the coloured outline on top of the thumbnail when the
            // display is enabled. WHITE outline marks the current selection.
            if (isEnabled && display.Thumbnail is not null)
            {
                // Overrides the initial outline: accent at width 2, or white at width 3 when
                // selected.
                border.BorderBrush = isSelected ? Brushes.White : (Brush)FindResource("AccentBg");
                border.BorderThickness = new Thickness(isSelected ? 3 : 2);
            }

            // Use a Grid to host the label over the thumbnail fill
            var grid = new Grid();
            // A Grid lets the bottom-aligned label strip stretch across the pane's full width.
            grid.Children.Add(labelBg);
            border.Child = grid;

            border.MouseLeftButtonDown += DisplayRect_Click;

            // Offset from the union's top-left, scaled, plus padding. In the example above, the
            // display at x=1920 lands at 20 + 1920 × 0.09375 = 200.
            Canvas.SetLeft(border, padding + (display.Bounds.Left - minX) * scale);
            Canvas.SetTop(border, padding + (display.Bounds.Top - minY) * scale);
            DisplayCanvas.Children.Add(border);
        }
    }

    private void DisplayRect_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is Border border && border.Tag is int idx)
        {
            SelectedIndex = idx;
            // Marking the event handled stops it from bubbling up to the canvas, whose handler
            // would clear the selection again.
            e.Handled = true;
        }
    }

    private void DisplayCanvas_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicking empty canvas space clears the selection and hides the settings panel.
        SelectedIndex = -1;
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Clears the selection first, so the index never points into the rebuilt list and handlers
        // see the change.
        SelectedIndex = -1;
        EnumerateDisplays();
    }

    private void IdentifyButton_Click(object sender, RoutedEventArgs e)
    {
        // Display bounds are in device (physical) pixels, but window positions
        // are in device-independent units. Convert before computing window
        // positions, otherwise on scaled displays the number overlay lands on
        // a different screen.
        double scaleX = 1.0;
        double scaleY = 1.0;
        // There is no presentation source while the control is outside a visual tree; the scales
        // then stay at 1.
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget is not null)
        {
            // These are device-to-DIP factors. At 150% scaling they are about 0.667, so a
            // 2560-pixel-wide display spans roughly 1706.7 units.
            scaleX = source.CompositionTarget.TransformFromDevice.M11;
            scaleY = source.CompositionTarget.TransformFromDevice.M22;
        }

        var items = Displays.Count > 0 ? Displays.ToList() : null;
        if (items is null)
            return;

        foreach (var item in items)
        {
            // Falls back to "?" when no number can be parsed from the device name.
            var number = Services.Display.DisplayNames.ParseDisplayNumber(item.DeviceName) ?? "?";

            double winW = 320;
            double winH = 150;
            // Centres the 320x150 window on the display. At scale 1, with X=1920 and width 1920:
            // 1920 + (1920 - 320) / 2 = 2720.
            double winX = (item.Bounds.X * scaleX) + ((item.Bounds.Width * scaleX) - winW) / 2;
            double winY = (item.Bounds.Y * scaleY) + ((item.Bounds.Height * scaleY) - winH) / 2;

            // WPF requires WindowStyle.None when AllowsTransparency is true; the background alpha
            // lets the desktop show through.
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = new SolidColorBrush(Color.FromArgb(0xDD, 0x00, 0x00, 0x00)),
                Topmost = true,
                ShowInTaskbar = false,
                Width = winW,
                Height = winH,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = winX,
                Top = winY,
            };

            var panel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            panel.Children.Add(new TextBlock
            {
                Text = number,
                Foreground = Brushes.White,
                FontSize = 64,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            panel.Children.Add(new TextBlock
            {
                Text = item.CanonicalName,
                Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
                FontSize = 14,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = winW - 20,
                HorizontalAlignment = HorizontalAlignment.Center,
            });

            window.Content = panel;
            window.Show();

            // Each overlay gets its own timer. The timer stops before closing its window, so the
            // Tick handler runs only once, after three seconds.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                window.Close();
            };
            timer.Start();
        }
    }

    private static BitmapSource? CaptureDisplayThumbnail(Rect bounds)
    {
        try
        {
            // Fractional coordinates are truncated toward zero.
            int x = (int)bounds.X;
            int y = (int)bounds.Y;
            int w = (int)bounds.Width;
            int h = (int)bounds.Height;

            // Returns null for empty or negative sizes, because a Bitmap cannot be created with
            // them.
            if (w <= 0 || h <= 0)
                return null;

            using var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
                g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(w, h));

            using var ms = new MemoryStream();
            // The screenshot is encoded as JPEG into memory and rewound, so BitmapImage reads it
            // from the start.
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            ms.Position = 0;

            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream can be disposed when
            // the method returns. Freezing makes the image immutable and usable from other
            // threads.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch
        {
            // Any capture or encoding failure yields null, and RenderCanvas then draws a plain
            // coloured pane.
            return null;
        }
    }
}
