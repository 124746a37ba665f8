using Forms = System.Windows.Forms;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WelmeTor.Helpers;
using WelmeTor.Services;

namespace WelmeTor.Dialogs;

/// <summary>
/// The admin popup toast: hole number, message, optional image, with a
/// countdown bar and click-to-dismiss.
/// </summary>
public partial class HolePopupToast : Window
{
    private readonly DispatcherTimer _autoCloseTimer;

    /// <summary>Monitor this toast is shown on; drives <see cref="ToastStack.LeftEdge"/>.</summary>
    internal Forms.Screen? TargetScreen { get; set; }

    public HolePopupToast(HolePopup popup, TimeSpan? autoDismiss = null)
    {
        BrandPalette.ApplyTo(this);
        InitializeComponent();
        TitleText.Text = $"Hole {popup.HoleNumber}";
        MessageText.Text = popup.Message;
        if (!string.IsNullOrEmpty(popup.ImagePath))
        {
            try
            {
                var imageUri = System.IO.File.Exists(popup.ImagePath)
                    ? new Uri(popup.ImagePath, UriKind.Absolute)
                    : new Uri(popup.ImagePath);
                // OnLoad: decode now so the source file can go away while the
                // toast is still on screen. Freeze: the image can then be used
                // from any thread.
                var image = new BitmapImage();
                image.BeginInit();
                image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = imageUri;
                image.EndInit();
                image.Freeze();
                PopupImage.Source = image;
                PopupImage.Visibility = Visibility.Visible;
            }
            catch
            {
                // A missing or broken image must not block the popup itself.
            }
        }
        var autoCloseDuration = autoDismiss ?? TimeSpan.FromSeconds(15);
        _autoCloseTimer = new DispatcherTimer { Interval = autoCloseDuration };
        _autoCloseTimer.Tick += (_, _) => Close();
        _autoCloseTimer.Start();
        Loaded += (_, _) =>
        {
            UiAnimations.PlayToastEntrance(RootBorder, SlideTransform, true);
            UiAnimations.StartCountdown(CountdownScale, autoCloseDuration);
        };
    }

    /// <summary>
    /// Shows the popup on every attached monitor at once.
    /// </summary>
    public static MultiScreenWindowSet<HolePopupToast> ShowOnAllScreens(
        HolePopup popup, TimeSpan? autoDismiss = null) =>
        MultiScreenWindowSet<HolePopupToast>.Open(
            screen => new HolePopupToast(popup, autoDismiss) { TargetScreen = screen },
            (toast, screen) => ScreenPlacement.ShowUnactivatedOnScreen(toast, screen));

    // OnClosing, not Closed: Closed fires after the window is gone, too late to
    // animate. The flag keeps OnClosing from looping on the real close that follows.
    private bool _fadeOutDone;

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_fadeOutDone)
        {
            e.Cancel = true;
            _fadeOutDone = true;
            UiAnimations.FadeOutThen(RootBorder, Close);
        }
        base.OnClosing(e);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ToastStack.LeftEdge.Add(this, TargetScreen);
        WelmeTor.Helpers.OverlayTopmostGuard.Attach(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        _autoCloseTimer.Stop();
        base.OnClosed(e);
        ToastStack.LeftEdge.Remove(this);
    }

    private void DismissButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
