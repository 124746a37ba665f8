using System.Windows.Controls;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>The staff apps choice: a row of chips for the offered app
/// modes, with the apps in force shown above it. Choosing the per-app
/// chip asks for the mode before it is taken.</summary>
public sealed class ModeChoice : StackPanel
{
    private readonly StaffModeOffer _offer;
    private readonly bool _offerLeave;
    private readonly AskPerApp _askPerApp;

    public StaffModeChoice Choice { get; private set; }

    public PerAppHolder? Holder { get; init; }

    /// <summary>Raised when the staff choose a new mode.</summary>
    public event Action? Changed;

    private readonly TextBlock _now = new()
    {
        TextWrapping = System.Windows.TextWrapping.Wrap,
    };
    private readonly ChipGroup _chips = new()
    {
        Balanced = true,
        MaxWidth = 440,
    };
    private string _shown = "";

    public ModeChoice(
        StaffModeOffer offer, bool offerLeave, StaffModeChoice opensOn, AskPerApp askPerApp)
    {
        _offer = offer;
        _offerLeave = offerLeave;
        _askPerApp = askPerApp;
        Choice = opensOn;
        TextBlock label = new() { Text = "APPS" };
        label.SetResourceReference(StyleProperty, "TouchSectionLabel");
        Children.Add(label);
        _now.SetResourceReference(StyleProperty, "TouchRadioSub");
        _now.Margin = BaySpace.Of(BayStep.None, BayStep.None, BayStep.None, BayStep.Close);
        Children.Add(_now);
        _chips.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        _chips.Chosen += OnChip;
        Children.Add(_chips);
    }

    private void OnChip(string token)
    {
        if (token == "per_app")
        {
            Paint(); // keep showing the current choice until the dialog answers
            _askPerApp(
                Choice.Mode ?? _offer.Default,
                mode =>
                {
                    Choice = new StaffModeChoice(mode, false);
                    Paint();
                    Changed?.Invoke();
                },
                _offer,
                Holder ?? PerAppHolder.StaffUse);
            return;
        }
        StaffModeChoice? chosen = AppModeRules.StaffChoiceOf(_offer, token);
        if (chosen is null)
        {
            return;
        }
        Choice = chosen;
        Paint();
        Changed?.Invoke();
    }

    public void TapForPreview(string token) => OnChip(token);

    /// <summary>Set the choice programmatically, repainting the chips to match.</summary>
    public void Set(StaffModeChoice choice)
    {
        if (Equals(Choice, choice))
        {
            return;
        }
        Choice = choice;
        Paint();
    }

    public void Render(string appsNow)
    {
        // The in-force apps sit above the choice, each at the same place
        // every time — the chips below, shown or not, never move this.
        var note = _offer.StoodDownNote;
        var text = appsNow.Length > 0 && note.Length > 0
            ? appsNow + " " + note
            : appsNow + note;
        _now.Text = text;
        _now.Visibility = text.Length > 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        Paint();
    }

    private void Paint()
    {
        IReadOnlyList<(string Token, string Label)> chips =
            AppModeRules.StaffChips(_offer, _offerLeave, Choice);
        string tokens = string.Join("\x1f", chips.Select(c => c.Token));
        if (tokens != _shown)
        {
            _shown = tokens;
            _chips.SetItems(chips);
        }
        _chips.Render(AppModeRules.StaffSelected(_offer, Choice), false);
    }
}
