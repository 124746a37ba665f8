/*
 * Backs a message window whose factory methods configure an instance from the private constructor
 * as an error, success, yes/no or yes/no/cancel dialog. Callers read Confirmed and Cancelled after
 * it closes. A success dialog without links counts down from five seconds on a one-second timer
 * and closes itself. With links, it instead shows a QR code and clickable links and stays open. A
 * PreviewWindow owner gets touch sizing before any content is set.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WelmeTor.Services;

namespace WelmeTor.Windows;

public partial class AppDialog : Window
{
    /// <summary>
    /// Null unless a countdown success dialog created it, which is why Dismiss checks it.
    /// </summary>
    DispatcherTimer? _timer;
    /// <summary>
    /// Countdown shown on DismissButton; each tick subtracts one, and reaching zero closes the
    /// window.
    /// </summary>
    private int _secondsRemaining = 5;
    /// <summary>
    /// Set by ApplyTouchSizing in the constructor, so links added later use touch font and spacing.
    /// </summary>
    private bool _isTouchMode;

    public bool Confirmed { get; private set; }
    public bool Cancelled { get; private set; }

    private AppDialog(Window owner)
    {
        InitializeComponent();
        Owner = owner;

        // This runs before any factory sets content, so AddLinkToPanel already sees _isTouchMode.
        if (owner is PreviewWindow)
            ApplyTouchSizing();
    }

    public static AppDialog Error(Window owner, string message, string? title = null)
    {
        var dlg = new AppDialog(owner);
        dlg.StatusIcon.Text = "✘";
        dlg.StatusIcon.Foreground = (SolidColorBrush)dlg.FindResource("DangerBg");
        dlg.TitleText.Text = title ?? "Failed";
        dlg.MessageText.Text = message;
        // Only error dialogs show the copy button, which copies the message text.
        dlg.CopyButton.Visibility = Visibility.Visible;
        dlg.DismissButton.Content = "OK";

        return dlg;
    }

    public static AppDialog Success(Window owner, string message, string? title = null, IReadOnlyList<(string Label, string Url)>? links = null)
    {
        var dlg = new AppDialog(owner);
        dlg.StatusIcon.Text = "✔";
        dlg.StatusIcon.Foreground = (SolidColorBrush)dlg.FindResource("SuccessBg");
        dlg.TitleText.Text = title ?? "Success";
        dlg.MessageText.Text = message;

        // Link dialogs return before a timer exists, so they stay open until dismissed.
        if (links != null && links.Count > 0)
        {
            dlg.ConfigureLinks(links);
            dlg.DismissButton.Content = "OK";
            return dlg;
        }

        // Shows "OK (5s)" at once instead of waiting for the first tick.
        dlg.UpdateButtonText();

        dlg._timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        dlg._timer.Tick += dlg.Timer_Tick;
        dlg._timer.Start();

        return dlg;
    }

    /// <summary>
    /// Confirmed stays false unless Yes is clicked; Escape closes with it false.
    /// </summary>
    public static AppDialog Confirm(Window owner, string title, string message, string icon = "❓", SolidColorBrush? iconColor = null)
    {
        var dlg = new AppDialog(owner);
        dlg.StatusIcon.Text = icon;
        dlg.StatusIcon.Foreground = iconColor ?? (SolidColorBrush)dlg.FindResource("AccentBg");
        dlg.TitleText.Text = title;
        dlg.MessageText.Text = message;
        dlg.YesButton.Visibility = Visibility.Visible;
        dlg.NoButton.Visibility = Visibility.Visible;
        dlg.DismissButton.Visibility = Visibility.Collapsed;
        return dlg;
    }

    public static AppDialog ConfirmCancel(Window owner, string title, string message, string icon = "❓", SolidColorBrush? iconColor = null, string? yesText = null, string? noText = null, string? cancelText = null)
    {
        // Adds a Cancel button to a Confirm dialog; a null text leaves that button's existing
        // content.
        var dlg = Confirm(owner, title, message, icon, iconColor);
        dlg.CancelButton.Visibility = Visibility.Visible;
        if (yesText != null) dlg.YesButton.Content = yesText;
        if (noText != null) dlg.NoButton.Content = noText;
        if (cancelText != null) dlg.CancelButton.Content = cancelText;
        return dlg;
    }

    private void ConfigureLinks(IReadOnlyList<(string Label, string Url)> links)
    {
        // The QR code encodes only the first URL, and every link, the first included, is also
        // listed; Success calls this only with at least one link.
        ShowQrCode(links[0].Url);

        foreach (var (label, url) in links)
            AddLinkToPanel(label, url);

        LinksPanel.Visibility = Visibility.Visible;
    }

    private void AddLinkToPanel(string label, string url)
    {
        var hyperlink = new Hyperlink(new Run(label))
        {
            Foreground = (SolidColorBrush)FindResource("LinkFg"),
            TextDecorations = System.Windows.TextDecorations.Underline,
            Cursor = Cursors.Hand
        };
        // Shell execution hands the URL to its default handler, and the returned Process, if any,
        // is disposed at once.
        hyperlink.Click += (_, _) =>
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        };

        var textBlock = new TextBlock(hyperlink)
        {
            FontSize = _isTouchMode ? (double)FindResource("TouchFontSize") : (double)FindResource("UtilityFontSize"),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, _isTouchMode ? 4 : 2, 0, _isTouchMode ? 4 : 2)
        };

        LinksPanel.Children.Add(textBlock);
    }

    private void ShowQrCode(string url)
    {
        QrCodeImage.Source = QrCodeService.GenerateQrCode(url);
        QrCodeImage.Visibility = Visibility.Visible;
    }

    private void ApplyTouchSizing()
    {
        _isTouchMode = true;

        // A fixed 520 width and a 260-square QR image replace the normal sizes.
        Width = 520;

        OuterBorder.BorderThickness = (Thickness)FindResource("TouchThickBorder");
        OuterBorder.CornerRadius = (CornerRadius)FindResource("TouchStandardRadius");
        OuterBorder.Margin = (Thickness)FindResource("TouchShadowMargin");

        ContentGrid.Margin = (Thickness)FindResource("TouchDialogPadding");

        StatusIcon.FontSize = (double)FindResource("TouchDialogIconFontSize");
        StatusIcon.Margin = (Thickness)FindResource("TouchLabelSpacing");

        TitleText.FontSize = (double)FindResource("TouchDialogTitleFontSize");
        MessageText.FontSize = (double)FindResource("TouchFontSize");

        QrCodeImage.Margin = (Thickness)FindResource("TouchSectionSpacing");
        QrCodeImage.Width = 260;
        QrCodeImage.Height = 260;

        LinksPanel.Margin = (Thickness)FindResource("TouchSmallFieldSpacing");

        DismissButton.Padding = (Thickness)FindResource("TouchButtonPadding");
        DismissButton.FontSize = (double)FindResource("TouchButtonFontSize");
        DismissButton.BorderThickness = (Thickness)FindResource("TouchNoBorder");
    }

    /// <summary>
    /// Trace: from 5, tick one shows "OK (4s)", and tick five shows "OK (0s)" and closes, about
    /// five seconds after Start.
    /// </summary>
    private void Timer_Tick(object? sender, EventArgs e)
    {
        _secondsRemaining--;
        UpdateButtonText();

        if (_secondsRemaining <= 0)
            Dismiss();
    }

    private void UpdateButtonText()
    {
        DismissButton.Content = $"OK ({_secondsRemaining}s)";
    }

    private void Dismiss()
    {
        // Unsubscribing and stopping stops later ticks from calling Dismiss again; dialogs without
        // a timer just close.
        if (_timer != null)
        {
            _timer.Tick -= Timer_Tick;
            _timer.Stop();
        }

        Close();
    }

    private void YesButton_Click(object sender, RoutedEventArgs e) { Confirmed = true; Close(); }
    private void NoButton_Click(object sender, RoutedEventArgs e) { Confirmed = false; Close(); }
    /// <summary>
    /// Cancelled is separate from Confirmed, which stays false after Cancel.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e) { Cancelled = true; Close(); }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Clipboard.SetText(MessageText.Text);
        CopyButton.Content = "Copied!";
    }

    private void DismissButton_Click(object sender, RoutedEventArgs e) => Dismiss();

    /// <summary>
    /// Escape counts as Cancel only when the Cancel button is shown; otherwise it closes like OK.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (CancelButton.Visibility == Visibility.Visible) Cancelled = true;
        Dismiss();
    }
}
