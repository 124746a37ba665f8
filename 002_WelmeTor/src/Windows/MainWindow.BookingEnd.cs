/*
 * Ends a booking on the bay computer and decides what the bay does next. It also supports the lock
 * screen's staff-unlock offer and the guest's choice of app mode. EndBookingSession clears
 * per-booking state and resets player sync. It then keeps a Hold lock, hands another standing lock
 * to RelockAfterBooking, or runs that relock at once. RelockAfterBooking picks one outcome: a
 * cancellation notice, leaving the bay open under a staff unlock, a deferred re-lock grace, or an
 * immediate sim lock. ChooseLockScreenMode applies the chosen mode, then polls every half second
 * until the switch is done (or its wait ran out) and the lock window finishes its unlock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Sharing.Api;

namespace WelmeTor.Windows
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Waits at most ten seconds for ApiSharingService's exit spool and wraps that task as a
		/// ValueTask.
		/// </summary>
		private static ValueTask WaitForShareSpoolOnExit()
			=> new ValueTask(ApiSharingService.WaitForExitSpoolAsync(TimeSpan.FromSeconds(10)));

		private void EndBookingSession(BookingInfo previous, BookingDeactivationReason reason)
		{
			App.Log("Booking", $"Deactivated id={previous.Id} reason={reason}");
			_appMode.HolderEnded(previous.Id, null);
			// This is read before any state changes, because a grace period later applies only if
			// the bay was unlocked when the booking ended.
			var wasUnlockedAtEnd = _activeLockWindow is null;
			// This captures the roster baseline and carried names before they are cleared below,
			// so a grace session can still use them.
			var endedSession = new EndedSession(previous, _bookingRosterBaseline, _sessionCarriedNames);
			_graceSession = null;
			_sessionCarriedNames = Array.Empty<string>();
			_unlockedBookingId = null;
			_unlockedBookingPin = null;
			// A staff grant survives only when it is a StaffChoice grant and its unlock is active;
			// every other grant is cleared here.
			if (_simLockGrantKind != GrantExpiryKind.StaffChoice || !_simLockUnlockGrant)
				ClearStaffGrant(false);
			else
				App.Log("BookingLock", "Booking ended under a staff unlock that outlives it — bay stays open");
			// This is read after the clear, so it is true only when a staff unlock outlived the
			// booking, and then RelockAfterBooking leaves the bay open.
			var staffUnlockOutlives = _simLockUnlockGrant;
			_relockGraceUntil = null;
			_activeBooking = null;
			_bookingRosterBaseline = null;
			PinService.ClearBookingPin();
			foreach (var round in _roundServices)
				round.ActiveBookingRules = null;

			if (_playerSync is not null)
			{
				_playerSync.ActiveBooking = null;
				_playerSync.ActivePolicy = null;
				// A replacement takes the booking service's current booking, and any other reason
				// takes the pending one. If that is the booking just ended, it becomes null so the
				// ended booking is never applied again.
				var next = reason == BookingDeactivationReason.Replaced
					? _bookingService.CurrentBooking
					: _playerSync.PendingBooking;
				if (next?.Id == previous.Id)
					next = null;
				if (_playerSync.PendingBooking?.Id == previous.Id)
					_playerSync.PendingBooking = null;
				// When the app lifecycle manages GSPro, the transition is only logged here.
				// Otherwise the transition task starts and is not awaited.
				if (_appLifecycle.GsproManaged)
					App.Log("Booking", $"Transition for id={previous.Id} rides the app lifecycle"
					                   + (next is not null ? $" (fresh apps for id={next.Id})" : " (reset at the close)"));
				else
					_playerSync.ApplyBookingTransitionAsync(next, default);
			}

			// A Hold lock is left standing. Any other open lock is handed off with
			// RelockAfterBooking as its follow-up, and with no lock open the relock runs
			// immediately.
			if (_activeLockWindow is not { LockReason: BookingLockReason.Hold })
			{
				if (_activeLockWindow is not null)
					HandOffStandingLock("booking_ended", RelockAfterBooking, previous.Id);
				else
					RelockAfterBooking();
			}

			// The projector is told about the end only when no replacement booking follows.
			if (reason != BookingDeactivationReason.Replaced)
				_projectorControl?.OnBookingDeactivated(previous, reason);
			ObserveBayUse();
			PersistLockSession();

			void RelockAfterBooking()
			{
				var options = CurrentBookingOptions();
				var simLock = options.SimLockEnabled;
				var inRound = LiveRoundService?.GetCurrentContext(null, null, null) is not null;
				// The notice is clamped to 0–600 seconds. For example, 900 becomes 600, a missing
				// value uses DefaultCancellationNoticeSeconds, and -5 becomes 0, which turns the
				// notice off.
				var notice = Math.Clamp(options.CancellationNoticeSeconds.GetValueOrDefault(DefaultCancellationNoticeSeconds), 0, 600);
				// A null SimLockEnabled still allows the notice, because only an explicit false
				// blocks it.
				if (reason == BookingDeactivationReason.Cancelled && inRound
				    && simLock != false && notice > 0 && !staffUnlockOutlives)
				{
					_cancellationNoticeUntil = BookingService.ServerNowUtc().AddSeconds(notice);
					_cancellationBookingId = previous.Id;
					App.Log("BookingLock", $"Booking id={previous.Id} cancelled mid-round — showing notice for {notice}s");
					OpenLockWindow(BookingLockReason.Cancellation, "booking_cancelled", "Your booking has been cancelled.", null, null);
					return;
				}

				if (staffUnlockOutlives)
					return;

				// A null or false sim lock never locks the bay; only an expiry records a grace
				// window, in the else branch.
				if (simLock == true)
				{
					// ComputeRelockGraceUntil may return null, and then the bay locks at once
					// instead of waiting.
					DateTime? graceUntil = reason == BookingDeactivationReason.Expired && wasUnlockedAtEnd
						? ComputeRelockGraceUntil(previous)
						: null;
					if (graceUntil is { } until)
					{
						_relockGraceUntil = until;
						_graceSession = endedSession;
						App.Log("BookingLock", $"Booking id={previous.Id} expired — deferring re-lock until {until:HH:mm:ss}Z");
						return;
					}

					// This is set for OpenLockWindow to use and cleared in finally, even if
					// opening the window throws.
					_nextLockEndedBookingId = previous.Id;
					if (reason == BookingDeactivationReason.EndedByStaff)
					{
						// A staff end prefers the stored lock context, falls back to an end_id
						// entry, and consumes the stored context once.
						_nextLockContext = _endedBookingLockContext
						                   ?? (_bookingService.EndedBookingEndId is { } endId
							                   ? new Dictionary<string, object> { ["end_id"] = endId }
							                   : null);
						_endedBookingLockContext = null;
					}

					try
					{
						var trigger = reason switch
						{
							BookingDeactivationReason.EndedByStaff => "booking_ended_early",
							BookingDeactivationReason.Expired => "booking_expired",
							BookingDeactivationReason.Replaced => "booking_replaced",
							BookingDeactivationReason.Cancelled => "booking_cancelled",
							_ => "idle_no_booking",
						};
						OpenLockWindow(BookingLockReason.SimLock, trigger, null, null, null);
					}
					finally
					{
						_nextLockEndedBookingId = null;
					}
				}
				else if (reason == BookingDeactivationReason.Expired)
				{
					// The grace session is kept only when a grace time was actually computed.
					_relockGraceUntil = ComputeRelockGraceUntil(previous);
					if (_relockGraceUntil.HasValue)
						_graceSession = endedSession;
				}
			}
		}

		private StaffUnlockOptionsRules.Offer StaffUnlockOfferFor(BookingLockWindow window)
		{
			// The projector and launch monitor count only when they are present or managed and not
			// stood down. The modes and unchosen apps are then overlaid with a with expression.
			return StaffUnlockOptionsRules.Resolve(
				       window.Booking is not null,
				       (_projectorControl?.HasProjector ?? false) && !StandDownService.Covers(StandDownKey.Projector),
				       _appLifecycle.GsproManaged,
				       _jalleliaLifecycle.Managed && !StandDownService.Covers(StandDownKey.LaunchMonitor),
				       BuildStaffUnlockFacts(window.Booking))
			       with
			       {
				       Modes = StaffModes(),
				       AppsNotChosen = StaffAppsNotChosen(),
			       };
		}

		private IReadOnlyList<AppModeTile>? LockScreenTilesFor(BookingLockWindow window, AppMode switching)
		{
			// No tiles are returned when there is no booking or mode block, or when the rules
			// decline to ask. For example, the mode may already have been asked for this booking
			// id, or the simulator or launch monitor may be stood down.
			if (window.Booking is not { } booking
			    || _appMode.Block is not { } block
			    || !AppModeRules.LockScreenAsks(
				    block,
				    true,
				    _modeAskedBookingId == booking.Id,
				    StandDownService.Covers(StandDownKey.Simulator) || StandDownService.Covers(StandDownKey.LaunchMonitor)))
				return null;

			return AppModeRules.GuestTiles(
				block,
				new AppModeFacts(_appMode.InForce, switching, false, false, GsproRestartsFor),
				AppModeSurface.LockScreen);
		}

		private void ChooseLockScreenMode(BookingLockWindow window, AppMode mode)
		{
			_appMode.Choose(mode, "lock_screen", window.Booking?.Id, null, null, true);
			var waited = Stopwatch.StartNew();
			var poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
			// Stops polling once the lock window closes, so the timer does not outlive it.
			window.Closed += (_, _) => poll.Stop();
			poll.Tick += (_, _) =>
			{
				// The switch is over once the apps are where the mode says, or the wait ran out;
				// the lock window then finishes its unlock.
				var settled = ModeSwitchSettled();
				if (!AppModeRules.LockScreenSwitchOver(settled, waited.Elapsed))
					return;
				poll.Stop();
				App.Log("AppMode", settled
					? $"Mode page: the apps are where {AppModeRules.NameOf(mode)} says after {waited.Elapsed.TotalSeconds:F0}s - unlocking"
					: $"Mode page: the apps are not where {AppModeRules.NameOf(mode)} says after {waited.Elapsed.TotalSeconds:F0}s - unlocking anyway");
				window.CompleteModeSwitch();
			};
			poll.Start();
		}
	}
}
