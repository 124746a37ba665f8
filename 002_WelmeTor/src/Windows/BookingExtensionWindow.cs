/*
 * Builds one screen's end-of-booking card in code and switches it between warning, offer,
 * progress, failure, unavailable and success views. Each public Show or Update call sets the
 * booking, the state and the texts, then calls Render. Render works out every control's visibility
 * from _state, _offer, _pinMinutes and the error text, and rebuilds the option buttons. Guest taps
 * leave through the events, while the Mirror methods replay a staff step from another screen
 * without raising those events again, so a mirrored step cannot echo back. The staff PIN is typed
 * on the pad into _pin and sent together with the chosen minutes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WelmeTor.Controls;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Windows;

/// <summary>
/// The end-of-booking prompt on one screen: the warning that the booking is ending, the offer of
/// more time (for the guest, or granted by staff with their PIN), and the request's progress and
/// outcome. <see cref="BookingExtensionPrompt"/> drives one per screen and mirrors staff actions.
/// </summary>
public sealed class BookingExtensionWindow : Window
{
    /// <summary>
    /// None is the state before any Show call, and Render hides the dismiss button only in that
    /// state.
    /// </summary>
    private enum State { None, Warning, Offer, Awaiting, Failure, Unavailable, Success }

    private readonly TextBlock _title = new() { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _message = new() { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 640 };
    private readonly TextBlock _error = new() { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly WrapPanel _options = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly ToggleButton _staffToggle = new() { Content = "Staff", HorizontalAlignment = HorizontalAlignment.Center };
    private readonly StackPanel _pinPage = new() { HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };
    private readonly StackPanel _pinBoxes = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly PinPad _pinPad = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Button _dismiss = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Button _hide = new() { Content = "Hide", HorizontalAlignment = HorizontalAlignment.Center };
    private State _state;
    private BookingExtensionOffer? _offer;
    /// <summary>
    /// While set, picking an option opens the PIN page instead of submitting the request.
    /// </summary>
    private bool _staffMode;
    /// <summary>
    /// The option that is waiting for a PIN; a non-null value opens the PIN page, but only while an
    /// offer is showing.
    /// </summary>
    private int? _pinMinutes;
    /// <summary>
    /// The digits typed so far, never more than PinService.StaffPinLength of them.
    /// </summary>
    private string _pin = "";

    public BookingExtensionWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;

        // Styles are bound as resource references, so they resolve from the app's resources at run
        // time and follow any change to them.
        _title.SetResourceReference(StyleProperty, "TouchPopupTitle");
        _message.SetResourceReference(StyleProperty, "TouchSummary");
        _error.SetResourceReference(StyleProperty, "TouchError");
        _staffToggle.SetResourceReference(StyleProperty, "TouchSegButton");
        _dismiss.SetResourceReference(StyleProperty, "TouchTileButton");
        _hide.SetResourceReference(StyleProperty, "TouchLink");

        // IsChecked has already flipped when Click fires, so it holds the new mode; the event lets
        // the other screens mirror it.
        _staffToggle.Click += (_, _) =>
        {
            var on = _staffToggle.IsChecked == true;
            SetStaffMode(on);
            StaffModeToggled?.Invoke(on);
        };
        _dismiss.Click += (_, _) => Dismissed?.Invoke();
        _hide.Click += (_, _) => HideRequested?.Invoke();
        // The pad calls back into PinDigit, PinBack and PinSubmit, so the typed PIN lives in this
        // window's _pin.
        _pinPad.Build(PinDigit, PinBack, "✓", PinSubmit);
        var pinCancel = new Button { Content = "Back", HorizontalAlignment = HorizontalAlignment.Center };
        pinCancel.SetResourceReference(StyleProperty, "TouchLink");
        // Back closes only the PIN page; staff mode stays on, so the options come back for another
        // pick.
        pinCancel.Click += (_, _) =>
        {
            ShowPinPage(null);
            StaffPinCancelled?.Invoke();
        };
        var pinLabel = new TextBlock { Text = "STAFF PIN", HorizontalAlignment = HorizontalAlignment.Center };
        pinLabel.SetResourceReference(StyleProperty, "TouchSectionLabel");
        _pinPage.Children.Add(pinLabel);
        _pinPage.Children.Add(_pinBoxes);
        _pinPage.Children.Add(_pinPad);
        _pinPage.Children.Add(pinCancel);

        var stack = new StackPanel { Margin = new Thickness(8) };
        // Every child gets the same 8-unit top gap, and this order is the card's top-to-bottom
        // order.
        foreach (var child in new UIElement[] { _title, _message, _error, _options, _staffToggle, _pinPage, _dismiss, _hide })
        {
            if (child is FrameworkElement fe) fe.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(child);
        }
        var card = new Border { Child = stack, MinWidth = 560 };
        card.SetResourceReference(StyleProperty, "TouchPopupCard");
        Content = card;
        // OverlayTopmostGuard is attached at SourceInitialized, the first point at which the
        // native window exists.
        SourceInitialized += (_, _) => OverlayTopmostGuard.Attach(this);
        // The first Render runs in state None, so only the empty title and message are visible
        // until a Show call.
        Render();
    }

    public BookingInfo? Booking { get; private set; }

    public bool IsAwaitingOutcome => _state == State.Awaiting;
    public bool IsSuccessState => _state == State.Success;
    public bool IsWarningState => _state == State.Warning;
    public bool IsFailureState => _state == State.Failure;

    /// <summary>Minutes asked for, with the staff PIN when staff grant it.</summary>
    public event Action<int, string?>? SubmitRequested;
    public event Action? Dismissed;
    public event Action? HideRequested;
    public event Action<int>? StaffPinRequested;
    public event Action? StaffPinCancelled;
    public event Action<bool>? StaffModeToggled;

    public void ShowWarning(BookingInfo booking, string? message)
    {
        Booking = booking;
        _state = State.Warning;
        _title.Text = "Your booking is ending";
        // A null message falls back to the booking's end time, shown as a short local time.
        _message.Text = message ?? $"This booking ends at {DisplayClock.ToLocal(booking.EndAt):t}.";
        _dismiss.Content = "OK";
        Render();
    }

    /// <summary>
    /// Refreshing a warning repeats ShowWarning in full, including the reset of the dismiss label.
    /// </summary>
    public void UpdateWarning(BookingInfo booking, string? message) => ShowWarning(booking, message);

    public void ShowOffer(BookingInfo booking, BookingExtensionOffer offer)
    {
        // A fresh offer always starts in guest mode and closes any PIN page; calling UpdateOffer
        // alone keeps the staff mode and an open PIN page.
        SetStaffMode(false);
        UpdateOffer(booking, offer);
    }

    public void UpdateOffer(BookingInfo booking, BookingExtensionOffer offer)
    {
        Booking = booking;
        _offer = offer;
        _state = State.Offer;
        _title.Text = "Add more time?";
        _message.Text = $"This booking ends at {DisplayClock.ToLocal(booking.EndAt):t}.";
        _dismiss.Content = "No thanks";
        // A new or refreshed offer clears any earlier error.
        _error.Text = "";
        Render();
    }

    public void ShowRequestProgress(BookingInfo booking, BookingExtensionRequest request)
    {
        Booking = booking;
        // A request that carries a checkout link is worded as waiting for payment; one without a
        // link is worded as a plain request.
        Awaiting(request.CheckoutUrl is not null
            ? $"Waiting for payment for {request.Minutes} more minutes…"
            : $"Asking for {request.Minutes} more minutes…");
    }

    /// <summary>
    /// Unlike the other progress views, this one leaves the current Booking unchanged.
    /// </summary>
    public void ShowConfirming(int minutes) => Awaiting($"Adding {minutes} minutes…");

    public void ShowConfirmingPayment(BookingInfo booking, int minutes)
    {
        Booking = booking;
        Awaiting($"Payment received. Adding {minutes} minutes…");
    }

    public void ShowFailure(BookingInfo booking, string status, string? failureCode = null)
    {
        Booking = booking;
        _state = State.Failure;
        _title.Text = "No time was added";
        // For example, status "declined" with code "E12" reads "The request was declined (E12).";
        // a null or empty code ends the sentence at "declined.".
        _message.Text = $"The request was {status}" + (failureCode is { Length: > 0 } ? $" ({failureCode})." : ".");
        _dismiss.Content = "OK";
        Render();
    }

    public void ShowUnavailable(BookingInfo booking)
    {
        Booking = booking;
        _state = State.Unavailable;
        _title.Text = "More time isn't available";
        _message.Text = "The bay is booked after this. Please see staff.";
        _dismiss.Content = "OK";
        Render();
    }

    public void ShowSuccess(BookingInfo booking)
    {
        Booking = booking;
        _state = State.Success;
        _title.Text = "Time added";
        _message.Text = $"This booking now ends at {DisplayClock.ToLocal(booking.EndAt):t}.";
        _dismiss.Content = "Done";
        Render();
    }

    public void ShowBusy() => Awaiting("One moment…");

    public void ShowPinError(string message)
    {
        _error.Text = message;
        // Only a pending request with an offer behind it returns to the offer, and the typed PIN
        // is wiped in every case. Awaiting closes the PIN page, so after an Awaiting view the
        // error shows above the options.
        if (_state == State.Awaiting && _offer is not null) _state = State.Offer;
        _pin = "";
        Render();
    }

    public void ShowOfferError(string message)
    {
        _error.Text = message;
        // Any state returns to the offer once an offer has been shown; with no offer, only the
        // error text changes.
        if (_offer is not null) _state = State.Offer;
        Render();
    }

    // Mirrors of a staff action taken on another screen's window.
    public void MirrorStaffPin(int minutes) => ShowPinPage(minutes);
    public void MirrorPinBack() => ShowPinPage(null);
    public void MirrorStaffMode(bool on) => SetStaffMode(on);

    private void Awaiting(string message)
    {
        _state = State.Awaiting;
        _title.Text = "Adding time";
        _message.Text = message;
        _error.Text = "";
        // While a request is pending, the dismiss button reads Cancel but still raises Dismissed.
        _dismiss.Content = "Cancel";
        // Any open PIN page is closed, so a later return to Offer shows the options.
        ShowPinPage(null);
        Render();
    }

    private void SetStaffMode(bool on)
    {
        _staffMode = on;
        _staffToggle.IsChecked = on;
        // Leaving staff mode also drops a pending PIN page and its digits.
        if (!on) ShowPinPage(null);
        Render();
    }

    private void ShowPinPage(int? minutes)
    {
        // Passing null closes the PIN page; in both cases the typed digits are cleared.
        _pinMinutes = minutes;
        _pin = "";
        Render();
    }

    private void Pick(int minutes)
    {
        // In staff mode a pick only opens the PIN page, and PinSubmit later sends the request
        // together with the PIN.
        if (_staffMode)
        {
            ShowPinPage(minutes);
            StaffPinRequested?.Invoke(minutes);
            return;
        }
        SubmitRequested?.Invoke(minutes, null);
    }

    private void PinDigit(char digit)
    {
        // Digits beyond the PIN length are ignored.
        if (_pin.Length >= PinService.StaffPinLength) return;
        _pin += digit;
        Render();
    }

    private void PinBack()
    {
        if (_pin.Length == 0) return;
        // Drops the last digit; on an empty PIN the call does nothing.
        _pin = _pin[..^1];
        Render();
    }

    private void PinSubmit()
    {
        // Needs a chosen option and at least one digit, so a PIN shorter than StaffPinLength is
        // still sent.
        if (_pinMinutes is not { } minutes || _pin.Length == 0) return;
        var pin = _pin;
        // The PIN is cleared before the event is raised and _pinMinutes is kept, so the page stays
        // open and empty if the handler leaves the state at Offer.
        _pin = "";
        SubmitRequested?.Invoke(minutes, pin);
        // Renders after the handler, which may already have moved the window to another view.
        Render();
    }

    private void Render()
    {
        var offering = _state == State.Offer && _offer is not null;
        // The option buttons are rebuilt on every Render, and each button is bound to its own
        // minutes.
        _options.Children.Clear();
        if (offering)
        {
            // Labelled options take priority; when there are none, each bare increment becomes a
            // button, so increments 15 and 30 give "15 min" and "30 min".
            var choices = _offer!.Options.Count > 0
                ? _offer.Options.Select(o => (o.Minutes, o.Label))
                : _offer.Increments.Select(m => (m, $"{m} min"));
            foreach (var (minutes, label) in choices)
            {
                var button = new Button { Content = label, Margin = new Thickness(6) };
                button.SetResourceReference(StyleProperty, "TouchTileButton");
                button.Click += (_, _) => Pick(minutes);
                _options.Children.Add(button);
            }
        }
        // The PIN page takes the place of the options and the staff toggle; outside an offer it
        // stays hidden even if _pinMinutes is set.
        var pinOpen = offering && _pinMinutes is not null;
        _options.Visibility = offering && !pinOpen ? Visibility.Visible : Visibility.Collapsed;
        // The staff toggle appears only when the offer allows staff grants.
        _staffToggle.Visibility = offering && _offer!.StaffGrantAllowed && !pinOpen ? Visibility.Visible : Visibility.Collapsed;
        _pinPage.Visibility = pinOpen ? Visibility.Visible : Visibility.Collapsed;
        // The box row receives only the digit count against StaffPinLength, never the digits
        // themselves.
        PinBoxRow.Refresh(_pinBoxes, _pin.Length, PinService.StaffPinLength);
        _error.Visibility = string.IsNullOrEmpty(_error.Text) ? Visibility.Collapsed : Visibility.Visible;
        // Hide is offered only on the warning and the offer; every other view offers just the
        // dismiss button.
        _hide.Visibility = _state is State.Offer or State.Warning ? Visibility.Visible : Visibility.Collapsed;
        _dismiss.Visibility = _state == State.None ? Visibility.Collapsed : Visibility.Visible;
    }
}
