using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services;

namespace WelmeTor.Windows;

/// <summary>
/// The booking-extension prompt over MultiScreenWindowSet&lt;BookingExtensionWindow&gt;: every
/// BookingExtensionWindow verb is fanned across one window per screen. Window events are forwarded
/// to the prompt's own events once; staff PIN and staff mode interactions are mirrored directly on
/// the peer windows, never through the events, so mirroring can't loop.
/// </summary>
public sealed class BookingExtensionPrompt
{
    private MultiScreenWindowSet<BookingExtensionWindow> _set = null!;

    private BookingExtensionPrompt() { }

    public BookingInfo? Booking => _set.Lead?.Booking;   // one booking, in every window alike

    /// <summary>The screen the guest last submitted on.</summary>
    public System.Windows.Forms.Screen? LastInteractionScreen { get; private set; }

    public event Action<int, string?>? SubmitRequested;   // minutes, optional staff PIN
    public event Action? Dismissed;
    public event Action? HideRequested;
    public event Action? Closed;                          // the window set closed

    public static BookingExtensionPrompt Open()
    {
        var prompt = new BookingExtensionPrompt();
        prompt._set = MultiScreenWindowSet<BookingExtensionWindow>.Open(
            screen =>
            {
                var window = new BookingExtensionWindow();
                window.SubmitRequested += (minutes, pin) =>
                {
                    prompt.LastInteractionScreen = screen;   // remember where the guest tapped before raising
                    prompt.SubmitRequested?.Invoke(minutes, pin);
                };
                window.Dismissed += () => prompt.Dismissed?.Invoke();
                window.HideRequested += () => prompt.HideRequested?.Invoke();
                window.StaffPinRequested += minutes => prompt.MirrorPeers(window, w => w.MirrorStaffPin(minutes));
                window.StaffPinCancelled += () => prompt.MirrorPeers(window, w => w.MirrorPinBack());
                window.StaffModeToggled += on => prompt.MirrorPeers(window, w => w.MirrorStaffMode(on));
                return window;
            },
            (window, screen) => ScreenPlacement.ShowCenteredOnScreen(window, screen, null, "Booking"));
        prompt._set.Closed += () => prompt.Closed?.Invoke();
        return prompt;
    }

    public bool IsAwaitingOutcome => _set.Lead?.IsAwaitingOutcome ?? false;
    public bool IsSuccessState => _set.Lead?.IsSuccessState ?? false;
    public bool IsWarningState => _set.Lead?.IsWarningState ?? false;
    public bool IsFailureState => _set.Lead?.IsFailureState ?? false;

    public void ShowWarning(BookingInfo booking, string message) => _set.ForEach(w => w.ShowWarning(booking, message));
    public void UpdateWarning(BookingInfo booking, string message) => _set.ForEach(w => w.UpdateWarning(booking, message));

    /// <summary>Every window in the set shows the same offer.</summary>
    public void ShowOffer(BookingInfo booking, BookingExtensionOffer offer) => _set.ForEach(w => w.ShowOffer(booking, offer));
    public void UpdateOffer(BookingInfo booking, BookingExtensionOffer offer) => _set.ForEach(w => w.UpdateOffer(booking, offer));
    public void ShowRequestProgress(BookingInfo booking, BookingExtensionRequest request) => _set.ForEach(w => w.ShowRequestProgress(booking, request));
    public void ShowConfirming(int minutes) => _set.ForEach(w => w.ShowConfirming(minutes));
    public void ShowConfirmingPayment(BookingInfo booking, int minutes) => _set.ForEach(w => w.ShowConfirmingPayment(booking, minutes));
    public void ShowFailure(BookingInfo booking, string status, string? failureCode = null) => _set.ForEach(w => w.ShowFailure(booking, status, failureCode));
    public void ShowUnavailable(BookingInfo booking) => _set.ForEach(w => w.ShowUnavailable(booking));
    public void ShowSuccess(BookingInfo booking) => _set.ForEach(w => w.ShowSuccess(booking));
    public void ShowBusy() => _set.ForEach(w => w.ShowBusy());
    public void ShowPinError(string message) => _set.ForEach(w => w.ShowPinError(message));
    public void ShowOfferError(string message) => _set.ForEach(w => w.ShowOfferError(message));

    public void Close() => _set.CloseAll();

    // Applies a mirror call to every window except the one the interaction came from.
    private void MirrorPeers(BookingExtensionWindow origin, Action<BookingExtensionWindow> action) =>
        _set.ForEach(w => { if (!ReferenceEquals(w, origin)) action(w); });
}
