/*
 * Shows, for each display, the screenshot settings held in the configuration, as read-only text.
 * The constructor builds a grid of label/value rows and hands it to DisplaySelector to show.
 * LoadSettings lists the current displays and matches each one to a configured source, or else
 * gives it the screenshot defaults. It caches the values that don't live on the display object,
 * keyed by device name. After that, each selection change refills the rows from that cache, so
 * LoadSettings must run first or every display shows the class defaults.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WelmeTor.Models;
using WelmeTor.Services.Display;

namespace WelmeTor.Controls;

public partial class ScreenshotSettingsTab : UserControl, ISettingsTab
{
    /// <summary>
    /// The value blocks are kept so that LoadSelectedScreenSettings can rewrite them on each
    /// selection; the quality label is kept too so it can be hidden along with its value.
    /// </summary>
    private readonly TextBlock _enabledValue;
    private readonly TextBlock _shareValue;
    private readonly TextBlock _labelValue;
    private readonly TextBlock _formatValue;
    private readonly TextBlock _qualityLabel;
    private readonly TextBlock _qualityValue;
    private readonly TextBlock _sizeValue;

    /// <summary>
    /// Keyed by DeviceName and rebuilt by every LoadSettings; a second display with the same
    /// DeviceName would replace the first one's entry.
    /// </summary>
    private readonly Dictionary<string, ScreenScreenshotSettings> _screenSettings = new();

    public ScreenshotSettingsTab()
    {
        InitializeComponent();

        var grid = FormLayoutHelper.CreateFormGrid();
        // Passed by ref so the helper can advance the row index, which stacks the rows in the
        // order of the calls.
        int r = 0;
        var (_, enabledValue) = FormLayoutHelper.AddValueRow(grid, ref r, "Screenshots:", this);
        var (_, shareValue) = FormLayoutHelper.AddValueRow(grid, ref r, "Share by default:", this);
        var (_, labelValue) = FormLayoutHelper.AddValueRow(grid, ref r, "Capture label:", this);
        var (_, formatValue) = FormLayoutHelper.AddValueRow(grid, ref r, "Format:", this);
        // The label is kept, unlike the other rows, because this row is collapsed for lossless
        // formats.
        var (qualityLabel, qualityValue) = FormLayoutHelper.AddValueRow(grid, ref r, "Quality:", this);
        var (_, sizeValue) = FormLayoutHelper.AddValueRow(grid, ref r, "Output size:", this);

        _enabledValue = enabledValue;
        _shareValue = shareValue;
        _labelValue = labelValue;
        _formatValue = formatValue;
        _qualityLabel = qualityLabel;
        _qualityValue = qualityValue;
        _sizeValue = sizeValue;

        DisplaySelector.SettingsContent = grid;
    }

    public void LoadSettings(AppConfiguration settings)
    {
        DisplaySelector.EnumerateDisplays();
        // Clearing it first means a display that has been removed leaves no entry behind.
        _screenSettings.Clear();
        var defaults = settings.Screenshot.Defaults;

        foreach (var display in DisplaySelector.Displays)
        {
            // The first configured source that SameDisplay accepts wins, and any later source for
            // the same display is ignored.
            var matched = System.Linq.Enumerable.FirstOrDefault(settings.Screenshot.Sources,
                s => DisplaySourceResolver.SameDisplay(
                    s.MonitorStableIds, s.DeviceName,
                    display.StableIds, display.DeviceName));
            if (matched != null)
            {
                // Label and Enabled live on the display object itself; the remaining values go
                // into the cache.
                display.Label = matched.Label;
                display.Enabled = matched.Enabled;
                _screenSettings[display.DeviceName] = new ScreenScreenshotSettings
                {
                    ShareByDefault = matched.ShareByDefault,
                    Format = matched.Format,
                    OutputQuality = matched.OutputQuality,
                    OutputSize = matched.OutputSize
                };
            }
            else
            {
                // An unmatched display keeps whatever Label it has and takes only Enabled from the
                // defaults.
                display.Enabled = defaults.Enabled;
                _screenSettings[display.DeviceName] = new ScreenScreenshotSettings
                {
                    ShareByDefault = defaults.ShareByDefault,
                    Format = defaults.Format,
                    OutputQuality = defaults.OutputQuality,
                    OutputSize = defaults.OutputSize
                };
            }
        }

        DisplaySelector.RenderCanvas();
        // With no selection the rows keep whatever text they last showed.
        if (DisplaySelector.SelectedDisplay != null)
            LoadSelectedScreenSettings();
    }

    /// <summary>Selects the item whose Tag reads <paramref name="tag"/>; the first item when none does.</summary>
    public static void SelectComboBoxByTag(ComboBox combo, string tag)
    {
        // Tags are compared as strings, so an item with a null Tag matches only a null tag; an
        // empty combo is left untouched.
        var match = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == tag);
        if (match != null) combo.SelectedItem = match;
        else if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    private void DisplaySelector_SelectionChanged(object sender, int index)
    {
        // A negative index means nothing is selected, and the rows are left as they are.
        if (index >= 0) LoadSelectedScreenSettings();
    }

    private void LoadSelectedScreenSettings()
    {
        var display = DisplaySelector.SelectedDisplay;
        if (display == null) return;

        _enabledValue.Text = FormLayoutHelper.EnabledDisabled(display.Enabled);
        _labelValue.Text = string.IsNullOrEmpty(display.Label) ? "—" : display.Label;

        // A display missing from the cache falls back to the class defaults: shared, png, quality
        // 90, Native size.
        var s = _screenSettings.GetValueOrDefault(display.DeviceName) ?? new ScreenScreenshotSettings();
        _shareValue.Text = FormLayoutHelper.YesNo(s.ShareByDefault);
        _formatValue.Text = FormLayoutHelper.FormatText(s.Format);
        _qualityValue.Text = s.OutputQuality.ToString();
        _sizeValue.Text = s.OutputSize;

        // Lossy-only setting - quality does nothing for a PNG or BMP capture.
        var isLossy = s.Format?.ToLowerInvariant() is "jpg" or "jpeg";
        // Example: "JPEG" lower-cases to "jpeg" and shows the quality row, while "png" or a null
        // format collapses it.
        _qualityLabel.Visibility = isLossy ? Visibility.Visible : Visibility.Collapsed;
        _qualityValue.Visibility = isLossy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A plain mutable holder whose initial values serve as the fallback when a display has no
    /// cached entry.
    /// </summary>
    private class ScreenScreenshotSettings
    {
        public bool ShareByDefault { get; set; } = true;
        public string Format { get; set; } = "png";
        public int OutputQuality { get; set; } = 90;
        public string OutputSize { get; set; } = "Native";
    }
}
