using System;
using System.Windows;
using System.Windows.Controls;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>
/// The whole question about a bay. Where it goes next, the things
/// on it, and the reason.
/// </summary>
/// <remarks>
/// One card, because the three things are one question: what happens after,
/// what has to leave with it, and the reason.
///
/// This reports what you chose. It does not act on anything.
/// </remarks>
public sealed class LockChoiceCard : Grid
{
    /// <summary>"No purpose" as an answer, rather than "the width was empty".</summary>
    private const string NoPurpose = "";

    /// <summary>The laid-out width, which the viewbox scales down.</summary>
    private const double DesignWidth = 1560;

    private readonly LockBayOffer _offer;
    private readonly BayHolder _holder;
    private readonly LockChoiceRows _rows = new();
    private readonly OutcomeRow? _projector;
    private readonly ModeChoice? _mode;

    /// <summary>
    /// The shelf of purposes. Centred rather than stretched.
    /// </summary>
    private readonly ChipGroup _purposes = new() { Balanced = true, MaxWidth = 440 };
    /// <summary>The projector and app rows, enabled as a set.</summary>
    private readonly StackPanel _things = new();
    private readonly StackPanel _purposeBlock = new() { Margin = BaySpace.Of(top: BayStep.Gap) };
    private readonly TextBlock _note = new() { TextWrapping = TextWrapping.Wrap, MinHeight = 40 };

    private LockRow _row;
    private SetTimePick _pick = SetTimePick.Preset(60);
    private bool _yields = true;
    private bool _projectorOff = true;
    private string? _purpose;

    private static DateTime Now => DisplayClock.ServerNowUtc;

    /// <summary>Fires whenever anything on the card changed.</summary>
    public event Action? Changed;

    /// <param name="askTyped">How the length composer asks for a number.</param>
    /// <param name="askPerApp">Handed to the mode choice for its per-app question.</param>
    public LockChoiceCard(LockBayOffer offer, AskTypedLength askTyped, AskPerApp askPerApp)
    {
        _offer = offer;
        _holder = LockChoiceText.Holder(offer);

        // Next booking is the default, but only where the next booking is a
        // fixed instant.
        _row = _holder is BayHolder.Booking ? LockRow.UntilNext : LockRow.SetTime;

        _rows.RowTapped += row =>
        {
            // The only row that cannot be chosen is next booking behind a
            // window holder: there is no single instant to lock to.
            if (row is LockRow.UntilNext && _holder is not BayHolder.Booking) return;

            _row = row;
            Touched();
        };
        _rows.YieldChosen += yields =>
        {
            _yields = yields;
            _row = LockRow.SetTime;
            Touched();
        };
        _rows.LengthChosen += token =>
        {
            // Preset and auto have no number to ask for. Switching back to
            // one of them has to take the typed entry back out again with it.
            if (!LengthPicker.IsTyped(token))
            {
                _pick = new(token!, string.Empty);
                _row = LockRow.SetTime;
                Touched();
                return;
            }

            var endTime = token == LengthPicker.EndTime;

            Render();
            askTyped(LockBayCardRules.EntryTitle(endTime), endTime,
                // One check, against the same entry parsed the way it will be scheduled.
                entry => new SetTimePick(token!, entry).Error,
                entry => { _pick = new(token!, entry); _row = LockRow.SetTime; Touched(); });
        };

        Grid.SetIsSharedSizeScope(_things, true);
        _things.Children.Add(Label("PROJECTOR AND APPS"));
        if (offer.Projector) _things.Children.Add(_projector = Row("Projector", off => _projectorOff = off));
        if (offer.Modes is { } modes && (offer.Gspro || offer.Jallelia)
            && AppModeRules.NoneFor(modes) is { } none)
        {
            _mode = new ModeChoice(modes, false, new StaffModeChoice(none, false), askPerApp)
            {
                Holder = PerAppHolder.Lock,
                Margin = BaySpace.Of(top: BayStep.Close)
            };
            _mode.Changed += Touched;
            _things.Children.Add(_mode);
        }
        // An exclusion is said, because nothing changes on screen otherwise.
        else if (offer.AppsNotChosen)
            _things.Children.Add(Line("WelmeTor is not choosing this bay's apps right now."));
        else if (_projector is null) _things.Children.Add(Line("WelmeTor controls no projector or app on this bay."));

        _note.SetResourceReference(StyleProperty, "TouchRadioSub");

        _purposeBlock.Children.Add(Label("PURPOSE (OPTIONAL)"));

        // The chip group centres itself in the column.
        _purposes.HorizontalAlignment = HorizontalAlignment.Center;
        _purposes.SetItems(LockBayCardRules.Purposes);
        _purposes.Chosen += token => { _purpose = _purpose == token ? null : token; Touched(); };
        _purposeBlock.Children.Add(_purposes);

        _rows.SideSlot.Children.Add(_things);
        _rows.SideSlot.Children.Add(_note);
        _rows.SideSlot.Children.Add(_purposeBlock);

        // Everything is sized in one laid-out width and scaled down as a whole.
        _rows.Width = DesignWidth;
        Children.Add(new Viewbox { Stretch = System.Windows.Media.Stretch.Uniform, StretchDirection = System.Windows.Controls.StretchDirection.DownOnly, Child = _rows });

        Render();
    }

    /// <summary>
    /// One projector or app row; a choice on it is reported through set.
    /// </summary>
    private OutcomeRow Row(string name, Action<bool> set)
    {
        var row = new OutcomeRow
        {
            Title = name,
            Margin = BaySpace.Of(bottom: BayStep.Close)
        };

        row.Chosen += first => { set(first); Touched(); };
        return row;
    }

    private void Touched() { Render(); Changed?.Invoke(); }

    private static TextBlock Line(string text)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(StyleProperty, "TouchRadioSub");
        return block;
    }

    private static TextBlock Label(string text)
    {
        var label = new TextBlock { Text = text };
        label.SetResourceReference(StyleProperty, "TouchSectionLabel");
        return label;
    }

    private bool Closure => _row is LockRow.UntilNext or LockRow.SetTime;
    private DateTime? EndUtc => _row == LockRow.SetTime ? _pick.EndUtc(Now, DisplayClock.LocalOffset) : null;

    /// <summary>The row that is picked.</summary>
    public LockRow Goal => _row;

    /// <summary>The holder the rows are judged by.</summary>
    public BayHolder Holder => _holder;

    /// <summary>Picks a row from outside the card. Refused where the
    /// card's own rows refuse it.</summary>
    public void Choose(LockRow row)
    {
        if (row is LockRow.UntilNext && _holder is not BayHolder.Booking) return;
        _row = row;
        Touched();
    }

    /// <summary>Null where the mode choice says nothing about the app.</summary>
    private bool? GsproCloses => !_mode?.Choice.Gspro;
    private bool? JalleliaCloses => !_mode?.Choice.Jallelia;

    /// <summary>What the staffman decided, or null for a row that does not
    /// close the bay.</summary>
    public StaffLockChoice? Closing => Closure
        ? new(true, _row == LockRow.SetTime ? "set_time" : "next_booking", EndUtc,
            _projector is null ? null : _projectorOff,
            GsproCloses, JalleliaCloses,
            string.IsNullOrEmpty(_purpose) ? null : _purpose,
            _row == LockRow.SetTime ? _yields : null,
            _mode?.Choice, _mode != null ? _offer.Modes : null)
        : null;

    /// <summary>The button under the card, worded for whichever choice is live.</summary>
    public string PrimaryLabel => LockChoiceText.Button(
        _row is LockRow.LockAgain, _row is LockRow.EndNow, _holder, EndUtc, Now, DisplayClock.LocalOffset);

    /// <summary>The confirmation line for the chosen row.</summary>
    public string Summary
    {
        get
        {
            var offset = DisplayClock.LocalOffset;
            var line = _row switch
            {
                LockRow.LockAgain => LockChoiceText.ConfirmLockAgain(_offer, offset),
                LockRow.EndNow => LockChoiceText.ConfirmEndNow(_offer, offset),
                _ => PerAppRules.WithWhere(
                    LockChoiceText.ConfirmClose(EndUtc, _yields, _offer, Now, offset,
                        LockChoiceText.Does(_projector is null ? null : _projectorOff,
                            GsproCloses, JalleliaCloses,
                            _offer.GsproRunning, _offer.JalleliaRunning,
                            AppWindowRules.KeepOffCase(GsproCloses is true, AppKeepOffSetting.IsOn("gspro"), _offer.GsproRunning),
                            AppWindowRules.KeepOffCase(JalleliaCloses is true, AppKeepOffSetting.IsOn("jallelia"), _offer.JalleliaRunning))),
                    _mode?.Choice.Mode, _offer.Modes?.PerApp)
            };
            return line;
        }
    }

    private void Render()
    {
        var offset = DisplayClock.LocalOffset;

        _rows.SetSentences(
            LockChoiceText.LockAgain(_offer, offset),
            LockChoiceText.EndNow(_offer, offset, Now),
            LockChoiceText.UntilNext(_offer, offset),
            _pick.EndUtc(Now, offset) is { } picked
                ? LockChoiceText.SetTime(picked, _yields, _offer, Now, offset) : "");

        _rows.Show(_row, _holder is BayHolder.Booking,
            LockChoiceText.EndHead(_holder), _pick.Choice, _pick.TypedMinutes, _pick.TypedEndTime, _yields);

        var closes = Closure;
        _things.IsEnabled = closes;
        _things.Opacity = closes ? 1 : 0.55;

        var ends = _row == LockRow.EndNow;
        _note.Text = LockChoiceText.ThingsNote(
            ends,
            AppWindowRules.KeepOffCase(ends && _offer.Gspro, AppKeepOffSetting.IsOn("gspro"), _offer.GsproRunning),
            AppWindowRules.KeepOffCase(ends && _offer.Jallelia, AppKeepOffSetting.IsOn("jallelia"), _offer.JalleliaRunning));
        _note.Visibility = closes ? Visibility.Hidden : Visibility.Visible;

        _purposeBlock.Opacity = closes ? 1 : 0.4;
        _purposeBlock.IsHitTestVisible = closes;
        _purposes.Render(_purpose ?? NoPurpose, false);

        // The projector row shows the projector's own state.
        var state = LockBayCardRules.ProjectorRow(_offer.ProjectorState);
        _projector?.Render(state.State, state.Do, state.Leave, closes ? _projectorOff : ends);
        if (_mode is not null)
            _mode.Render(AppModeRules.AppsNow(_offer.Gspro ? _offer.GsproRunning : null,
                _offer.Jallelia ? _offer.JalleliaRunning : null));
    }
}
