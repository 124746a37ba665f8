/*
 * Builds a read-only settings group for one USB camera source. A button checks, through DirectShow
 * enumeration, whether the configured camera and microphone are attached. The panel also runs a
 * live preview. StartPreview creates a cancellation token source and a DispatcherTimer, both held
 * in fields. StopPreview tears them down, and RefreshPreviewAsync checks them before and after
 * each snapshot. Each refresh fetches one frame from UsbCameraBufferService and decodes it into
 * the preview image, so the preview is a series of stills rather than a stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WelmeTor.Services.Video;
using WelmeTor.Helpers;
using WelmeTor.Models;

namespace WelmeTor.Controls;

internal sealed class UsbCameraPanel
{
    private readonly string _deviceName;
    private readonly string? _audioDeviceName;
    private readonly TextBlock _deviceValue;
    private readonly TextBlock _audioDeviceValue;
    private readonly Border _previewBorder;
    private readonly Image _previewImage;
    private readonly TextBlock _previewStatus;
    private readonly Button _previewButton;
    private readonly Button _previewStopButton;
    /// <summary>
    /// Non-null only while a preview runs. RefreshPreviewAsync treats null the same as a cancelled
    /// token, so clearing this field silences any capture still in flight.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    private DispatcherTimer? _previewTimer;

    public GroupBox Container { get; }

    public UsbCameraPanel(UsbCameraSource source, UserControl parent)
    {
        // Copied once at construction, so later edits to source never reach this panel's presence
        // checks or preview.
        _deviceName = source.UsbDeviceName;
        _audioDeviceName = source.UsbAudioDeviceName;

        var grid = FormLayoutHelper.CreateFormGrid();
        var row = 0;

        FormLayoutHelper.AddValueRow(grid, ref row, "Enabled:", parent, FormLayoutHelper.YesNo(source.Enabled));
        FormLayoutHelper.AddValueRow(grid, ref row, "Label:", parent, string.IsNullOrEmpty(source.Label) ? "—" : source.Label);

        _deviceValue = FormLayoutHelper.CreateValueText(parent, string.IsNullOrEmpty(_deviceName) ? "No camera configured" : _deviceName);
        _audioDeviceValue = FormLayoutHelper.CreateValueText(parent, string.IsNullOrEmpty(_audioDeviceName) ? "(None)" : _audioDeviceName!);

        var refreshButton = new Button
        {
            Content = "Check Devices",
            Style = (Style)parent.FindResource("SmallSecondaryButton"),
            Margin = (Thickness)parent.FindResource("InlineSpacing"),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The button is disabled during the scan and restored in finally. Overlapping scans can't
        // start, and the button recovers even if enumeration throws.
        refreshButton.Click += async (_, _) =>
        {
            refreshButton.IsEnabled = false;
            refreshButton.Content = "Scanning...";
            try
            {
                var (videoDevices, audioDevices) = await DirectShowDeviceEnumerator.GetDevicesAsync();
                _deviceValue.Text = DescribePresence(_deviceName, videoDevices, "No camera configured");
                _audioDeviceValue.Text = DescribePresence(_audioDeviceName, audioDevices, "(None)");
            }
            finally
            {
                refreshButton.IsEnabled = true;
                refreshButton.Content = "Check Devices";
            }
        };

        var deviceRow = new StackPanel { Orientation = Orientation.Horizontal };
        deviceRow.Children.Add(_deviceValue);
        deviceRow.Children.Add(refreshButton);
        FormLayoutHelper.AddFormRow(grid, ref row, "Camera:", deviceRow, parent);

        FormLayoutHelper.AddFormRow(grid, ref row, "Microphone:", _audioDeviceValue, parent);

        FormLayoutHelper.AddValueRow(grid, ref row, "Record audio:", parent, FormLayoutHelper.YesNo(source.RecordAudio));
        FormLayoutHelper.AddValueRow(grid, ref row, "Share by default:", parent, FormLayoutHelper.YesNo(source.ShareByDefault));
        FormLayoutHelper.AddValueRow(grid, ref row, "Resolution:", parent, source.OutputResolution);
        FormLayoutHelper.AddValueRow(grid, ref row, "Frame rate:", parent, FormLayoutHelper.FrameRateText(source.FrameRate));
        FormLayoutHelper.AddValueRow(grid, ref row, "Quality:", parent, source.OutputQuality.ToString());

        _previewButton = CameraPanelChrome.MakePreviewButton(parent);
        _previewButton.Click += (_, _) => StartPreview();
        _previewStopButton = CameraPanelChrome.MakeStopButton(parent);
        _previewStopButton.Click += (_, _) => StopPreview();
        _previewStatus = CameraPanelChrome.MakeStatusText(parent);

        var previewRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        previewRow.Children.Add(_previewButton);
        previewRow.Children.Add(_previewStopButton);
        previewRow.Children.Add(_previewStatus);
        FormLayoutHelper.AddFormRow(grid, ref row, previewRow, null, parent);

        var (preview, image) = CameraPanelChrome.MakePreviewSurface(parent);
        _previewBorder = preview;
        _previewImage = image;
        FormLayoutHelper.AddFormRow(grid, ref row, _previewBorder, null, parent);

        Container = CameraPanelChrome.MakeContainer(parent, source.Label, "USB Camera", grid);
    }

    /// <summary>
    /// An empty configured name returns emptyText whatever was found. Otherwise "Cam A" listed in
    /// found gives "Cam A — connected", and an absent one gives "Cam A — not found".
    /// </summary>
    private static string DescribePresence(string? configured, IReadOnlyCollection<string> found, string emptyText)
    {
        if (string.IsNullOrEmpty(configured))
        {
            return emptyText;
        }

        return found.Contains(configured) ? $"{configured} — connected" : $"{configured} — not found";
    }

    /// <summary>
    /// Stops any earlier preview first, so only one timer and one token exist. The first snapshot
    /// is requested at once, and then on every tick.
    /// </summary>
    private void StartPreview()
    {
        if (string.IsNullOrEmpty(_deviceName))
        {
            _previewStatus.Text = "No camera configured.";
            return;
        }

        StopPreview();
        _previewCts = new CancellationTokenSource();
        _previewBorder.Visibility = Visibility.Visible;
        _previewStopButton.Visibility = Visibility.Visible;
        _previewStatus.Text = "Connecting...";
        // Fire-and-forget is used here because RefreshPreviewAsync catches its own failures, so
        // the discarded task carries no error.
        _ = RefreshPreviewAsync();
        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _previewTimer.Tick += async (_, _) => await RefreshPreviewAsync();
        _previewTimer.Start();
    }

    /// <summary>
    /// The timer stops before the token is cancelled and dropped, so no new tick starts after
    /// cleanup. A snapshot still awaiting then finds the field null and returns without refilling
    /// the cleared image.
    /// </summary>
    public void StopPreview()
    {
        _previewTimer?.Stop();
        _previewTimer = null;
        _previewCts?.Cancel();
        _previewCts?.Dispose();
        _previewCts = null;

        _previewImage.Source = null;
        _previewBorder.Visibility = Visibility.Collapsed;
        _previewStopButton.Visibility = Visibility.Collapsed;
        _previewStatus.Text = "";
    }

    private async Task RefreshPreviewAsync()
    {
        // No await has happened yet, so _previewCts is non-null past this check and its Token can
        // be read below.
        if (_previewCts?.IsCancellationRequested ?? true) return;
        try
        {
            var bytes = await UsbCameraBufferService.CaptureSnapshotAsync(_deviceName, _previewCts.Token);
            // Re-checked after the await, because StopPreview may have run while the capture was
            // pending.
            if (_previewCts?.IsCancellationRequested ?? true) return;

            // A null result is reported as a failed capture, not an error, and the previous frame
            // stays visible.
            if (bytes != null)
            {
                _previewImage.Source = BitmapHelper.FromBytes(bytes);
                _previewStatus.Text = $"Last frame: {DateTime.Now:HH:mm:ss}";
            }
            else
            {
                _previewStatus.Text = "Failed to capture frame.";
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Other failures are shown only while the preview is still active. The == false test
            // skips both a cancelled token and a null one.
            if (_previewCts?.IsCancellationRequested == false)
            {
                _previewStatus.Text = "Error capturing snapshot.";
            }
        }
    }
}
