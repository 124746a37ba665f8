/*
 * Lets the user edit screen-video and camera recording options, and preview the configured camera,
 * inside a WPF tab. LoadSettings copies an AppSettings object into the controls, ValidateSettings
 * checks the buffer duration, and ApplyToSettings builds a fresh VideoSettings from the controls.
 * The host drives the recording button and the status lines through the Update methods and the
 * ToggleRecording callback. A camera preview runs as a repeating snapshot loop: a DispatcherTimer
 * and a CancellationTokenSource, held in two fields, are created together on start and torn down
 * together in StopPreview.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelmeTor.Models;

namespace WelmeTor.Controls;

public partial class VideoSettingsTab : UserControl
{
    /// <summary>
    /// Set by the host; the toggle button calls it, and a click does nothing while it is null.
    /// </summary>
    public Action? ToggleRecording { get; set; }

    /// <summary>Reference to the live VideoRecordingManager for preview enumeration.</summary>
    public Services.Video.VideoRecordingManager? VideoManager { get; set; }

    /// <summary>
    /// Token for the current preview loop; null whenever no preview is running, which is how
    /// RefreshPreviewAsync knows to stop.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    private System.Windows.Threading.DispatcherTimer? _previewTimer;

    public VideoSettingsTab()
    {
        InitializeComponent();
        VideoQualitySlider.ValueChanged += (_, _) =>
            VideoQualityLabel.Text = ((int)VideoQualitySlider.Value).ToString();
        CameraQualitySlider.ValueChanged += (_, _) =>
            CameraQualityLabel.Text = ((int)CameraQualitySlider.Value).ToString();
        // Stops the preview when the tab leaves the visual tree, so the timer does not keep
        // capturing for a control nobody sees.
        Unloaded += (_, _) => StopPreview();
    }

    public void LoadSettings(AppSettings settings)
    {
        VideoEnabledCheck.IsChecked = settings.Video.Enabled;

        VideoBufferDurationBox.Text = settings.Video.BufferDurationSeconds.ToString();
        ScreenshotSettingsTab.SelectComboBoxByTag(VideoFrameRateCombo, settings.Video.FrameRate.ToString());
        ScreenshotSettingsTab.SelectComboBoxByTag(VideoResolutionCombo, settings.Video.OutputResolution);
        VideoQualitySlider.Value = settings.Video.OutputQuality;
        VideoQualityLabel.Text = settings.Video.OutputQuality.ToString();

        CameraEnabledCheck.IsChecked = settings.Video.Camera.Enabled;
        ScreenshotSettingsTab.SelectComboBoxByTag(CameraTypeCombo, settings.Video.Camera.Type.ToString());
        // Called directly as well as from SelectionChanged, so the RTSP and USB panels match the
        // saved type even if selecting the tag raised no change event.
        UpdateCameraTypePanels();
        RtspUrlBox.Text = settings.Video.Camera.Url;
        RtspUsernameBox.Text = settings.Video.Camera.Username;
        RtspPasswordBox.Password = settings.Video.Camera.Password;
        CameraRecordAudioCheck.IsChecked = settings.Video.Camera.RecordAudio;
        CameraIncludeByDefaultCheck.IsChecked = settings.Video.Camera.IncludeByDefault;
        ScreenshotSettingsTab.SelectComboBoxByTag(CameraResolutionCombo, settings.Video.Camera.OutputResolution);
        ScreenshotSettingsTab.SelectComboBoxByTag(CameraFrameRateCombo, settings.Video.Camera.FrameRate.ToString());
        CameraQualitySlider.Value = settings.Video.Camera.OutputQuality;
        CameraQualityLabel.Text = settings.Video.Camera.OutputQuality.ToString();

        // Restore saved USB device selection
        if (!string.IsNullOrEmpty(settings.Video.Camera.UsbDeviceName))
        {
            // The combo holds only the saved name until Refresh enumerates real devices; with an
            // empty saved name the combo is left unchanged.
            UsbVideoDeviceCombo.Items.Clear();
            UsbVideoDeviceCombo.Items.Add(settings.Video.Camera.UsbDeviceName);
            UsbVideoDeviceCombo.SelectedIndex = 0;
        }
        if (!string.IsNullOrEmpty(settings.Video.Camera.UsbAudioDeviceName))
        {
            UsbAudioDeviceCombo.Items.Clear();
            UsbAudioDeviceCombo.Items.Add(settings.Video.Camera.UsbAudioDeviceName);
            UsbAudioDeviceCombo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Fallbacks for unreadable input: buffer 90 s, screen frame rate 30, resolution "Native",
    /// camera type RTSP, camera frame rate 0. Range is not checked here; ValidateSettings is the
    /// 10–600 check.
    /// </summary>
    public void ApplyToSettings(AppSettings settings)
    {
        if (!int.TryParse(VideoBufferDurationBox.Text, out var bufferDuration)) bufferDuration = 90;

        var fpsTag = (VideoFrameRateCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        if (!int.TryParse(fpsTag, out var fps)) fps = 30;

        var resTag = (VideoResolutionCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Native";

        var camTypeTag = (CameraTypeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        var camType = Enum.TryParse<CameraType>(camTypeTag, out var ct) ? ct : CameraType.RTSP;

        // settings.Video is replaced by a new object, so any VideoSettings or CameraSettings
        // member not assigned below takes its type's default rather than its previous value.
        settings.Video = new VideoSettings
        {
            Enabled = VideoEnabledCheck.IsChecked == true,
            BufferDurationSeconds = bufferDuration,
            FrameRate = fps,
            SegmentDurationSeconds = Math.Min(30, bufferDuration),
            OutputResolution = resTag,
            OutputQuality = (int)VideoQualitySlider.Value,
            Camera = new CameraSettings
            {
                Type = camType,
                Enabled = CameraEnabledCheck.IsChecked == true,
                Url = RtspUrlBox.Text.Trim(),
                Username = RtspUsernameBox.Text.Trim(),
                Password = RtspPasswordBox.Password,
                RecordAudio = CameraRecordAudioCheck.IsChecked == true,
                IncludeByDefault = CameraIncludeByDefaultCheck.IsChecked == true,
                OutputResolution = ((CameraResolutionCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString()) ?? "Native",
                FrameRate = int.TryParse((CameraFrameRateCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var camFps) ? camFps : 0,
                OutputQuality = (int)CameraQualitySlider.Value,
                UsbDeviceName = UsbVideoDeviceCombo.SelectedItem?.ToString() ?? string.Empty,
                UsbAudioDeviceName = UsbAudioDeviceCombo.SelectedItem?.ToString() ?? string.Empty,
            }
        };
    }

    public string? ValidateSettings()
    {
        // Bounds are inclusive, so 10 and 600 pass, while 9, 601 and non-numeric text fail; null
        // means valid.
        if (!int.TryParse(VideoBufferDurationBox.Text, out var bufferDuration) || bufferDuration < 10 || bufferDuration > 600)
            return "Video buffer duration must be between 10 and 600 seconds.";
        return null;
    }

    /// <summary>Update the screen video service status line.</summary>
    public void UpdateVideoStatus(string text, Brush color)
    {
        VideoStatusText.Text = text;
        VideoStatusIndicator.Fill = color;
    }

    /// <summary>Update the camera service status line.</summary>
    public void UpdateCameraStatus(string text, Brush color)
    {
        CameraStatusText.Text = text;
        CameraStatusIndicator.Fill = color;
    }

    /// <summary>Update the recording toggle button label and color.</summary>
    public void UpdateRecordingButton(bool isRecording)
    {
        RecordingToggleButton.Content = isRecording ? "Stop Recording" : "Start Recording";
        // FindResource throws if either brush key cannot be found in the resource lookup chain.
        RecordingToggleButton.Background = isRecording
            ? (Brush)FindResource("DangerBg")
            : (Brush)FindResource("AccentBg");
    }

    private void RecordingToggleButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleRecording?.Invoke();
    }

    private void CameraTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateCameraTypePanels();
    }

    private void UpdateCameraTypePanels()
    {
        // SelectionChanged can fire while InitializeComponent is still building the tree, before
        // the panels exist.
        if (RtspPanel == null || UsbPanel == null) return;

        var isUsb = (CameraTypeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "USB";
        RtspPanel.Visibility = isUsb ? Visibility.Collapsed : Visibility.Visible;
        UsbPanel.Visibility = isUsb ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void UsbRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled during the scan so a second click cannot start an overlapping
        // enumeration.
        UsbRefreshButton.IsEnabled = false;
        UsbRefreshButton.Content = "Scanning...";
        try
        {
            // Selections are read before the lists are cleared, because Clear drops them.
            var savedVideo = UsbVideoDeviceCombo.SelectedItem?.ToString();
            var savedAudio = UsbAudioDeviceCombo.SelectedItem?.ToString();

            // Enumerate capture devices via DirectShow
            var (videoDevices, audioDevices) = await Services.Video.DirectShowDeviceEnumerator.GetDevicesAsync();

            UsbVideoDeviceCombo.Items.Clear();
            foreach (var d in videoDevices)
                UsbVideoDeviceCombo.Items.Add(d);

            UsbAudioDeviceCombo.Items.Clear();
            // The audio list always starts with this placeholder, so index 0 is a valid fallback;
            // the video list has none, and with no devices found nothing is selected.
            UsbAudioDeviceCombo.Items.Add("(None)");
            foreach (var d in audioDevices)
                UsbAudioDeviceCombo.Items.Add(d);

            // Restore previous selection if still present
            if (savedVideo != null && videoDevices.Contains(savedVideo))
                UsbVideoDeviceCombo.SelectedItem = savedVideo;
            else if (UsbVideoDeviceCombo.Items.Count > 0)
                UsbVideoDeviceCombo.SelectedIndex = 0;

            if (savedAudio != null && audioDevices.Contains(savedAudio))
                UsbAudioDeviceCombo.SelectedItem = savedAudio;
            else
                UsbAudioDeviceCombo.SelectedIndex = 0;
        }
        finally
        {
            // Runs even if enumeration throws, so the button is never left disabled.
            UsbRefreshButton.IsEnabled = true;
            UsbRefreshButton.Content = "Refresh";
        }
    }

    private void CameraPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        // Validate at least the camera input is configured
        var camType = (CameraTypeCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString();
        // Only the input for the selected camera type is checked: a USB device name, or otherwise
        // a non-blank RTSP URL.
        if (camType == "USB")
        {
            if (string.IsNullOrEmpty(UsbVideoDeviceCombo.SelectedItem?.ToString()))
            {
                CameraPreviewStatus.Text = "Select a camera first.";
                return;
            }
        }
        else
        {
            if (string.IsNullOrEmpty(RtspUrlBox.Text.Trim()))
            {
                CameraPreviewStatus.Text = "Enter an RTSP URL first.";
                return;
            }
        }

        // Tears down any earlier preview first, so only one timer and one token source exist at a
        // time.
        StopPreview();
        _previewCts = new CancellationTokenSource();
        CameraPreviewBorder.Visibility = Visibility.Visible;
        CameraPreviewStopButton.Visibility = Visibility.Visible;
        CameraPreviewStatus.Text = "Connecting...";
        // First frame is fetched immediately; the timer then repeats every 3 seconds. Both calls
        // are fire-and-forget, and RefreshPreviewAsync handles its own errors.
        _ = RefreshPreviewAsync();

        _previewTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _previewTimer.Tick += async (_, _) => await RefreshPreviewAsync();
        _previewTimer.Start();
    }

    private void CameraPreviewStopButton_Click(object sender, RoutedEventArgs e) => StopPreview();

    private async Task RefreshPreviewAsync()
    {
        // Captured locally so that, after the await, the method can tell whether this is still the
        // preview that started it.
        var cts = _previewCts;
        if (cts == null || cts.IsCancellationRequested) return;

        // Use USB path when "USB Capture Card" camera type is selected
        var camTypeTag = (CameraTypeCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        // Camera type and credentials are read on every tick, so edits made while previewing apply
        // to the next snapshot.
        bool isUsb = camTypeTag == "USB";  // CameraType.USB.ToString() is "USB"

        byte[]? png;
        try
        {
            if (isUsb)
            {
                var usbDevice = UsbVideoDeviceCombo.SelectedItem?.ToString();
                png = await Services.Video.UsbCameraBufferService.CaptureSnapshotAsync(
                    usbDevice, cts.Token);
            }
            else
            {
                var url      = RtspUrlBox.Text.Trim();
                var username = RtspUsernameBox.Text.Trim();
                var password = RtspPasswordBox.Password;
                png = await Services.Video.RtspBufferService.CaptureSnapshotAsync(
                    url, username, password, cts.Token);
            }

            // The token source may have been cancelled, or disposed and nulled by StopPreview,
            // or replaced by a newer preview, while the capture was awaited; a null check alone
            // would let a stale frame repaint a stopped or restarted preview.
            if (!ReferenceEquals(cts, _previewCts) || cts.IsCancellationRequested) return;

            if (png != null)
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole stream at EndInit, so the MemoryStream is not needed
                // afterwards. Freezing makes the bitmap read-only.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.StreamSource = new System.IO.MemoryStream(png);
                bmp.EndInit();
                bmp.Freeze();
                CameraPreviewImage.Source  = bmp;
                CameraPreviewStatus.Text   = $"Last frame: {DateTime.Now:HH:mm:ss}";
            }
            else
            {
                // A null result is reported as a failed capture, with a hint that depends on the
                // camera type.
                CameraPreviewStatus.Text = isUsb
                    ? "Failed to capture frame. Check camera selection."
                    : "Failed to capture frame. Check URL/credentials.";
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when the preview is stopped while a capture is in progress.
        }
        catch
        {
            // Errors are shown only for the current, uncancelled preview, so a late failure from a
            // stopped or replaced loop stays silent.
            if (ReferenceEquals(cts, _previewCts) && _previewCts?.IsCancellationRequested == false)
                CameraPreviewStatus.Text = "Error capturing snapshot.";
        }
    }

    private void StopPreview()
    {
        // Order matters: the timer stops first so no new tick starts, then Cancel signals any
        // capture still awaited, and only then is the source disposed.
        _previewTimer?.Stop();
        _previewTimer = null;
        _previewCts?.Cancel();
        _previewCts?.Dispose();
        // Nulling the field makes pending or later RefreshPreviewAsync calls return early. With no
        // preview running, this method only resets the preview UI.
        _previewCts = null;
        CameraPreviewImage.Source = null;
        CameraPreviewBorder.Visibility = Visibility.Collapsed;
        CameraPreviewStopButton.Visibility = Visibility.Collapsed;
        CameraPreviewStatus.Text = "";
    }
}
