namespace WelmeTor.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelmeTor.Models;
using WelmeTor.Services;

/// <summary>The unlock card. It is laid out at design width and scaled down as one
/// piece. The answer rows sit down the left. The projector, the app mode choice and
/// the optional purpose sit in a side column beside them.</summary>
public sealed class UnlockChoiceCard : Grid
{
    /// <summary>No purpose this time: the unlock goes unexplained.</summary>
    private const string NoPurpose = "";

    /// <summary>The card is laid out at this width and scaled down as one.</summary>
    private const double DesignWidth = 1560;

    /// <summary>What the host offers for this unlock.</summary>
    private readonly StaffUnlockOptionsRules.Offer _offer;

    /// <summary>The projector's answer if the bay has one, and so a row to give it.</summary>
    private readonly OutcomeRow? _projector;

    /// <summary>The app mode choice, when the bay offers one.</summary>
    private readonly ModeChoice? _mode;

    private UnlockRow _row;

    private bool _atItsTime;

    private bool _yields = true;

    private bool _projectorOn = true;

    /// <summary>The chosen purpose, or null for none.</summary>
    private string? _purpose;

    /// <summary>Fires when the choice changes, for anything showing it in full.</summary>
    public event Action? Changed;

    /// <summary>The answer rows, with the side column beside them.</summary>
    private readonly UnlockChoiceRows _rows = new();

    /// <summary>What the unlock is for, optional.</summary>
    private readonly ChipGroup _purposes = new() { Balanced = true, MaxWidth = 440 };

    /// <summary>The projector row and the app mode choice, under one another.</summary>
    private readonly StackPanel _things = new();

    /// <summary>The length picked for waiting on a booking.</summary>
    private SetTimePick _wait = SetTimePick.Preset(60);

    /// <summary>The length picked for a set-time unlock.</summary>
    private SetTimePick _pick = SetTimePick.Preset(60);
    private readonly StackPanel _purposeBlock = new() { Margin = BaySpace.Of(BayStep.None, BayStep.Gap, BayStep.None, BayStep.None) };
    private readonly TextBlock _bookingDecides = new() { Text = "A booking gets these. To change one for a while, use its tile in Staff controls.", TextWrapping = TextWrapping.Wrap };

    public UnlockChoiceCard(
        StaffUnlockOptionsRules.Offer offer,
        AskTypedLength askTyped,
        AskPerApp askPerApp)
    {
        _offer = offer;
        _row = offer.ForBooking ? UnlockRow.ThisBooking : UnlockRow.SetTime;
        _atItsTime = offer.ForBooking;

        _rows.RowTapped += row =>
        {
            if (row == UnlockRow.ThisBooking && !offer.ForBooking) return;
            _row = row;
            Touched();
        };
        _rows.NextFormChosen += atItsTime =>
        {
            _atItsTime = atItsTime || offer.ForBooking;
            _row = UnlockRow.NextBooking;
            Touched();
        };
        _rows.YieldChosen += yields =>
        {
            _yields = yields;
            _row = UnlockRow.SetTime;
            Touched();
        };
        _rows.WaitChosen += token => Pick(token, UnlockRow.NextBooking,
            askTyped, pick => _wait = pick,
            endTime => endTime ? "Wait for a booking until what time?" : "Wait for a booking for at most how many minutes?");
        _rows.LengthChosen += token => Pick(token, UnlockRow.SetTime,
            askTyped, pick => _pick = pick,
            endTime => endTime ? "Unlock until what time?" : "Unlock for how many minutes?");

        // The rows in the side column share their column widths.
        Grid.SetIsSharedSizeScope(_things, true);
        _things.Children.Add(Label("PROJECTOR AND APPS"));
        if (offer.ShowProjector)
            _things.Children.Add(_projector = Row("Projector", first => { _projectorOn = first; }));
        if (offer.Modes is { } modes && (offer.ShowSimulator || offer.ShowLaunchMonitor))
        {
            _mode = new ModeChoice(
                modes, true,
                new StaffModeChoice(modes.Default, false),
                askPerApp)
            { Margin = BaySpace.Of(BayStep.None, BayStep.Close, BayStep.None, BayStep.None) };
            _mode.Changed += Touched;
            _things.Children.Add(_mode);
        }
        else if (offer.AppsNotChosen)
            _things.Children.Add(Line("WelmeTor is not choosing this bay's apps right now."));
        else if (_projector == null)
            _things.Children.Add(Line("WelmeTor controls no projector or app on this bay."));

        _bookingDecides.SetResourceReference(FrameworkElement.StyleProperty, "TouchRadioSub");
        _purposeBlock.Children.Add(Label("PURPOSE (OPTIONAL)"));
        _purposes.HorizontalAlignment = HorizontalAlignment.Left;
        _purposes.SetItems(StaffUnlockOptionsRules.Purposes
            .Select(p => (StaffUnlockOptionsRules.PurposeLabel(p), p)));
        _purposes.Chosen += token =>
        {
            _purpose = _purpose == token ? null : token;
            Touched();
        };
        _purposeBlock.Children.Add(_purposes);

        _rows.SideSlot.Children.Add(_things);
        _rows.SideSlot.Children.Add(_bookingDecides);
        _rows.SideSlot.Children.Add(_purposeBlock);
        // The rows are laid out at the design width and only ever scaled down.
        _rows.Width = DesignWidth;
        Children.Add(new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            Child = _rows,
        });

        Render();
    }

    /// <summary>A length just chosen: a preset is taken at once, a typed minute count
    /// or end time is asked for first.</summary>
    private void Pick(
        string token,
        UnlockRow row,
        AskTypedLength askTyped,
        Action<SetTimePick> set,
        Func<bool, string> title)
    {
        if (!LengthPicker.IsTyped(token))
        {
            set(new SetTimePick(token, ""));
            _row = row;
            Touched();
            return;
        }
        var endTime = token == LengthPicker.EndTime;
        Render();
        askTyped(title(endTime), endTime, entry => new SetTimePick(token, entry).Error, entry =>
        {
            set(new SetTimePick(token, entry));
            _row = row;
            Touched();
        });
    }

    public void PreviewStaffUse()
    {
        _row = UnlockRow.UntilNext;
        Touched();
    }

    private static TextBlock Line(string text)
    {
        var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        tb.SetResourceReference(FrameworkElement.StyleProperty, "TouchRadioSub");
        return tb;
    }

    /// <summary>A row for one thing the bay controls.</summary>
    private OutcomeRow Row(string name, Action<bool> set)
    {
        var row = new OutcomeRow
        {
            Title = name,
            Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.None, BayStep.Close),
        };
        row.Chosen += first =>
        {
            set(first);
            Touched();
        };
        return row;
    }

    private void Touched()
    {
        Render();
        Changed?.Invoke();
    }

    private static TextBlock Label(string text)
    {
        var l = new TextBlock { Text = text };
        l.SetResourceReference(FrameworkElement.StyleProperty, "TouchSectionLabel");
        return l;
    }

    // MARK: the host's facts

    private static DateTime Now => DisplayClock.ServerNowUtc;

    private StaffUnlockBookingFact? Next => _offer.Facts?.Next;

    /// <summary>Letting a booking in: this booking or the next one. The projector
    /// and apps are then left on and no purpose is given.</summary>
    private bool LetIn => _row is UnlockRow.ThisBooking or UnlockRow.NextBooking;

    // MARK: the answer

    private UnlockDuration Duration => _row switch
    {
        UnlockRow.ThisBooking => UnlockDuration.ThisBooking,
        UnlockRow.NextBooking => Next is { } next
            ? new UnlockDuration(UnlockDurationKind.NextBookingLetIn, AtItsTime: _atItsTime)
            : _wait.Duration with { Yields = true, AwaitsBooking = true },
        UnlockRow.UntilNext => UnlockDuration.UntilBooking,
        _ => _pick.Duration with { Yields = _yields },
    };

    /// <summary>The answer the host reads.</summary>
    public StaffUnlockChoices Choice => new(
        Duration: Duration,
        Projector: _projector == null ? null : LetIn || _projectorOn,
        Simulator: LetIn ? _offer.ShowSimulator ? true : null : _mode?.Choice.Gspro,
        LaunchMonitor: LetIn ? _offer.ShowLaunchMonitor ? true : null : _mode?.Choice.Jallelia,
        Purpose: LetIn || string.IsNullOrEmpty(_purpose) ? null : _purpose,
        LetInBookingId: _row == UnlockRow.NextBooking ? Next?.Id : null,
        Mode: LetIn ? null : _mode?.Choice,
        ModeOffer: LetIn || _mode == null ? null : _offer.Modes);

    /// <summary>Whether the answer lets the next booking in at its own time.</summary>
    public bool ArrangesForLater
    {
        get
        {
            var kind = Duration.Kind;
            return kind == UnlockDurationKind.NextBookingLetIn && Duration.AtItsTime;
        }
    }

    /// <summary>The text of the confirm button.</summary>
    public string PrimaryLabel => UnlockChoiceText.Button(ArrangesForLater);

    // MARK: what the host will write

    /// <summary>What the tap will do, in words.</summary>
    public string Summary
    {
        get
        {
            var offset = DisplayClock.LocalOffset;
            var host = _offer.Facts;
            var duration = Duration;
            var expires = StaffUnlockOptionsRules.ExpiryUtc(duration, Now, offset);

            bool? gspro = _mode?.Choice.Gspro, jallelia = _mode?.Choice.Jallelia;
            var fact = StaffUnlockPageText.Ensure(
                _projector != null ? _projectorOn : null, gspro, jallelia,
                gsproKeepOffCase: StaffUnlockPageText.KeepOffCase(host, true, gspro, AppKeepOffSetting.IsOn("gspro")),
                jalleliaKeepOffCase: StaffUnlockPageText.KeepOffCase(host, false, jallelia, AppKeepOffSetting.IsOn("jallelia")));

            fact = PerAppRules.WithWhere(fact, _mode?.Choice.Mode, _offer.Modes?.PerApp);

            return duration.Kind switch
            {
                UnlockDurationKind.ThisBooking
                    => UnlockChoiceText.ConfirmThisBooking(host, offset),
                UnlockDurationKind.NextBookingLetIn when Next is { } next
                    => UnlockChoiceText.ConfirmNextBooked(next, atItsTime: _atItsTime, offset),
                UnlockDurationKind.UntilBooking
                    => UnlockChoiceText.ConfirmUntilNext(host, offset, fact),
                _ when duration.AwaitsBooking && expires is { } waits
                    => UnlockChoiceText.ConfirmAwaited(waits, Now, offset),
                _ when expires is { } at
                    => UnlockChoiceText.ConfirmSetTime(at, _yields, Now, offset, fact),
                _ => "",
            };
        }
    }

    // MARK: rendering

    private void Render()
    {
        var offset = DisplayClock.LocalOffset;
        var host = _offer.Facts;

        _rows.SetSentences(
            UnlockChoiceText.ThisBooking(host, offset),
            Next is { } next
                ? UnlockChoiceText.NextBooked(next, atItsTime: _atItsTime, Now, offset)
                : _wait.EndUtc(Now, offset) is { } waits
                    ? UnlockChoiceText.NextAwaited(waits, Now, offset)
                    : "",
            UnlockChoiceText.UntilNext(host, offset),
            _pick.EndUtc(Now, offset) is { } ends
                ? UnlockChoiceText.SetTime(ends, yields: _yields, host, Now, offset)
                : "");
        _rows.Show(_row,
            thisOffered: _offer.ForBooking,
            nextBooked: Next != null,
            nowOffered: !_offer.ForBooking,
            atItsTime: _atItsTime,
            atItsTimeLabel: UnlockChoiceText.AtItsTime(Next, offset),
            waitChoice: _wait.Choice, waitTypedMinutes: _wait.TypedMinutes, waitTypedEndTime: _wait.TypedEndTime,
            setTimeChoice: _pick.Choice, typedMinutes: _pick.TypedMinutes, typedEndTime: _pick.TypedEndTime,
            yields: _yields);

        // While letting a booking in, the projector, apps and purpose are greyed out
        // and the note about the booking shows.
        var letIn = LetIn;
        _things.IsEnabled = !letIn;
        _things.Opacity = letIn ? 0.55 : 1;
        _bookingDecides.Visibility = letIn ? Visibility.Visible : Visibility.Collapsed;
        _purposeBlock.Opacity = letIn ? 0.4 : 1;
        _purposeBlock.IsHitTestVisible = !letIn;

        _purposes.Render(_purpose ?? NoPurpose, remembered: false);

        Paint(_projector, active: letIn || _projectorOn,
            StaffUnlockPageText.ProjectorRow(host?.Projector ?? ProjectorReading.None));
        if (_mode is not { } mode) return;
        mode.Render(AppModeRules.AppsNow(
            _offer.ShowSimulator ? host?.SimulatorRunning : null,
            _offer.ShowLaunchMonitor ? host?.LaunchMonitorRunning : null));
    }

    private static void Paint(OutcomeRow? row, bool active, StaffUnlockPageText.OutcomeWords words) =>
        row?.Render(words.State, words.Do, words.Leave, answering: active);
}
