/*
 * Shows the last capture in a tabbed window with a Close button docked at the bottom. The private
 * constructor builds that frame; the video constructor adds one tab per clip with a MediaElement,
 * a status line and disabled Play and Save As buttons, then waits on each clip's task in the
 * background to load and enable that tab, while the screenshot constructor adds one image tab per
 * shot with Save As ready at once. AddTab lays each body over a bottom button bar, and the Button
 * helper wires each click. Images are saved by re-encoding, clips by copying the file.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WelmeTor.Models;
using WelmeTor.Services.Video;

namespace WelmeTor.Windows;

/// <summary>
/// The last capture, opened from the tray or the guest menu: one tab per screen or camera, the
/// screenshot or the clip, and Save As to keep a copy.
/// </summary>
public sealed class PreviewWindow : Window
{
    private readonly TabControl _tabs = new();

    private PreviewWindow()
    {
        Title = "Last capture";
        Width = 1100;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "FormBg");
        var close = new Button { Content = "Close", Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
        close.SetResourceReference(StyleProperty, "SmallSecondaryButton");
        close.Click += (_, _) => Close();
        var root = new DockPanel();
        // The close button is docked and added first, so _tabs, added last, fills the rest of the
        // DockPanel.
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(_tabs);
        Content = root;
    }

    /// <summary>A video capture: one clip per source, each shown once its file is saved.</summary>
    public PreviewWindow(List<CaptureResult> clips) : this()
    {
        foreach (var clip in clips)
        {
            // Manual loading means playback starts only from explicit Play calls; leaving the tree
            // stops it.
            var player = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Stop };
            var status = new TextBlock { Text = "Saving the clip…", Margin = new Thickness(8) };
            status.SetResourceReference(StyleProperty, "FieldValue");
            var play = Button("Play", () => { player.Position = TimeSpan.Zero; player.Play(); });
            // Declared inside the loop, so each tab's Save As lambda holds its own path, null
            // until ShowWhenSavedAsync reports the saved file.
            string? path = null;
            var save = Button("Save As…", () => { if (path is not null) SaveCopy(path, clip.Label, "Video (*.mp4)|*.mp4"); });
            // Both buttons stay disabled until the clip's file is found on disk.
            play.IsEnabled = save.IsEnabled = false;
            AddTab(clip.Label, player, status, play, save);
            // Not awaited, so the constructor returns at once; the call starts on the UI thread,
            // so after its await each tab's controls are updated on that thread as its own clip
            // finishes.
            _ = ShowWhenSavedAsync(clip, player, status, play, save, p => path = p);
        }
        // Closing the window closes every MediaElement found directly inside a tab's DockPanel
        // content, which is where AddTab places each player.
        Closed += (_, _) =>
        {
            foreach (var element in _tabs.Items.OfType<TabItem>().Select(t => t.Content).OfType<DockPanel>()
                         .SelectMany(d => d.Children.OfType<MediaElement>()))
                element.Close();
        };
    }

    /// <summary>A screenshot capture: one image per screen.</summary>
    public PreviewWindow(List<ScreenshotResult> shots) : this()
    {
        foreach (var shot in shots)
        {
            // Uniform scales the screenshot to fit the tab while keeping its aspect ratio.
            var image = new Image { Source = shot.Image, Stretch = System.Windows.Media.Stretch.Uniform };
            var save = Button("Save As…", () => SaveImage(shot));
            AddTab(shot.Label, image, null, save);
        }
    }

    private static async Task ShowWhenSavedAsync(CaptureResult clip, MediaElement player, TextBlock status,
        Button play, Button save, Action<string> saved)
    {
        var outcome = await clip.Task;
        // A clip counts as saved only when its outcome has a path and that file exists.
        if (outcome.Path is { } path && File.Exists(path))
        {
            saved(path);
            player.Source = new Uri(path);
            status.Text = "";
            play.IsEnabled = save.IsEnabled = true;
            // A saved clip starts playing on its own once loaded.
            player.Play();
        }
        else
        {
            // A clip labelled "Camera 1" with no failure reason shows "No clip for Camera 1: the
            // file is gone."
            status.Text = $"No clip for {clip.Label}: {outcome.FailureReason ?? "the file is gone"}.";
        }
    }

    private void AddTab(string label, UIElement body, TextBlock? status, params Button[] buttons)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
        if (status is not null) bar.Children.Add(status);
        foreach (var button in buttons) bar.Children.Add(button);
        var panel = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        panel.Children.Add(bar);
        panel.Children.Add(body);
        _tabs.Items.Add(new TabItem { Header = label, Content = panel });
    }

    private static Button Button(string label, Action click)
    {
        var button = new Button { Content = label, Margin = new Thickness(4) };
        button.SetResourceReference(StyleProperty, "SmallSecondaryButton");
        button.Click += (_, _) => click();
        return button;
    }

    private void SaveImage(ScreenshotResult shot)
    {
        // Only "jpg" or "jpeg", in any case, saves as JPEG; any other format, null included, saves
        // as PNG.
        var png = !string.Equals(shot.Format, "jpg", StringComparison.OrdinalIgnoreCase)
                  && !string.Equals(shot.Format, "jpeg", StringComparison.OrdinalIgnoreCase);
        var dialog = new SaveFileDialog
        {
            FileName = Helpers.FileNameHelper.SanitizeFileName(shot.Label) + (png ? ".png" : ".jpg"),
            Filter = png ? "PNG image (*.png)|*.png" : "JPEG image (*.jpg)|*.jpg",
        };
        if (dialog.ShowDialog(this) != true) return;
        // The shot's OutputQuality applies to the JPEG encoder only; PNG takes no quality setting.
        BitmapEncoder encoder = png ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = shot.OutputQuality };
        encoder.Frames.Add(BitmapFrame.Create(shot.Image));
        // File.Create truncates an existing file; SaveFileDialog asks before overwriting by
        // default.
        using var stream = File.Create(dialog.FileName);
        encoder.Save(stream);
    }

    private void SaveCopy(string path, string label, string filter)
    {
        var dialog = new SaveFileDialog
        {
            FileName = Helpers.FileNameHelper.SanitizeFileName(label) + Path.GetExtension(path),
            Filter = filter,
        };
        if (dialog.ShowDialog(this) == true) File.Copy(path, dialog.FileName, overwrite: true);
    }
}
