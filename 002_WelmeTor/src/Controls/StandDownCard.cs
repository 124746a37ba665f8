using System.Windows;
using System.Windows.Controls;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>
/// The staff card that stands WelmeTor's features down on this bay for a while: one row per
/// ending the bay answers for, how long, and why. What it decides is read from
/// <see cref="StandDownPageRules"/>; the card only shows it.
/// </summary>
public sealed class StandDownCard : StackPanel
{
    private const string KeepEndToken = "keep";

    private readonly StandDownPageRules.Offer _offer;
    private readonly StandDownState? _state;
    private readonly List<(StandDownPageRules.Row Row, OutcomeRow View)> _rows = new();
    private readonly ChipGroup _lengths = new() { Size = ChipSize.Small };
    private readonly ChipGroup _purposes = new() { Size = ChipSize.Small };
    private readonly TextBlock _lengthNote = new();
    private StandDownScope _scope;
    private string _length;
    private string _purpose;

    public StandDownCard(StandDownPageRules.Offer? offer, StandDownState? state)
    {
        _offer = offer ?? new StandDownPageRules.Offer(false, false, false, false, false);
        _state = state;
        _scope = state?.Scope ?? StandDownPageRules.InitialScope;
        _length = state is null ? "0" : KeepEndToken;
        _purpose = state?.Purpose ?? StandDownPageRules.Purposes[0];

        foreach (var row in StandDownPageRules.Rows(_offer))
        {
            var view = new OutcomeRow { Title = row.Name, Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.None, BayStep.Close) };
            view.Chosen += standDown =>
            {
                _scope = StandDownPageRules.With(_scope, row.Key, standDown);
                Touched();
            };
            _rows.Add((row, view));
            Children.Add(view);
        }

        Children.Add(Section("FOR HOW LONG"));
        var lengths = new List<(string Label, string Token)>();
        if (state is not null) lengths.Add((StandDownPageRules.KeepEndHead, KeepEndToken));
        for (int i = 0; i < StandDownPageRules.Lengths.Count; i++)
            lengths.Add((StandDownPageRules.Lengths[i].Label, i.ToString()));
        _lengths.SetItems(lengths);
        _lengths.Chosen += token => { _length = token; Touched(); };
        Children.Add(_lengths);
        _lengthNote.SetResourceReference(StyleProperty, "TouchRadioSub");
        Children.Add(_lengthNote);

        Children.Add(Section("WHY"));
        _purposes.SetItems(StandDownPageRules.Purposes.Select(p => (StandDownPageRules.PurposeLabel(p), p)));
        _purposes.Chosen += token => { _purpose = token; Touched(); };
        Children.Add(_purposes);

        Render();
    }

    public event Action? Changed;

    public StandDownScope ChosenScope => _scope;

    public DateTime ChosenEndUtc
    {
        get
        {
            if (_length == KeepEndToken && _state is not null) return _state.ExpiresAtUtc;
            var index = int.TryParse(_length, out var i) ? i : 0;
            return StandDownPageRules.EndUtc(StandDownPageRules.Lengths[index], DisplayClock.ServerNowUtc, DisplayClock.LocalOffset);
        }
    }

    public string ChosenPurpose => _purpose;

    public bool StandsAnythingDown => StandDownPageRules.StandsAnythingDown(_scope, _offer);

    public string PrimaryLabel => _state is null ? "Stand down" : "Save changes";

    /// <summary>Until when, and what leaving the endings out costs.</summary>
    public string Summary
    {
        get
        {
            if (!StandsAnythingDown) return "Choose what to stand down.";
            var until = $"Until {StandDownPageRules.EndText(ChosenEndUtc, DisplayClock.ServerNowUtc, DisplayClock.LocalOffset)}.";
            return StandDownPageRules.Consequence(_scope) is { } cost ? until + " " + cost : until;
        }
    }

    private void Touched()
    {
        Render();
        Changed?.Invoke();
    }

    private void Render()
    {
        foreach (var (row, view) in _rows)
            view.Render(row.Hint, row.StandDown, row.Keep, _scope.Covers(row.Key));
        _lengths.Render(_length);
        _purposes.Render(_purpose);
        var now = DisplayClock.ServerNowUtc;
        _lengthNote.Text = _length == KeepEndToken && _state is not null
            ? StandDownPageRules.KeepEndSub(_state.ExpiresAtUtc, now, DisplayClock.LocalOffset)
            : _length == "0"
                ? StandDownPageRules.EndOfTodaySub
                : StandDownPageRules.SetTimeSub(ChosenEndUtc, now, DisplayClock.LocalOffset);
    }

    private static TextBlock Section(string text)
    {
        var label = new TextBlock { Text = text };
        label.SetResourceReference(StyleProperty, "TouchSectionLabel");
        return label;
    }
}
