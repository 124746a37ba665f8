/*
 * Settings tab that hosts the screenshot and video sections, a hardware and encoder summary, and a
 * table describing the configured PINs. LoadSettings passes the configuration to both child
 * sections and then refreshes the two summaries. The PIN table listens for Changed on the staff
 * cache, the admin cache and the managed set, but only while the tab is loaded: it subscribes on
 * Loaded and unsubscribes on Unloaded. Each change queues a rebuild of the table on the UI thread.
 * Re-running the encoder benchmark runs on a worker thread, then redraws the encoder summary from
 * the stored result.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Video;

namespace WelmeTor.Controls;

public partial class SetupTab : UserControl, ISettingsTab
{
    /// <summary>
    /// Gives the owner access to the sections declared in XAML without exposing the generated
    /// fields themselves.
    /// </summary>
    internal ScreenshotSettingsTab Screenshot => ScreenshotSection;

    internal VideoTab Video => VideoSection;

    public SetupTab()
    {
        InitializeComponent();
        // Called in the constructor so the table already has its rows before the control is first
        // shown.
        UpdatePinStatus();
        // Loaded can fire again when the control rejoins the tree, so the table is refreshed to
        // pick up changes missed while it was unloaded.
        Loaded += (_, _) =>
        {
            SetPinSubscriptions(true);
            UpdatePinStatus();
        };
        // Unsubscribing stops the long-lived caches from holding a reference to this tab and
        // updating it while it is detached.
        Unloaded += (_, _) => SetPinSubscriptions(false);
    }

    /// <summary>
    /// BeginInvoke queues the refresh on this control's UI thread without blocking, so it works
    /// whichever thread raises Changed.
    /// </summary>
    private void OnPinChanged() =>
        Dispatcher.BeginInvoke(new System.Action(UpdatePinStatus));

    private void SetPinSubscriptions(bool on)
    {
        // Removing the handlers first, which does nothing if they are absent, means a repeated
        // Loaded never adds them twice.
        ManagedPinCache.Staff.Changed -= OnPinChanged;
        ManagedPinCache.Admin.Changed -= OnPinChanged;
        ManagedPinSet.Instance.Changed -= OnPinChanged;
        if (!on) return;
        ManagedPinCache.Staff.Changed += OnPinChanged;
        ManagedPinCache.Admin.Changed += OnPinChanged;
        ManagedPinSet.Instance.Changed += OnPinChanged;
    }

    public void LoadSettings(AppConfiguration settings)
    {
        UpdatePinStatus();
        ScreenshotSection.LoadSettings(settings);
        VideoSection.LoadSettings(settings);
        UpdateEncoderSummary();
    }

    /// <summary>
    /// Whether a recording is live right now, so a re-run knows to measure under
    /// that load rather than replacing the idle baseline.
    /// </summary>
    public System.Func<bool>? IsRecording { get; set; }

    private void UpdateEncoderSummary()
    {
        var hw = HardwareInventory.Current;
        // Example: a hybrid CPU with 8 P-cores, 16 E-cores and 32 threads gives " (8P + 16E cores,
        // 32 threads)"; with no CPU info the text is empty.
        var cores = hw.Cpu is null
            ? ""
            : hw.Cpu.IsHybrid
                ? $" ({hw.Cpu.PerformanceCores}P + {hw.Cpu.EfficiencyCores}E cores, {hw.Cpu.LogicalProcessors} threads)"
                : $" ({hw.Cpu.PhysicalCores} cores, {hw.Cpu.LogicalProcessors} threads)";
        // Example: 16384 MB prints as "16 GB RAM" and 1536 MB as "1.5 GB RAM"; an unknown amount
        // gives an empty string.
        var ram = hw.RamMb is long ramMb ? $"{ramMb / 1024.0:0.#} GB RAM" : "";
        // Software adapters are left out, so only real GPUs are listed, each with its kind and
        // dedicated memory.
        var gfx = string.Join(", ", hw.Gpus
            .Where(g => g.Kind != "software")
            .Select(g => $"{g.Description} ({g.Kind}, {g.DedicatedVideoMemoryMb} MB)"));
        // Blank parts are dropped, so a missing CPU or RAM figure leaves no empty line.
        HardwareSummaryText.Text = string.Join(System.Environment.NewLine,
            new[] { $"{hw.CpuName}{cores}", ram, gfx }.Where(s => !string.IsNullOrWhiteSpace(s)));

        var b = HardwareEncoderProbe.Benchmark;
        if (b is null)
        {
            // No benchmark yet - one runs when recording starts.
            EncoderSummaryText.Text = "Encoder capability is measured when recording starts.";
            return;
        }
        // Each encoder shows either its measured frame rate, such as "x 59.9fps", or
        // "unavailable".
        var results = string.Join(", ", b.Results.Select(r =>
            r.Available ? $"{r.Encoder} {r.Fps:0.#}fps" : $"{r.Encoder} unavailable"));
        var load = b.MeasuredUnderLoad ? " — measured while recording, so these reflect contention" : "";
        EncoderSummaryText.Text =
            $"In use: {HardwareEncoderProbe.GetPreferredH264Encoder()}" +
            $"   •   Fallback order: {string.Join(" → ", HardwareEncoderProbe.GetH264EncoderOrder())}" +
            $"{System.Environment.NewLine}Measured: {results}{load}";
    }

    private async void RerunBenchmark_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // If no IsRecording delegate has been set, the run counts as idle.
        var underLoad = IsRecording?.Invoke() ?? false;
        // The button is disabled so that a second click can't start another run while this one is
        // in progress.
        RerunBenchmarkButton.IsEnabled = false;
        BenchmarkStatusText.Text = underLoad
            ? "Measuring while recording — results won't replace the idle baseline…"
            : "Measuring…";
        try
        {
            // Task.Run keeps the UI responsive, and the await resumes on the UI thread, so the
            // controls below can be touched; any exception from Rerun surfaces here and is caught.
            await System.Threading.Tasks.Task.Run(() => HardwareEncoderProbe.Rerun(underLoad));
            UpdateEncoderSummary();
            BenchmarkStatusText.Text = "Done.";
        }
        catch (System.Exception ex)
        {
            BenchmarkStatusText.Text = "Failed: " + ex.Message;
        }
        finally
        {
            // Re-enabled in finally, so the button comes back after both success and failure.
            RerunBenchmarkButton.IsEnabled = true;
        }
    }

    private void UpdatePinStatus()
    {
        // BrushKey names the resource brush used for the When column, so expired PINs can show in
        // the warning colour.
        var rows = new List<(string Name, string Does, string When, string BrushKey)>();

        // The set supersedes the two if-shaped slots: once it holds anything,
        // what an operator needs to know is what each key is FOR - its action
        // list - and when each ends.
        var entries = ManagedPinSet.Instance.Entries;
        if (entries.Count > 0)
        {
            // A single server-time snapshot, so every row is judged expired or not against the
            // same instant.
            var now = BookingService.ServerNowUtc();
            rows.AddRange(entries.Select(pin => PinSummaryRow(pin, now)));
        }
        else
        {
            // Without a managed set, describe the two legacy slots.
            rows.Add(LegacyPinSummaryRow(ManagedPinCache.Staff, "Staff PIN", "Dismiss bay locks"));
            rows.Add(LegacyPinSummaryRow(ManagedPinCache.Admin, "Admin PIN", "Open the console"));
        }

        // The table is rebuilt from scratch on every call, while the three columns are added only
        // on the first call.
        PinTable.Children.Clear();
        PinTable.RowDefinitions.Clear();
        if (PinTable.ColumnDefinitions.Count == 0)
        {
            PinTable.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            PinTable.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            PinTable.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        // Row 0 is the caption header, so data row i goes into grid row i + 1.
        PinTable.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddPinCell(0, 0, "NAME", "SubtleFg", caption: true);
        AddPinCell(0, 1, "MAY", "SubtleFg", caption: true);
        AddPinCell(0, 2, "ENDS", "SubtleFg", caption: true);

        for (var i = 0; i < rows.Count; i++)
        {
            PinTable.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddPinCell(i + 1, 0, rows[i].Name, "ControlFg");
            AddPinCell(i + 1, 1, rows[i].Does, "LabelFg");
            AddPinCell(i + 1, 2, rows[i].When, rows[i].BrushKey);
        }
    }

    /// <summary>Opens the portal in the default browser.</summary>
    private void OpenPortal_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // If there is no subscription service or no base URL, the method does nothing.
        var apiBaseUrl = ((App)System.Windows.Application.Current).SubscriptionService?.ApiBaseUrl;
        if (string.IsNullOrEmpty(apiBaseUrl)) return;
        try { Process.Start(new ProcessStartInfo(apiBaseUrl) { UseShellExecute = true }); }
        catch { /* a browserless kiosk has nothing to open - not worth a dialog */ }
    }

    /// <summary>
    /// One cell of the pin table, keeping the 1px ruling between rows by giving
    /// every row but the header a top border.
    /// </summary>
    private void AddPinCell(int row, int column, string text, string brushKey, bool caption = false)
    {
        var label = new TextBlock { Text = text, TextWrapping = System.Windows.TextWrapping.Wrap };
        // Resource references rather than fixed values let a theme change restyle the cells
        // without rebuilding them.
        if (caption)
            label.SetResourceReference(TextBlock.StyleProperty, "ConsoleCaption");
        else
            label.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        var cell = new System.Windows.Controls.Border { Child = label };
        cell.SetResourceReference(System.Windows.Controls.Border.PaddingProperty, "ConsoleCellPadding");
        cell.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "ConsoleLineBg");
        // Only the header row goes without the top border, so there is no rule above the captions.
        if (row > 0)
            cell.SetResourceReference(System.Windows.Controls.Border.BorderThicknessProperty, "ConsoleLineTop");
        System.Windows.Controls.Grid.SetRow(cell, row);
        System.Windows.Controls.Grid.SetColumn(cell, column);
        PinTable.Children.Add(cell);
    }

    /// <summary>
    /// One row for a managed PIN: its name, the actions it allows, and when it ends.
    /// </summary>
    internal static (string Name, string Does, string When, string BrushKey) PinSummaryRow(
        CachedManagedPin pin, System.DateTime nowUtc)
    {
        // Permissions that Parse can't read come back without a value and are dropped instead of
        // being shown.
        var actions = pin.Permissions
            .Select(ManagedPinRules.Parse)
            .Where(p => p.HasValue)
            .Select(p => ManagedPinRules.Describe(p.Value))
            .ToList();
        var does = actions.Count > 0 ? string.Join(", ", actions) : "No action this version knows";
        // Only the first character is upper-cased, so for example "dismiss bay locks, open the
        // console" becomes "Dismiss bay locks, open the console".
        does = char.ToUpperInvariant(does[0]) + does.Substring(1);

        // There are three cases: no expiry ("No end"), not yet expired (local date and time), and
        // expired (local short date in the warning brush).
        if (pin.ExpiresAtUtc is not System.DateTime expires)
            return (pin.Name, does, "No end", "SecondaryFg");
        if (!pin.IsExpired(nowUtc))
            return (pin.Name, does, $"{expires.ToLocalTime():g}", "SecondaryFg");
        return (pin.Name, does, $"Expired {expires.ToLocalTime():d}, refused", "StatusWarnFg");
    }

    /// <summary>
    /// One row for a legacy single-slot PIN cache.
    /// </summary>
    internal static (string Name, string Does, string When, string BrushKey) LegacyPinSummaryRow(
        ManagedPinCache cache, string name, string does)
    {
        // An inactive slot is shown with the warning brush and points the operator to the portal.
        if (!cache.IsActive)
            return (name, does, "Not set: set one in the portal", "StatusWarnFg");

        // When UpdatedAtUtc is null, the row reads just "No end", with no rotation date.
        var rotated = cache.UpdatedAtUtc?.ToLocalTime().ToString("d");
        return (name, does + ", including offline",
            rotated != null ? "No end (rotated " + rotated + ")" : "No end",
            "SecondaryFg");
    }
}
