/*
 * Asks for an enrollment passphrase, trims it and hands it to the subscription service's
 * EnrollAsync. On success the window closes with DialogResult true, and the outcome stays readable
 * through Result. A failed attempt shows a formatted error, clears the box and refocuses it for
 * another try. The Return key and the Enroll button share one handler, and both controls are
 * disabled while a call is pending.
 */
using System.Windows;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Dialogs;

/// <summary>
/// Modal passphrase prompt for community mode. Closes with
/// <see cref="DialogResult"/>=true once the client is enrolled.
/// </summary>
public partial class EnrollmentDialog : Window
{
    private readonly SubscriptionService _subscriptionService;
    /// <summary>
    /// Set by the Closed event, so the click handler can tell that the window went away while
    /// enrollment was being awaited.
    /// </summary>
    private bool _closed;

    public EnrollmentResult Result { get; private set; }

    public EnrollmentDialog(SubscriptionService subscriptionService)
    {
        InitializeComponent();
        _subscriptionService = subscriptionService;
        Closed += (_, _) => _closed = true;
        Loaded += (_, _) =>
        {
            UiAnimations.PlayDialogEntrance(OuterBorder, EntranceScale, EntranceSlide);
            PassphraseBox.Focus();
        };
    }

    private async void EnrollButton_Click(object sender, RoutedEventArgs e)
    {
        var trimmed = PassphraseBox.Password.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            ShowError("Please enter the enrollment passphrase.");
            return;
        }
        SetLoading(true);
        ErrorText.Visibility = Visibility.Collapsed;
        // Result is assigned before the closed check below, so a caller still sees the outcome if
        // the dialog was closed mid-call.
        Result = await _subscriptionService.EnrollAsync(trimmed);
        // The window may have closed during the await, and setting DialogResult on a closed window
        // throws, so stop here.
        if (_closed)
            return;
        SetLoading(false);
        if (!Result.Success)
        {
            ShowError(ErrorMessages.FormatEnrollmentError(Result.Error));
            PassphraseBox.Password = "";
            PassphraseBox.Focus();
            return;
        }
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void PassphraseBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Return)
            EnrollButton_Click(sender, e);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void SetLoading(bool loading)
    {
        EnrollButton.IsEnabled = !loading;
        EnrollButton.Content = loading ? "Enrolling..." : "Enroll";
        PassphraseBox.IsEnabled = !loading;
    }
}
