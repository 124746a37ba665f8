using System.Windows;
using System.Windows.Controls;
using WelmeTor.Helpers;
using WelmeTor.Services;

namespace WelmeTor.Controls;

/// <summary>
/// The lock screen's unlock pad: the PIN boxes, the line that says why a PIN was refused, and the
/// number pad. Refused PINs are counted and written to the log as one burst, not one line each.
/// </summary>
public sealed class BookingLockPanel : StackPanel
{
    private static readonly object BurstGate = new();
    private static int _rejectedInBurst;
    private static DateTime? _burstStartedUtc;

    private readonly StackPanel _boxes = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _error = new() { HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly PinPad _pad = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private string _pin = "";

    public BookingLockPanel()
    {
        _error.SetResourceReference(StyleProperty, "TouchError");
        _error.Margin = BaySpace.Of(BayStep.None, BayStep.Close, BayStep.None, BayStep.Close);
        _pad.Build(Append, Back, "✓", Submit);
        Children.Add(_boxes);
        Children.Add(_error);
        Children.Add(_pad);
        Refresh();
    }

    /// <summary>A PIN was entered and accepted with the tick.</summary>
    public event Action<string>? PinEntered;

    /// <summary>Empties the boxes and shows <paramref name="error"/> (or nothing).</summary>
    public void Reset(string error = "")
    {
        _pin = "";
        _error.Text = error;
        Refresh();
    }

    /// <summary>Counts a refused PIN towards the current burst.</summary>
    public static void RecordRejected()
    {
        lock (BurstGate)
        {
            _burstStartedUtc ??= DateTime.UtcNow;
            _rejectedInBurst++;
        }
    }

    /// <summary>Writes the refused PINs since the last flush as one log line, if there were any.</summary>
    public static void FlushRejectedBurst()
    {
        int count;
        DateTime? since;
        lock (BurstGate)
        {
            count = _rejectedInBurst;
            since = _burstStartedUtc;
            _rejectedInBurst = 0;
            _burstStartedUtc = null;
        }
        if (count > 0)
            App.Log("BookingLock", $"{count} PIN attempt(s) refused on the lock screen since {since:HH:mm:ss} UTC");
    }

    private void Append(char digit)
    {
        if (_pin.Length >= PinService.MaxPinLength) return;
        _pin += digit;
        _error.Text = "";
        Refresh();
    }

    private void Back()
    {
        if (_pin.Length == 0) return;
        _pin = _pin[..^1];
        Refresh();
    }

    private void Submit()
    {
        if (_pin.Length < PinService.MinPinLength)
        {
            _error.Text = $"Enter at least {PinService.MinPinLength} digits.";
            return;
        }
        var pin = _pin;
        PinEntered?.Invoke(pin);
    }

    private void Refresh() => PinBoxRow.Refresh(_boxes, _pin.Length, Math.Max(6, Math.Min(PinService.MaxPinLength, _pin.Length + 1)));
}
