using System.Windows;
using System.Windows.Controls;

namespace WelmeTor.Controls;

/// <summary>
/// One thing the bay controls on a staff card (the projector, an app): its name, the state it is
/// in now, and a two-way pick between doing the card's action on it and leaving it as it is.
/// </summary>
public sealed class OutcomeRow : StackPanel
{
    private readonly TextBlock _title = new();
    private readonly TextBlock _state = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TwoWayChoice _choice = new() { Uniform = true };

    public OutcomeRow()
    {
        _title.SetResourceReference(StyleProperty, "TouchRadioHead");
        _state.SetResourceReference(StyleProperty, "TouchRadioSub");
        _choice.Margin = BaySpace.Of(BayStep.None, BayStep.Tight, BayStep.None, BayStep.None);
        _choice.Chosen += first => Chosen?.Invoke(first);
        Children.Add(_title);
        Children.Add(_state);
        Children.Add(_choice);
    }

    public string Title
    {
        get => _title.Text;
        set => _title.Text = value;
    }

    /// <summary>True when the first side (do) was pressed, false for the second (leave).</summary>
    public event Action<bool>? Chosen;

    /// <summary>Shows the state line and the two labels, with "do" checked while <paramref name="answering"/>.</summary>
    public void Render(string state, string doLabel, string leaveLabel, bool answering)
    {
        _state.Text = state;
        _state.Visibility = string.IsNullOrEmpty(state) ? Visibility.Collapsed : Visibility.Visible;
        _choice.FirstLabel = doLabel;
        _choice.SecondLabel = leaveLabel;
        _choice.Render(answering);
    }
}
