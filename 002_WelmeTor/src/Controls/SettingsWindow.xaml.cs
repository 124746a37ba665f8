/*
 * Builds the read-only Video settings tab, which shows the recording-buffer state, per-display
 * screen-capture settings and one card for each RTSP or USB camera source. It also provides a
 * small glyph builder for stroke adjustments. LoadSettings reads everything from the
 * configuration. It matches each enumerated display to a saved screen source or falls back to the
 * shared defaults, keeps the result in a dictionary keyed by device name, and fills the value rows
 * whenever the selected display changes. Camera cards are rebuilt on every load, and running
 * previews are stopped first and again when the tab unloads. While its preview runs, each RTSP
 * card fetches a snapshot every three seconds and checks its cancellation token source before and
 * after each fetch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services.Video;

namespace WelmeTor.Controls;

/// <summary>
/// A small glyph for a stroke adjustment: dots for strokes received, a bar
/// for strokes given back.
/// </summary>
internal static class StrokePip
{
    /// <summary>
    /// All glyph dimensions are in device-independent units before scaling; every size and margin
    /// below is multiplied by the scale argument.
    /// </summary>
    private const double DotSize = 5;
    private const double DotGap = 2;
    private const double BarWidth = 8;
    private const double BarHeight = 2;
    private const double NumeralSize = 8;
    /// <summary>
    /// Caps the drawn dots; a larger positive count still shows three dots and adds a numeral.
    /// </summary>
    private const int MaxDots = 3;

    /// <param name="adjust">
    /// 0 draws nothing. A positive value draws up to three dots, followed by a
    /// numeral carrying the real count when it exceeds three. A negative value
    /// draws a bar, followed by the count when it is below -1.
    /// </param>
    public static FrameworkElement? Build(int adjust, Brush receive, Brush giveBack, double scale = 1.0)
    {
        // Zero yields null rather than an empty panel, so callers must handle a missing glyph.
        if (adjust == 0)
        {
            return null;
        }

        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };

        if (adjust > 0)
        {
            // Example: adjust 2 draws two dots and no numeral; adjust 5 draws three dots followed
            // by "×5".
            var dots = Math.Min(adjust, MaxDots);
            for (var i = 0; i < dots; i++)
            {
                // Only the first dot has a zero left margin, so gaps appear between dots but not
                // before the first one.
                panel.Children.Add(Dot(receive, scale, leftMargin: i == 0 ? 0 : DotGap * scale));
            }
            if (adjust > MaxDots)
            {
                // The numeral carries the full count, not the overflow beyond three, so 5 reads as
                // three dots then "×5".
                panel.Children.Add(Numeral($"×{adjust}", receive, scale));
            }
        }
        else
        {
            // Example: -1 draws only the bar; -4 draws the bar then "4", formatted with the
            // invariant culture so the digits don't follow the user's locale.
            panel.Children.Add(Bar(giveBack, scale));
            if (adjust < -1)
            {
                panel.Children.Add(Numeral((-adjust).ToString(CultureInfo.InvariantCulture), giveBack, scale));
            }
        }

        return panel;
    }

    private static System.Windows.Shapes.Ellipse Dot(Brush fill, double scale, double leftMargin) => new()
    {
        Width = DotSize * scale,
        Height = DotSize * scale,
        Fill = fill,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(leftMargin, 0, 0, 0)
    };

    private static System.Windows.Shapes.Rectangle Bar(Brush fill, double scale) => new()
    {
        Width = BarWidth * scale,
        Height = BarHeight * scale,
        RadiusX = BarHeight * scale / 2,
        RadiusY = BarHeight * scale / 2,
        Fill = fill,
        VerticalAlignment = VerticalAlignment.Center
    };

    private static TextBlock Numeral(string text, Brush fg, double scale) => new()
    {
        Text = text,
        Foreground = fg,
        FontSize = NumeralSize * scale,
        FontWeight = FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(1.5 * scale, 0, 0, 0)
    };
}

public partial class VideoTab : UserControl, ISettingsTab
{
    /// <summary>
    /// Value cells for the selected display's rows, created once in the constructor and rewritten
    /// by LoadSelectedScreenSettings.
    /// </summary>
    private readonly TextBlock _screenEnabledValue;
    private readonly TextBlock _screenShareValue;
    private readonly TextBlock _screenLabelValue;
    private readonly TextBlock _screenResolutionValue;
    private readonly TextBlock _screenFrameRateValue;
    private readonly TextBlock _screenQualityValue;

    public VideoRecordingManager? VideoManager { get; set; }
    /// <summary>
    /// Forwards to the RecordingStatus control, so this property holds no state of its own.
    /// </summary>
    public Action? ToggleRecording { get => RecordingStatus.ToggleRecording; set => RecordingStatus.ToggleRecording = value; }
    /// <summary>
    /// Filled by LoadSettings for every enumerated display, keyed by device name; it holds only the
    /// values shown in the screen rows.
    /// </summary>
    private readonly Dictionary<string, ScreenVideoSettings> _screenSettings = new();
    /// <summary>
    /// The panel objects are kept so StopAllPreviews can reach them; these lists are cleared
    /// together with the matching visual children.
    /// </summary>
    private readonly List<RtspCameraPanel> _rtspPanels = [];
    private readonly List<UsbCameraPanel> _usbPanels = [];

    public VideoTab()
    {
        InitializeComponent();

        // The screen form is built in code and handed to DisplaySelector; each AddValueRow call
        // advances row through ref, and only the returned value text blocks are kept.
        var grid = FormLayoutHelper.CreateFormGrid();
        var row = 0;
        (var _, _screenEnabledValue) = FormLayoutHelper.AddValueRow(grid, ref row, "Recording:", this);
        (var _, _screenShareValue) = FormLayoutHelper.AddValueRow(grid, ref row, "Share by default:", this);
        (var _, _screenLabelValue) = FormLayoutHelper.AddValueRow(grid, ref row, "Label:", this);
        (var _, _screenResolutionValue) = FormLayoutHelper.AddValueRow(grid, ref row, "Resolution:", this);
        (var _, _screenFrameRateValue) = FormLayoutHelper.AddValueRow(grid, ref row, "Frame rate:", this);
        (var _, _screenQualityValue) = FormLayoutHelper.AddValueRow(grid, ref row, "Quality:", this);
        DisplaySelector.SettingsContent = grid;

        // Stops every camera preview when the tab leaves the visual tree, so the RTSP refresh
        // timers stop with it.
        Unloaded += (_, _) => StopAllPreviews();
    }

    public void LoadSettings(AppConfiguration settings)
    {
        BufferEnabledText.Text = FormLayoutHelper.EnabledDisabled(settings.Video.Enabled);
        BufferDurationText.Text = $"{settings.Video.BufferDurationSeconds} seconds";
        RecordingStatus.ToggleButtonVisibility = settings.Video.Enabled ? Visibility.Visible : Visibility.Collapsed;

        // Displays are enumerated before matching so the loop below sees the current set of
        // monitors.
        DisplaySelector.EnumerateDisplays();
        _screenSettings.Clear();
        foreach (var display in DisplaySelector.Displays)
        {
            // The first saved source that the resolver judges to be the same display wins,
            // comparing stable monitor IDs and device names.
            var existing = settings.Video.Screens.Sources.FirstOrDefault(s =>
                Services.Display.DisplaySourceResolver.SameDisplay(
                    s.MonitorStableIds, s.DeviceName, display.StableIds, display.DeviceName));

            if (existing != null)
            {
                // Label and Enabled go onto the display object itself, while the remaining values
                // go into the dictionary.
                display.Label = existing.Label;
                display.Enabled = existing.Enabled;
                _screenSettings[display.DeviceName] = new ScreenVideoSettings
                {
                    ShareByDefault = existing.ShareByDefault,
                    FrameRate = existing.FrameRate,
                    OutputResolution = existing.OutputResolution,
                    OutputQuality = existing.OutputQuality
                };
            }
            else
            {
                // Unmatched displays get the configured defaults, and their Label and Enabled stay
                // as enumeration left them.
                _screenSettings[display.DeviceName] = new ScreenVideoSettings
                {
                    ShareByDefault = settings.Video.Screens.Defaults.ShareByDefault,
                    FrameRate = settings.Video.Screens.Defaults.FrameRate,
                    OutputResolution = settings.Video.Screens.Defaults.OutputResolution,
                    OutputQuality = settings.Video.Screens.Defaults.OutputQuality
                };
            }
        }

        // Runs after the loop, so the labels and enabled flags assigned above are already in place
        // when the canvas is drawn.
        DisplaySelector.RenderCanvas();
        // With no selected display the screen value rows are not refreshed and keep whatever text
        // they had.
        if (DisplaySelector.SelectedDisplay != null)
        {
            LoadSelectedScreenSettings();
        }

        // Previews are stopped before the lists are cleared; otherwise running panels and their
        // timers would no longer be reachable.
        StopAllPreviews();
        RtspCamerasPanel.Children.Clear();
        _rtspPanels.Clear();
        foreach (var source in settings.Video.RtspCameras.Sources)
        {
            AddRtspCameraPanel(source);
        }

        UsbCamerasPanel.Children.Clear();
        _usbPanels.Clear();
        foreach (var source in settings.Video.UsbCameras.Sources)
        {
            AddUsbCameraPanel(source);
        }
    }

    public void UpdateSourceStatus(string label, string text, Brush color)
        => RecordingStatus.UpdateSourceStatus(label, text, color);

    public void ClearSourceStatuses()
        => RecordingStatus.ClearStatuses();

    public void UpdateRecordingButton(bool isRecording)
    {
        RecordingStatus.UpdateRecordingButton(isRecording);
    }

    /// <summary>
    /// A negative index leaves the screen rows as they are.
    /// </summary>
    private void DisplaySelector_SelectionChanged(object? sender, int index)
    {
        if (index >= 0)
        {
            LoadSelectedScreenSettings();
        }
    }

    private void LoadSelectedScreenSettings()
    {
        var selectedDisplay = DisplaySelector.SelectedDisplay;
        if (selectedDisplay == null)
        {
            return;
        }

        _screenEnabledValue.Text = FormLayoutHelper.EnabledDisabled(selectedDisplay.Enabled);
        _screenLabelValue.Text = string.IsNullOrEmpty(selectedDisplay.Label) ? "—" : selectedDisplay.Label;

        // A missing entry falls back to a fresh ScreenVideoSettings, which shows Yes, Native, 30
        // fps and quality 70.
        var settings = _screenSettings.GetValueOrDefault(selectedDisplay.DeviceName) ?? new ScreenVideoSettings();
        _screenShareValue.Text = FormLayoutHelper.YesNo(settings.ShareByDefault);
        _screenResolutionValue.Text = settings.OutputResolution;
        _screenFrameRateValue.Text = FormLayoutHelper.ScreenFrameRateText(settings.FrameRate);
        _screenQualityValue.Text = settings.OutputQuality.ToString();
    }

    /// <summary>
    /// Only the panel's GroupBox enters the visual tree; the panel object itself is tracked so its
    /// preview can be stopped later.
    /// </summary>
    private void AddRtspCameraPanel(RtspCameraSource source)
    {
        var panel = new RtspCameraPanel(source, this);
        _rtspPanels.Add(panel);
        RtspCamerasPanel.Children.Add(panel.Container);
    }

    private void AddUsbCameraPanel(UsbCameraSource source)
    {
        var panel = new UsbCameraPanel(source, this);
        _usbPanels.Add(panel);
        UsbCamerasPanel.Children.Add(panel.Container);
    }

    private void StopAllPreviews()
    {
        foreach (var panel in _rtspPanels)
        {
            panel.StopPreview();
        }

        foreach (var panel in _usbPanels)
        {
            panel.StopPreview();
        }
    }

    /// <summary>
    /// Property initializers supply the values used when no dictionary entry exists for a display.
    /// </summary>
    private class ScreenVideoSettings
    {
        public bool ShareByDefault { get; set; } = true;
        public int FrameRate { get; set; } = 30;
        public string OutputResolution { get; set; } = "Native";
        public int OutputQuality { get; set; } = 70;
    }
}

/// <summary>
/// Shared layout primitives for the per-source camera panels (RTSP and USB):
/// the test/stop buttons, status text, preview surface and the container
/// around the read-only details.
/// </summary>
internal static class CameraPanelChrome
{
    /// <summary>
    /// FindResource throws when a key can't be resolved, so the parent must be able to reach these
    /// style and resource keys.
    /// </summary>
    public static Button MakePreviewButton(FrameworkElement parent) => new()
    {
        Content = "Test Preview",
        Style = (Style)parent.FindResource("SmallSecondaryButton")!
    };

    /// <summary>
    /// Starts collapsed; StartPreview shows it and StopPreview hides it again.
    /// </summary>
    public static Button MakeStopButton(FrameworkElement parent) => new()
    {
        Content = "Stop",
        Visibility = Visibility.Collapsed,
        Style = (Style)parent.FindResource("DangerButton")!,
        Padding = new Thickness(10, 5, 10, 5),
        FontSize = (double)parent.FindResource("UtilityFontSize")!,
        Margin = (Thickness)parent.FindResource("InlineSpacing")!
    };

    public static TextBlock MakeStatusText(FrameworkElement parent) => new()
    {
        Foreground = (Brush)parent.FindResource("SecondaryFg")!,
        FontSize = (double)parent.FindResource("UtilityFontSize")!,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = (Thickness)parent.FindResource("InlineSpacing")!
    };

    /// <summary>
    /// The border starts collapsed and hosts the image, which is capped at 200 units high and
    /// scaled uniformly.
    /// </summary>
    public static (Border border, Image image) MakePreviewSurface(FrameworkElement parent)
    {
        var image = new Image
        {
            MaxHeight = 200,
            Stretch = Stretch.Uniform
        };
        var border = new Border
        {
            Visibility = Visibility.Collapsed,
            Background = (Brush)parent.FindResource("InactiveBg")!,
            BorderBrush = (Brush)parent.FindResource("ControlBorder")!,
            BorderThickness = (Thickness)parent.FindResource("ThinBorder")!,
            CornerRadius = new CornerRadius(8),
            Child = image,
            Margin = new Thickness(0, 6, 0, 0)
        };
        return (border, image);
    }

    /// <summary>
    /// A null or empty label falls back to the supplied header, such as "RTSP Camera".
    /// </summary>
    public static GroupBox MakeContainer(FrameworkElement parent, string label, string fallbackHeader, Grid content) => new()
    {
        Header = string.IsNullOrEmpty(label) ? fallbackHeader : label,
        Style = (Style)parent.FindResource("SubCardGroupBox")!,
        Margin = new Thickness(0, 8, 0, 0),
        Content = content
    };
}

/// <summary>
/// One RTSP camera source under the Video panel's RTSP Cameras section:
/// captured details, a test preview, and live status.
/// </summary>
internal sealed class RtspCameraPanel
{
    /// <summary>
    /// Connection details are captured when the card is built, so it uses those values until
    /// LoadSettings rebuilds the card.
    /// </summary>
    private readonly string _url;
    private readonly string _username;
    private readonly string _password;
    private readonly Border _previewBorder;
    private readonly Image _previewImage;
    private readonly TextBlock _previewStatus;
    private readonly Button _previewButton;
    private readonly Button _previewStopButton;
    /// <summary>
    /// Non-null only while a preview runs; RefreshPreviewAsync treats null or cancelled as a signal
    /// to do nothing.
    /// </summary>
    private System.Threading.CancellationTokenSource? _previewCts;
    private System.Windows.Threading.DispatcherTimer? _previewTimer;

    public GroupBox Container { get; }

    public RtspCameraPanel(RtspCameraSource source, UserControl parent)
    {
        _url = source.Url;
        _username = source.Username;
        _password = source.Password;

        var grid = FormLayoutHelper.CreateFormGrid();
        var row = 0;
        FormLayoutHelper.AddValueRow(grid, ref row, "Enabled:", parent, FormLayoutHelper.YesNo(source.Enabled));
        FormLayoutHelper.AddValueRow(grid, ref row, "Label:", parent, string.IsNullOrEmpty(source.Label) ? "—" : source.Label);
        FormLayoutHelper.AddMonoValueRow(grid, ref row, "URL:", parent, source.Url);
        FormLayoutHelper.AddValueRow(grid, ref row, "Username:", parent, string.IsNullOrEmpty(source.Username) ? "—" : source.Username);
        // Only whether a password exists is shown, never its value.
        FormLayoutHelper.AddValueRow(grid, ref row, "Password:", parent, string.IsNullOrEmpty(source.Password) ? "Not set" : "Set");
        FormLayoutHelper.AddValueRow(grid, ref row, "Record audio:", parent, FormLayoutHelper.YesNo(source.RecordAudio));
        FormLayoutHelper.AddValueRow(grid, ref row, "Share by default:", parent, FormLayoutHelper.YesNo(source.ShareByDefault));
        FormLayoutHelper.AddValueRow(grid, ref row, "Resolution:", parent, source.OutputResolution);
        FormLayoutHelper.AddValueRow(grid, ref row, "Frame rate:", parent, FormLayoutHelper.FrameRateText(source.FrameRate));
        // Any timing other than "camera", compared case-insensitively and including null, shows as
        // arrival time.
        FormLayoutHelper.AddValueRow(grid, ref row, "Frame timing:", parent, string.Equals(source.FrameTiming, "camera", StringComparison.OrdinalIgnoreCase) ? "Camera's clock (for uneven network delivery)" : "Arrival time (default)");
        FormLayoutHelper.AddValueRow(grid, ref row, "Quality:", parent, source.OutputQuality.ToString());

        _previewButton = CameraPanelChrome.MakePreviewButton(parent);
        _previewButton.Click += (_, _) => StartPreview();
        _previewStopButton = CameraPanelChrome.MakeStopButton(parent);
        _previewStopButton.Click += (_, _) => StopPreview();
        _previewStatus = CameraPanelChrome.MakeStatusText(parent);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0)
        };
        buttons.Children.Add(_previewButton);
        buttons.Children.Add(_previewStopButton);
        buttons.Children.Add(_previewStatus);

        FormLayoutHelper.AddFormRow(grid, ref row, buttons, null, parent);

        (_previewBorder, _previewImage) = CameraPanelChrome.MakePreviewSurface(parent);
        FormLayoutHelper.AddFormRow(grid, ref row, _previewBorder, null, parent);

        Container = CameraPanelChrome.MakeContainer(parent, source.Label, "RTSP Camera", grid);
    }

    private void StartPreview()
    {
        // A blank URL shows a message and returns before StopPreview, so any running preview keeps
        // going.
        if (string.IsNullOrWhiteSpace(_url))
        {
            _previewStatus.Text = "No URL configured.";
            return;
        }

        // Stopping first cancels the previous token and timer, so restarting never leaves two
        // timers polling.
        StopPreview();
        _previewCts = new System.Threading.CancellationTokenSource();
        _previewBorder.Visibility = Visibility.Visible;
        _previewStopButton.Visibility = Visibility.Visible;
        _previewStatus.Text = "Connecting...";
        // The first snapshot is requested immediately instead of waiting three seconds for the
        // first tick; errors are handled inside the method.
        _ = RefreshPreviewAsync();

        // Ticks run on the UI dispatcher, and the timer does not wait for a pending refresh before
        // starting the next one.
        _previewTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _previewTimer.Tick += async (_, _) => await RefreshPreviewAsync();
        _previewTimer.Start();
    }

    public void StopPreview()
    {
        // The timer is stopped before cancellation, and _previewCts is set to null, which is what
        // in-flight refreshes check after their await.
        _previewTimer?.Stop();
        _previewTimer = null;
        _previewCts?.Cancel();
        _previewCts?.Dispose();
        _previewCts = null;
        // Clears the last frame and hides the surface, the stop button and the status, returning
        // the card to its idle look.
        _previewImage.Source = null;
        _previewBorder.Visibility = Visibility.Collapsed;
        _previewStopButton.Visibility = Visibility.Collapsed;
        _previewStatus.Text = "";
    }

    private async System.Threading.Tasks.Task RefreshPreviewAsync()
    {
        // Returns at once when no preview is running, for example when a tick fires after
        // StopPreview.
        if (_previewCts?.IsCancellationRequested ?? true)
        {
            return;
        }

        try
        {
            // The URL and username are trimmed, while the password is passed exactly as stored.
            var bytes = await RtspBufferService.CaptureSnapshotAsync(
                _url.Trim(), _username.Trim(), _password, _previewCts.Token);
            // Checked again after the await because StopPreview may have run while the capture was
            // pending; in that case the result is dropped.
            if (_previewCts?.IsCancellationRequested ?? true)
            {
                return;
            }

            if (bytes != null)
            {
                _previewImage.Source = BitmapHelper.FromBytes(bytes);
                // Shows the local time of the frame as hours, minutes and seconds.
                _previewStatus.Text = $"Last frame: {DateTime.Now:HH:mm:ss}";
            }
            else
            {
                // A null result keeps the previous image on screen and only changes the status
                // text.
                _previewStatus.Text = "Failed to capture frame.";
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Other errors are reported only while a preview is still running; a null token source
            // also compares unequal to false, so nothing is shown.
            if (_previewCts?.IsCancellationRequested == false)
            {
                _previewStatus.Text = "Error capturing snapshot.";
            }
        }
    }
}
