using System.Windows;
using System.Windows.Controls;
using WelmeTor.Services;

namespace WelmeTor.Controls;

// The Use Computer card: "how long for?" with a length picker (presets plus typed entries). The
// card's own button is rendered by its owner — this card exposes EndUtc/PrimaryLabel/Summary.
public sealed class DesktopWindowCard : StackPanel
{
    // Changed fires on every interaction so the owner re-renders its button text.
    public event Action? Changed;

    private readonly LengthPicker _lengths = new() { Balanced = true };
    private SetTimePick _pick = SetTimePick.Preset(60); // 60-minute default

    public DesktopWindowCard(AskTypedLength askTyped)
    {
        MaxWidth = 460;
        var caption = new TextBlock { Text = "FOR HOW LONG" };
        caption.SetResourceReference(StyleProperty, "TouchSectionLabel");
        Children.Add(caption);
        // Balanced lengths, centered.
        _lengths.HorizontalAlignment = HorizontalAlignment.Center;
        _lengths.Balanced = true;
        _lengths.SetLengths(DesktopWindowText.PresetMinutes);
        _lengths.Chosen += token =>
        {
            if (!LengthPicker.IsTyped(token))
            {
                _pick = new SetTimePick(token, "");
                Touched();
                return;
            }
            var isEndTime = token == LengthPicker.EndTime;
            askTyped(DesktopWindowText.EntryTitle(isEndTime), isEndTime, entry => new SetTimePick(token, entry).Error,
                entry => { _pick = new SetTimePick(token, entry); Touched(); });
        };
        Children.Add(_lengths);
        Render();
    }

    private static DateTime Now => DisplayClock.ServerNowUtc;

    public DateTime? EndUtc => _pick.EndUtc(Now, DisplayClock.LocalOffset);

    public string PrimaryLabel => DesktopWindowText.Button(EndUtc, Now, DisplayClock.LocalOffset);

    public string Summary => DesktopWindowText.Summary(EndUtc, Now, DisplayClock.LocalOffset);

    private void Touched()
    {
        Render();
        Changed?.Invoke();
    }

    private void Render() => _lengths.Render(_pick.Choice, false, _pick.TypedMinutes, _pick.TypedEndTime);
}
