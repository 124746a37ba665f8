/*
 * Portal page: shows enrolment and sync from the app's SubscriptionService and lets the user
 * enrol, leave the portal, sync now or open the portal in a browser. The settings card shows the
 * current AppConfiguration as indented JSON in a searchable view. Syncing and leaving are handed
 * to the host through OnSyncNowRequested and OnUnenrollRequested, while enrolling opens
 * EnrollmentDialog directly. SetAccess hides the settings and the leave button according to the
 * signed-in holder's rights. RefreshEnrollment decides which buttons show, and it runs on Loaded,
 * after access changes, after enrolling and after leaving.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelmeTor.Dialogs;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>
/// The console's portal page: whether this computer is enrolled, enrolment and leaving the
/// portal, the settings sync, and the settings the portal delivered (read-only, searchable).
/// </summary>
public sealed class ConfigTab : UserControl, ISettingsTab
{
    private readonly TextBlock _enrollment = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _sync = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _enroll = SmallButton("Enrol…");
    private readonly Button _unenroll = SmallButton("Leave the portal…");
    private readonly Button _syncNow = SmallButton("Sync now");
    private readonly Button _openPortal = SmallButton("Open portal");
    private readonly ConfigSearchView _settings = new() { TreeHeight = 420 };
    private readonly GroupBox _settingsCard;
    /// <summary>
    /// Starts true, so until SetAccess is called the leave button shows whenever the computer is
    /// enrolled.
    /// </summary>
    private bool _mayUnenroll = true;

    public ConfigTab()
    {
        _enrollment.SetResourceReference(StyleProperty, "FieldValue");
        _sync.SetResourceReference(StyleProperty, "FieldValue");
        _enroll.Click += (_, _) => Enroll();
        _unenroll.Click += async (_, _) => await UnenrollAsync();
        _syncNow.Click += (_, _) => OnSyncNowRequested?.Invoke();
        _openPortal.Click += (_, _) => OpenPortal();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(_enroll);
        buttons.Children.Add(_unenroll);
        buttons.Children.Add(_syncNow);
        buttons.Children.Add(_openPortal);

        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(Card("Portal", _enrollment, _sync, buttons));
        _settingsCard = Card("Settings from the portal", _settings);
        root.Children.Add(_settingsCard);
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = root };
        Loaded += (_, _) => RefreshEnrollment();
    }

    /// <summary>Syncs the settings with the portal now.</summary>
    public Action? OnSyncNowRequested { get; set; }

    /// <summary>Leaves the portal (the overview's <c>UnenrollAsync</c>).</summary>
    public Func<Task>? OnUnenrollRequested { get; set; }

    private static SubscriptionService? Subscription => (Application.Current as App)?.SubscriptionService;

    public void LoadSettings(AppConfiguration settings)
    {
        // Serialised with indentation, so the search view gets the settings as readable, nested
        // JSON text.
        _settings.SetJson(JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>What the PIN holder may see and do here: the settings, and leaving the portal.</summary>
    public void SetAccess(bool console, bool unenroll)
    {
        _settingsCard.Visibility = console ? Visibility.Visible : Visibility.Collapsed;
        _mayUnenroll = unenroll;
        RefreshEnrollment();
    }

    public void RefreshEnrollment()
    {
        var subscription = Subscription;
        var enrolled = subscription is { IsSubscriptionEnrolled: true };
        // The pattern match above has already shown the subscription is non-null here; the ! only
        // satisfies the compiler.
        _enrollment.Text = enrolled
            ? $"Enrolled with {subscription!.ApiBaseUrl} as {subscription.FacilityName ?? "facility"} · {subscription.BayName ?? "bay"}."
            : "This computer is not enrolled. Enrol it with the passphrase from the portal.";
        _enroll.Visibility = enrolled ? Visibility.Collapsed : Visibility.Visible;
        // Leaving needs both enrolment and permission. Enrol shows only when the computer is not
        // enrolled, and Sync now shows only when it is.
        _unenroll.Visibility = enrolled && _mayUnenroll ? Visibility.Visible : Visibility.Collapsed;
        _syncNow.Visibility = enrolled ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ShowSync(string status, Brush brush, DateTime? lastSync)
    {
        _sync.Text = status + (lastSync is { } at ? $" (last sync {at:t})" : "");
        // A null brush keeps the current foreground colour.
        if (brush is not null) _sync.Foreground = brush;
    }

    private void Enroll()
    {
        if (Subscription is not { } subscription) return;
        var dialog = new EnrollmentDialog(subscription) { Owner = Window.GetWindow(this) };
        // Only a confirmed enrolment refreshes the page and asks for a sync, so the portal's
        // settings arrive straight after enrolling.
        if (dialog.ShowDialog() != true) return;
        RefreshEnrollment();
        OnSyncNowRequested?.Invoke();
    }

    private async Task UnenrollAsync()
    {
        if (OnUnenrollRequested is not { } unenroll) return;
        // Without a host callback or a window to own the confirmation, the click does nothing.
        if (Window.GetWindow(this) is not { } owner) return;
        var sure = AppDialog.Confirm(owner, "Leave the portal",
            "Leave the portal? This computer stops syncing, uploading and locking for bookings until it is enrolled again.")
            .AsDestructive();
        sure.ShowDialog();
        if (!sure.Confirmed) return;
        // The button is disabled while leaving so that a second click cannot start another
        // request; the finally block re-enables it and redraws the page even if the callback
        // throws.
        _unenroll.IsEnabled = false;
        try
        {
            await unenroll();
        }
        finally
        {
            _unenroll.IsEnabled = true;
            RefreshEnrollment();
        }
    }

    private static void OpenPortal()
    {
        // Opens ApiBaseUrl through the shell, which uses the default handler for the URL; nothing
        // happens when there is no subscription or the URL is empty.
        if (Subscription?.ApiBaseUrl is { Length: > 0 } url)
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private static GroupBox Card(string header, params UIElement[] children)
    {
        var stack = new StackPanel();
        foreach (var child in children) stack.Children.Add(child);
        var card = new GroupBox { Header = header, Content = stack };
        card.SetResourceReference(StyleProperty, "ConsoleCard");
        return card;
    }

    private static Button SmallButton(string label)
    {
        // Unlike the overview page's buttons, these have a larger top margin and keep the panel's
        // default alignment.
        var button = new Button { Content = label, Margin = new Thickness(0, 8, 8, 0) };
        button.SetResourceReference(StyleProperty, "SmallSecondaryButton");
        return button;
    }
}
