using WelmeTor.Services;
using System.Windows;
using System.Windows.Controls;

namespace WelmeTor.Controls;

/// <summary>
/// The keypad for entering a length typed rather than chosen (11.31.1): what it holds above the pad,
/// and the pad — minutes, or an end time — whose keys grow the entry.
/// </summary>
public sealed class KeypadEntry : StackPanel
{
    private readonly TextBlock _value = new();
    private readonly TextBlock _hint = new();

    public PinPad Pad { get; } = new();

    public KeypadEntry()
    {
        _value.SetResourceReference(TextBlock.FontSizeProperty, "BayTitleFontSize");
        _value.SetResourceReference(TextBlock.ForegroundProperty, "ControlFg");
        _value.FontWeight = FontWeights.SemiBold;
        _value.TextAlignment = TextAlignment.Center;
        _value.HorizontalAlignment = HorizontalAlignment.Center;

        _hint.SetResourceReference(TextBlock.FontSizeProperty, "BayDetailFontSize");
        _hint.SetResourceReference(TextBlock.ForegroundProperty, "TouchLabelFg");
        _hint.TextAlignment = TextAlignment.Center;
        _hint.HorizontalAlignment = HorizontalAlignment.Center;
        _hint.Margin = BaySpace.Of(BayStep.None, BayStep.Tight, BayStep.None, BayStep.None);

        Pad.HorizontalAlignment = HorizontalAlignment.Center;
        Pad.Margin = BaySpace.Of(BayStep.None, BayStep.Section, BayStep.None, BayStep.None);

        Children.Add(_value);
        Children.Add(_hint);
        Children.Add(Pad);
    }

    /// <summary>
    /// Draw the entry and its hint for a length typed in minutes or as an end time.
    /// </summary>
    public void Render(string entry, bool endTime, int maxMinutes)
    {
        _value.Text = LengthPicker.FormatEntry(entry, endTime);
        _hint.Text = endTime ? "24-hour clock, e.g. 1830" : $"1 to {maxMinutes} minutes";
    }
}
