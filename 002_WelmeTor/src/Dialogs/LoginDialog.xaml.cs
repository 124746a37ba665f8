using System.Windows;
using WelmeTor.Helpers;
using WelmeTor.Services;

namespace WelmeTor.Dialogs;

/// <summary>
/// Modal account sign-in for the About tab. Closes with
/// <see cref="DialogResult"/>=true once the service holds the account's token.
/// </summary>
public partial class LoginDialog : Window
{
    private readonly SubscriptionService _subscriptionService;

    public LoginDialog(SubscriptionService subscriptionService)
    {
        InitializeComponent();
        _subscriptionService = subscriptionService;
        Loaded += (_, _) =>
        {
            UiAnimations.PlayDialogEntrance(OuterBorder, EntranceScale, EntranceSlide);
            EmailBox.Focus();
        };
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(PasswordField.Password))
        {
            ShowError("Please enter your email and password.");
            return;
        }
        SetLoading(true);
        ErrorText.Visibility = Visibility.Collapsed;
        var result = await _subscriptionService.LoginAsync(email, PasswordField.Password);
        SetLoading(false);
        if (!result.Success)
        {
            ShowError(result.Error ?? "Sign-in failed.");
            PasswordField.Password = "";
            PasswordField.Focus();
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

    private void Field_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Return)
            LoginButton_Click(sender, e);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void SetLoading(bool loading)
    {
        LoginButton.IsEnabled = !loading;
        LoginButton.Content = loading ? "Signing in..." : "Sign in";
        EmailBox.IsEnabled = !loading;
        PasswordField.IsEnabled = !loading;
    }
}
