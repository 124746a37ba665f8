/*
 * Builds a themed dialog window through four static factories (Error, Success, Confirm and
 * ConfirmCancel), each of which sets the icon, title and message and chooses which buttons are
 * visible. The private constructor applies touch sizing when the owner is a PreviewWindow, and it
 * queues the entrance animation for Loaded. When Success gets links, it shows a QR code and a list
 * of hyperlinks. Without links, it starts a one-second countdown that closes the dialog by itself.
 * Callers read Confirmed and Cancelled once the window has closed, and every close path except
 * Yes/No/Cancel goes through Dismiss, which detaches the timer.
 */
using WelmeTor.Helpers;
using WelmeTor.Services;
using WelmeTor.Windows;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace WelmeTor.Dialogs;

public partial class AppDialog : Window
{
    /// <summary>
    /// Only Success without links creates this timer, so it stays null for every other dialog kind.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// Each Tick subtracts one, so the button reads "OK (5s)", then "OK (4s)" and so on, and the
    /// fifth tick brings it to 0 and closes the dialog.
    /// </summary>
    private int _secondsRemaining = 5;
    /// <summary>
    /// Only the Yes button sets this to true. No, Escape and Dismiss all leave it false.
    /// </summary>
    public bool Confirmed { get; private set; }
    /// <summary>
    /// Set by the Cancel button, or by Escape while that button is visible, which is only the case
    /// for ConfirmCancel.
    /// </summary>
    public bool Cancelled { get; private set; }
    // True when the preview window is the owner — link text reads it at its
    // use site to pick the touch font size and spacing.
    private bool _isTouchMode;
    /// <summary>
    /// Used only by ApplyTouchSizing; outside touch mode the image keeps its XAML size.
    /// </summary>
    private const double TouchQrSize = 260; // QrCodeImage.Width/Height

    /// <summary>
    /// Private so that every dialog is built by a factory. Touch sizing runs after
    /// InitializeComponent because it writes to named elements that exist only from then on.
    /// </summary>
    private AppDialog(Window owner)
    {
        InitializeComponent();
        Owner = owner;
        // Opt-in by owner rather than a global — see ApplyTouchSizing.
        if (owner is PreviewWindow) ApplyTouchSizing();
        Loaded += (_, _) => UiAnimations.PlayDialogEntrance(OuterBorder, EntranceScale, EntranceSlide);
    }

    /// <summary>
    /// Returns the same instance so the call can be chained onto a factory, e.g.
    /// Confirm(...).AsDestructive(), which gives the Yes button the DangerButton style.
    /// </summary>
    public AppDialog AsDestructive()
    {
        YesButton.Style = (Style)FindResource("DangerButton");
        return this;
    }

    /// <summary>
    /// Has no timer, so the dialog stays open until it is dismissed. The Copy button is shown so
    /// the error text can be copied.
    /// </summary>
    public static AppDialog Error(Window owner, string message, string? title = null)
    {
        var dialog = new AppDialog(owner);
        dialog.StatusIcon.Text = "✘";
        dialog.StatusIcon.Foreground = (SolidColorBrush)dialog.FindResource("DangerBg");
        dialog.TitleText.Text = title ?? "Failed";
        dialog.MessageText.Text = message;
        dialog.CopyButton.Visibility = Visibility.Visible;
        dialog.DismissButton.Content = "OK";
        return dialog;
    }

    /// <summary>
    /// A null or empty links list takes the countdown branch. Any non-empty list gets a plain OK
    /// button with no auto-close.
    /// </summary>
    public static AppDialog Success(Window owner, string message, string? title = null, IReadOnlyList<(string Label, string Url)>? links = null)
    {
        var dialog = new AppDialog(owner);
        dialog.StatusIcon.Text = "✔";
        dialog.StatusIcon.Foreground = (SolidColorBrush)dialog.FindResource("SuccessBg");
        dialog.TitleText.Text = title ?? "Success";
        dialog.MessageText.Text = message;
        if (links != null && links.Count > 0)
        {
            dialog.ConfigureLinks(links);
            dialog.DismissButton.Content = "OK";
        }
        else
        {
            // Sets the label before the first tick, so "OK (5s)" shows at once instead of the XAML
            // text for the first second.
            dialog.UpdateButtonText();
            dialog._timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            dialog._timer.Tick += dialog.Timer_Tick;
            dialog._timer.Start();
        }
        return dialog;
    }

    /// <summary>
    /// Yes and No replace the single dismiss button. The icon colour falls back to the AccentBg
    /// resource.
    /// </summary>
    public static AppDialog Confirm(Window owner, string title, string message, string icon = "❓", SolidColorBrush? iconColor = null)
    {
        var dialog = new AppDialog(owner);
        dialog.StatusIcon.Text = icon;
        dialog.StatusIcon.Foreground = iconColor ?? (SolidColorBrush)dialog.FindResource("AccentBg");
        dialog.TitleText.Text = title;
        dialog.MessageText.Text = message;
        dialog.YesButton.Visibility = Visibility.Visible;
        dialog.NoButton.Visibility = Visibility.Visible;
        dialog.DismissButton.Visibility = Visibility.Collapsed;
        return dialog;
    }

    /// <summary>
    /// Builds on Confirm and adds the Cancel option. A null text argument keeps that button's XAML
    /// label.
    /// </summary>
    public static AppDialog ConfirmCancel(Window owner, string title, string message, string icon = "❓", SolidColorBrush? iconColor = null,
        string? yesText = null, string? noText = null, string? cancelText = null)
    {
        var dialog = Confirm(owner, title, message, icon, iconColor);
        dialog.CancelButton.Visibility = Visibility.Visible;
        if (yesText != null) dialog.YesButton.Content = yesText;
        if (noText != null) dialog.NoButton.Content = noText;
        if (cancelText != null) dialog.CancelButton.Content = cancelText;
        return dialog;
    }

    /// <summary>
    /// The QR code encodes only the first URL, while every link, including the first, is listed
    /// below it. Needs at least one entry, which Success checks before calling this.
    /// </summary>
    private void ConfigureLinks(IReadOnlyList<(string Label, string Url)> links)
    {
        ShowQrCode(links[0].Url);
        foreach (var (label, url) in links)
        {
            AddLinkToPanel(label, url);
        }
        LinksPanel.Visibility = Visibility.Visible;
    }

    private void AddLinkToPanel(string label, string url)
    {
        var link = new Hyperlink(new Run(label))
        {
            Foreground = (SolidColorBrush)FindResource("LinkFg"),
            TextDecorations = TextDecorations.Underline,
            Cursor = Cursors.Hand
        };
        // Opens the URL through the shell so the system's default handler takes it. Process.Start
        // can return null, and any returned handle is disposed at once because nothing waits on
        // it.
        link.Click += (_, _) =>
        {
            var startInfo = new ProcessStartInfo(url) { UseShellExecute = true };
            Process.Start(startInfo)?.Dispose();
        };

        // Touch mode doubles the vertical gap around each link, 4 above and below instead of 2.
        double spacing = _isTouchMode ? 4 : 2;
        var text = new TextBlock(link)
        {
            FontSize = _isTouchMode ? (double)FindResource("TouchFontSize") : (double)FindResource("UtilityFontSize"),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, spacing, 0, spacing)
        };
        LinksPanel.Children.Add(text);
    }

    private void ShowQrCode(string url)
    {
        QrCodeImage.Source = QrCodeService.GenerateQrCode(url);
        QrChipBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Must run before any links are added, because AddLinkToPanel reads _isTouchMode. The
    /// constructor calls it before any factory calls ConfigureLinks.
    /// </summary>
    private void ApplyTouchSizing()
    {
        _isTouchMode = true;
        Width = 520;
        OuterBorder.CornerRadius = new CornerRadius(14);
        OuterBorder.Margin = (Thickness)FindResource("TouchShadowMargin");
        ContentGrid.Margin = (Thickness)FindResource("TouchDialogPadding");
        StatusIcon.FontSize = (double)FindResource("TouchDialogIconFontSize");
        StatusIcon.Margin = (Thickness)FindResource("TouchLabelSpacing");
        TitleText.FontSize = (double)FindResource("TouchDialogTitleFontSize");
        MessageText.FontSize = (double)FindResource("TouchFontSize");
        QrChipBorder.Margin = (Thickness)FindResource("TouchSectionSpacing");
        QrCodeImage.Width = TouchQrSize;
        QrCodeImage.Height = TouchQrSize;
        LinksPanel.Margin = (Thickness)FindResource("TouchSmallFieldSpacing");
        foreach (var button in new[] { CopyButton, YesButton, NoButton, CancelButton, DismissButton })
        {
            button.Padding = (Thickness)FindResource("TouchButtonPadding");
            button.FontSize = (double)FindResource("TouchButtonFontSize");
        }
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        _secondsRemaining--;
        UpdateButtonText();
        if (_secondsRemaining <= 0)
        {
            Dismiss();
        }
    }

    private void UpdateButtonText()
    {
        DismissButton.Content = $"OK ({_secondsRemaining}s)";
    }

    /// <summary>
    /// Shared exit for the countdown, the OK button and Escape. The null check covers dialogs that
    /// have no timer.
    /// </summary>
    private void Dismiss()
    {
        if (_timer != null)
        {
            _timer.Tick -= Timer_Tick;
            _timer.Stop();
        }
        Close();
    }

    private void YesButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    private void NoButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Cancelled = true;
        Close();
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(MessageText.Text);
        // The label stays "Copied!" until the dialog closes.
        CopyButton.Content = "Copied!";
    }

    private void DismissButton_Click(object sender, RoutedEventArgs e)
    {
        Dismiss();
    }

    /// <summary>
    /// Escape counts as Cancel only when the Cancel button is visible. In a plain Confirm it leaves
    /// Confirmed false, the same result as No.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (CancelButton.Visibility == Visibility.Visible) Cancelled = true;
            Dismiss();
        }
    }
}
