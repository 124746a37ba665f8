using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Dialogs;

/// <summary>
/// Play-mode round check-in screen. Lists the current roster, supports manual
/// (email-lookup) guest linking, and shows the QR code from
/// <see cref="RoundCheckInSession"/> for self check-in. Fires
/// <see cref="AutoCloseCancelledByUser"/> when the user interacts with the
/// screen so the parent can stop its own auto-close countdown.
/// </summary>
public partial class RoundPlayersDialog : Window
{
    private readonly RoundGuestRegistry _registry;
    private readonly SubscriptionService _subscription;
    private readonly RoundCheckInSession _checkInSession;
    private readonly ObservableCollection<PlayerRow> _rows = new();
    private IReadOnlyDictionary<int, SgtCandidate> _sgtCandidates =
        new Dictionary<int, SgtCandidate>();
    private DispatcherTimer? _expiryTimer;
    private DateTime? _qrExpiresAt;
    private bool _hasSharedNames;
    private Color? _qrGlowColor;
    private DispatcherTimer? _autoCloseTimer;
    private int _autoCloseRemaining;
    private bool _autoCloseCancelled;
    private readonly bool _practiceMode; // practice-mode "Check In" variant
    private bool _entrancePlayed;
    private string? _demoQrUrl;

    private void SetQrGlowColor(Color color)
    {
        _qrGlowColor = color;
        if (QrCard.Effect is DropShadowEffect shadow) shadow.Color = color;
    }

    public event EventHandler? AutoCloseCancelledByUser;
    public event EventHandler? ChangePlayersInGsProRequested;

    /// <summary>The banner's two-state look (amber vs red): the amber look keeps
    /// the warm treatment, anything else gets the red "something's wrong"
    /// language. One place sets the background, border, icon, heading and the
    /// all-linked mark together.
    /// <paramref name="forced"/> pins the look for demos, so the naming rules
    /// cannot swap how it is rendered.</summary>
    private void ApplySharedNameBannerLook(SharedNameBannerLook? forced = null)
    {
        var ramp700 = BrandPalette.RampColor(700);
        var ramp400 = BrandPalette.RampColor(400);
        var look = forced ?? SharedNameBannerRules.LookFor(
            new Ciede2000.Rgb(ramp700.R, ramp700.G, ramp700.B),
            new Ciede2000.Rgb(ramp400.R, ramp400.G, ramp400.B));
        var (background, foreground) = look == SharedNameBannerLook.Amber
            ? (ThemeBrush("WarnBannerBg"), ThemeBrush("StatusWarnFg"))
            : (ThemeBrush("WarnBannerRedBg"), ThemeBrush("StatusBadFg"));
        SharedNameBanner.Background = background;
        SharedNameBanner.BorderBrush = foreground;
        SharedNameIcon.Foreground = foreground;
        SharedNameHeading.Foreground = foreground;
        AllLinkedMark.Text = "⚠";
        AllLinkedMark.Foreground = foreground;
        // The QR card's pulsing glow takes the banner's color.
        SetQrGlowColor(((SolidColorBrush)foreground).Color);
    }

    /// <summary>Change Players asks the parent to open GSPro's own course/players
    /// selection.</summary>
    private void ChangePlayersButton_Click(object sender, RoutedEventArgs e) =>
        ChangePlayersInGsProRequested?.Invoke(this, EventArgs.Empty);

    public RoundPlayersDialog(
        RoundGuestRegistry registry,
        SubscriptionService subscription,
        RoundCheckInSession checkInSession,
        IReadOnlyList<RoundPlayerSlot> playerSlots,
        bool practiceMode = false,
        IReadOnlyDictionary<int, SgtCandidate>? sgtCandidates = null)
    {
        // The banner, QR glow and headings resolve the same BrandPalette ramp
        // the rest of the app uses.
        BrandPalette.ApplyTo(this);
        InitializeComponent();
        _registry = registry;
        _subscription = subscription;
        _checkInSession = checkInSession;
        _practiceMode = practiceMode;
        _sgtCandidates = sgtCandidates ?? new Dictionary<int, SgtCandidate>();

        // Never wider or taller than the working area less a margin, so the
        // last column stays on-screen.
        Width = Math.Min(1400, SystemParameters.WorkArea.Width - 64);
        MaxHeight = SystemParameters.WorkArea.Height - 64;

        PlayerRows.ItemsSource = _rows;
        LoadPlayers(playerSlots);
        RenderQrState();
        ApplyBranding();
        ApplyContextCopy();

        // Without a flight origin the entrance plays once loaded; with one,
        // placement normally starts it through NotifyPlacementSettled.
        Loaded += (_, _) =>
        {
            if (OpenFlightOrigin is null)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, PlayEntrance);
                return;
            }
            // Fallback: PlayEntrance normally runs via NotifyPlacementSettled; if the
            // dialog was never placed there, play the entrance anyway rather than
            // leave the window invisible.
            var fallback = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            fallback.Tick += (_, _) => { fallback.Stop(); PlayEntrance(); };
            fallback.Start();
        };

        _registry.MappingsChanged += OnRegistryChanged;
        _checkInSession.StateChanged += OnSessionStateChanged;

        Closed += (_, _) =>
        {
            _registry.MappingsChanged -= OnRegistryChanged;
            _checkInSession.StateChanged -= OnSessionStateChanged;
            StopExpiryTimer();
            CancelAutoClose(hideDone: false);
        };
    }

    // Placement settled: start the entrance animation.
    internal void NotifyPlacementSettled() => PlayEntrance();

    /// <summary>Screen point the window flies open from; when null the plain
    /// entrance animation plays.</summary>
    internal System.Drawing.Point? OpenFlightOrigin { get; set; }
    internal Action? OpenFlightLaunched { get; set; }

    private void PlayEntrance()
    {
        if (_entrancePlayed || !IsLoaded) return;
        _entrancePlayed = true;

        // With a flight origin the window itself flies open from that point; if
        // the flight is declined, the inner card's entrance animation plays instead.
        bool flownIn = false;
        if (OpenFlightOrigin is { } origin)
        {
            // The flight animates the window, so the inner card starts at rest.
            EntranceScale.ScaleX = EntranceScale.ScaleY = 1;
            EntranceSlide.Y = 0;
            flownIn = WindowFlightAnimation.TryPlayOpenFrom(this, origin, () => OuterBorder.Opacity = 1,
                OpenFlightLaunched);
        }
        if (!flownIn)
            UiAnimations.PlayDialogEntrance(OuterBorder, EntranceScale, EntranceSlide);
        UiAnimations.BounceX(ArrowBounce, 12);         // the arrow's job: point at the QR

        // QR glow pulse in the banner's color, or the brand ramp when none is set;
        // the REC dot pulses alongside.
        var glow = _qrGlowColor;
        UiAnimations.PulseGlow(QrCard, glow ?? BrandPalette.RampColor(500));
        StartRecPulse();
    }

    // ── Data load / presence indicators ───────────────────────────────────

    public void UpdatePlayers(IReadOnlyList<RoundPlayerSlot> playerSlots,
        IReadOnlyDictionary<int, SgtCandidate>? sgtCandidates = null)
    {
        if (sgtCandidates is not null) _sgtCandidates = sgtCandidates;
        LoadPlayers(playerSlots);
    }

    /// <summary>Rebuilds the roster rows from the filled seats. Duplicate names get
    /// a player-number suffix and, outside practice mode, raise the shared-name
    /// banner.</summary>
    private void LoadPlayers(IReadOnlyList<RoundPlayerSlot> playerSlots)
    {
        _rows.Clear();

        // Filled seats only.
        var filled = playerSlots.Where(s => !string.IsNullOrWhiteSpace(s.Name)).ToList();
        var nameCounts = filled
            .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        foreach (var slot in filled)
        {
            var display = nameCounts[slot.Name] > 1
                ? $"{slot.Name} (player {slot.Slot + 1})"
                : slot.Name;
            _rows.Add(CreateRow(slot.Slot, slot.Name, display));
        }

        EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PlayerRows.Visibility = _rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        var banner = _practiceMode ? null : SharedPlayerNames.BannerFor(SharedPlayerNames.Find(filled));
        _hasSharedNames = banner is not null;
        if (banner is not null)
        {
            SharedNameHeading.Text = banner.Heading;
            SharedNameBody.Text = banner.Body;
            ApplySharedNameBannerLook();
        }
        SharedNameBanner.Visibility = banner is not null ? Visibility.Visible : Visibility.Collapsed;
        // With shared names, clips and highlights can't be attributed reliably.
        AllLinkedDetail.Text = banner is not null
            ? "Clips and highlights may go to the wrong player until the names are fixed."
            : "Clips and highlights will be sent to every player.";
        if (banner is null)
        {
            // Nothing named yet is "no problem found", not "everything's checked in".
            AllLinkedMark.Text = "✓";
            AllLinkedMark.Foreground = (Brush)FindResource("SuccessFg");
            SetQrGlowColor(BrandPalette.RampColor(500));
        }

        UpdateRosterPanels();
    }

    private PlayerRow CreateRow(int slot, string name, string displayName)
    {
        _sgtCandidates.TryGetValue(slot, out var sgt);
        var row = new PlayerRow(slot, name, displayName, sgt);
        if (_registry.TryGetGuest(slot, out var guest))
            row.SetLinked(guest);
        return row;
    }

    private void OnRegistryChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(() =>
    {
        foreach (var row in _rows)
        {
            if (_registry.TryGetGuest(row.Slot, out var guest))
                row.SetLinked(guest);
            else
                row.SetUnlinked();
        }
        UpdateRosterPanels();
    });

    /// <summary>Keep at most one of the QR panel / "all linked" panel visible, plus
    /// the bouncing QR arrow and the footer's done/continue state. The QR panel
    /// is hidden when the roster is empty or already fully linked; the "all
    /// linked" panel shows only in the latter case.</summary>
    private void UpdateRosterPanels()
    {
        var hasRows = _rows.Count > 0;
        var linkedCount = _rows.Count(r => r.IsLinked);
        var allLinked = hasRows && linkedCount == _rows.Count;

        if (!hasRows || allLinked)
        {
            QrPanelContent.Visibility = Visibility.Collapsed;
            QrArrow.Visibility = Visibility.Collapsed;
            AllLinkedPanel.Visibility = allLinked ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            AllLinkedPanel.Visibility = Visibility.Collapsed;
            QrPanelContent.Visibility = Visibility.Visible;
            QrArrow.Visibility = Visibility.Visible;
        }

        UpdateFooter(linkedCount, allLinked);
    }

    // ── Row actions ───────────────────────────────────────────────────────

    private void UnlinkButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: int slot })
            _registry.Unlink(slot);
    }

    private async void LinkButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: int slot })
            await LinkRowByEmailAsync(_rows.FirstOrDefault(r => r.Slot == slot));
    }

    private async void EmailBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: PlayerRow row }) return;

        if (e.Key == Key.Enter)
        {
            await LinkRowByEmailAsync(row);
        }
        else if (e.Key == Key.Escape)
        {
            row.CancelEmailEntry();
            e.Handled = true;
        }
    }

    private void ManualCheckInButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: int slot })
        {
            var row = _rows.FirstOrDefault(r => r.Slot == slot);
            if (row is not null) row.IsEmailEntryOpen = true;
        }
    }

    private void CancelEmailEntryButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: int slot })
        {
            var row = _rows.FirstOrDefault(r => r.Slot == slot);
            row?.CancelEmailEntry();
        }
    }

    /// <summary>Linking to a course-SGT player via the SGT account saved for
    /// that name — one click, the same <c>FindOrCreateGuestAsync</c>
    /// resolution the scan-QR flow uses with an SGT token.</summary>
    private async void SgtCheckInButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int slot }) return;
        var row = _rows.FirstOrDefault(r => r.Slot == slot);
        if (row?.Sgt is null || row.IsLinked || row.IsCheckingIn) return;

        row.IsCheckingIn = true;
        try
        {
            row.ShowStatus("Checking in…", isError: false);
            var result = await _subscription.FindOrCreateGuestAsync(
                null, null, row.Sgt.SgtUsername, row.Sgt.SgtId, row.Sgt.SgtUsername);
            if (!result.Success || result.Guest is null)
            {
                row.ShowStatus(result.Error ?? "Failed to identify guest.", isError: true);
                return;
            }
            await CommitCheckInAsync(row, result.Guest);
        }
        finally { row.IsCheckingIn = false; }
    }

    private async Task LinkRowByEmailAsync(PlayerRow? row)
    {
        if (row is null || row.IsLinked) return;

        var email = row.EmailInput.Trim();
        if (string.IsNullOrEmpty(email))
        {
            row.ShowStatus(GuestLookupConfig.MissingContactError, isError: true);
            return;
        }

        var contact = GuestLookupConfig.ParseContact(email);
        var phone = contact.Item1;
        var mail = contact.Item2;

        row.ShowStatus("Linking…", isError: false);
        var result = await _subscription.FindOrCreateGuestAsync(phone, mail, null, null, null);
        if (!result.Success || result.Guest is null)
        {
            // Failures (incl. "not registered") re-prompt inline.
            row.ShowStatus(result.Error ?? "Failed to identify guest.", isError: true);
            return;
        }

        row.EmailInput = string.Empty;
        await CommitCheckInAsync(row, result.Guest);
    }

    /// <summary>
    /// Shared sink for the three check-in inputs. Play mode records the roster
    /// check-in on the session; the row itself refreshes through
    /// <c>OnRegistryChanged</c>. Practice mode claims a slot on the QR
    /// check-in session.
    /// </summary>
    private async Task CommitCheckInAsync(PlayerRow row, GuestInfo guest)
    {
        if (_practiceMode)
        {
            var (success, error) = await _checkInSession.ClaimSlotAsync(guest);
            if (!success)
                row.ShowStatus(error ?? "Check-in failed.", isError: true);
            return;
        }

        _checkInSession.RecordRosterCheckIn(row.Slot, guest);
    }

    // ── QR state ──────────────────────────────────────────────────────────

    private void OnSessionStateChanged(object? sender, EventArgs e) => RenderQrState();

    /// Demo stand-in: pin the shared-name banner to the given look.
    public void ShowDemoBannerLook(SharedNameBannerLook look) => ApplySharedNameBannerLook(look);

    /// Demo stand-in: flip the QR panel from its "Generating…" placeholder to a
    /// ready code for the given URL; later session changes no longer redraw it.
    public void ShowDemoQr(string url)
    {
        _demoQrUrl = url;
        QrCodeImage.Source = QrCodeService.GenerateQrCode(url);
        QrChip.Visibility = Visibility.Visible;
        QrPlaceholder.Visibility = Visibility.Collapsed;
        StopExpiryTimer();
        QrExpiryText.Text = "";
    }

    /// Demo stand-in: open a roster row's type-it-in box on cue.
    public void ShowDemoEmailEntry(int slot)
    {
        var row = _rows.FirstOrDefault(r => r.Slot == slot);
        if (row != null) row.IsEmailEntryOpen = true;
    }

    private void RenderQrState()
    {
        if (_demoQrUrl != null) return;
        switch (_checkInSession.State)
        {
            case RoundCheckInSession.QrState.Generating:
                StopExpiryTimer();
                QrChip.Visibility = Visibility.Collapsed;
                QrPlaceholder.Visibility = Visibility.Visible;
                QrStatusText.Text = "Generating QR code...";
                QrExpiryText.Text = "";
                break;
            case RoundCheckInSession.QrState.Retrying:
                StopExpiryTimer();
                QrChip.Visibility = Visibility.Collapsed;
                QrPlaceholder.Visibility = Visibility.Visible;
                QrStatusText.Text = "Couldn't load the QR code — retrying…";
                QrExpiryText.Text = "";
                break;
            case RoundCheckInSession.QrState.Ready:
                QrCodeImage.Source = QrCodeService.GenerateQrCode(_checkInSession.Url!);
                QrChip.Visibility = Visibility.Visible;
                QrPlaceholder.Visibility = Visibility.Collapsed;
                _qrExpiresAt = _checkInSession.ExpiresAt;
                StopExpiryTimer();
                if (_qrExpiresAt is not null)
                {
                    UpdateExpiryText();
                    _expiryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    _expiryTimer.Tick += ExpiryTimer_Tick;
                    _expiryTimer.Start();
                }
                else QrExpiryText.Text = "";
                break;
            case RoundCheckInSession.QrState.Inactive:
                StopExpiryTimer();
                break;
        }
    }

    private void ExpiryTimer_Tick(object? sender, EventArgs e) => UpdateExpiryText();

    private void UpdateExpiryText()
    {
        if (_qrExpiresAt is null) return;
        var remaining = _qrExpiresAt.Value - DateTime.UtcNow;
        if (remaining.TotalSeconds <= 0)
        {
            QrExpiryText.Text = "Expired";
            StopExpiryTimer();
            return;
        }
        QrExpiryText.Text = remaining.TotalHours >= 1
            ? $"Valid for {(int)remaining.TotalHours}h {remaining.Minutes}m"
            : $"Expires in {remaining.Minutes}:{remaining.Seconds:D2}";
    }

    private void StopExpiryTimer()
    {
        if (_expiryTimer is not null)
        {
            _expiryTimer.Tick -= ExpiryTimer_Tick;
            _expiryTimer.Stop();
            _expiryTimer = null;
        }
    }

    // ── Footer ("Skip for now" / "Done" / auto-close "Continue") ──────────

    /// The screen's copy depends on the mode: practice mode talks about warming
    /// up and session stats, play mode about recording the round. The
    /// configured operator name leads the hero subtitle when there is one.
    private void ApplyContextCopy()
    {
        var operatorName = ResolveOperatorName("");
        DoneButton.Content = _practiceMode ? "Continue" : "Done — let's golf";
        if (_practiceMode)
        {
            Title = "Check In";
            HeroTitleText.Text = "Warming up?";
            HeroSubtitleText.Text = string.IsNullOrEmpty(operatorName)
                ? "WelmeTor is tracking every ball you hit in this bay."
                : $"{operatorName} is tracking every ball you hit in this bay.";
            CtaText.Text = "Scan the QR with your phone to check in — session stats & captures, free";
            TitleText.Text = "Who's hitting?";
            InstructionText.Text = "Scan the code and check in on your phone — or tap Check In with Email.";
            AnyNameFootnote.Visibility = Visibility.Collapsed;
            QrSubText.Text = "Enter your email — that's it";
            QrFootnoteText.Text = "Everyone hitting should scan to check in";
        }
        else
        {
            Title = "Round Check-In";
            HeroTitleText.Text = "Record your round!";
            HeroSubtitleText.Text = string.IsNullOrEmpty(operatorName)
                ? "WelmeTor is capturing every shot in this bay."
                : $"{operatorName} is capturing every shot in this bay.";
            CtaText.Text = "Scan the QR with your phone to check in — clips, scorecard & highlights, free";
            TitleText.Text = "Who's playing?";
            InstructionText.Text = "Scan the code and pick the player you're hitting as — or tap Check In with Email.";
        }
    }

    private static string ResolveOperatorName(string fallback)
    {
        var branding = AppConfigurationService.GetSettings().Branding;
        return !string.IsNullOrWhiteSpace(branding.OperatorName)
            ? branding.OperatorName.Trim()
            : fallback;
    }

    private void UpdateFooter(int linkedCount, bool allLinked)
    {
        if (linkedCount == 0)
        {
            SkipLink.Visibility = Visibility.Visible;
            DoneButton.Visibility = Visibility.Collapsed;
            ContinueWithoutButton.Visibility = Visibility.Collapsed;
            CancelAutoClose(hideDone: false);
            _autoCloseCancelled = false;
            return;
        }

        SkipLink.Visibility = Visibility.Collapsed;

        // Practice mode uses an explicit Continue; play mode auto-closes once
        // every row is linked.
        if (_practiceMode)
        {
            DoneButton.Visibility = Visibility.Visible;
            ContinueWithoutButton.Visibility = Visibility.Collapsed;
            CancelAutoClose(hideDone: false);
            _autoCloseCancelled = false;
        }
        else if (allLinked)
        {
            ContinueWithoutButton.Visibility = Visibility.Collapsed;
            DoneButton.Visibility = Visibility.Visible;
            // With shared names the dialog stays open so the names can still be
            // fixed before play.
            if (_hasSharedNames)
                CancelAutoClose(hideDone: false);
            else if (_autoCloseTimer is null && !_autoCloseCancelled)
            {
                _autoCloseRemaining = 10;
                CountdownText.Text = $"Closing in {_autoCloseRemaining}s";
                CountdownText.Visibility = Visibility.Visible;
                _autoCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _autoCloseTimer.Tick += AutoCloseTimer_Tick;
                _autoCloseTimer.Start();
            }
        }
        else
        {
            DoneButton.Visibility = Visibility.Collapsed;
            ContinueWithoutButton.Visibility = Visibility.Visible;
            CancelAutoClose(hideDone: false);
            _autoCloseCancelled = false;
        }
    }

    private void AutoCloseTimer_Tick(object? sender, EventArgs e)
    {
        _autoCloseRemaining--;
        if (_autoCloseRemaining <= 0) Close();
        else CountdownText.Text = $"Closing in {_autoCloseRemaining}s";
    }

    private void CancelAutoClose(bool hideDone)
    {
        if (_autoCloseTimer is not null)
        {
            _autoCloseTimer.Tick -= AutoCloseTimer_Tick;
            _autoCloseTimer.Stop();
            _autoCloseTimer = null;
        }
        CountdownText.Visibility = Visibility.Collapsed;
        if (hideDone) DoneButton.Visibility = Visibility.Collapsed;
    }

    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e) =>
        CancelAutoCloseByUser();

    private void Window_PreviewTouchDown(object sender, TouchEventArgs e) =>
        CancelAutoCloseByUser();

    private void CancelAutoCloseByUser()
    {
        if (_autoCloseTimer is null) return;
        _autoCloseCancelled = true;
        CancelAutoClose(hideDone: false);
        AutoCloseCancelledByUser?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Stop the dialog's own auto-close countdown because the parent
    /// dialog is now taking over the close. Does NOT
    /// raise <see cref="AutoCloseCancelledByUser"/> — that event feeds back to
    /// the parent which would then block its own Done handler from proceeding.</summary>
    public void CancelAutoCloseFromPeer()
    {
        if (_autoCloseTimer is null) return;
        _autoCloseCancelled = true;
        CancelAutoClose(hideDone: false);
    }

    private void Skip_Click(object sender, MouseButtonEventArgs e) => Close();

    private void DoneButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }

    /// <summary>Recording dot: opacity pulses 1↔0.25 over 900ms, forever.</summary>
    private void StartRecPulse()
    {
        var pulse = new DoubleAnimation(1, 0.25, TimeSpan.FromMilliseconds(900))
        {
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
        };
        RecDot.BeginAnimation(OpacityProperty, pulse);
    }

    /// <summary>Apply the operator logo, matching main window behaviour.</summary>
    private void ApplyBranding()
    {
        var logoPath = LogoService.HasDarkLogo() ? LogoService.DarkLogoPath :
                       LogoService.HasLogo() ? LogoService.LogoPath :
                       null;
        if (logoPath is null) return;
        try
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            bmp.UriSource = new Uri(logoPath);
            bmp.EndInit();
            BrandLogo.Source = bmp;
        }
        catch
        {
            // Ignore — fallback shows just the title text.
        }
    }

    private Brush ThemeBrush(string key) => (Brush)FindResource(key);

    private static Brush? _unlinkedBrush;
    private static Brush UnlinkedBrush =>
        _unlinkedBrush ??= Application.Current.Resources["SecondaryFg"] as Brush ?? Brushes.Gray;
    private static Brush LinkedBrush => BrandPalette.Brush("SuccessFg"); // brand-derived, so it follows the resolved palette
    private static Brush? _errorBrush;
    private static Brush ErrorBrush =>
        _errorBrush ??= Application.Current.Resources["DangerBg"] as Brush ?? Brushes.IndianRed;

    // ── Row view model ────────────────────────────────────────────────────

    private sealed class PlayerRow(int slot, string playerName, string displayName,
        SgtCandidate? sgt = null) : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public int Slot { get; } = slot;
        public string PlayerName { get; } = playerName;
        public string DisplayName { get; } = displayName;
        public GuestInfo? Guest { get; private set; }
        /// <summary>The latest SGT profile with this name — drives the
        /// one-click "Check In as <username>" affordance. Immutable per
        /// round, so it doubles as the present/absent flag for the shortcut.</summary>
        public SgtCandidate? Sgt { get; } = sgt;

        private const string IdleStatus = "Not checked in yet";

        /// Avatar disc initials: first letters of the first and last whitespace
        /// words, uppercased ("riley m" → "RM"); "?" for an empty name.
        public string Initials
        {
            get
            {
                var words = PlayerName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return words.Length switch
                {
                    0 => "?",
                    1 => char.ToUpperInvariant(words[0][0]).ToString(),
                    _ => string.Concat(char.ToUpperInvariant(words[0][0]),
                                       char.ToUpperInvariant(words[^1][0])),
                };
            }
        }

        private string _statusText = IdleStatus;
        public string StatusText
        {
            get => _statusText;
            set => Set(ref _statusText, value);
        }

        private Brush _statusForeground = UnlinkedBrush;
        public Brush StatusForeground
        {
            get => _statusForeground;
            set => Set(ref _statusForeground, value);
        }

        public bool IsUnlinked => !_isLinked;

        private string _emailInput = string.Empty;
        public string EmailInput
        {
            get => _emailInput;
            set => Set(ref _emailInput, value);
        }

        // While the inline box is open the row is *editing*, so no other affordance
        // shows — one affordance at a time.
        public bool ShowManualButton => !_isLinked && !_isEmailEntryOpen && !_isCheckingIn;
        public bool ShowEmailEntry => !_isLinked && _isEmailEntryOpen;
        /// One-click check-in as the SGT account behind this name.
        public bool ShowSgtButton
            => Sgt is not null && !_isLinked && !_isEmailEntryOpen && !_isCheckingIn;
        /// Spells out exactly whose account the button claims, and how to
        /// attribute somebody else instead.
        public string SgtButtonTooltip => Sgt is null ? string.Empty
            : $"Check in as the SGT account saved for \"{Sgt.SgtUsername}\" (SGT ID {Sgt.SgtId}). "
              + "Only use this if that person is the one hitting — anyone else can scan the QR or use Check In with Email.";

        private bool _isCheckingIn;
        public bool IsCheckingIn
        {
            get => _isCheckingIn;
            set { if (Set(ref _isCheckingIn, value)) NotifyEntryStateChanged(); }
        }

        private bool _isEmailEntryOpen;
        public bool IsEmailEntryOpen
        {
            get => _isEmailEntryOpen;
            set { if (Set(ref _isEmailEntryOpen, value)) NotifyEntryStateChanged(); }
        }

        private bool _isLinked;
        public bool IsLinked
        {
            get => _isLinked;
            set
            {
                if (Set(ref _isLinked, value))
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUnlinked)));
                    NotifyEntryStateChanged();
                }
            }
        }

        /// <summary>The three entry affordances are mutually exclusive, so a single
        /// change can flip two of them — announce all three.</summary>
        private void NotifyEntryStateChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowManualButton)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowEmailEntry)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowSgtButton)));
        }

        /// <summary>Close the inline email box and reset its draft — Escape, or the inline
        /// Cancel link.</summary>
        public void CancelEmailEntry()
        {
            IsEmailEntryOpen = false;
            EmailInput = string.Empty;
            if (!_isLinked)
            {
                StatusText = IdleStatus;
                StatusForeground = UnlinkedBrush;
            }
        }

        public void ShowStatus(string message, bool isError)
        {
            StatusText = message;
            StatusForeground = isError ? ErrorBrush : UnlinkedBrush;
        }

        public void SetLinked(GuestInfo guest)
        {
            Guest = guest;
            var contact = !string.IsNullOrEmpty(guest.Email)
                ? guest.Email
                : !string.IsNullOrEmpty(guest.Phone)
                    ? guest.Phone
                    : guest.Name ?? $"Guest #{guest.Id}";
            StatusText = $"✓ {contact}";
            StatusForeground = LinkedBrush;
            // Linked rows show no entry affordance: the box closes, so the ✓ status
            // is the row's only state.
            IsEmailEntryOpen = false;
            IsLinked = true;
        }

        public void SetUnlinked()
        {
            Guest = null;
            StatusText = IdleStatus;
            StatusForeground = UnlinkedBrush;
            IsLinked = false;
        }

        private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }
}
