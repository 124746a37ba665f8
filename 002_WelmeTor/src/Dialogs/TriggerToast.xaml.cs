using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WelmeTor.Helpers;
using WelmeTor.Services;
using Svc = WelmeTor.Services;
using Wpf = System.Windows.Controls;
using Form = System.Windows.Forms;
using WelmeTor.Services.Sharing.Api;
using WelmeTor.Windows;

namespace WelmeTor.Dialogs;

/// <summary>
/// Notification window shown when a shot-trigger fires for a specific player.
/// The clip has already been queued for auto-share by /roundupload — this toast
/// just confirms it visually. Per-player wording because Great Shot! and
/// Opportunity can fire in the same round.
/// </summary>
public partial class TriggerToast : Window
{
    private readonly DispatcherTimer _autoCloseTimer;
    private readonly Svc.RoundGuestRegistry _registry;
    private readonly Svc.ShotTriggerContext _ctx;
    private bool _fadeOutDone;

    /// <summary>Monitor this toast targets; set by <see cref="ShowOnAllScreens"/> for correct DPI-aware centering.</summary>
    internal Form.Screen? TargetScreen { get; set; }

    public TriggerToast(Svc.ShotTriggerContext ctx, RoundUploadService roundUpload, TimeSpan? autoClose = null)
    {
        WelmeTor.Services.BrandPalette.ApplyTo(this);
        InitializeComponent();
        _ctx = ctx;
        _registry = ((App)System.Windows.Application.Current).RoundGuests;

        TitleText.Text = HeadlineFor(ctx.TriggerCode);
        ReasonText.Text = ctx.TriggerReason ?? "Nice shot!";

        if (ctx.PlayerSlot is int slot
            && !_registry.TryGetGuest(slot, out _)
            && ((App)System.Windows.Application.Current).SubscriptionService is { } sub
            && roundUpload?.ServerRoundId is int serverRoundId)
        {
            // Temporary guest — register a pending shot keyed by the same slot +
            // shotId the iOS on-device recognizer would fire with, so if they
            // upload a round with that scorecard later the saved mapping promotes
            // automatically and fires this same email-share path.
            PendingShotShareService.Register(_registry, new ApiSharingService(sub, () => roundUpload), slot, ctx.ShotId, serverRoundId);
        }

        UpdateGuestState();
        _registry.MappingsChanged += OnRegistryChanged;

        var autoCloseDuration = autoClose ?? TimeSpan.FromSeconds(30);
        _autoCloseTimer = new DispatcherTimer { Interval = autoCloseDuration };
        _autoCloseTimer.Tick += (_, _) => Close();
        _autoCloseTimer.Start();

        Loaded += (_, _) =>
        {
            UiAnimations.PlayToastEntrance(RootBorder, SlideTransform);
            UiAnimations.StartCountdown(CountdownScale, autoCloseDuration);
        };
    }

    /// <summary>Show on all monitors with countdown on the target screen; close cancels everywhere.</summary>
    public static MultiScreenWindowSet<TriggerToast> ShowOnAllScreens(Svc.ShotTriggerContext ctx, Svc.Sharing.Api.RoundUploadService roundUpload, TimeSpan? autoClose = null)
        => MultiScreenWindowSet<TriggerToast>.Open(
            screen => new TriggerToast(ctx, roundUpload, autoClose) { TargetScreen = screen },
            (toast, screen) => ScreenPlacement.ShowUnactivatedOnScreen(toast, screen));

    private static string HeadlineFor(string triggerCode) => triggerCode switch
    {
        "wrong_way" => "Ouch!",
        _ => "Great Shot!"
    };

    private void UpdateGuestState()
    {
        if (_ctx.PlayerSlot is int slot && _registry.TryGetGuest(slot, out var guest))
        {
            var tag = string.IsNullOrEmpty(guest.Email) ? guest.Name ?? "you" : guest.Email;
            StatusText.Text = $"The clip is on its way to {tag}.";
            CheckInButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            var playerLabel = string.IsNullOrWhiteSpace(_ctx.Player) ? "This player" : _ctx.Player;
            StatusText.Text = $"{playerLabel} isn't checked in yet — check in to get this clip by email.";
            CheckInButton.Visibility = Visibility.Visible;
        }
    }

    private void OnRegistryChanged(object? sender, EventArgs e)
        => Dispatcher.BeginInvoke(UpdateGuestState);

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
        ToastStack.RightEdge.Add(this, TargetScreen);
        OverlayTopmostGuard.Attach(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        _registry.MappingsChanged -= OnRegistryChanged;
        _autoCloseTimer.Stop();
        base.OnClosed(e);
        ToastStack.RightEdge.Remove(this);
    }

    private void CheckInButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
        (System.Windows.Application.Current.MainWindow as MainWindow)?.OpenRoundPlayersDialog();
    }

    private void DismissButton_Click(object sender, RoutedEventArgs e) => Close();
}
