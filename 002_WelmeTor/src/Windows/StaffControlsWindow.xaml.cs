using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using WelmeTor.Controls;
using WelmeTor.Helpers;
using WelmeTor.Services;

namespace WelmeTor.Windows;

/// <summary>
/// The staff controls: the touchscreen page that opens after a staff PIN, offering the tiles
/// for the bay, the projector, the app mode and the other staff actions. Each action that
/// changes something opens a card that states the consequence before it is applied.
/// Closes itself when left untouched, when another program covers it or takes the
/// keyboard for too long, and when the Windows session changes.
/// </summary>
public partial class StaffControlsWindow : Window
{
    private static readonly PinAttemptThrottle Throttle =
        new(5, TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(30));

    private readonly StaffTileProviders _providers;
    private readonly StaffActionService _actions;
    private readonly Func<StaffControlsFacts> _facts;
    private readonly List<StatusTile> _tiles = [];
    private readonly System.Windows.Forms.Screen _screen;
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _coverWait = new();

    private PinPrincipal? _principal;
    private string _pin = "";
    /// <summary>The thing the card applies when it is accepted.</summary>
    private Action? _cardAccept;
    /// <summary>Re-reads what the open card shows, on every refresh of the page.</summary>
    private Action? _cardRefresh;
    private bool _closing;
    private DateTime _lastActivityUtc = DateTime.UtcNow;

    public static bool SuppressDebugHint;

    // The window is only as tall as its page and is centred on the work area. A card
    // taller than the page grows the window by its own height plus <see cref="CardSlack"/>.
    private const double CardSlack = 40;
    private const double PinPagePad = 44;
    private double _pageHeight = 698;
    private bool _fittedTiles;

    // The little programmed-value entry a card opens for a minute count or a time of day.
    private string _entry = "";
    private bool _entryEndTime;
    private Func<string, string?>? _entryValidate;
    private Action<string>? _entryAccept;

    private PerAppCard? _perApp;
    private Action<AppMode>? _perAppAccept;

    private StaffCoverState _cover;
    private DateTime? _awaySinceUtc;
    private WindowOrderWatch? _orderWatch;
    private string? _lastOrderOpinion;

    public StaffControlsWindow(StaffTileProviders providers,
        StaffActionService actions, Func<StaffControlsFacts> facts,
        System.Windows.Forms.Screen screen, PinPrincipal? principal = null)
    {
        BrandPalette.ApplyTo(this);
        InitializeComponent();
        _providers = providers;
        _actions = actions;
        _facts = facts;
        _screen = screen;

        // One tile per provider, in the providers' order, built once.
        foreach (var provider in providers.InOrder)
        {
            var tile = new StatusTile();
            tile.Pressed += Press;
            _tiles.Add(tile);
            TilesGrid.Children.Add(tile);
        }

        PinPadPanel.Build(AppendDigit, RemoveDigit, "✓", SubmitPin);

        CardFrame.PrimaryClicked += () => _cardAccept?.Invoke();
        CardFrame.CancelClicked += CloseCard;
        EntryFrame.PrimaryClicked += EntryDone;
        EntryFrame.CancelClicked += CloseEntry;
        PerAppFrame.PrimaryClicked += PerAppDone;
        PerAppFrame.CancelClicked += ClosePerApp;
        EntryPad.Pad.Build(EntryDigit, EntryBackspace, "✓", EntryDone);

        PreviewMouseDown += (_, _) => NoteActivity();
        PreviewTouchDown += (_, _) => NoteActivity();
        PreviewMouseWheel += (_, _) => NoteActivity();
        PreviewKeyDown += OnPreviewKeyDown;
        _tick.Tick += (_, _) => OnTick();

        // The window is centred in the work area of its screen once it is loaded, and the
        // idle, cover and session watches start with it.
        Loaded += (_, _) =>
        {
            ScreenPlacement.CenterOnWorkArea(this, _screen.WorkingArea, 0, null, "StaffControls");
            FitPage();
            _tick.Start();
            StartWatching();
        };
        Closed += (_, _) => { _tick.Stop(); StopWatching(); };

        // With a principal whose PIN was already verified the window opens straight to the
        // tiles; otherwise the PIN is asked for first.
        if (principal is not null) ShowTiles(principal);
        else RefreshPinBoxes();
    }

    /// <summary>Who the verified code identified, or null while the PIN is still being asked.</summary>
    public PinPrincipal? Principal => _principal;

    /// <summary>The screen this window belongs on.</summary>
    public System.Windows.Forms.Screen Screen => _screen;

    private void DebugBypassButton_Click(object sender, RoutedEventArgs e)
        => DebugBypass("link");

    /// <summary>A debug build's shortcut past the PIN; does nothing in a release build.</summary>
    private void DebugBypass(string how)
    {
    }

    /// <summary>
    /// Takes part in the shared z-order arrangement for overlay windows, so the window stays
    /// above a game that opens later.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        OverlayTopmostGuard.Attach(this);
    }

    /// <summary>
    /// Places the window on its screen, then shows it and brings it to the front.
    /// </summary>
    public void ShowOnScreen()
    {
        ScreenPlacement.HintOnScreen(this, _screen, 48);
        Show();
        Activate();
    }

    /// <summary>Starts closing the window, and only the first reason gets a log line.</summary>
    public void CloseNow(string reason)
    {
        if (_closing) return;
        _closing = true;
        App.Log("StaffControls", $"Closed: {reason}");
        Close();
    }

    /// <summary>A close that says who did it, in the log line this window has always written.</summary>
    private void CloseByPerson(string how)
    {
        if (_closing) return;
        _closing = true;
        App.Log("StaffControls", $"Closed: {how}");
        Close();
    }

    // ---------------------------------------------------------------------
    // The PIN page.
    // ---------------------------------------------------------------------

    private void RefreshPinBoxes()
        => PinBoxRow.Refresh(PinBoxesPanel, _pin.Length, 6);

    private void AppendDigit(char digit)
    {
        if (_principal is not null || _pin.Length >= 6) return;
        _pin += digit;
        PinErrorText.Text = "";
        RefreshPinBoxes();
        if (_pin.Length == 6) SubmitPin();
    }

    private void RemoveDigit()
    {
        if (_principal is not null || _pin.Length == 0) return;
        _pin = _pin[..^1];
        PinErrorText.Text = "";
        RefreshPinBoxes();
    }

    private void SubmitPin()
    {
        if (_principal is not null) return;
        var pin = _pin;
        if (!PinService.IsValidStaffPin(pin))
        {
            PinErrorText.Text = "The PIN is 6 digits.";
            return;
        }

        // Checked before the code is looked up, so guessing at a short numeric code turns
        // into a wait.
        var now = DateTime.UtcNow;
        var waiting = Throttle.RetryInSeconds(now);
        if (waiting > 0)
        {
            _pin = "";
            RefreshPinBoxes();
            PinErrorText.Text = $"Too many attempts. Try again in {waiting}s.";
            return;
        }

        var authorization = PinService.IdentifyForStaffControls(pin);
        _pin = "";
        RefreshPinBoxes();

        if (authorization.IsGranted && authorization.Principal is { } principal)
        {
            Throttle.Clear();
            App.Log("Pin", $"Staff controls opened by PIN '{principal.Name}'");
            ShowTiles(principal);
            return;
        }

        // A PIN that is known but refused says why rather than counting as a wrong guess.
        if (authorization.RefusalMessage is { } refusal)
        {
            App.Log("Pin", $"Staff controls refused PIN '{authorization.Principal?.Name}' ({authorization.Outcome})");
            PinErrorText.Text = refusal;
            return;
        }

        if (Throttle.RegisterFailure(now)) App.Log("Pin", "Staff controls PIN entry throttled after repeated wrong codes");
        PinErrorText.Text = "Incorrect PIN.";
    }

    private void PinCancelButton_Click(object sender, RoutedEventArgs e)
        => CloseByPerson("cancelled at the PIN page");

    // ---------------------------------------------------------------------
    // The tiles page, the cards, and the idle closing.
    // ---------------------------------------------------------------------

    private void ShowTiles(PinPrincipal principal)
    {
        _principal = principal;
        PinPage.Visibility = Visibility.Collapsed;
        TilesPage.Visibility = Visibility.Visible;
        WhoText.Text = $"Signed in as {principal.Name}. Closes after "
            + $"{(int)StaffIdleRules.CloseAfter.TotalSeconds} seconds untouched and when the bay locks.";
        NoteActivity();
        Refresh();
    }

    /// <summary>
    /// Re-derives every tile, the foot buttons and the open card.
    /// </summary>
    private void Refresh()
    {
        if (_principal is not { } principal) return;
        var facts = _facts();

        BayNameText.Text = facts.BayName ?? "";
        BayPill.Visibility = string.IsNullOrWhiteSpace(facts.BayName)
            ? Visibility.Collapsed : Visibility.Visible;

        // A tile whose reader throws is skipped, so the others still render.
        var providers = _providers.InOrder;
        for (var i = 0; i < providers.Count; i++)
        {
            StaffTile tile;
            try
            {
                tile = providers[i].Read();
            }
            catch (Exception ex)
            {
                App.LogError("StaffControls", $"tile {i} could not be read: {ex.Message}");
                continue;
            }
            var allowed = tile.Gate is not { } gate || StaffActionRules.Allowed(gate, principal);
            _tiles[i].Render(tile, allowed,
                tile.Gate is { } g ? StaffActionRules.WhyNot(g) : null);
        }

        ConsoleButton.IsEnabled = StaffActionRules.Allowed(StaffAction.OpenConsole, principal);

        var canUpdate = StaffActionRules.Allowed(StaffAction.InstallUpdate, principal);
        UpdateButton.Content = facts.UpdateCaption
            ?? facts.UpdateVersion switch
            {
                null => "Up to date",
                "" => "Download and install",
                var version => $"Download and install {version}"
            };
        UpdateButton.IsEnabled = canUpdate && facts.UpdateVersion is not null && facts.UpdateEnabled;
        ExitButton.IsEnabled = StaffActionRules.Allowed(StaffAction.Exit, principal);

        // One line under the tiles, taking up no room while there is nothing to say.
        var whyNot = StaffActionRules.FootWhyNot(principal);
        FootWhyText.Text = whyNot ?? "";
        FootWhyText.Visibility = whyNot is not null
            ? Visibility.Visible : Visibility.Collapsed;

        _cardRefresh?.Invoke();
        RenderIdle();
        FitPage();
    }

    /// <summary>
    /// A tile's button: the actions that need a decision open their card, everything else
    /// runs at once. A gated action the staffer is not allowed does nothing.
    /// </summary>
    private void Press(StaffTileButton spec)
    {
        if (_principal is not { } principal) return;
        switch (spec.Action)
        {
            case StaffAction.LockBay:
                if (StaffActionRules.Allowed(spec.Action, principal)) OpenLockBayCard();
                break;
            case StaffAction.UnlockBay:
                if (StaffActionRules.Allowed(spec.Action, principal)) OpenUnlockBayCard();
                break;
            case StaffAction.ProjectorMore:
                if (StaffActionRules.Allowed(spec.Action, principal)) OpenProjectorCard();
                break;
            case StaffAction.ProjectorOnAsk:
            case StaffAction.ProjectorOffAsk:
                if (StaffActionRules.Allowed(spec.Action, principal))
                    OpenProjectorWindowCard(on: spec.Action == StaffAction.ProjectorOnAsk);
                break;
            case StaffAction.StandDownOpen:
                if (StaffActionRules.Allowed(spec.Action, principal)) OpenStandDownCard();
                break;
            case StaffAction.DesktopOpen:
                if (StaffActionRules.Allowed(spec.Action, principal)) OpenDesktopWindowCard();
                break;
            case StaffAction.ModeAsk:
                if (StaffActionRules.Allowed(spec.Action, principal)) OpenModeCard();
                break;
            case StaffAction.AppRestartAsk:
                if (StaffActionRules.Allowed(spec.Action, principal) && spec.Argument is { } app)
                    OpenRestartCard(app);
                break;
            default:
                Run(spec.Action, spec.Argument);
                break;
        }
    }

    /// <summary>Runs an action as the signed-in staffer and re-reads the page afterwards.</summary>
    private void Run(StaffAction action, object? argument = null)
    {
        _actions.Run(action, _principal, argument);
        if (!_closing && IsLoaded) Refresh();
    }

    private void FitPage()
    {
        var onTiles = TilesPage.Visibility == Visibility.Visible;
        UIElement page = onTiles ? TilesPage : PinPage;
        page.Measure(new System.Windows.Size(Design.Width, double.PositiveInfinity));
        var height = page.DesiredSize.Height + (onTiles ? 0 : PinPagePad * 2);
        // Once the tiles have been fitted the page never shrinks, so the window does not
        // jump as the tiles' text changes.
        if (onTiles && _fittedTiles) height = Math.Max(height, _pageHeight);
        _fittedTiles = onTiles;
        _pageHeight = Math.Ceiling(height);
        if (CardFrame.Visibility != Visibility.Visible) FitWindowTo(_pageHeight);
    }

    /// <summary>
    /// The one sizing, shared by the page and the cards: sets the design height, makes the
    /// window two pixels taller than it, and centres the window on the work area again.
    /// A height within half a pixel of the current one changes nothing.
    /// </summary>
    private void FitWindowTo(double designHeight)
    {
        designHeight = Math.Ceiling(designHeight);
        if (Math.Abs(Design.Height - designHeight) < 0.5) return;

        Design.Height = designHeight;
        ClearValue(MaxHeightProperty);
        Height = designHeight + 2;
        if (!IsLoaded) return;

        UpdateLayout();
        ScreenPlacement.CenterOnWorkArea(this, _screen.WorkingArea, 0, null, "StaffControls");
    }

    private void OpenCard(string title, string subtitle, UIElement content,
        string primaryLabel, string summary, Action? accept, string cancelLabel = "Cancel",
        double maxWidth = 760)
    {
        // A wide card gives up the reserved error line, takes its own padding and keeps at
        // least its full width.
        var wide = maxWidth > 800;
        CardFrame.ReserveErrorLine = !wide;
        CardFrame.CardPadding = wide
            ? BaySpace.Of(BayStep.WidePad, BayStep.Section, BayStep.WidePad, BayStep.Section)
            : BaySpace.Of(BayStep.WidePad, BayStep.WidePad, BayStep.WidePad, BayStep.WidePad);
        CardFrame.SummaryMaxWidth = wide ? 1200 : 720;
        CardFrame.CardMinWidth = wide ? maxWidth : 360;
        CardFrame.Items.Clear();
        CardFrame.Items.Add(content);
        CardFrame.Title = title;
        CardFrame.Subtitle = subtitle;
        CardFrame.Error = "";
        CardFrame.PrimaryLabel = primaryLabel;
        CardFrame.PrimaryEnabled = true;
        CardFrame.Summary = summary;
        CardFrame.CancelLabel = cancelLabel;
        CardFrame.CardMaxWidth = maxWidth;
        _cardAccept = accept;
        CardFrame.Visibility = Visibility.Visible;
        FitCards();
    }

    /// <summary>
    /// The shortest window that holds the page and whichever card is open. Either may be
    /// the taller, so both are measured and the greater of them plus a breath is taken.
    /// </summary>
    private void FitCards()
    {
        var viewport = _pageHeight;
        foreach (var frame in new[] { CardFrame, PerAppFrame })
            if (frame.Visibility == Visibility.Visible)
            {
                frame.Measure(new System.Windows.Size(Design.Width, double.PositiveInfinity));
                viewport = Math.Max(viewport, frame.DesiredSize.Height + CardSlack);
            }
        FitWindowTo(viewport);
    }

    private void CloseCard()
    {
        CloseEntry();
        if (PerAppFrame.Visibility == Visibility.Visible) ClosePerApp();
        CardFrame.Visibility = Visibility.Collapsed;
        CardFrame.Items.Clear();
        FitWindowTo(_pageHeight);
        _cardAccept = null;
        _cardRefresh = null;
    }

    /// <summary>
    /// The projector card: the inputs to switch between, and the power buttons. On and off
    /// while the projector does not follow the bay; back to automatic while it follows the
    /// bay but is held; restart for a model that supports it.
    /// </summary>
    private void OpenProjectorCard()
    {
        var facts = _facts();
        var panel = new StackPanel { MinWidth = 440 };

        var inputs = new ChipGroup { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Balanced = true };
        if (facts.ProjectorInputs.Count > 0)
        {
            panel.Children.Add(SectionLabel("INPUT"));
            inputs.SetItems(from i in facts.ProjectorInputs select (i.Item2, i.Item1));
            inputs.Render(null, false);
            inputs.Chosen += action => Run(StaffAction.ProjectorInput, action);
            panel.Children.Add(inputs);
        }

        panel.Children.Add(SectionLabel("POWER", facts.ProjectorInputs.Count > 0 ? BayStep.Section : BayStep.None));
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        var buttons = facts.ProjectorFollows
            ? new List<System.Windows.Controls.Button>()
            : [CardButton("Turn on", () => Run(StaffAction.ProjectorOn)),
                CardButton("Turn off", () => Run(StaffAction.ProjectorOff))];

        if (facts.ProjectorFollows && facts.ProjectorHeld)
            buttons.Add(CardButton(ProjectorWindowCardRules.BackToAutomaticLabel(
                    facts.LockOffer?.BookingOnBay ?? false, facts.LockOffer?.Owner ?? WindowOwner.Bookings),
                () => { CloseCard(); Run(StaffAction.ProjectorAutomatic); }));
        if (facts.ProjectorSupportsRestart)
            buttons.Add(CardButton("Restart", () => Run(StaffAction.ProjectorRestart)));
        foreach (var button in buttons) row.Children.Add(button);
        panel.Children.Add(row);

        OpenCard("Projector", "", panel, "", "", null, "Close");

        // The tile is read again on every refresh for its state, so the card shows what is
        // true while it is open, and its controls are usable only while the tile allows it.
        _cardRefresh = () =>
        {
            var tile = _providers.Projector.Read();
            CardFrame.Subtitle = tile.State;
            var usable = tile.Buttons.Any(b => b.Action == StaffAction.ProjectorMore && b.Enabled);
            foreach (var button in buttons)
                button.IsEnabled = usable;
            foreach (var input in facts.ProjectorInputs)
                inputs.SetEnabled(input.Item1, usable);
            CardFrame.Error = usable ? "" : tile.Window;
        };
        _cardRefresh();
    }

    /// <summary>Whether the little keypad entry is the thing the card has open.</summary>
    private bool EntryOpen => EntryFrame.Visibility == Visibility.Visible;

    /// <summary>
    /// Opens the little minutes or time entry over the card. A bad value says why under
    /// the entry, which stays open for another try.
    /// </summary>
    private void OpenEntry(string title, bool endTime, Func<string, string?> validate, Action<string> accept)
    {
        _entry = "";
        _entryEndTime = endTime;
        _entryValidate = validate;
        _entryAccept = accept;
        EntryFrame.Title = title;
        EntryFrame.Error = "";
        EntryPad.Render(_entry, endTime, 1440);
        EntryFrame.Visibility = Visibility.Visible;
    }

    private void CloseEntry()
    {
        EntryFrame.Visibility = Visibility.Collapsed;
        _entryValidate = null;
        _entryAccept = null;
    }

    private void EntryDigit(char digit)
    {
        if (!EntryOpen || _entry.Length >= 4) return;
        _entry += digit;
        EntryFrame.Error = "";
        EntryPad.Render(_entry, _entryEndTime, 1440);
    }

    private void EntryBackspace()
    {
        if (!EntryOpen || _entry.Length == 0) return;
        _entry = _entry[..^1];
        EntryFrame.Error = "";
        EntryPad.Render(_entry, _entryEndTime, 1440);
    }

    /// <summary>
    /// Accepts what the entry has: the value goes to the card that asked, or, if the value
    /// is no use, says why under itself and stays open for another try.
    /// </summary>
    private void EntryDone()
    {
        if (!EntryOpen || _entryAccept is not { } accept) return;
        if (_entryValidate?.Invoke(_entry) is { } why)
        {
            EntryFrame.Error = why;
            return;
        }

        var typed = _entry;
        CloseEntry();
        accept(typed);
    }

    private void OpenPerApp(AppMode current, Action<AppMode> accept, StaffModeOffer offer, PerAppHolder holder)
    {
        var block = new PerAppCard(current, offer, holder);
        _perApp = block;
        _perAppAccept = accept;
        PerAppFrame.Items.Clear();
        PerAppFrame.Items.Add(block);
        PerAppFrame.Summary = block.Summary;
        // The summary line may change the card's height, so the window is fitted again
        // once the new line has been laid out.
        block.Changed += () =>
        {
            PerAppFrame.Summary = block.Summary;
            _ = Dispatcher.BeginInvoke(new Action(FitCards), DispatcherPriority.Loaded);
        };
        PerAppFrame.Visibility = Visibility.Visible;
        FitCards();
    }

    private void ClosePerApp()
    {
        PerAppFrame.Visibility = Visibility.Collapsed;
        PerAppFrame.Items.Clear();
        _perApp = null;
        _perAppAccept = null;
        FitCards();
    }

    /// <summary>
    /// Hands the per-app card's mode to the card that asked for it, and closes it.
    /// </summary>
    private void PerAppDone()
    {
        var mode = _perApp?.Mode;
        var accept = _perAppAccept;
        ClosePerApp();
        if (mode is not null && accept is not null) accept(mode);
        _ = Dispatcher.BeginInvoke(new Action(FitCards), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Puts the open card's per-app block into the state a review asked for, by tapping the
    /// mode chip the way a staffer would, or opening the per-app card on its own.
    /// </summary>
    public void ShowPerApp(AppMode current, Func<PerAppValues, PerAppValues>? change = null)
    {
        var chip = CardFrame.Items.OfType<UIElement>().SelectMany(Blocks).OfType<ModeChoice>().FirstOrDefault();
        chip?.TapForPreview("per_app");
        if (_perApp is null)
        {
            var offer = _facts().UnlockOffer?.Modes;
            if (offer is not null)
                OpenPerApp(current, _ => { }, offer, PerAppHolder.StaffUse);
        }
        if (change is not null) _perApp?.SetForPreview(change);
    }

    /// <summary>Commits the per-app card as the real click would.</summary>
    public void PerAppDoneForPreview() => PerAppDone();

    private static IEnumerable<DependencyObject> Blocks(DependencyObject root)
    {
        yield return root;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            foreach (var nested in Blocks(child)) yield return nested;
    }

    /// <summary>Taps a chip of the open card's mode choice, for a review.</summary>
    public void TapModeChipForPreview(string token)
        => CardFrame.Items.OfType<ModeChoice>().FirstOrDefault()?.TapForPreview(token);

    /// <summary>Opens the keypad entry with a value already typed, for a review.</summary>
    public void ShowEntry(string title, bool endTime, string entry)
    {
        OpenEntry(title, endTime, _ => null, _ => { });
        foreach (var digit in entry) EntryDigit(digit);
    }

    /// <summary>
    /// The lock card. Its choices live in <see cref="LockChoiceCard"/>, read from the bay's
    /// lock offer. Ending a booking now is run as ending the booking; every other choice
    /// locks the bay.
    /// </summary>
    private void OpenLockBayCard(LockRow? preselect = null)
    {
        var offer = _facts().LockOffer ?? new LockBayOffer(false, "", false, false, false, false, false, null, null, WindowOwner.Bookings, null, false);
        var goals = new LockChoiceCard(offer, OpenEntry, OpenPerApp);
        // A review can open the card with its choice already made; a live page always
        // opens on the default.
        if (preselect is { } goal) goals.Choose(goal);
        goals.Changed += () =>
        {
            CardFrame.Summary = goals.Summary;
            CardFrame.PrimaryLabel = goals.PrimaryLabel;
        };
        OpenCard("Lock bay",
            _providers.Bay.Read().State,
            goals, goals.PrimaryLabel, goals.Summary,
            () =>
            {
                // Read before the card closes.
                var closing = goals.Closing;
                var endsBooking = goals.Goal == LockRow.EndNow
                    && goals.Holder == BayHolder.Booking;
                CloseCard();
                if (closing is not null) Run(StaffAction.LockBay, closing);
                else if (endsBooking) Run(StaffAction.EndBooking);
                else Run(StaffAction.LockBay);
            },
            cancelLabel: "Cancel",
            maxWidth: 1620);
    }

    /// <summary>
    /// The unlock card: how the bay is unlocked and what happens once it is open, with its
    /// choices in <see cref="UnlockChoiceCard"/>.
    /// </summary>
    private void OpenUnlockBayCard(bool staffUsePreview = false)
    {
        var offered = _facts().UnlockOffer ?? new StaffUnlockOptionsRules.Offer(false, false, false, false, null, null, false);
        var choices = new UnlockChoiceCard(offered, OpenEntry, OpenPerApp);

        choices.Changed += () =>
        {
            CardFrame.Summary = choices.Summary;
            CardFrame.PrimaryLabel = choices.PrimaryLabel;
        };
        if (staffUsePreview) choices.PreviewStaffUse();
        OpenCard("Unlock bay",
            _providers.Bay.Read().State,
            choices, choices.PrimaryLabel, choices.Summary,
            () =>
            {
                var chosen = choices.Choice;
                CloseCard();
                Run(StaffAction.UnlockBay, chosen);
            },
            cancelLabel: "Cancel",
            maxWidth: 1620);
    }

    /// <summary>
    /// Turning the bay's projector on or off for a while, with the choices in
    /// <see cref="ProjectorWindowCard"/>.
    /// </summary>
    private void OpenProjectorWindowCard(bool on)
    {
        var card = new ProjectorWindowCard(on, _facts().LockOffer, OpenEntry);
        card.Changed += () => CardFrame.Summary = card.Summary;
        OpenCard(ProjectorWindowCardRules.Title(on),
            _providers.Projector.Read().State,
            card, card.PrimaryLabel, card.Summary,
            () =>
            {
                var chosen = card.Choice;
                CloseCard();
                Run(StaffAction.ProjectorWindowApply, chosen);
            },
            cancelLabel: "Cancel",
            maxWidth: 1040);
    }

    /// <summary>
    /// The mode card: which apps the bay runs, starting from the mode in force. A choice
    /// that is the mode in force offers nothing to apply.
    /// </summary>
    private void OpenModeCard()
    {
        var facts = _facts();
        if (facts.LockOffer?.Modes is not { } modes) return;

        var bay = facts.LockOffer;
        var decision = new StaffModeChoice(modes.InForce ?? modes.Default, false);
        var block = new ModeChoice(modes, false, decision, OpenPerApp) { Holder = PerAppHolder.Change };
        block.Render(
            AppModeRules.AppsNow(bay.Gspro ? bay.GsproRunning : null, bay.Jallelia ? bay.JalleliaRunning : null));

        bool IsChange(AppMode chosen)
            => !chosen.SameApps(modes.InForce) || !Equals(chosen.Windows, modes.InForce?.Windows);

        string PrimaryLabel()
        {
            var mode = block.Choice.Mode;
            if (mode is null || !IsChange(mode)) return "";
            return "Switch to " + (mode.Windows is not null ? AppModeRules.DescribeApps(mode) : AppModeRules.NameOf(mode));
        }

        string Summary()
        {
            var mode = block.Choice.Mode;
            if (mode is null || !IsChange(mode)) return "This is the mode in force.";
            return PerAppRules.WithWhere(
                AppModeRules.StaffSwitchLine(modes.InForce, mode,
                    modes.GsproRestarts?.Invoke(mode) ?? false, modes.JalleliaRestarts?.Invoke(mode) ?? false),
                mode, modes.PerApp);
        }

        block.Changed += () =>
        {
            CardFrame.PrimaryLabel = PrimaryLabel();
            CardFrame.Summary = Summary();
        };

        OpenCard("Change mode", modes.InForce is { } current ? AppModeRules.NameOf(current) : "",
            block, PrimaryLabel(), Summary(),
            () =>
            {
                var mode = block.Choice.Mode;
                CloseCard();
                if (mode is not null) Run(StaffAction.ModeApply, mode);
            },
            cancelLabel: "Cancel");
    }

    /// <summary>
    /// Opens the restart card for one app: one line saying what would run if asked, and a
    /// restart button that is off while there is nothing to restart.
    /// </summary>
    private void OpenRestartCard(string app)
    {
        var restart = _facts().Restart;
        if (restart is null) return;

        var choice = new RestartChoice(restart, app == "gspro"
            ? AppRestartScope.Gspro : AppRestartScope.Jallelia);

        void ShowOffer()
        {
            var offer = choice.Offer;
            CardFrame.Summary = offer.Says;
            CardFrame.PrimaryEnabled = !offer.Plan.IsEmpty;
        }

        choice.Changed += ShowOffer;

        OpenCard(AppRestartRules.StaffTitle(app), "", choice, "Restart",
            choice.Offer.Says,
            () => { var scope = choice.Scope; CloseCard(); Run(StaffAction.AppRestartApply, scope); },
            cancelLabel: "Cancel");
        ShowOffer();
    }

    /// <summary>
    /// Stands WelmeTor's features down on this bay for a while, or brings them back, with
    /// the choices in <see cref="StandDownCard"/>.
    /// </summary>
    private void OpenStandDownCard()
    {
        var facts = _facts();
        var card = new StandDownCard(facts.StandDownOffer, facts.StandDown);

        void StandDownChanged()
        {
            CardFrame.PrimaryEnabled = card.StandsAnythingDown;
            CardFrame.Summary = card.Summary;
        }

        void ApplyStandDown()
        {
            var choice = new StaffStandDownChoice(card.ChosenScope, card.ChosenEndUtc, card.ChosenPurpose);
            CloseCard();
            Run(StaffAction.StandDownApply, choice);
        }

        card.Changed += StandDownChanged;

        var title = facts.StandDown is null ? "Stand WelmeTor down" : "WelmeTor is stood down";
        var nowSubtitle = facts.StandDown is { } state
            ? StandDownPageRules.Summary(state, DisplayClock.ServerNowUtc, DisplayClock.LocalOffset)
            : "Turn WelmeTor features off on this bay for a while, without changing its settings.";

        OpenCard(title, nowSubtitle, card, card.PrimaryLabel, card.Summary, ApplyStandDown, cancelLabel: "Cancel",
            maxWidth: 1400);
        StandDownChanged();
    }

    /// <summary>
    /// Opens the Windows desktop for maintenance until a time the staffer gives, with the
    /// choice in <see cref="DesktopWindowCard"/>.
    /// </summary>
    private void OpenDesktopWindowCard()
    {
        var card = new DesktopWindowCard(OpenEntry);

        void DesktopChanged()
        {
            CardFrame.PrimaryEnabled = card.EndUtc.HasValue;
            CardFrame.PrimaryLabel = card.PrimaryLabel;
            CardFrame.Summary = card.Summary;
        }

        void ApplyDesktop()
        {
            if (card.EndUtc is not { } endUtc) return;
            CloseCard();
            Run(StaffAction.DesktopApply, endUtc);
        }

        card.Changed += DesktopChanged;
        OpenCard("Open the Windows desktop",
            "For maintenance. It closes again by itself; no booking, lock or unlock changes it.",
            card, card.PrimaryLabel, card.Summary, ApplyDesktop, cancelLabel: "Cancel");
        DesktopChanged();
    }

    /// <summary>
    /// A confirmation card for the actions that stop something: installing the update and
    /// exiting. Tapping the tile only asks, so a stray touch cannot close a booking.
    /// </summary>
    private void OpenConfirmCard(string title, string body, string primaryLabel, StaffAction action)
    {
        var content = new TextBlock { Text = body, MaxWidth = 460 };
        content.SetResourceReference(StyleProperty, "TouchSummary");
        content.SetResourceReference(TextBlock.FontSizeProperty, "BayBodyFontSize");
        OpenCard(title, "", content, primaryLabel, "",
            () => { CloseCard(); Run(action); });
    }

    /// <summary>
    /// Opens a card by its name directly, for a review: the same card the tile
    /// opens, without a tap on the tile.
    /// </summary>
    public void ShowCard(string card)
    {
        if (_principal is null) return;
        switch (card)
        {
            case "projector": OpenProjectorCard(); break;
            case "lock_bay": OpenLockBayCard(); break;
            case "lock_bay_end": OpenLockBayCard(LockRow.EndNow); break;
            case "lock_bay_close": OpenLockBayCard(LockRow.SetTime); break;
            case "unlock_bay": OpenUnlockBayCard(); break;
            case "unlock_bay_staff_use": OpenUnlockBayCard(staffUsePreview: true); break;
            case "mode": OpenModeCard(); break;
            case "restart_gspro": OpenRestartCard("gspro"); break;
            case "restart_jallelia": OpenRestartCard("jallelia"); break;
            case "projector_on": OpenProjectorWindowCard(on: true); break;
            case "projector_off": OpenProjectorWindowCard(on: false); break;
            case "stand_down": OpenStandDownCard(); break;
            case "desktop": OpenDesktopWindowCard(); break;
            case "update": UpdateButton_Click(this, new RoutedEventArgs()); break;
            case "exit": ExitButton_Click(this, new RoutedEventArgs()); break;
        }
    }

    /// <summary>
    /// Puts the window into its idle-warning state at a chosen time, for the design
    /// review, without waiting a minute.
    /// </summary>
    public void ShowIdleAt(int secondsLeft)
    {
        _tick.Stop();
        StopWatching();
        _lastActivityUtc = DateTime.UtcNow
            - (StaffIdleRules.CloseAfter - TimeSpan.FromSeconds(secondsLeft));
        var warning = secondsLeft <= StaffIdleRules.CountdownFor.TotalSeconds;
        IdleText.Text = $"Closes in {secondsLeft / 60}:{secondsLeft % 60:00}";
        IdleText.SetResourceReference(TextBlock.ForegroundProperty,
            warning ? "StatusWarnFg" : "TouchSubFg");
        StayButton.Visibility = warning ? Visibility.Visible : Visibility.Collapsed;
    }

    private static TextBlock SectionLabel(string text, BayStep top = BayStep.None)
    {
        var label = new TextBlock { Text = text };
        label.SetResourceReference(StyleProperty, "TouchSectionLabel");
        label.Margin = BaySpace.Of(BayStep.None, top, BayStep.None, BayStep.Close);
        return label;
    }

    private static System.Windows.Controls.Button CardButton(string label, Action onTap)
    {
        var button = new System.Windows.Controls.Button { Content = label };
        button.SetResourceReference(StyleProperty, "TouchTileButton");
        button.Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.Close, BayStep.Close);
        button.Click += (_, _) => onTap();
        return button;
    }

    private void ConsoleButton_Click(object sender, RoutedEventArgs e)
    {
        // The console is for the technician at the computer, so the page closes once it
        // has opened.
        if (_actions.Run(StaffAction.OpenConsole, _principal))
            CloseByPerson("the console was opened");
    }

    private void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        var caption = UpdateButton.Content as string ?? "Download and install";
        var updating = caption.StartsWith("Install update", StringComparison.Ordinal);
        OpenConfirmCard(
            updating ? "Install the update?" : "Download and install the update?",
            updating
                ? "WelmeTor closes, installs the update and starts again. Recording stops while it does, and a clip being made now is lost."
                : "WelmeTor downloads the update while the bay carries on. Then it closes, installs the update and starts again. "
                    + "Recording stops while it does, and a clip being made then is lost.",
            caption, StaffAction.InstallUpdate);
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
        => OpenConfirmCard("Exit WelmeTor?",
            "Recording, uploads, the guest overlay and the bay lock all stop until WelmeTor is started again.",
            "Exit WelmeTor", StaffAction.Exit);

    private void DoneButton_Click(object sender, RoutedEventArgs e)
        => CloseByPerson("Done");

    private void StayButton_Click(object sender, RoutedEventArgs e)
        => NoteActivity();

    // ---------------------------------------------------------------------
    // Idle closing, and reacting to another window landing on top of this one.
    // ---------------------------------------------------------------------

    private void NoteActivity()
    {
        _lastActivityUtc = DateTime.UtcNow;
        if (IsInitialized && _principal is not null) RenderIdle();
    }

    private void RenderIdle()
    {
        var left = StaffIdleRules.Left(_lastActivityUtc, _awaySinceUtc, DateTime.UtcNow);
        var warning = StaffIdleRules.Warns(left);
        IdleText.Text = StaffIdleRules.Text(left);
        IdleText.SetResourceReference(TextBlock.ForegroundProperty,
            warning ? "StatusWarnFg" : "TouchSubFg");
        // Offered only while the countdown warns, so a staffer already reading a tile is not
        // left with a button that just resets what they are doing.
        StayButton.Visibility = warning ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Whether the window closed because another program's window covered it.</summary>
    public bool ClosedBecauseCovered { get; private set; }

    private void StartWatching()
    {
        _orderWatch = new WindowOrderWatch(() => LookForCover("a z-order event"));
        _coverWait.Tick += CoverWait_Tick;
        SystemEvents.SessionSwitch += OnSessionSwitch;
    }

    private void StopWatching()
    {
        _orderWatch?.Dispose();
        _orderWatch = null;
        _coverWait.Stop();
        SystemEvents.SessionSwitch -= OnSessionSwitch;
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        var reason = e.Reason.ToString();
        if (!StaffSessionRules.Closes(reason)) return;
        Dispatcher.BeginInvoke(new Action(() => CloseNow($"the Windows session changed ({reason})")));
    }

    /// <summary>
    /// One look at whether the window is covered by another program's window, which may
    /// try once to come back to the front or close the window. True once the window is
    /// closing.
    /// </summary>
    private bool LookForCover(string noticedBy)
    {
        if (_closing) return true;
        var reading = WindowCoverProbe.Read(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        var covered = reading is not null
            && StaffCoverRules.IsCovered(reading.Points.Count, reading.Own);
        var now = DateTime.UtcNow;
        var before = _cover;
        (_cover, var action) = StaffCoverRules.Next(_cover, covered, now);
        if (reading is not null)
        {
            if (covered && before.CoveredSinceUtc is null)
            {
                // Logged once, when the covering starts. 'Above it' names the windows the
                // sample found in front.
                App.Log("StaffControls", $"Covered by another program's window ({reading.Points.Count - reading.Own} of {reading.Points.Count} points, "
                    + $"noticed by {noticedBy}). Above it: {StaffCoverRules.Describe(reading.Points, reading.Above)}");
            }

            // The z-order alone may look covered while taps still reach the window; that is
            // logged once per distinct description rather than on every look.
            if (!covered && StaffCoverRules.LooksCovered(reading.Points, reading.Above))
            {
                var opinion = StaffCoverRules.Describe(reading.Points, reading.Above);
                if (opinion != _lastOrderOpinion)
                {
                    _lastOrderOpinion = opinion;
                    App.Log("StaffControls", "The z-order alone says covered, but a tap still reaches the window, "
                        + $"so it stays open. Above it: {opinion}");
                }
            }
        }
        if (!covered && before.CoveredSinceUtc is not null)
        {
            App.Log("StaffControls", "Back in front after being covered");
        }
        switch (action)
        {
            case StaffCoverAction.Recover:
                App.Log("StaffControls", "One attempt to come back to the front");
                OverlayTopmostGuard.ReassertNow();
                break;
            case StaffCoverAction.Close:
                ClosedBecauseCovered = true;
                CloseNow($"covered by another program's window for "
                    + $"{(int)StaffCoverRules.CloseAfter.TotalSeconds} s and not brought back to the front");
                return true;
        }

        // While covered, look again just after the close would fall due.
        _coverWait.Stop();
        if (_cover.CoveredSinceUtc is { } coveredSince)
        {
            var left = coveredSince + StaffCoverRules.CloseAfter - now;
            _coverWait.Interval = left > TimeSpan.Zero
                ? left + TimeSpan.FromMilliseconds(30)
                : TimeSpan.FromMilliseconds(30);
            _coverWait.Start();
        }
        return false;
    }

    /// <summary>
    /// Whether another program has had the keyboard for too long, which closes the window.
    /// True once the window is closing.
    /// </summary>
    private bool LookForAway()
    {
        var now = DateTime.UtcNow;
        var before = _awaySinceUtc;
        _awaySinceUtc = StaffAwayRules.Next(_awaySinceUtc, WindowCoverProbe.ForegroundIsOurs(), now);
        if (before is null && _awaySinceUtc is not null)
            App.Log("StaffControls", $"Another program has the keyboard; closes in {(int)StaffAwayRules.CloseAfter.TotalSeconds} s unless the window is tapped");
        else if (before is not null && _awaySinceUtc is null)
            App.Log("StaffControls", "The keyboard is back with the window");

        if (!StaffAwayRules.Closes(_awaySinceUtc, now)) return false;
        CloseNow($"another program had the keyboard for {(int)StaffAwayRules.CloseAfter.TotalSeconds} s");
        return true;
    }

    private void OnTick()
    {
        if (_closing) return;
        if (LookForCover("the once-a-second look")) return;
        if (LookForAway()) return;

        if (StaffIdleRules.Closes(_lastActivityUtc, DateTime.UtcNow))
        {
            CloseNow($"untouched for {(int)StaffIdleRules.CloseAfter.TotalSeconds} s");
            return;
        }
        if (_principal is not null) Refresh();
    }

    private void CoverWait_Tick(object? sender, EventArgs e)
    {
        _coverWait.Stop();
        LookForCover("the two-second wait");
    }

    // ---------------------------------------------------------------------
    // Physical-keyboard fallback. Digit and Backspace map to the same handlers the on-screen
    // pads use.
    // ---------------------------------------------------------------------

    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        NoteActivity();
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            e.Handled = true;
            if (EntryOpen)
            {
                CloseEntry();
                return;
            }
            if (CardFrame.Visibility == Visibility.Visible)
            {
                CloseCard();
                return;
            }
            CloseByPerson("Escape");
            return;
        }

        // The open entry takes every key for itself, so a minute count or a time can be
        // typed on the keyboard the way the keypad does.
        if (EntryOpen)
        {
            if (DigitFromKey(e.Key) is { } entryDigit) EntryDigit(entryDigit);
            else if (e.Key == System.Windows.Input.Key.Back) EntryBackspace();
            else if (e.Key == System.Windows.Input.Key.Enter) EntryDone();

            e.Handled = true;
            return;
        }

        if (_principal is not null)
        {
            // Signed in, the only key taken is Enter, as the open card's primary action.
            if (e.Key == System.Windows.Input.Key.Enter
                && CardFrame.Visibility == Visibility.Visible && CardFrame.PrimaryEnabled
                && _cardAccept is not null)
            {
                e.Handled = true;
                _cardAccept();
            }
            return;
        }

        // A digit typed as part of a Ctrl or Alt shortcut never lands in the PIN.
        if ((System.Windows.Input.Keyboard.Modifiers
             & (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt)) != 0)
        {
            return;
        }

        if (DigitFromKey(e.Key) is { } digit)
        {
            AppendDigit(digit);
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Back)
        {
            RemoveDigit();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Enter)
        {
            SubmitPin();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Maps the main-keyboard and numpad digit keys to their character,
    /// or null when it is not a digit key.
    /// </summary>
    private static char? DigitFromKey(System.Windows.Input.Key key)
        => key switch
        {
            >= System.Windows.Input.Key.D0 and <= System.Windows.Input.Key.D9 => (char)('0' + (key - System.Windows.Input.Key.D0)),
            >= System.Windows.Input.Key.NumPad0 and <= System.Windows.Input.Key.NumPad9 => (char)('0' + (key - System.Windows.Input.Key.NumPad0)),
            _ => null
        };
}
