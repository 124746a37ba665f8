/*
 * Builds the console's overview page in code as a scrolling column of cards, then keeps it current
 * through calls from its host. The host pushes sync, plan, booking, GSPro and update state through
 * the public Update and Show methods; each one stores what it needs and redraws its lines. Most
 * buttons do no work themselves: they raise PageRequested or invoke the callbacks the host
 * assigns. The licence button is the exception and opens a dialog over the bound
 * GsproLicenseService. ShowSync also raises SyncChanged so other views can mirror the sync line,
 * and RefreshUI runs on Loaded to redraw enrolment, sync and update together.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelmeTor.Dialogs;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>
/// The console's overview page: this computer's enrolment, plan and sync, the bookings, GSPro and
/// its licence, updates, and the recording, projector and bay-window panels.
/// </summary>
public sealed class AccountTab : UserControl
{
    /// <summary>
    /// Each value line is a TextBlock styled through the FieldValue resource, so it follows
    /// whichever resource dictionary is active.
    /// </summary>
    private readonly TextBlock _enrollment = Value();
    private readonly TextBlock _plan = Value();
    private readonly TextBlock _planGate = Value();
    private readonly TextBlock _sync = Value();
    private readonly TextBlock _currentBooking = Value();
    private readonly TextBlock _nextBooking = Value();
    private readonly TextBlock _bookingSync = Value();
    private readonly TextBlock _gspro = Value();
    private readonly TextBlock _gsproLicense = Value();
    private readonly Button _gsproLicenseButton = SmallButton("Set licence key…");
    private readonly TextBlock _update = Value();
    private readonly Button _checkUpdate = SmallButton("Check for update");
    private readonly Button _installUpdate = SmallButton("Install update");
    /// <summary>
    /// Stays null until BindGsproLicense is called; while it is null the licence line reads "not
    /// installed" and its button is hidden.
    /// </summary>
    private GsproLicenseService? _license;
    /// <summary>
    /// Sync status, brush and time are kept apart because they arrive through separate calls, and
    /// ShowSync needs all three to redraw the line.
    /// </summary>
    private string _syncStatus = "Not synced yet";
    private Brush? _syncBrush;
    private DateTime? _lastSync;
    /// <summary>
    /// Starts at the enum's zero value. It chooses both the update text and what the install button
    /// does when it is clicked.
    /// </summary>
    private AppUpdateService.UpdateState _updateState;

    public AccountTab()
    {
        var root = new StackPanel { Margin = new Thickness(12) };

        var portal = SmallButton("Portal…");
        // The host receives the keys "portal" and "bookings" and decides which page to open.
        portal.Click += (_, _) => PageRequested?.Invoke("portal");
        root.Children.Add(Card("This computer", _enrollment, _plan, _planGate, _sync, portal));

        var bookings = SmallButton("Bookings…");
        bookings.Click += (_, _) => PageRequested?.Invoke("bookings");
        root.Children.Add(Card("Bookings", _currentBooking, _nextBooking, _bookingSync, bookings));

        _gsproLicenseButton.Click += (_, _) => OpenGsproLicense();
        root.Children.Add(Card("GSPro", _gspro, _gsproLicense, _gsproLicenseButton));

        _checkUpdate.Click += (_, _) => OnCheckForUpdateRequested?.Invoke();
        // One button does two jobs: once a download is Ready it asks for the install, and in any
        // other state it asks for a download and install.
        _installUpdate.Click += (_, _) =>
        {
            if (_updateState == AppUpdateService.UpdateState.Ready) OnUpdateRequested?.Invoke();
            else OnDownloadAndInstallRequested?.Invoke();
        };
        var updateButtons = new StackPanel { Orientation = Orientation.Horizontal };
        updateButtons.Children.Add(_checkUpdate);
        updateButtons.Children.Add(_installUpdate);
        root.Children.Add(Card("Updates", _update, updateButtons));

        // These panels are public properties, so the host drives them directly; the page only
        // places them.
        root.Children.Add(RecordingStatus);
        root.Children.Add(ProjectorStatus);
        root.Children.Add(BayWindows);

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
        // Redrawing on Loaded makes the page show the service's current state each time it
        // appears, not only the state it had when it was built.
        Loaded += (_, _) => RefreshUI();
    }

    public RecordingStatusPanel RecordingStatus { get; } = new();
    public ProjectorStatusPanel ProjectorStatus { get; } = new();
    public BayWindowsPanel BayWindows { get; } = new();

    /// <summary>The PIN holder signed in to the console, if any.</summary>
    public PinPrincipal? ConsolePrincipal { get; set; }

    public event Action<string>? PageRequested;
    public event Action<string, Brush, DateTime?>? SyncChanged;
    public event Action? EnrollmentChanged;
    public event Action<string?>? PlanChanged;

    public Action? OnCloudSettingsNeeded { get; set; }
    public Action? OnCheckForUpdateRequested { get; set; }
    public Action? OnUpdateRequested { get; set; }
    public Action? OnDownloadAndInstallRequested { get; set; }
    public Func<bool>? InstallsWhenDownloaded { get; set; }
    public Func<bool>? IsUpdateScheduled { get; set; }
    public Func<string?>? UpdateFailureText { get; set; }

    /// <summary>
    /// Read fresh on each use from the running App. It is null when the current application is not
    /// App or has no subscription service, and every caller here handles that.
    /// </summary>
    private static SubscriptionService? Subscription => (Application.Current as App)?.SubscriptionService;

    /// <summary>Redraws the enrolment line from the subscription service.</summary>
    public void RefreshUI()
    {
        var subscription = Subscription;
        // A computer can be enrolled but not licensed; in that case the line still names the
        // facility and bay and adds "(not licensed)".
        _enrollment.Text = subscription is { IsSubscriptionEnrolled: true }
            ? $"Enrolled: {subscription.FacilityName ?? "facility"} · {subscription.BayName ?? "bay"}"
              + (subscription.IsLicensed ? "" : " (not licensed)")
            : "Not enrolled. Enrol this computer on the Portal page.";
        ShowSync();
        ShowUpdate();
    }

    /// <summary>Leaves the portal: tells it, forgets the token, and says so.</summary>
    public async Task UnenrollAsync()
    {
        if (Subscription is not { } subscription) return;
        // Deactivation on the server comes first, and the stored token is cleared only afterwards.
        // If DeactivateAsync throws, the token is kept and EnrollmentChanged is not raised.
        await subscription.DeactivateAsync();
        subscription.ClearStoredToken();
        RefreshUI();
        EnrollmentChanged?.Invoke();
    }

    public void UpdateSyncStatus(string status, SolidColorBrush? brush)
    {
        _syncStatus = status;
        // A null brush leaves the current foreground as it is, because ShowSync sets the
        // foreground only when a brush is present.
        _syncBrush = brush;
        ShowSync();
    }

    public void UpdateLastSyncTime(DateTime time)
    {
        _lastSync = time;
        ShowSync();
    }

    public void ShowBookingSync(string status, Brush brush)
    {
        _bookingSync.Text = status ?? "";
        if (brush is not null) _bookingSync.Foreground = brush;
        // An empty or null status hides the line instead of leaving a blank row.
        _bookingSync.Visibility = string.IsNullOrEmpty(status) ? Visibility.Collapsed : Visibility.Visible;
    }

    public void UpdateGsproStatus(bool active, string courseName, string? customerEmail, DateTime? lastSyncAt)
    {
        // With an active round on "Pine Hill", no email and a last sync, the line reads "Round on
        // Pine Hill, players synced" followed by the local short time.
        _gspro.Text = active
            ? $"Round on {courseName}" + (customerEmail is { Length: > 0 } ? $" for {customerEmail}" : "")
              + (lastSyncAt is { } at ? $", players synced {at.ToLocalTime():t}" : "")
            : "No round in play";
    }

    public void UpdatePlan(HeartbeatPlan? plan)
    {
        _plan.Text = plan is null ? "" : $"Plan: {plan.Status ?? "unknown"}"
            + (plan.ExpiresAtUtc is { } until ? $", until {until.ToLocalTime():d}" : "");
        // A null plan hides the line, yet PlanChanged is still raised with null so that listeners
        // learn there is no plan.
        _plan.Visibility = plan is null ? Visibility.Collapsed : Visibility.Visible;
        PlanChanged?.Invoke(plan?.Status);
    }

    public void UpdatePlanGate(string? reason)
    {
        _planGate.Text = reason is null ? "" : $"Uploads paused: {reason}";
        _planGate.Visibility = reason is null ? Visibility.Collapsed : Visibility.Visible;
        // The warning colour is set only while a reason is shown; a hidden line keeps whatever
        // brush it had.
        if (reason is not null) _planGate.SetResourceReference(TextBlock.ForegroundProperty, "StatusWarnFg");
    }

    public void UpdateBookings(BookingInfo? current, IReadOnlyList<BookingSummary>? upcoming)
    {
        _currentBooking.Text = current is null
            ? "No booking now"
            : $"Now: {current.StartAt.ToLocalTime():t}–{current.EndAt.ToLocalTime():t}, {current.Players.Count} player(s)";
        // Takes the first upcoming booking, in list order, whose Id differs from the current one,
        // so a booking that is in progress is not shown again as "Next".
        var next = upcoming?.FirstOrDefault(b => current is null || b.Id != current.Id);
        _nextBooking.Text = next is null
            ? "Nothing booked next"
            : $"Next: {next.StartAt.ToLocalTime():t}–{next.EndAt.ToLocalTime():t}, {next.PlayerCount} player(s)";
    }

    public void OnUpdateStateChanged(AppUpdateService.UpdateState state)
    {
        _updateState = state;
        ShowUpdate();
    }

    /// <summary>Shows the simulator's licence key, and lets it be set.</summary>
    public void BindGsproLicense(GsproLicenseService license)
    {
        // On a rebind the handler is removed from the old service first, so that service's Changed
        // event no longer redraws this page.
        if (_license is not null) _license.Changed -= ShowGsproLicense;
        _license = license;
        license.Changed += ShowGsproLicense;
        ShowGsproLicense();
    }

    private void ShowGsproLicense()
    {
        // Changed may be raised off the UI thread, so the call posts itself to the dispatcher and
        // returns without touching any control.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(ShowGsproLicense));
            return;
        }
        if (_license is null || !_license.IsInstalled)
        {
            _gsproLicense.Text = "GSPro is not installed";
            _gsproLicenseButton.Visibility = Visibility.Collapsed;
            return;
        }
        var file = _license.Snapshot().File;
        // The key is shown masked by GsproLicenseRules.Mask, with "(not valid)" added when the
        // file says the key is invalid.
        _gsproLicense.Text = file?.Key is { } key
            ? $"Licence key {GsproLicenseRules.Mask(key)}" + (file.IsValid ? "" : " (not valid)")
            : "No licence key";
        _gsproLicenseButton.Visibility = Visibility.Visible;
    }

    private void OpenGsproLicense()
    {
        if (_license is null) return;
        var current = _license.Snapshot().File?.Key ?? "";
        var dialog = new GsproLicenseDialog(_license, current) { Owner = Window.GetWindow(this) };
        // The line is redrawn only when the dialog returns true; cancelling leaves it as it was.
        if (dialog.ShowDialog() == true) ShowGsproLicense();
    }

    private void ShowSync()
    {
        _sync.Text = _syncStatus + (_lastSync is { } at ? $" (last sync {at:t})" : "");
        if (_syncBrush is not null) _sync.Foreground = _syncBrush;
        // Listeners always receive a brush: the stored sync brush, otherwise the SecondaryFg
        // resource, otherwise gray.
        var brush = _syncBrush ?? (TryFindResource("SecondaryFg") as Brush) ?? Brushes.Gray;
        SyncChanged?.Invoke(_syncStatus, brush, _lastSync);
    }

    private void ShowUpdate()
    {
        var current = AppUpdateService.InstalledVersion;
        var latest = Subscription?.LatestAppVersion;
        // The subscription's latest app version is compared with the installed one. That result
        // decides both the "is available" text and whether the install button shows.
        var newer = AppUpdateService.IsNewerVersion(latest, current);
        // The Ready text depends on whether the host has scheduled the install, and the Failed
        // text asks the host for its error, falling back to "unknown error".
        _update.Text = _updateState switch
        {
            AppUpdateService.UpdateState.Downloading => $"Version {current}. Downloading an update…",
            AppUpdateService.UpdateState.Ready => IsUpdateScheduled?.Invoke() == true
                ? $"Version {current}. An update is ready and will install when the bay is free."
                : $"Version {current}. An update is ready to install.",
            AppUpdateService.UpdateState.Failed => $"Version {current}. The update failed: {UpdateFailureText?.Invoke() ?? "unknown error"}",
            _ => newer ? $"Version {current}. Version {latest} is available." : $"Version {current}",
        };
        // Only a Ready update is labelled "Install update"; in any other state the host's
        // InstallsWhenDownloaded chooses between "Download and install" and "Download update".
        _installUpdate.Content = _updateState == AppUpdateService.UpdateState.Ready ? "Install update"
            : InstallsWhenDownloaded?.Invoke() == true ? "Download and install" : "Download update";
        // The button shows when an update is Ready, or when a newer version exists and nothing is
        // downloading. For example, Failed with a newer version shows it again so the download can
        // be retried.
        _installUpdate.Visibility = _updateState == AppUpdateService.UpdateState.Ready
            || (newer && _updateState != AppUpdateService.UpdateState.Downloading)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private static GroupBox Card(string header, params UIElement[] children)
    {
        var stack = new StackPanel();
        foreach (var child in children) stack.Children.Add(child);
        var card = new GroupBox { Header = header, Content = stack };
        card.SetResourceReference(StyleProperty, "ConsoleCard");
        return card;
    }

    private static TextBlock Value()
    {
        var text = new TextBlock();
        text.SetResourceReference(StyleProperty, "FieldValue");
        return text;
    }

    private static Button SmallButton(string label)
    {
        var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 8, 0) };
        button.SetResourceReference(StyleProperty, "SmallSecondaryButton");
        return button;
    }
}
