/*
 * Keeps one prompt window in step with the latest booking snapshot. OnBookingPayload stores each
 * heartbeat snapshot, and Reevaluate decides what the window should show. When a window is open,
 * Reevaluate moves it between states in a fixed priority order; when none is open, it decides
 * whether one should open. SubmitAsync creates extension requests, and polling and the checkout
 * embed follow each open request. Their results feed back into the shared fields: the confirm
 * baseline, the dismissal keys, the re-lock hold and the last polled request.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Windows;

namespace WelmeTor.Services;

/// <summary>
/// Drives the in-lane end-of-booking prompt: the extension offer, the end
/// warning for clock-started sessions, the progress of an extension request
/// (with an optional embedded checkout window), and the success or failure
/// notice that follows.
///
/// One prompt window is reused while it stays on the same booking. Dismissal
/// is sticky per booking and end time.
///
/// An open extension request is polled between heartbeats (with backoff, until
/// its deadline), and a re-lock hold keeps the booking's prompt alive while the
/// request settles.
///
/// Driven via <see cref="OnBookingPayload"/> and a 10s tick that re-evaluates
/// against the clock. Everything runs on the UI thread.
/// </summary>
public sealed class BookingExtensionService : IDisposable
{
    /// <summary>
    /// When this returns true, an open window is closed and no new window is opened, including the
    /// failure notice that a poll would otherwise open.
    /// </summary>
    private readonly Func<bool> _suppressed;
    /// <summary>
    /// Called after a staff grant or a poll-completed request, so the moved end_at can arrive
    /// without waiting for the next regular heartbeat.
    /// </summary>
    private readonly Action _requestHeartbeat;
    private readonly DispatcherTimer _tick;

    private BookingExtensionPrompt? _window;
    private BookingCheckoutWindow? _checkout;       // the embedded checkout window
    private string? _checkoutRequestId;             // the request the open checkout window belongs to
    private BookingInfo? _current;                  // latest booking snapshot
    private int? _dismissedBookingId;               // sticky dismissal
    private DateTime? _dismissedEndAt;
    private int? _warningDismissedBookingId;        // sticky dismissal of the end warning
    private DateTime? _warningDismissedEndAt;
    /// <summary>
    /// Reevaluate treats any later booking.EndAt than this value as the extension being confirmed.
    /// </summary>
    private DateTime? _confirmBaselineEndAt;        // set while awaiting a fresh end_at
    /// <summary>
    /// The request that a guest dismissal cancels; OnDismissed clears it after cancelling.
    /// </summary>
    private string? _openRequestId;

    // Open-request poll: between heartbeats only, and only while a request is open.
    private string? _pollRequestId;                 // request being polled
    private int? _pollBookingId;                    // its booking (poll ends if no longer current)
    private DateTime _pollNextUtc;                  // backoff-scheduled next poll
    private DateTime _pollDeadlineUtc;              // stop polling here (TTL) — the heartbeat carries on
    private int _pollFailures;                      // consecutive failures → backoff
    /// <summary>
    /// Blocks a second poll from starting while the previous poll is still awaiting its reply.
    /// </summary>
    private bool _pollInFlight;
    private string? _pollLastStatus;                // what the last frame showed, so a poll
    private string? _pollLastCheckoutUrl;           // only re-renders when something moved
    private BookingExtensionRequest? _pollLastRequest;  // last request seen
    private int? _pollLastRequestBookingId;         // booking that request belonged to
    private int? _holdBookingId;                    // re-lock hold
    /// <summary>
    /// The hold counts only while ExtensionHoldRules.Stands accepts this time; a null value means
    /// there is no hold.
    /// </summary>
    private DateTime? _holdUntilUtc;
    // A request the guest cancelled is never tracked again.
    private string? _cancelledRequestId;
    // After a confirmed extension the prompt stays closed for a short while.
    private DateTime? _reopenNotBeforeUtc;
    /// <summary>
    /// The poll also stores a settled request's id here, so a heartbeat outcome with that same id
    /// is not shown a second time.
    /// </summary>
    private string? _handledOutcomeId;      // last outcome already shown
    // One draw-time offer refresh per booking and end time.
    private int? _drawRefreshBookingId;
    private DateTime? _drawRefreshEndAt;

    /// <summary>
    /// The timer starts at once, so the prompt is re-checked every 10 seconds even before the first
    /// payload arrives.
    /// </summary>
    public BookingExtensionService(Func<bool> suppressed, Action requestHeartbeat)
    {
        _suppressed = suppressed;
        _requestHeartbeat = requestHeartbeat;
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _tick.Tick += (_, _) => Reevaluate();
        _tick.Start();
    }

    /// <summary>
    /// Stops the tick before closing, so no tick re-evaluates against a half-closed window.
    /// </summary>
    public void Dispose()
    {
        _tick.Stop();
        CloseWindow();
    }

    private static SubscriptionService? Subscription =>
        (Application.Current as App)?.SubscriptionService;

    /// <summary>
    /// Unlike WarningEnabled, extensions count as on when the setting is missing; only an explicit
    /// false turns them off.
    /// </summary>
    private static bool ExtensionsEnabled() =>
        (Application.Current as App)?.CurrentSettings?.Booking?.Extensions?.Enabled != false;

    private static BookingEndWarningOptions? WarningOptions =>
        (Application.Current as App)?.CurrentSettings?.Booking?.EndWarning;

    /// <summary>Off unless the end warning is explicitly enabled.</summary>
    private static bool WarningEnabled() =>
        WarningOptions?.Enabled == true;

    /// <summary>
    /// Updates the snapshot and re-evaluates at once. Two rewrites happen first: carrying the
    /// end-warning dismissal forward to a continuing booking, and keeping the held booking alive
    /// through a null payload.
    /// </summary>
    public void OnBookingPayload(BookingInfo? current)
    {
        // A successor booking inherits its predecessor's end-warning dismissal.
        if (current?.ContinuesBookingId is { } before &&
            _warningDismissedBookingId == before)
            _warningDismissedBookingId = current.Id;

        // Without this, a null payload would reach Reevaluate as "no booking" and close a window
        // that is still following a request.
        if (current is null && _current is { } relocked && HoldsRelock(relocked.Id))
        {
            // While the re-lock hold stands, keep the last snapshot, carrying
            // the last polled request when it belongs to that booking.
            var synthetic = _pollLastRequest is { } request &&
                            _pollLastRequestBookingId == relocked.Id
                ? relocked with { PendingExtensionRequest = request }
                : relocked;

            current = synthetic;
        }

        // A different booking → drop the previous booking's re-lock hold.
        if (current is not null && _holdBookingId is { } heldFor && heldFor != current.Id)
            DropHold("a different booking is current");

        _current = current;
        Reevaluate();
    }

    public bool HoldsRelock(int bookingId) =>
        _holdBookingId == bookingId && ExtensionHoldRules.Stands(_holdUntilUtc, DateTime.UtcNow);

    /// <summary>
    /// A null end time means the rules give no hold, so any existing hold is dropped. The log line
    /// is written only when the booking or end time actually changes, so repeated polls with the
    /// same deadline stay quiet.
    /// </summary>
    private void Hold(int bookingId, DateTime? untilUtc, string why)
    {
        if (untilUtc is null)
        {
            DropHold(why);
            return;
        }

        var changed = _holdBookingId != bookingId || _holdUntilUtc != untilUtc;
        _holdBookingId = bookingId;
        _holdUntilUtc = untilUtc;
        if (changed)
            App.Log("Booking", $"Re-lock hold for booking {bookingId} until {untilUtc:HH:mm:ss}Z — {why}");
    }

    private void DropHold(string why)
    {
        if (_holdBookingId is null)
            return;

        App.Log("Booking", $"Re-lock hold for booking {_holdBookingId} dropped — {why}");
        _holdBookingId = null;
        _holdUntilUtc = null;
    }

    /// <summary>
    /// First tracks and polls any open request, then either moves an open window to its proper
    /// state or decides whether to open one. In both branches a settled outcome or an open request
    /// is checked before the offer, and the offer before the warning.
    /// </summary>
    private void Reevaluate()
    {
        var booking = _current;
        var pending = booking?.PendingExtensionRequest;
        // A request the guest cancelled is skipped even if the heartbeat still reports it as
        // pending.
        if (pending is { Status: "pending" or "awaiting_push" } && pending.Id != _cancelledRequestId)
            TrackOpenRequest(booking!, pending);

        PollOpenRequestIfDue(booking);

        // Read as: no booking, or both features off; then no prompt of any kind is shown.
        if (booking is null || !ExtensionsEnabled() && !WarningEnabled())
        {
            CloseWindow();
            return;
        }

        // Booking deadlines are compared with server time, while hold, poll and reopen timestamps
        // use the local UTC clock.
        var now = BookingService.ServerNowUtc();
        // For a chain of continuing bookings, the warning is timed to the session's end rather
        // than this link's end, so warningBooking carries that end time.
        var sessionEnd = BookingContinuationRules.SessionEnd(booking);
        var warningBooking = sessionEnd == booking.EndAt ? booking : booking with { EndAt = sessionEnd };
        // Only the last link of a session is offered an extension.
        var offer = ExtensionsEnabled() && BookingContinuationRules.IsLastLink(booking) ? booking.Extension : null;
        // The lead time is at least one minute: PromptBeforeEndMinutes of 5 with an 11:00 end
        // makes the offer due from 10:55, and 0 makes it due from 10:59.
        var offerDue = offer is not null &&
                       now >= booking.EndAt.AddMinutes(-Math.Max(1, offer.PromptBeforeEndMinutes));
        var warning = WarningOptions;
        // A warning dismissal counts only for the same booking and the same session end, so a
        // later end time brings the warning back.
        var warningDismissed = _warningDismissedBookingId == booking.Id && _warningDismissedEndAt == sessionEnd;
        var warningDue = WarningEnabled() && warning is not null && !warningDismissed &&
                         now >= sessionEnd.AddMinutes(-Math.Max(1, warning.MinutesBeforeEnd));

        if (_window is not null)
        {
            if (_suppressed())
            {
                CloseWindow();
                return;
            }

            // A warning may carry over to the booking that continues it.
            if (_window.Booking?.Id != booking.Id &&
                !(_window.IsWarningState && booking.ContinuesBookingId == _window.Booking?.Id))
            {
                CloseWindow();
                return;
            }

            // A success notice is left alone until the guest closes it.
            if (_window.IsSuccessState)
                return;

            // Example: a request made while the booking ended at 11:00 sets the baseline to 11:00;
            // a heartbeat with EndAt 11:30 shows success and blocks reopening for 90 seconds.
            if (_confirmBaselineEndAt is { } baseline && booking.EndAt > baseline)
            {
                App.Log("Booking", $"Extension confirmed: booking {booking.Id} now ends {booking.EndAt:HH:mm}Z");
                _confirmBaselineEndAt = null;
                _openRequestId = null;
                _reopenNotBeforeUtc = DateTime.UtcNow.AddSeconds(90);
                DropHold("end_at moved");
                CloseCheckout();
                _window.ShowSuccess(booking);
                return;
            }

            // A failure notice stays up until the booking's end, or longer while the re-lock hold
            // stands.
            if (_window.IsFailureState)
            {
                if (now >= booking.EndAt && !HoldsRelock(booking.Id))
                    CloseWindow();
                return;
            }

            if (_window.IsAwaitingOutcome)
            {
                // The poll already saw this request complete; wait for the new end_at.
                if (booking.PendingExtensionRequest is { } shown &&
                    _pollLastRequest is { Status: "completed" } polled && polled.Id == shown.Id)
                    return;

                // The request is still open, so the progress view and checkout embed follow the
                // heartbeat's copy.
                if (booking.PendingExtensionRequest is { } progress)
                {
                    _openRequestId = progress.Id;
                    _window.ShowRequestProgress(booking, progress);
                    SyncCheckoutEmbed(progress);
                    return;
                }

                // The request vanished from the heartbeat without the end moving. It either ended
                // as a reported failure, or the prompt is dismissed for this end time.
                if (_confirmBaselineEndAt.HasValue)
                {
                    _confirmBaselineEndAt = null;
                    _openRequestId = null;
                    CloseCheckout();

                    if (TakeFailureOutcome(booking) is { } outcome)
                    {
                        StopPolling($"{outcome.Status} (from the heartbeat)");
                        Hold(booking.Id, ExtensionHoldRules.SettledUntil(outcome.Status, DateTime.UtcNow), outcome.Status);
                        _window.ShowFailure(booking, outcome.Status, outcome.FailureCode);
                        return;
                    }

                    App.Log("Booking", $"Extension request cleared without a new end_at (booking {booking.Id}) — dismissing prompt");
                    StopPolling("request cleared");
                    DropHold("request cleared without an outcome");
                    RememberDismissed(booking);
                    CloseWindow();
                }
                return;
            }

            // A request appeared while the window was showing an offer or warning. ??= keeps any
            // baseline and request id that were already set.
            if (ExtensionsEnabled() && booking.PendingExtensionRequest is { } openRequest)
            {
                _confirmBaselineEndAt ??= booking.EndAt;
                _openRequestId ??= openRequest.Id;
                TrackOpenRequest(booking, openRequest);
                _window.ShowRequestProgress(booking, openRequest);
                SyncCheckoutEmbed(openRequest);
                return;
            }

            // Past the session end with nothing pending, no offer or warning applies any more.
            if (now >= sessionEnd)
            {
                CloseWindow();
                return;
            }

            if (offer is not null && offerDue)
            {
                // Switching from a warning to the offer needs a full redraw and a fresh fetch of
                // the offer; an offer already on screen is updated in place.
                if (_window.IsWarningState)
                {
                    _window.ShowOffer(booking, offer);
                    RefreshOfferAtDraw(booking);
                    return;
                }
                _window.UpdateOffer(booking, offer);
                return;
            }

            if (warningDue)
            {
                if (_window.IsWarningState)
                {
                    _window.UpdateWarning(warningBooking, warning?.Message);
                    return;
                }
                _window.ShowWarning(warningBooking, warning?.Message);
                return;
            }

            // Nothing is due yet, for example because the lead time was shortened, so the window
            // goes.
            CloseWindow();
            return;
        }

        var ended = now >= sessionEnd;
        // After the session end, a window opens only while the hold stands, which covers a failure
        // notice or a still-open request.
        if (ended && !HoldsRelock(booking.Id))
            return;
        if (_suppressed())
            return;
        if (_reopenNotBeforeUtc is { } notBefore && DateTime.UtcNow < notBefore)
            return;

        // Checked before the dismissal test, so a failure is shown even after the guest dismissed
        // the offer for this end time.
        if (ExtensionsEnabled() && TakeFailureOutcome(booking) is { } failure)
        {
            StopPolling($"{failure.Status} (from the heartbeat)");
            Hold(booking.Id, ExtensionHoldRules.SettledUntil(failure.Status, DateTime.UtcNow), failure.Status);
            OpenWindow(booking, "failure notice");
            _window!.ShowFailure(booking, failure.Status, failure.FailureCode);
            return;
        }

        // The dismissal applies only to the booking's exact end time; once an extension moves the
        // end, the prompt may return.
        if (_dismissedBookingId == booking.Id && _dismissedEndAt == booking.EndAt)
            return;

        if (ExtensionsEnabled() && booking.PendingExtensionRequest is { } pendingRequest)
        {
            _confirmBaselineEndAt ??= booking.EndAt;
            _openRequestId ??= pendingRequest.Id;
            TrackOpenRequest(booking, pendingRequest);
            OpenWindow(booking, "request progress");
            _window!.ShowRequestProgress(booking, pendingRequest);
            SyncCheckoutEmbed(pendingRequest);
            return;
        }

        // Past the end, only a failure notice or request progress is worth opening for, and both
        // were handled above.
        if (ended)
            return;

        if (offer is not null && offerDue)
        {
            OpenWindow(booking, "offer");
            _window!.ShowOffer(booking, offer);
            RefreshOfferAtDraw(booking);
            return;
        }

        if (warningDue)
        {
            OpenWindow(warningBooking, "warning");
            _window!.ShowWarning(warningBooking, warning?.Message);
        }
    }

    /// <summary>
    /// Each handler closes over this particular window and reads window.Booking when the event
    /// fires, because the same window may later be redrawn for a continuing booking.
    /// </summary>
    private void OpenWindow(BookingInfo booking, string kind)
    {
        var window = BookingExtensionPrompt.Open();
        window.SubmitRequested += (minutes, staffPin) =>
        {
            if (window.Booking is { } current)
                _ = SubmitAsync(current, minutes, staffPin);
        };
        window.Dismissed += () =>
        {
            if (window.Booking is { } current)
                OnDismissed(current);
        };
        // Hiding records the dismissal but, unlike Dismissed, does not cancel an open request.
        window.HideRequested += () =>
        {
            if (window.Booking is { } current)
                RememberDismissed(current);
            CloseWindow();
        };
        // The reference check keeps a late Closed event from an older window from clearing a newer
        // window's state.
        window.Closed += () =>
        {
            if (ReferenceEquals(_window, window))
            {
                _window = null;
                _confirmBaselineEndAt = null;
            }
        };
        _window = window;
        App.Log("Booking",
            $"End-of-booking prompt opened: {kind} (booking {booking.Id}, ends {booking.EndAt:HH:mm}Z)" +
            $" on {System.Windows.Forms.Screen.AllScreens.Length} monitor(s)");
    }

    /// <summary>
    /// The baseline is set before the call so that a staff grant is detected when the heartbeat's
    /// end time moves. After the await, the result is dropped if the window has closed or moved to
    /// another booking.
    /// </summary>
    private async Task SubmitAsync(BookingInfo booking, int minutes, string staffPin)
    {
        var subscription = Subscription;
        if (subscription is null)
            return;

        _confirmBaselineEndAt = booking.EndAt;
        _window?.ShowBusy();
        var result = await subscription.CreateBookingExtensionRequestAsync(booking.Id, minutes, staffPin, default);
        if (_window is null || _window.Booking?.Id != booking.Id)
            return;

        if (result.Success)
        {
            _openRequestId = result.Request?.Id;
            // A request that is not yet completed needs progress, a checkout embed and polling; a
            // completed request, or no request at all, means staff granted it and only the new
            // end_at is awaited.
            if (result.Request is { } request && request.Status != "completed")
            {
                App.Log("Booking", $"Extension request created +{minutes}min (booking {booking.Id}, mode={request.Mode}, status={request.Status})");
                _window.ShowRequestProgress(booking, request);
                SyncCheckoutEmbed(request);
                TrackOpenRequest(booking, request);
            }
            else
            {
                App.Log("Booking", $"Extension staff-granted +{minutes}min (booking {booking.Id}) — confirming");
                _window.ShowConfirming(minutes);
                _requestHeartbeat();
            }
            return;
        }

        // With no request created, there is nothing to confirm.
        _confirmBaselineEndAt = null;
        switch (result.Error)
        {
            case "invalid_staff_pin":
                _window.ShowPinError("Incorrect staff PIN.");
                break;
            case "extension_unavailable":
            case "staff_grant_not_allowed":
                // Only extension_unavailable, with no reason or one of these three, counts as the
                // slot being taken; staff_grant_not_allowed is always false here.
                var slotTaken = result.Error == "extension_unavailable" &&
                                result.Reason is null or "exceeds_available_minutes"
                                    or "no_room_before_next_booking" or "no_offerable_length";
                await RefreshAvailabilityAsync(booking, slotTaken);
                break;
            case "booking_not_for_this_bay":
                App.Log("Booking", $"Extension request rejected: booking {booking.Id} not for this bay");
                CloseWindow();
                break;
            default:
                _window.ShowOfferError("Something went wrong — please try again or see staff.");
                break;
        }
    }

    /// <summary>
    /// Fetches the offer again after a rejected tap. With nothing left, the prompt is dismissed for
    /// this end time and either explains that the slot is gone or simply closes; otherwise the
    /// remaining lengths are redrawn with a note.
    /// </summary>
    private async Task RefreshAvailabilityAsync(BookingInfo booking, bool slotTaken = false)
    {
        var subscription = Subscription;
        var offer = subscription is null
            ? null
            : await subscription.GetBookingExtensionAsync(booking.Id, default);
        if (_window is null || _window.Booking?.Id != booking.Id)
            return;

        if (offer is null || offer.Increments.Count == 0)
        {
            RememberDismissed(booking);
            if (slotTaken)
            {
                App.Log("Booking", $"Extension no longer available after a tap (booking {booking.Id}) — the next slot was just booked; telling the customer");
                _window.ShowUnavailable(booking);
            }
            else
            {
                App.Log("Booking", $"Extension no longer available (booking {booking.Id}) — closing prompt");
                CloseWindow();
            }
        }
        else
        {
            _window.ShowOffer(booking, offer);
            _window.ShowOfferError("That length just sold out — here's what still fits.");
        }
    }

    /// <summary>
    /// A warning dismissal records only the warning keys. Any other dismissal cancels the open
    /// request, without waiting for the reply, and records a normal dismissal.
    /// </summary>
    private void OnDismissed(BookingInfo booking)
    {
        if (_window?.IsWarningState == true)
        {
            _warningDismissedBookingId = booking.Id;
            _warningDismissedEndAt = booking.EndAt;
            CloseWindow();
            return;
        }

        if (_openRequestId is { } requestId)
        {
            _openRequestId = null;
            // Stored so that Reevaluate never tracks this request again, even if a heartbeat still
            // lists it as pending.
            _cancelledRequestId = requestId;
            StopPolling("dismissed by the guest — cancelling");
            DropHold("the guest cancelled the request");
            _ = Subscription?.CancelBookingExtensionRequestAsync(requestId, default);
        }

        RememberDismissed(booking);
        CloseWindow();
    }

    /// <summary>
    /// Marks every new outcome as handled, whatever its status, so each outcome id is considered
    /// only once. Only declined, failed and expired outcomes are returned for display.
    /// </summary>
    private BookingExtensionOutcome? TakeFailureOutcome(BookingInfo booking)
    {
        var outcome = booking.LastExtensionOutcome;
        if (outcome is null || outcome.Id == _handledOutcomeId)
            return null;

        _handledOutcomeId = outcome.Id;
        if (outcome.Status is not ("declined" or "failed" or "expired"))
            return null;

        App.Log("Booking",
            $"Extension request {outcome.Id} ended {outcome.Status} (+{outcome.Minutes}min, mode={outcome.Mode})" +
            (string.IsNullOrEmpty(outcome.FailureReason) ? "" : " — " + outcome.FailureReason));
        return outcome;
    }

    private void RememberDismissed(BookingInfo booking)
    {
        _dismissedBookingId = booking.Id;
        _dismissedEndAt = booking.EndAt;
    }

    /// <summary>
    /// The field and baseline are cleared before Close, so the window's own Closed handler finds a
    /// different _window and does nothing.
    /// </summary>
    private void CloseWindow()
    {
        CloseCheckout();
        if (_window is null)
            return;

        var window = _window;
        _window = null;
        _confirmBaselineEndAt = null;
        try
        {
            window.Close();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does nothing for a completed request or for the request already being polled, so repeated
    /// heartbeats do not reset its backoff. A new request resets all poll state and holds the
    /// booking until its deadline.
    /// </summary>
    private void TrackOpenRequest(BookingInfo booking, BookingExtensionRequest request)
    {
        if (request.Status == "completed")
            return;
        if (_pollRequestId == request.Id)
            return;

        var now = DateTime.UtcNow;
        _pollRequestId = request.Id;
        _pollBookingId = booking.Id;
        _pollFailures = 0;
        _pollInFlight = false;
        _pollLastStatus = request.Status;
        _pollLastCheckoutUrl = request.CheckoutUrl;
        _pollLastRequest = request;
        _pollLastRequestBookingId = booking.Id;
        _pollNextUtc = now + ExtensionPollSchedule.Delay(0);
        _pollDeadlineUtc = ExtensionHoldRules.OpenUntil(request.ExpiresAtUtc, now);
        Hold(booking.Id, _pollDeadlineUtc, $"request {request.Id} is {request.Status}");
        App.Log("Booking", $"Extension request {request.Id}: polling every {ExtensionPollSchedule.Delay(0).TotalSeconds:0}s until {_pollDeadlineUtc:HH:mm:ss}Z");
    }

    /// <summary>
    /// Only the tracking ids are cleared; the last status, URL and request are kept for the
    /// synthetic snapshot and the awaiting-outcome check in Reevaluate.
    /// </summary>
    private void StopPolling(string why)
    {
        if (_pollRequestId is null)
            return;

        App.Log("Booking", $"Extension request {_pollRequestId}: polling stopped — {why}");
        _pollRequestId = null;
        _pollBookingId = null;
    }

    /// <summary>
    /// Called on every re-evaluation; it starts a poll only when one is tracked, none is in flight,
    /// the booking is still current, the deadline has not passed and the backoff time has arrived.
    /// </summary>
    private void PollOpenRequestIfDue(BookingInfo? booking)
    {
        if (_pollRequestId is null || _pollInFlight)
            return;

        if (booking is null || booking.Id != _pollBookingId)
        {
            StopPolling("the booking is no longer current");
            return;
        }

        var now = DateTime.UtcNow;
        if (now >= _pollDeadlineUtc)
        {
            StopPolling("TTL passed; the heartbeat carries whatever follows");
            return;
        }
        if (now < _pollNextUtc)
            return;

        _pollInFlight = true;
        _ = PollOpenRequestAsync(booking, _pollRequestId);
    }

    /// <summary>
    /// Exceptions become a failed result, and _pollInFlight is cleared in finally so that a failure
    /// cannot stall polling. The reply is discarded if tracking has moved on to another request or
    /// has stopped.
    /// </summary>
    private async Task PollOpenRequestAsync(BookingInfo booking, string requestId)
    {
        ExtensionRequestResult result;
        try
        {
            var subscription = Subscription;
            result = subscription is null
                ? new ExtensionRequestResult(false, "no subscription", null, null)
                : await subscription.GetBookingExtensionRequestAsync(requestId, default);
        }
        catch (Exception ex)
        {
            result = new ExtensionRequestResult(false, "Connection error: " + ex.Message, null, null);
        }
        finally
        {
            _pollInFlight = false;
        }

        if (_pollRequestId != requestId)
            return;

        if (!result.Success || result.Request is null)
        {
            // not_found ends both polling and the hold; any other failure backs off by
            // ExtensionPollSchedule.Delay of the consecutive failure count.
            if (result.Error == "not_found")
            {
                StopPolling("server answered not_found");
                DropHold("the server does not know the request");
                return;
            }

            _pollFailures++;
            _pollNextUtc = DateTime.UtcNow + ExtensionPollSchedule.Delay(_pollFailures);
            App.Log("Booking", $"Extension request {requestId}: poll failed ({result.Error}) — retry in {ExtensionPollSchedule.Delay(_pollFailures).TotalSeconds:0}s, heartbeat remains the fallback");
            return;
        }

        var request = result.Request;
        // A good reply resets the backoff to the base delay.
        _pollFailures = 0;
        _pollNextUtc = DateTime.UtcNow + ExtensionPollSchedule.Delay(0);

        switch (request.Status)
        {
            case "completed":
                StopPolling("completed");
                // Kept so that Reevaluate, while awaiting the outcome, waits for the heartbeat's
                // new end_at instead of treating the vanished request as cleared.
                _pollLastRequest = request;
                Hold(booking.Id, ExtensionHoldRules.SettledUntil("completed", DateTime.UtcNow), "completed — bridging to the heartbeat");
                App.Log("Booking", $"Extension request {requestId}: completed (resolved by poll) — requesting heartbeat");
                CloseCheckout();
                if (_window?.Booking?.Id == booking.Id && _window.IsAwaitingOutcome)
                    _window.ShowConfirmingPayment(booking, request.Minutes);
                _requestHeartbeat();
                return;

            case "declined":
            case "failed":
            case "expired":
            case "canceled":
                StopPolling(request.Status);
                _pollLastRequest = request;
                Hold(booking.Id, ExtensionHoldRules.SettledUntil(request.Status, DateTime.UtcNow), request.Status);
                // Keeps a heartbeat outcome with this id from showing the same result again.
                _handledOutcomeId = requestId;
                _confirmBaselineEndAt = null;
                if (_openRequestId == requestId)
                    _openRequestId = null;
                CloseCheckout();

                // A cancellation only closes a window that is waiting on this request; there is no
                // failure notice for it.
                if (request.Status == "canceled")
                {
                    if (_window?.Booking?.Id == booking.Id && _window.IsAwaitingOutcome)
                        CloseWindow();
                    return;
                }

                App.Log("Booking",
                    $"Extension request {requestId}: {request.Status} (resolved by poll)" +
                    (request.FailureCode != null ? " code=" + request.FailureCode : "") +
                    (string.IsNullOrEmpty(request.FailureReason) ? "" : " — " + request.FailureReason));

                // If no window shows this booking, one is opened for the notice, unless the
                // booking is no longer current or prompts are suppressed.
                if (_window is null || _window.Booking?.Id != booking.Id)
                {
                    if (_current?.Id != booking.Id || _suppressed())
                        return;
                    OpenWindow(booking, "failure notice (poll)");
                }
                _window!.ShowFailure(booking, request.Status, request.FailureCode);
                return;

            // Still open: the hold is renewed up to the poll deadline, and the window redraws only
            // when the status or checkout URL has changed.
            default:
                _pollLastRequest = request;
                Hold(booking.Id, _pollDeadlineUtc, $"request {requestId} is {request.Status}");
                if (request.Status != _pollLastStatus || request.CheckoutUrl != _pollLastCheckoutUrl)
                {
                    _pollLastStatus = request.Status;
                    _pollLastCheckoutUrl = request.CheckoutUrl;
                    if (_window?.Booking?.Id == booking.Id && _window.IsAwaitingOutcome)
                    {
                        _window.ShowRequestProgress(booking, request);
                        SyncCheckoutEmbed(request);
                    }
                }
                return;
        }
    }

    /// <summary>
    /// Fetches the offer once per booking and end time when it is drawn, without waiting for the
    /// reply.
    /// </summary>
    private void RefreshOfferAtDraw(BookingInfo booking)
    {
        if (_drawRefreshBookingId == booking.Id && _drawRefreshEndAt == booking.EndAt)
            return;

        _drawRefreshBookingId = booking.Id;
        _drawRefreshEndAt = booking.EndAt;
        _ = RefreshOfferAtDrawAsync(booking);
    }

    private async Task RefreshOfferAtDrawAsync(BookingInfo booking)
    {
        var subscription = Subscription;
        if (subscription is null)
            return;

        BookingExtensionOffer? offer;
        try
        {
            offer = await subscription.GetBookingExtensionAsync(booking.Id, default);
        }
        catch (Exception ex)
        {
            App.Log("Booking", $"Extension draw-time refresh failed (booking {booking.Id}): {ex.Message} — heartbeat copy stands");
            return;
        }

        // An empty or missing offer leaves the heartbeat copy on screen, and a window already
        // following a request is not redrawn.
        if (offer is null || offer.Increments.Count == 0)
            return;
        if (_window is null || _window.Booking?.Id != booking.Id || _window.IsAwaitingOutcome)
            return;

        _window.UpdateOffer(booking, offer);
    }

    /// <summary>
    /// Off unless explicitly enabled, unlike extensions.
    /// </summary>
    private static bool CheckoutEmbedEnabled() =>
        (Application.Current as App)?.CurrentSettings?.Booking?.Extensions?.CheckoutEmbed ?? false;

    /// <summary>
    /// Closes an embed that is no longer wanted or that belongs to another request, then opens at
    /// most one embed per request. Completed requests and requests without a checkout URL get none.
    /// </summary>
    private void SyncCheckoutEmbed(BookingExtensionRequest request)
    {
        var wanted = CheckoutEmbedEnabled() && request.Status != "completed" &&
                     !string.IsNullOrEmpty(request.CheckoutUrl);
        if (!wanted || _checkoutRequestId != request.Id)
            CloseCheckout();
        if (!wanted || _checkout is not null)
            return;

        var subscription = Subscription;
        if (subscription is null)
            return;

        var returnUrl = subscription.ApiBaseUrl.TrimEnd('/') + "/booking-extension/return/";
        // Prefers the screen the guest last tapped, falling back to the primary screen.
        var screen = _window?.LastInteractionScreen ?? System.Windows.Forms.Screen.PrimaryScreen;
        if (screen is null)
            return;

        var requestId = request.Id;
        var minutes = request.Minutes;
        var window = new BookingCheckoutWindow(request.CheckoutUrl!, returnUrl);
        // Events from a window that has since been replaced are ignored. A return that was not a
        // cancellation shows "confirming payment", but only while the request is still the open
        // one.
        window.ReturnReached += canceled =>
        {
            if (!ReferenceEquals(_checkout, window))
                return;
            _checkout = null;
            _checkoutRequestId = null;
            if (!canceled && _window?.Booking is { } current && _openRequestId == requestId)
                _window.ShowConfirmingPayment(current, minutes);
        };
        window.Dismissed += () =>
        {
            if (!ReferenceEquals(_checkout, window))
                return;
            _checkout = null;
            _checkoutRequestId = null;
            App.Log("Booking", $"Checkout embed closed by the guest (request {requestId}) — request stays open, QR stays up");
        };

        _checkout = window;
        _checkoutRequestId = requestId;
        App.Log("Booking",
            $"Checkout embed opened on {screen.DeviceName}" +
            $"{(_window?.LastInteractionScreen is null ? " (no tap recorded — primary)" : " (the screen the guest tapped)")}" +
            $" (request {requestId})");
        ScreenPlacement.ShowCenteredOnScreen(window, screen, null, "Booking");
        window.Topmost = true;
    }

    /// <summary>
    /// The fields are cleared before CloseQuietly, so any event the closing window raises fails the
    /// reference check in its handlers.
    /// </summary>
    private void CloseCheckout()
    {
        if (_checkout is null)
            return;

        var checkout = _checkout;
        _checkout = null;
        _checkoutRequestId = null;
        checkout.CloseQuietly();
    }
}
