/*
 * Keeps a bay's lock window open until a PIN unlock or a forced close, then leaves the outcome in
 * properties for the caller to read once it has closed. A typed PIN goes first to the guest check
 * and then to staff authorisation. A guest match may lead to a mode page whose tiles come from the
 * ModeTiles callback. A staff match opens an unlock card whose accept action either raises
 * LetInArranged and keeps the lock up, or records the staff outcome and unlocks. The card can open
 * a four-digit entry pad and a per-app card, each holding its accept callback in fields that its
 * close method clears.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WelmeTor.Controls;
using WelmeTor.Models;
using WelmeTor.Services;
using Forms = System.Windows.Forms;

namespace WelmeTor.Windows;

/// <summary>
/// Carries a dismissed lock's reason, unlock kind and booking; Choices and Pin default to null when
/// the caller gives none.
/// </summary>
public sealed record LockDismissedEventArgs(
    BookingLockReason Reason,
    UnlockKind Kind,
    BookingInfo? Booking,
    StaffUnlockChoices? Choices = null,
    PinPrincipal? Pin = null);

/// <summary>
/// The bay's lock screen. A guest unlocks it with the booking's (or a manual) PIN and may then
/// pick the app mode; staff unlock it with their PIN and the unlock card. The window only records
/// the outcome (<see cref="UnlockedByPin"/>, <see cref="UnlockedWith"/>, <see cref="UnlockChoices"/>
/// …); MainWindow reads it when the window closes.
/// </summary>
public partial class BookingLockWindow : Window
{
    /// <summary>Where the bay is, as the lock screen names it.</summary>
    public sealed record Identity(string? FacilityName, string? BayName);

    /// <summary>
    /// Set just before a close that must succeed: OnClosing cancels every other close, and Unlock
    /// returns early once it is set.
    /// </summary>
    private bool _closeAllowed;
    /// <summary>
    /// Digits typed on the entry pad, at most four; OpenEntry resets it to empty.
    /// </summary>
    private string _entry = "";
    private bool _entryEndTime;
    /// <summary>
    /// Supplied by the open entry request; a null _entryAccept means no entry is open, and the
    /// digit and back handlers then ignore input.
    /// </summary>
    private Func<string, string?>? _entryValidate;
    private Action<string>? _entryAccept;
    /// <summary>
    /// The per-app card on show and the callback for its mode; both are null while that card is
    /// closed.
    /// </summary>
    private PerAppCard? _perApp;
    private Action<AppMode>? _perAppAccept;

    public BookingLockWindow(BookingLockReason reason, string? subtitle, BookingInfo? booking, string? titleOverride)
    {
        InitializeComponent();
        LockReason = reason;
        Booking = booking;
        Subtitle = subtitle;
        TitleText.Text = titleOverride ?? DefaultTitle(reason);
        UpdateSubtitle(subtitle ?? "");
        ShowBooking();
        UpdateIdentity(ResolveIdentity());

        // Both the entry frame's primary button and the pad's check key end in EntryDone, so
        // either one submits the typed value.
        LockPanel.PinEntered += OnPinEntered;
        StaffFrame.CancelClicked += CloseStaffCard;
        EntryFrame.PrimaryClicked += EntryDone;
        EntryFrame.CancelClicked += CloseEntry;
        EntryPad.Pad.Build(EntryDigit, EntryBack, "✓", EntryDone);
        PerAppFrame.PrimaryClicked += PerAppDone;
        PerAppFrame.CancelClicked += ClosePerApp;
    }

    public BookingLockReason LockReason { get; }
    public BookingInfo? Booking { get; private set; }
    public string? Subtitle { get; private set; }

    /// <summary>The mode the guest picked on the mode page, if any.</summary>
    public AppMode? ChosenMode { get; private set; }

    /// <summary>Who closed the window without an unlock (for the teardown event), and its context.</summary>
    public string? TeardownActor { get; set; }
    public Dictionary<string, object?>? TeardownContext { get; set; }
    public int? TeardownBookingId { get; set; }

    /// <summary>The staff unlock card's offer for this lock.</summary>
    public Func<StaffUnlockOptionsRules.Offer>? StaffUnlockOffer { get; set; }

    /// <summary>The mode tiles to ask the guest with after an unlock; null or empty skips the question.</summary>
    public Func<AppMode?, IReadOnlyList<AppModeTile>?>? ModeTiles { get; set; }

    /// <summary>The line under the mode tiles; null for none.</summary>
    public Func<string?>? ModeHint { get; set; }

    /// <summary>Staff arranged a let-in for a later booking; the lock stays.</summary>
    public event Action<StaffUnlockChoices, PinPrincipal?, BookingInfo?>? LetInArranged;

    /// <summary>The guest picked a mode other than the one in force; the window waits for <see cref="CompleteModeSwitch"/>.</summary>
    public event Action<AppMode>? ModeChosen;

    // The outcome MainWindow reads once the window has closed.
    public bool UnlockedByPin { get; private set; }
    public UnlockKind UnlockedWith { get; private set; }
    public StaffUnlockChoices? UnlockChoices { get; private set; }
    public PinPrincipal? UnlockedBy { get; private set; }
    public bool ModeAsked { get; private set; }
    public bool ModeInForceTapped { get; private set; }
    public bool OpenStaffControlsAfter { get; private set; }
    public Forms.Screen? UnlockedOnScreen { get; private set; }
    /// <summary>The debug PIN bypass does not exist in this build, so this stays false.</summary>
    public bool UnlockedViaDebugBypass => false;

    /// <summary>This bay's facility and bay name, from the enrolment.</summary>
    public static Identity ResolveIdentity()
    {
        var subscription = (Application.Current as App)?.SubscriptionService;
        return new Identity(subscription?.FacilityName, subscription?.BayName);
    }

    public void UpdateIdentity(Identity identity)
    {
        // Joins the non-blank names with a middle dot, e.g. facility "North" and bay "Bay 2" give
        // "North · Bay 2"; a blank bay leaves just "North", and both blank give an empty line.
        IdentityText.Text = string.Join(" · ", new[] { identity.FacilityName, identity.BayName }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    public void UpdateBooking(BookingInfo booking)
    {
        Booking = booking;
        ShowBooking();
    }

    public void UpdateSubtitle(string subtitle)
    {
        Subtitle = subtitle;
        SubtitleText.Text = subtitle;
        SubtitleText.Visibility = string.IsNullOrEmpty(subtitle) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Closes the lock without an unlock (replaced, remote command, stand-down …).</summary>
    public void ForceClose()
    {
        // Setting the flag first lets OnClosing pass the close and makes any later Unlock return
        // early without recording a screen.
        _closeAllowed = true;
        Close();
    }

    /// <summary>The chosen mode's apps are in place (or the wait ran out): the unlock completes.</summary>
    public void CompleteModeSwitch() => Unlock();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Only an unlock or a forced close takes the lock down; Alt+F4 does not.
        if (!_closeAllowed) e.Cancel = true;
        base.OnClosing(e);
    }

    private static string DefaultTitle(BookingLockReason reason) => reason switch
    {
        BookingLockReason.Reserved => "This bay is reserved",
        BookingLockReason.BookingViolation => "This booking has ended",
        BookingLockReason.Cancellation => "This booking was cancelled",
        BookingLockReason.Hold => "This bay is on hold",
        _ => "This bay is locked",
    };

    private void ShowBooking()
    {
        // Shows the booking's start and end as local short times; with no booking the text is
        // empty and the line collapsed.
        BookingText.Text = Booking is { } b
            ? $"Booking {DisplayClock.ToLocal(b.StartAt):t}–{DisplayClock.ToLocal(b.EndAt):t}"
            : "";
        BookingText.Visibility = Booking is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnPinEntered(string pin)
    {
        // Guest PINs are checked before staff ones, so a PIN that passes the guest check never
        // reaches staff authorisation.
        switch (PinService.VerifyGuestPin(pin))
        {
            case PinMatch.BookingPin:
                GuestUnlocked(UnlockKind.GuestPin);
                return;
            case PinMatch.ManualPin:
                GuestUnlocked(UnlockKind.ManualPin);
                return;
        }

        var staff = PinService.Authorize(pin, PinPermission.Unlock);
        if (staff.IsGranted)
        {
            // A granted staff PIN clears the panel with no message and opens the staff card for
            // that principal.
            LockPanel.Reset();
            OpenStaffCard(staff.Principal);
            return;
        }
        // A refused PIN is recorded and the panel shows the refusal message from authorisation, or
        // a default line when there is none.
        BookingLockPanel.RecordRejected();
        LockPanel.Reset(staff.RefusalMessage ?? "That PIN doesn't open this bay.");
    }

    private void GuestUnlocked(UnlockKind kind)
    {
        // The guest outcome is recorded before any mode question, so a later Unlock from a tile or
        // the keep button closes with it already set.
        UnlockedByPin = true;
        UnlockedWith = kind;
        var tiles = ModeTiles?.Invoke(ChosenMode);
        // A null or empty tile list closes at once and leaves ModeAsked false.
        if (tiles is not { Count: > 0 })
        {
            Unlock();
            return;
        }
        ModeAsked = true;
        ShowModeTiles(tiles, "");
        ModeHintText.Text = ModeHint?.Invoke() ?? "";
        ModeHintText.Visibility = string.IsNullOrEmpty(ModeHintText.Text) ? Visibility.Collapsed : Visibility.Visible;
        PinPage.Visibility = Visibility.Collapsed;
        ModePage.Visibility = Visibility.Visible;
    }

    private void ShowModeTiles(IReadOnlyList<AppModeTile> tiles, string status)
    {
        ModeTilesPanel.Children.Clear();
        foreach (var tile in tiles)
        {
            var view = new LogoTile { Margin = new Thickness(8) };
            view.Render(tile);
            view.Tapped += OnModeTapped;
            ModeTilesPanel.Children.Add(view);
        }
        ModeStatusText.Text = status;
        ModeStatusText.Visibility = string.IsNullOrEmpty(status) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnModeTapped(AppModeTile tile)
    {
        // Once a mode is chosen, further taps are ignored until CompleteModeSwitch; disabled tiles
        // never react. Tapping the mode already in force closes straight away without raising
        // ModeChosen.
        if (ChosenMode is not null || !tile.Enabled) return;
        if (tile.InForce)
        {
            ModeInForceTapped = true;
            Unlock();
            return;
        }
        ChosenMode = tile.Mode;
        KeepModeButton.Visibility = Visibility.Collapsed;
        // Asks for the tiles again with the chosen mode so the page can be redrawn with a status
        // line; if none come back, only the status text changes.
        if (ModeTiles?.Invoke(tile.Mode) is { Count: > 0 } switching)
            ShowModeTiles(switching, $"Getting {tile.Title} ready…");
        else
            ModeStatusText.Text = $"Getting {tile.Title} ready…";
        // From here the window stays open until the caller calls CompleteModeSwitch.
        ModeChosen?.Invoke(tile.Mode);
    }

    private void KeepModeButton_Click(object sender, RoutedEventArgs e) => Unlock();

    private void Unlock()
    {
        // Makes a second call, or one after ForceClose, do nothing.
        if (_closeAllowed) return;
        var hwnd = new WindowInteropHelper(this).Handle;
        // Before the window has a handle (zero) the primary screen is recorded; otherwise it is
        // the screen showing the window.
        UnlockedOnScreen = hwnd == IntPtr.Zero ? Forms.Screen.PrimaryScreen : Forms.Screen.FromHandle(hwnd);
        _closeAllowed = true;
        Close();
    }

    // ---- The staff unlock card ----

    private void OpenStaffCard(PinPrincipal? principal)
    {
        // With no offer callback, a default offer is built from whether a booking is present, with
        // the other three arguments false.
        var offer = StaffUnlockOffer?.Invoke() ?? new StaffUnlockOptionsRules.Offer(Booking is not null, false, false, false);
        var card = new UnlockChoiceCard(offer, OpenEntry, OpenPerApp);
        StaffFrame.Items.Clear();
        StaffFrame.Items.Add(card);
        StaffFrame.Title = "Unlock bay";
        StaffFrame.Subtitle = principal is null ? "" : $"Signed in as {principal.Name}";
        StaffFrame.CancelLabel = "Cancel";
        StaffFrame.PrimaryLabel = card.PrimaryLabel;
        StaffFrame.Summary = card.Summary;
        // Keeps the frame's button label and summary in step with the card as its choices change.
        card.Changed += () =>
        {
            StaffFrame.PrimaryLabel = card.PrimaryLabel;
            StaffFrame.Summary = card.Summary;
        };
        // The accept action closes the card first, which also clears _staffAccept, so a repeated
        // primary click does nothing. A let-in for later raises LetInArranged, keeps the lock up
        // and resets the PIN panel with a note; any other choice records the staff outcome and
        // unlocks.
        _staffAccept = () =>
        {
            var choice = card.Choice;
            CloseStaffCard();
            if (card.ArrangesForLater)
            {
                LetInArranged?.Invoke(choice, principal, Booking);
                LockPanel.Reset("The let-in is arranged. The bay opens at the booking's time.");
                return;
            }
            UnlockedByPin = true;
            UnlockedWith = UnlockKind.StaffPin;
            UnlockedBy = principal;
            OpenStaffControlsAfter = StaffActionRules.OpensAfterUnlock(principal);
            UnlockChoices = choice;
            Unlock();
        };
        // Removing before adding keeps exactly one subscription however many times the card is
        // opened.
        StaffFrame.PrimaryClicked -= StaffPrimary;
        StaffFrame.PrimaryClicked += StaffPrimary;
        StaffFrame.Visibility = Visibility.Visible;
    }

    private Action? _staffAccept;

    private void StaffPrimary() => _staffAccept?.Invoke();

    private void CloseStaffCard()
    {
        StaffFrame.Visibility = Visibility.Collapsed;
        StaffFrame.Items.Clear();
        _staffAccept = null;
    }

    /// <summary>
    /// Opens the digit entry over the staff card. validate returns an error message, or null to
    /// accept the digits, and accept receives the typed digits once they pass.
    /// </summary>
    private void OpenEntry(string title, bool endTime, Func<string, string?>? validate, Action<string> accept)
    {
        _entry = "";
        _entryEndTime = endTime;
        _entryValidate = validate;
        _entryAccept = accept;
        EntryFrame.Title = title;
        EntryFrame.Error = "";
        EntryFrame.PrimaryLabel = "Done";
        EntryFrame.CancelLabel = "Cancel";
        EntryPad.Render(_entry, endTime, StaffUnlockOptionsRules.MaxMinutes);
        EntryFrame.Visibility = Visibility.Visible;
    }

    private void EntryDigit(char digit)
    {
        // Input stops at four digits, e.g. after "1230" a further "5" is ignored; a new digit also
        // clears any error shown.
        if (_entryAccept is null || _entry.Length >= 4) return;
        _entry += digit;
        EntryFrame.Error = "";
        EntryPad.Render(_entry, _entryEndTime, StaffUnlockOptionsRules.MaxMinutes);
    }

    private void EntryBack()
    {
        if (_entryAccept is null || _entry.Length == 0) return;
        // Drops the last digit; back on an empty entry does nothing.
        _entry = _entry[..^1];
        EntryPad.Render(_entry, _entryEndTime, StaffUnlockOptionsRules.MaxMinutes);
    }

    private void EntryDone()
    {
        if (_entryAccept is not { } accept) return;
        // A validation message keeps the entry open with the message shown, and the next digit
        // clears it.
        if (_entryValidate?.Invoke(_entry) is { } why)
        {
            EntryFrame.Error = why;
            return;
        }
        // The digits are copied and the entry closed before accept runs, so an accept that opens a
        // new entry is not closed again straight afterwards.
        var typed = _entry;
        CloseEntry();
        accept(typed);
    }

    private void CloseEntry()
    {
        EntryFrame.Visibility = Visibility.Collapsed;
        _entryValidate = null;
        _entryAccept = null;
    }

    private void OpenPerApp(AppMode current, Action<AppMode> accept, StaffModeOffer offer, PerAppHolder holder)
    {
        // The card and its callback are kept in fields so PerAppDone can read the card's mode
        // later.
        var card = new PerAppCard(current, offer, holder);
        _perApp = card;
        _perAppAccept = accept;
        PerAppFrame.Items.Clear();
        PerAppFrame.Items.Add(card);
        PerAppFrame.Title = PerAppRules.Title;
        PerAppFrame.PrimaryLabel = "Done";
        PerAppFrame.CancelLabel = "Cancel";
        PerAppFrame.Summary = card.Summary;
        card.Changed += () => PerAppFrame.Summary = card.Summary;
        PerAppFrame.Visibility = Visibility.Visible;
    }

    private void PerAppDone()
    {
        // Mode and callback are read before ClosePerApp clears them, and accept runs only when
        // both were present; Cancel closes without calling it.
        var mode = _perApp?.Mode;
        var accept = _perAppAccept;
        ClosePerApp();
        if (mode is not null && accept is not null) accept(mode);
    }

    private void ClosePerApp()
    {
        PerAppFrame.Visibility = Visibility.Collapsed;
        PerAppFrame.Items.Clear();
        _perApp = null;
        _perAppAccept = null;
    }
}
