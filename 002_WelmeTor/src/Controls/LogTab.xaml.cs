/*
 * Builds a WPF tab with three parts: a live tail of app.log, a table of per-category
 * verbose-logging switches, and a support-ticket sender. BuildVerboseRows creates one VerboseRow
 * per catalogue category. Local toggles and duration changes write to LogFilter. RefreshRows reads
 * LogFilter back into every row under the _suppress flag, so those programmatic updates do not
 * re-enter the handlers. A 15-second timer prunes expired entries and refreshes the rows while the
 * tab is loaded, and a 2-second timer polls the log while it is visible. The support button builds
 * a bundle on a worker thread, asks for confirmation above 50 MiB, submits it, then deletes the
 * staging directory.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WelmeTor.Dialogs;
using WelmeTor.Services;

namespace WelmeTor.Controls;

public partial class LogTab : UserControl
{
    /// <summary>
    /// One entry per catalogue category, in build order; RefreshRows walks this list to push
    /// LogFilter state into the controls.
    /// </summary>
    private readonly List<VerboseRow> _rows = new();
    private readonly DispatcherTimer _refreshTimer;
    private readonly DispatcherTimer _tailTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// True only while RefreshRows sets IsChecked, so the Checked/Unchecked handlers do not call
    /// EnableLocal or DisableLocal again for changes the code made itself.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Flipped by the Follow/Pause button; when false, timer ticks skip reading but forced
    /// refreshes still run.
    /// </summary>
    private bool _tailFollowing = true;
    /// <summary>
    /// Byte length seen at the last read; -1 can never equal a stream length, so the next read is
    /// never skipped by the unchanged-length check.
    /// </summary>
    private long _tailLength = -1;

    public LogTab()
    {
        InitializeComponent();
        DataPathBox.Text = AppConfigurationService.SettingsDir;
        LogPathBox.Text = Path.Combine(AppConfigurationService.SettingsDir, "app.log");
        BuildVerboseRows();
        // PruneExpired runs before RefreshRows, so the rows are read after expired entries have
        // been pruned.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _refreshTimer.Tick += (_, _) =>
        {
            LogFilter.PruneExpired();
            RefreshRows();
        };
        // The Changed subscription is added on Loaded and removed on Unloaded, so the handler is
        // not left attached while the tab is unloaded.
        Loaded += (_, _) =>
        {
            LogFilter.Changed += OnLogFilterChanged;
            _refreshTimer.Start();
            RefreshRows();
        };
        Unloaded += (_, _) =>
        {
            _refreshTimer.Stop();
            LogFilter.Changed -= OnLogFilterChanged;
        };
        // Fills the rows once before the first Loaded; Loaded refreshes them again.
        RefreshRows();
        _tailTimer.Tick += (_, _) => RefreshTail();
        // Tail polling follows visibility; becoming visible forces a read even when paused or when
        // the length is unchanged.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                RefreshTail(force: true);
                _tailTimer.Start();
            }
            else
            {
                _tailTimer.Stop();
            }
        };
    }

    private static string LogPath => Path.Combine(AppConfigurationService.SettingsDir, "app.log");

    /// <summary>
    /// Skips the read when paused unless forced, and when the file length matches the last read.
    /// Otherwise it reads at most the last 96 KiB and passes the text to LogTailRules.Tail with a
    /// flag saying whether the read began mid-file, keeping at most 200 lines.
    /// </summary>
    private void RefreshTail(bool force = false)
    {
        if (!_tailFollowing && !force)
        {
            return;
        }
        try
        {
            if (!File.Exists(LogPath))
            {
                LogTailBox.Text = "app.log does not exist yet.";
                _tailLength = -1;
                return;
            }
            // FileShare.ReadWrite and Delete let the file stay open for writing or be deleted by
            // others while this read holds it.
            using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length == _tailLength && !force)
            {
                return;
            }
            _tailLength = stream.Length;
            // Only the tail: the log can grow all day and there is no reason to read
            // all of it to show the newest 200 lines.
            long start = Math.Max(0L, stream.Length - 96 * 1024);
            // Example: a 300 KiB file (307200 bytes) gives start = 307200 - 98304 = 208896; a file
            // under 96 KiB gives start 0 and startsMidFile false.
            stream.Seek(start, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            var lines = LogTailRules.Tail(reader.ReadToEnd(), startsMidFile: start > 0L, max: 200);
            LogTailBox.Text = lines.Count == 0 ? "app.log is empty." : string.Join(Environment.NewLine, lines);
            // Queued on the dispatcher so the scroll runs after the new text has been processed.
            LogTailBox.Dispatcher.BeginInvoke(LogTailBox.ScrollToEnd);
        }
        catch (Exception ex)
        {
            // Resetting the length makes the next tick try a full read again.
            LogTailBox.Text = "app.log could not be read: " + ex.Message;
            _tailLength = -1;
        }
    }

    private void LogTailFollowButton_Click(object sender, RoutedEventArgs e)
    {
        _tailFollowing = !_tailFollowing;
        // The label names the action the next click performs.
        LogTailFollowButton.Content = _tailFollowing ? "Pause" : "Follow";
        if (_tailFollowing)
        {
            RefreshTail(force: true);
        }
    }

    /// <summary>
    /// An empty string hides the status line.
    /// </summary>
    private void Say(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Changed may be raised off the UI thread, so the refresh is marshalled to the dispatcher when
    /// needed.
    /// </summary>
    private void OnLogFilterChanged()
    {
        if (Dispatcher.CheckAccess())
        {
            RefreshRows();
        }
        else
        {
            Dispatcher.BeginInvoke(RefreshRows);
        }
    }

    /// <summary>
    /// Clears the panel and _rows first, so rebuilding does not duplicate rows. Header cells go in
    /// grid row 0 and each category in the next row, starting at 1, across three columns: label,
    /// local check with duration, and remote status.
    /// </summary>
    private void BuildVerboseRows()
    {
        VerboseCategoriesPanel.Children.Clear();
        _rows.Clear();
        var durations = VerboseLoggingCatalogue.Durations.ToList();
        var defaultDuration = VerboseLoggingCatalogue.DefaultDuration;

        var table = new Grid();
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // category
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 130 }); // local control
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 110 }); // remote control
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        AddHeaderCell(table, 0, "Category");
        AddHeaderCell(table, 1, "Local");
        AddHeaderCell(table, 2, "Remote (admin)");

        var rowIndex = 1;
        foreach (var category in VerboseLoggingCatalogue.Categories)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = new StackPanel { Margin = new Thickness(0, 8, 12, 0) };
            label.Children.Add(new TextBlock
            {
                Text = category.Label,
                Foreground = (System.Windows.Media.Brush)FindResource("LabelFg"),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrEmpty(category.Description))
            {
                label.Children.Add(new TextBlock
                {
                    Text = category.Description,
                    Foreground = (System.Windows.Media.Brush)FindResource("SecondaryFg"),
                    FontSize = (double)FindResource("UtilityFontSize"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 1, 0, 0)
                });
            }
            Grid.SetRow(label, rowIndex);
            Grid.SetColumn(label, 0);
            table.Children.Add(label);

            var localCell = new StackPanel { Margin = new Thickness(0, 8, 12, 0) };
            var localCheck = new CheckBox
            {
                Style = (Style)FindResource("DarkCheckBox"),
                VerticalAlignment = VerticalAlignment.Center
            };
            var duration = new ComboBox
            {
                Width = 110,
                Margin = new Thickness(6, 0, 0, 0),
                Style = (Style)FindResource("DarkComboBox")
            };
            foreach (var option in durations)
            {
                duration.Items.Add(new ComboBoxItem { Content = option.Label, Tag = option });
            }
            // FindIndex returns -1 when the default key is not in the list; Math.Max turns that
            // into the first option.
            duration.SelectedIndex = Math.Max(0, durations.FindIndex(d => d.Key == defaultDuration.Key));
            var localStatus = new TextBlock
            {
                Foreground = (System.Windows.Media.Brush)FindResource("MutedFg"),
                FontSize = (double)FindResource("UtilityFontSize"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
            var localRow = new StackPanel { Orientation = Orientation.Horizontal };
            localRow.Children.Add(localCheck);
            localRow.Children.Add(duration);
            localCell.Children.Add(localRow);
            localCell.Children.Add(localStatus);
            Grid.SetRow(localCell, rowIndex);
            Grid.SetColumn(localCell, 1);
            table.Children.Add(localCell);

            var remoteCell = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Display only: RefreshRows sets it from LogFilter.RemoteExpiryUtc, and the user
            // cannot click it.
            var remoteCheck = new CheckBox
            {
                IsEnabled = false,
                IsHitTestVisible = false,
                Style = (Style)FindResource("DarkCheckBox")
            };
            var remoteStatus = new TextBlock
            {
                Foreground = (System.Windows.Media.Brush)FindResource("MutedFg"),
                FontSize = (double)FindResource("UtilityFontSize"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
            remoteCell.Children.Add(remoteCheck);
            remoteCell.Children.Add(remoteStatus);
            Grid.SetRow(remoteCell, rowIndex);
            Grid.SetColumn(remoteCell, 2);
            table.Children.Add(remoteCell);

            var row = new VerboseRow(category.Key, localCheck, duration, localStatus, remoteCheck, remoteStatus);
            // Both events route to one handler, which reads IsChecked to decide between enabling
            // and disabling.
            localCheck.Checked += (_, _) => OnLocalToggled(row);
            localCheck.Unchecked += (_, _) => OnLocalToggled(row);
            duration.SelectionChanged += (_, _) => OnDurationChanged(row);
            _rows.Add(row);
            rowIndex++;
        }

        VerboseCategoriesPanel.Children.Add(table);
    }

    /// <summary>
    /// Places an upper-cased caption in grid row 0 of the given column.
    /// </summary>
    private void AddHeaderCell(Grid table, int column, string text)
    {
        var header = new TextBlock
        {
            Text = text.ToUpperInvariant(),
            Style = (Style)FindResource("ConsoleCaption"),
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetRow(header, 0);
        Grid.SetColumn(header, column);
        table.Children.Add(header);
    }

    /// <summary>
    /// The expiry is the current UTC time plus the selected duration. For example, 900 seconds
    /// chosen at 12:00:00 gives 12:15:00.
    /// </summary>
    private void OnLocalToggled(VerboseRow row)
    {
        if (_suppress)
        {
            return;
        }
        if (row.LocalCheck.IsChecked == true)
        {
            LogFilter.EnableLocal(row.Key, DateTime.UtcNow.AddSeconds(SelectedSeconds(row)));
        }
        else
        {
            LogFilter.DisableLocal(row.Key);
        }
    }

    /// <summary>
    /// Only re-enables a category that already has a local expiry; when it is off, the new
    /// selection just waits for the next check.
    /// </summary>
    private void OnDurationChanged(VerboseRow row)
    {
        if (_suppress)
        {
            return;
        }
        // Changing the duration of an already-enabled item restarts its clock.
        if (LogFilter.LocalExpiryUtc(row.Key) is not null)
        {
            LogFilter.EnableLocal(row.Key, DateTime.UtcNow.AddSeconds(SelectedSeconds(row)));
        }
    }

    /// <summary>
    /// Falls back to the catalogue default when nothing is selected or the item's Tag is not a
    /// Duration.
    /// </summary>
    private static int SelectedSeconds(VerboseRow row)
    {
        var item = row.Duration.SelectedItem as ComboBoxItem;
        return (item?.Tag as VerboseLoggingCatalogue.Duration)?.Seconds
               ?? VerboseLoggingCatalogue.DefaultDuration.Seconds;
    }

    /// <summary>
    /// The try/finally clears _suppress even if a LogFilter call throws, so later user toggles are
    /// not ignored. An off local row shows no status text, while an unset remote row shows "not
    /// set".
    /// </summary>
    private void RefreshRows()
    {
        var now = DateTime.UtcNow;
        _suppress = true;
        try
        {
            foreach (var row in _rows)
            {
                var localExpiry = LogFilter.LocalExpiryUtc(row.Key);
                var remoteExpiry = LogFilter.RemoteExpiryUtc(row.Key);
                row.LocalCheck.IsChecked = localExpiry is not null;
                row.LocalStatus.Text = localExpiry is { } le ? "expires in " + FormatRemaining(le - now) : string.Empty;
                row.RemoteCheck.IsChecked = remoteExpiry is not null;
                row.RemoteStatus.Text = remoteExpiry is { } re ? "expires in " + FormatRemaining(re - now) : "not set";
            }
        }
        finally
        {
            _suppress = false;
        }
    }

    /// <summary>
    /// Negative spans clamp to "0s". The two largest units are shown: 1 day 2 h 30 m gives "1d 2h",
    /// 90 minutes gives "1h 30m", 5 m 30 s gives "5m", and 59 s gives "59s".
    /// </summary>
    private static string FormatRemaining(TimeSpan span)
    {
        if (span < TimeSpan.Zero)
        {
            span = TimeSpan.Zero;
        }
        if (span.TotalDays >= 1)
        {
            return $"{(int)span.TotalDays}d {span.Hours}h";
        }
        if (span.TotalHours >= 1)
        {
            return $"{(int)span.TotalHours}h {span.Minutes}m";
        }
        if (span.TotalMinutes >= 1)
        {
            return $"{(int)span.TotalMinutes}m";
        }
        return $"{span.Seconds}s";
    }

    private void OpenDataButton_Click(object sender, RoutedEventArgs e)
    {
        // Creates the settings folder if needed so Explorer has a folder to open; the returned
        // Process is disposed at once.
        Directory.CreateDirectory(AppConfigurationService.SettingsDir);
        Process.Start("explorer.exe", AppConfigurationService.SettingsDir)?.Dispose();
    }

    private void OpenLogButton_Click(object sender, RoutedEventArgs e)
    {
        var logPath = Path.Combine(AppConfigurationService.SettingsDir, "app.log");
        if (!File.Exists(logPath))
        {
            Say("app.log doesn't exist yet at " + logPath);
            return;
        }
        // UseShellExecute opens the log in the application associated with its extension.
        Process.Start(new ProcessStartInfo(logPath) { UseShellExecute = true });
    }

    private void ClearLogButton_Click(object sender, RoutedEventArgs e)
    {
        var logPath = Path.Combine(AppConfigurationService.SettingsDir, "app.log");
        try
        {
            // Writing an empty string truncates the file; the forced tail refresh then shows the
            // result at once, without waiting for the next tick.
            File.WriteAllText(logPath, string.Empty);
            Say("Cleared app.log: " + logPath);
            RefreshTail(force: true);
        }
        catch (Exception ex)
        {
            Say("Failed to clear app.log: " + ex.Message);
        }
    }

    /// <summary>
    /// Requires an enrolled subscription. The description, hardware ID and settings are read on the
    /// UI thread before Task.Run. Progress&lt;string&gt; is created here, so its callbacks update
    /// the status text on the UI thread. The button and text box are disabled until the finally
    /// block re-enables them.
    /// </summary>
    private async void SendSupportTicketButton_Click(object sender, RoutedEventArgs e)
    {
        var app = (App)Application.Current;
        var subscription = app.SubscriptionService;
        var owner = Window.GetWindow(this);
        if (subscription is null || !subscription.IsSubscriptionEnrolled)
        {
            SupportStatusText.Text = "Sending requires enrollment.";
            return;
        }
        SendSupportTicketButton.IsEnabled = false;
        SupportDescriptionBox.IsEnabled = false;
        SupportStatusText.Text = "Building bundle…";

        var description = SupportDescriptionBox.Text;
        var hardwareId = SubscriptionService.GetHardwareId();
        var settings = app.CurrentSettings;

        SupportBundleResult? bundle = null;
        try
        {
            var progress = new Progress<string>(msg => SupportStatusText.Text = msg);
            bundle = await Task.Run(() => SupportBundleBuilder.Build(settings, hardwareId, progress));

            // Large-bundle guard.
            const long LargeBundleThresholdBytes = 50L * 1024L * 1024L;
            if (bundle.ZipSizeBytes > LargeBundleThresholdBytes)
            {
                var confirm = AppDialog.Confirm(
                    owner,
                    "Large bundle",
                    $"The support bundle is {SupportBundleBuilder.FormatBytes(bundle.ZipSizeBytes)}. Sending may take a while on a slow uplink.\n\nUpload anyway?",
                    "❓");
                confirm.ShowDialog();
                if (!confirm.Confirmed)
                {
                    SupportStatusText.Text = "Cancelled.";
                    // Returning here still runs the finally block, which cleans the staging
                    // directory and re-enables the inputs.
                    return;
                }
            }

            var service = new SupportTicketService(subscription);
            var files = new[] { new SupportTicketFileInput(bundle.ZipFilename, "application/zip", bundle.ZipPath) };
            var result = await service.SubmitAsync(description, files,
                new Progress<string>(msg => SupportStatusText.Text = msg));

            if (result.Success)
            {
                SupportStatusText.Text = "Sent. Ticket: " + result.TicketId;
                SupportDescriptionBox.Text = string.Empty;
                // The success dialog is shown only when there is an owner window and a ticket ID;
                // the status text is set either way.
                if (owner is not null && result.TicketId is not null)
                {
                    AppDialog.Success(owner,
                        $"Support ticket {result.TicketId} uploaded ({SupportBundleBuilder.FormatBytes(bundle.ZipSizeBytes)}).",
                        "Support ticket sent").ShowDialog();
                }
            }
            else
            {
                SupportStatusText.Text = result.Error ?? "Send failed.";
            }
        }
        catch (Exception ex)
        {
            // Any failure in building or sending is logged under "SupportTicket" and shown in the
            // status text.
            App.Log("SupportTicket", "send failed: " + ex.Message);
            SupportStatusText.Text = "Failed: " + ex.Message;
        }
        finally
        {
            // The bundle is null when Build threw, so there is no staging directory to clean up.
            if (bundle is not null)
            {
                SupportBundleBuilder.CleanupStagingDir(bundle.StagingDir);
            }
            SendSupportTicketButton.IsEnabled = true;
            SupportDescriptionBox.IsEnabled = true;
        }
    }

    /// <summary>
    /// Ties a category key to the controls built for it, so the handlers and RefreshRows can reach
    /// them without searching the visual tree.
    /// </summary>
    private sealed record VerboseRow(
        string Key,
        CheckBox LocalCheck,
        ComboBox Duration,
        TextBlock LocalStatus,
        CheckBox RemoteCheck,
        TextBlock RemoteStatus);
}
