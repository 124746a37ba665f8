using WelmeTor.Services;
using Microsoft.Web.WebView2.Core;
using System.Windows;
using System.Windows.Threading;

namespace WelmeTor.Dialogs;

/// Embedded WebView2 sign-in for the booking-sync vendor portal.
/// The manager logs in themselves — this app never sees or stores the portal
/// password; it watches the session cookie the portal sets and keeps it once
/// a fresh, unexpired one appears.

public partial class BookingSyncConnectDialog : Window
{
    private const string VendorLoginUrl = "https://company.birrdi.com";
    private const string VendorCookieName = "birrdi_token";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private readonly DispatcherTimer _cookiePoll;
    private bool _captured;

    /// True once a fresh, unexpired vendor session cookie has been captured and
    /// saved. False if the manager closed the window without signing in.
    public bool Connected { get; private set; }

    public BookingSyncConnectDialog()
    {
        InitializeComponent();
        _cookiePoll = new DispatcherTimer { Interval = PollInterval };
        _cookiePoll.Tick += async (_, _) => await TryCaptureCookieAsync();

        Loaded += async (_, _) => await InitializeBrowserAsync();
        Closed += (_, _) =>
        {
            _cookiePoll.Stop();
            Browser.Dispose();
        };
    }

    private async Task InitializeBrowserAsync()
    {
        try
        {
            var env = await VendorBrowserSession.CreateEnvironmentAsync();
            await Browser.EnsureCoreWebView2Async(env);

            // Clear any stale vendor session left over from a previous link,
            // before the manager logs in again.
            if (string.IsNullOrWhiteSpace(CredentialVaultService.LoadBookingSyncToken()))
            {
                Browser.CoreWebView2.CookieManager.DeleteAllCookies();
                App.LogAlways("BookingSync", "no stored credential — cleared vendor browser session before sign-in");
            }

            LoadingText.Visibility = Visibility.Collapsed;
            Browser.CoreWebView2.Navigate(VendorLoginUrl);
            _cookiePoll.Start();
        }
        catch (Exception ex)
        {
            LoadingText.Text = "Couldn't start the secure browser on this machine.";
            StatusText.Text = "Sign-in unavailable — see app.log for details.";
            App.LogError("BookingSync", $"WebView2 init failed: {ex.Message}");
        }
    }

    private async Task TryCaptureCookieAsync()
    {
        if (_captured || Browser.CoreWebView2 == null) return;
        try
        {
            var cookies = await Browser.CoreWebView2.CookieManager.GetCookiesAsync(VendorLoginUrl);
            var cookie = cookies.FirstOrDefault(c => string.Equals(c.Name, VendorCookieName, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(cookie?.Value)) return;

            var expiresAtUtc = BookingSyncTelemetry.TryReadJwtExpiry(cookie.Value);
            if (expiresAtUtc == null)
            {
                StatusText.Text = "Signed in, but the session couldn't be read. Try signing in again.";
                return;
            }
            if (expiresAtUtc <= DateTime.UtcNow)
            {
                StatusText.Text = "That session has already expired. Please sign in again.";
                return;
            }

            _captured = true;
            _cookiePoll.Stop();
            CredentialVaultService.SaveBookingSyncToken(cookie.Value);
            Connected = true;
            App.LogAlways("BookingSync", $"vendor session captured (expires {expiresAtUtc:u})");
            StatusText.Text = "Connected. Closing…";
            await Task.Delay(900);
            Close();
        }
        catch (Exception ex)
        {
            App.LogError("BookingSync", $"cookie read failed: {ex.Message}");
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _cookiePoll.Stop();
        Close();
    }
}
