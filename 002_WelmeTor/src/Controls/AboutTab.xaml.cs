/*
 * Shows this machine's registration key and name, and manages two ways of licensing it: an online
 * subscription through the app-wide SubscriptionService and an offline serial key through
 * LicenseService. RefreshUI reads both states and sets every panel, status text and button from
 * them. Each click handler does its action, then calls RefreshUI to redraw. The subscription
 * service is held on App and can be null until a login succeeds. Serial activation and removal run
 * elevated, then call NotifyLicenseChanged on the service when one exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LicenseCore;
using WelmeTor.Dialogs;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Windows;
using AppDialog = WelmeTor.Dialogs.AppDialog;

namespace WelmeTor.Controls;

public partial class AboutTab : UserControl
{
    /// <summary>
    /// The brushes are frozen so these shared static instances are read-only and can be used by
    /// every tab without change tracking.
    /// </summary>
    private static readonly SolidColorBrush BrushGreen = Freeze(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4EC94E")));
    private static readonly SolidColorBrush BrushRed = Freeze(new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF6B6B")));

    /// <summary>
    /// Freezes the object in place and returns it, so it can wrap a field initializer.
    /// </summary>
    private static T Freeze<T>(T obj) where T : Freezable { obj.Freeze(); return obj; }

    public AboutTab()
    {
        InitializeComponent();
        // The key is shown with dashes, but ActivateSerialKey_Click validates serial keys against
        // the raw key from LicenseService.
        HardwareIdBox.Text = KeyFormatter.FormatWithDashes(LicenseService.GetRegistrationKey());
        MachineNameText.Text = Environment.MachineName;
        // Refreshing on every Loaded lets the tab pick up changes made while it was not shown.
        Loaded += (_, _) => RefreshUI();
    }

    /// <summary>
    /// Read fresh on each use because LoginButton_Click can replace it; a null service means no
    /// signed-in state.
    /// </summary>
    private SubscriptionService? Service =>
        ((App)Application.Current).SubscriptionService;

    public void RefreshUI()
    {
        var svc = Service;
        // A missing service counts as neither signed in nor licensed.
        var loggedIn = svc?.IsAuthenticated ?? false;
        var licensed = svc?.IsLicensed ?? false;
        var serialLicensed = LicenseService.IsLicensed();

        LoggedInPanel.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
        LoggedOutPanel.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;

        if (loggedIn)
            EmailText.Text = svc!.Email ?? "Unknown";

        // Each license path hides the other's group. An active serial key hides the online group,
        // and an active online license hides the serial group.
        OnlineLicenseGroup.Visibility = serialLicensed ? Visibility.Collapsed : Visibility.Visible;
        SerialKeyGroup.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;

        // Three states are handled, and licensed is checked first so it wins over merely signed
        // in.
        if (licensed)
        {
            OnlineLicenseStatusText.Text = "Active";
            OnlineLicenseStatusText.Foreground = BrushGreen;
            OnlineActivateButton.Visibility = Visibility.Collapsed;
            OnlineDeactivateButton.Visibility = Visibility.Visible;
            OnlineLicenseInfoText.Visibility = Visibility.Collapsed;
        }
        else if (loggedIn)
        {
            OnlineLicenseStatusText.Text = "Inactive";
            OnlineLicenseStatusText.Foreground = BrushRed;
            OnlineActivateButton.Visibility = Visibility.Visible;
            OnlineDeactivateButton.Visibility = Visibility.Collapsed;
            OnlineLicenseInfoText.Text = "Activate to enable screenshot and video capture on this computer.";
            OnlineLicenseInfoText.Visibility = Visibility.Visible;
        }
        else
        {
            OnlineLicenseStatusText.Text = "Not signed in";
            OnlineLicenseStatusText.Foreground = (Brush)FindResource("MutedFg");
            OnlineActivateButton.Visibility = Visibility.Collapsed;
            OnlineDeactivateButton.Visibility = Visibility.Collapsed;
            OnlineLicenseInfoText.Text = "Sign in to activate an online license.";
            OnlineLicenseInfoText.Visibility = Visibility.Visible;
        }
        // Clears any error left from an earlier failed attempt on every refresh.
        OnlineLicenseErrorText.Visibility = Visibility.Collapsed;

        if (serialLicensed)
        {
            SerialKeyStatusText.Text = "Active";
            SerialKeyStatusText.Foreground = BrushGreen;
            SerialDeactivateButton.Visibility = Visibility.Visible;
            SerialKeyEntryPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            SerialKeyStatusText.Text = "Inactive";
            SerialKeyStatusText.Foreground = BrushRed;
            SerialDeactivateButton.Visibility = Visibility.Collapsed;
            SerialKeyEntryPanel.Visibility = Visibility.Visible;
        }
        SerialKeyErrorText.Visibility = Visibility.Collapsed;
    }

    private void CopyHardwareId_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(HardwareIdBox.Text);
    }

    private void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        // A new service is used when none exists. It is stored on App only if the dialog returns
        // true, so a cancelled login leaves App unchanged.
        var svc = Service ?? new SubscriptionService();
        var dialog = new LoginDialog(svc);
        if (dialog.ShowDialog() == true)
        {
            ((App)Application.Current).SubscriptionService = svc;
            RefreshUI();
        }
    }

    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
    {
        // There is nothing to log out of without a service.
        if (Service is not { } svc) return;
        await svc.LogoutAsync();
        // The local licensed flag is cleared after logout so the refresh shows the signed-out
        // state.
        svc.SetLicensed(false);
        RefreshUI();
    }

    private async void OnlineActivateButton_Click(object sender, RoutedEventArgs e)
    {
        if (Service is not { } svc) return;

        // The button is disabled while the call is awaited to block repeated clicks. It is
        // re-enabled before either outcome is shown.
        OnlineActivateButton.IsEnabled = false;
        OnlineActivateButton.Content = "Activating...";
        OnlineLicenseErrorText.Visibility = Visibility.Collapsed;

        var result = await svc.ActivateAsync();

        OnlineActivateButton.IsEnabled = true;
        OnlineActivateButton.Content = "Activate";

        if (result.Success)
        {
            svc.SetLicensed(true);
            RefreshUI();
        }
        else
        {
            // Builds the message from the error together with the seat limit and active count
            // returned by the call.
            var error = ErrorMessages.FormatActivationError(result.Error, result.MaxLicenses, result.ActiveCount);
            OnlineLicenseErrorText.Text = error;
            OnlineLicenseErrorText.Visibility = Visibility.Visible;
        }
    }

    private async void OnlineDeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        // An owner window is needed for the confirmation dialog.
        if (window is null) return;

        var dialog = AppDialog.Confirm(window,
            "Deactivate",
            "Deactivate this computer?\nScreenshot and video capture will be disabled unless the computer is re-activated.",
            "\u2753");
        dialog.ShowDialog();
        if (!dialog.Confirmed) return;

        // The service is checked only after the user confirms.
        if (Service is not { } svc) return;

        await svc.DeactivateAsync();
        svc.SetLicensed(false);
        RefreshUI();
    }

    /// <summary>
    /// Checks run cheapest first: empty input, then format, then validation against this machine's
    /// registration key, and only then the elevated write. Each failure shows its own message and
    /// stops.
    /// </summary>
    private void ActivateSerialKey_Click(object sender, RoutedEventArgs e)
    {
        var key = SerialKeyBox.Text.Trim();
        if (string.IsNullOrEmpty(key))
        {
            ShowSerialError("Please enter a serial key.");
            return;
        }

        if (!KeyFormatter.IsValidFormat(key))
        {
            ShowSerialError("Invalid serial key format.");
            return;
        }

        if (!LicenseValidator.Validate(LicenseService.GetRegistrationKey(), key))
        {
            ShowSerialError("Invalid serial key for this computer.");
            return;
        }

        if (!LicenseService.ActivateElevated(key))
        {
            ShowSerialError("Activation failed. Administrator access is required.");
            return;
        }

        // Clears the entered key once activation succeeds.
        SerialKeyBox.Text = "";
        Service?.NotifyLicenseChanged();
        RefreshUI();
    }

    private void SerialDeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window is null) return;

        var dialog = AppDialog.Confirm(window,
            "Deactivate",
            "Deactivate this computer?\nScreenshot and video capture will be disabled unless the computer is re-activated.",
            "\u2753");
        dialog.ShowDialog();
        if (!dialog.Confirmed) return;

        // Removal runs elevated with a command-line switch, and a false result is reported as
        // needing administrator access.
        if (!PinService.RunElevated("--remove-serial"))
        {
            ShowSerialError("Failed to remove serial key. Administrator access is required.");
            return;
        }

        Service?.NotifyLicenseChanged();
        RefreshUI();
    }

    /// <summary>
    /// The message stays visible until the next RefreshUI collapses it.
    /// </summary>
    private void ShowSerialError(string message)
    {
        SerialKeyErrorText.Text = message;
        SerialKeyErrorText.Visibility = Visibility.Visible;
    }
}
