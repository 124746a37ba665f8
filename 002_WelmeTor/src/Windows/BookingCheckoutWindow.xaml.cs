using Microsoft.Web.WebView2.Core;
using WelmeTor.Services;
using System.IO;
using System.Windows;

namespace WelmeTor.Windows;

/// <summary>
/// Embedded checkout: the pay page shown inside the overlay on the presenting bay. One WebView2 per
/// attempt with a private environment - throwaway profile, removed with the window, so no card details
/// outlive the payment. Only https pages are navigated; the return URL is acted on and never navigated.
/// </summary>
public partial class BookingCheckoutWindow : Window
{
    private readonly string _checkoutUrl;
    private readonly string _returnPrefix;
    private readonly string _userDataFolder;
    private bool _finished;

    /// <summary>The return URL was reached; true when it reports status=canceled.</summary>
    public event Action<bool>? ReturnReached;

    /// <summary>The guest closed the sheet with the close button.</summary>
    public event Action? Dismissed;

    public BookingCheckoutWindow(string checkoutUrl, string returnPrefix)
    {
        Services.BrandPalette.ApplyTo(this);
        InitializeComponent();
        _checkoutUrl = checkoutUrl;
        _returnPrefix = returnPrefix;
        _userDataFolder = Path.Combine(Path.GetTempPath(), "WelmeTor.Checkout.WebView2", Guid.NewGuid().ToString("N"));
        Loaded += async (_, _) => await InitializeBrowserAsync();
        Closed += (_, _) => Cleanup();
    }

    private async Task InitializeBrowserAsync()
    {
        try
        {
            Directory.CreateDirectory(_userDataFolder);
            var env = await CoreWebView2Environment.CreateAsync(null, _userDataFolder);
            var options = env.CreateCoreWebView2ControllerOptions();
            options.IsInPrivateModeEnabled = true;   // nothing persists past the attempt
            await Browser.EnsureCoreWebView2Async(env, options);
            var core = Browser.CoreWebView2;
            var settings = core.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += (_, e) => { e.Handled = true; if (IsAllowed(e.Uri)) core.Navigate(e.Uri); };   // target=_blank stays in-sheet
            core.DownloadStarting += (_, e) => { e.Cancel = true; e.Handled = true; };
            core.NavigationCompleted += (_, _) => LoadingText.Visibility = Visibility.Collapsed;
            core.Navigate(_checkoutUrl);
        }
        catch (Exception e)
        {
            // Point the guest to the code on the other screen instead of leaving a blank panel.
            LoadingText.Text = "Checkout couldn't open on this screen — scan the code on the other screen to pay on your phone.";
            App.LogError("Booking", "Checkout embed: WebView2 init failed: " + e.Message);
        }
    }

    private static bool IsAllowed(string? uri) => Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (e.Uri.StartsWith(_returnPrefix, StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;   // the return URL is never navigated in the embed
            var canceled = e.Uri.Contains("status=canceled", StringComparison.OrdinalIgnoreCase);
            App.Log("Booking", "Checkout embed: return URL reached (" + (canceled ? "canceled" : "done") + ")");
            Finish(() => ReturnReached?.Invoke(canceled));
            return;
        }
        if (!IsAllowed(e.Uri))
        {
            e.Cancel = true;   // non-https targets are not navigated
            App.Log("Booking", "Checkout embed: blocked navigation to non-https URL " + e.Uri);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Finish(() => Dismissed?.Invoke());

    public void CloseQuietly()
    {
        _finished = true;
        try { Close(); } catch { /* already closed */ }
    }

    private void Finish(Action raise)
    {
        if (_finished) return;
        _finished = true;
        raise();
        try { Close(); } catch { /* already closed */ }
    }

    // Disposing the host control frees the WebView2 browser process; the throwaway profile follows.
    // Windows can keep a folder locked briefly after the browser exits, so the folder removal retries
    // in the background.
    private void Cleanup()
    {
        try { Browser.Dispose(); } catch { /* never created */ }
        var folder = _userDataFolder;
        _ = Task.Run(async () =>
        {
            for (var attempt = 0; attempt < 6; attempt++)
            {
                try { if (Directory.Exists(folder)) Directory.Delete(folder, true); return; }
                catch { await Task.Delay(500); }
            }
            App.Log("Booking", "Checkout embed: profile folder not removed yet: " + folder);
        });
    }
}
