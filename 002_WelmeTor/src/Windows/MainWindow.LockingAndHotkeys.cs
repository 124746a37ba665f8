using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Interop;
using WelmeTor.Controls;
using WelmeTor.Dialogs;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Display;
using WelmeTor.Services.Video;

namespace WelmeTor.Windows
{
    public partial class MainWindow : Window
    {
        // Sim-lock convergence pass: decides whether the bay should stay unlocked,
        // defer, or open (or convert) a lock window.
        private void ConvergeNormalLocking()
        {
            // Hold convergence until the saved unlock state has been restored after the
            // first booking snapshot.
            if (_lockSessionToRestore != null && !_lockSessionRestoreDone)
            {
                App.Log("BookingLock", "Sim-lock convergence deferred: saved unlock state awaits the first booking snapshot");
                return;
            }

            var moduleEnabled = CurrentBookingOptions().SimLockEnabled;
            if (moduleEnabled == false)
            {
                // The module is turned off: a standing lock is closed quietly.
                if (_activeLockWindow != null)
                {
                    App.Log("BookingLock", "Sim-lock module disabled — closing standing lock");
                    _activeLockWindow.TeardownActor = "module_disabled";
                    _activeLockWindow.ForceClose();
                    _activeLockWindow = null;
                }
                return;
            }

            // A cancellation notice lock stands for the notice's whole window; once it has
            // elapsed the standing lock is handed off and convergence runs again.
            if (_cancellationNoticeUntil is { } noticeUntil &&
                _activeLockWindow is { } noticeLock &&
                noticeLock.LockReason == BookingLockReason.Cancellation)
            {
                if (BookingService.ServerNowUtc() < noticeUntil) return;
                App.Log("BookingLock", "Cancellation notice elapsed — converging bay state");
                HandOffStandingLock("notice_expired", ConvergeNormalLocking);
                return;
            }

            // A definite settings answer is required before any decision; defer while it is
            // still unknown.
            if (moduleEnabled == null)
            {
                return;
            }

            ApplyDeliveredLetIn();
            ApplyArrangedLetIn();

            // Early unlock window: a pending booking whose start lies inside the configured
            // lead window gets a Reserved lock asking for the booking PIN.
            BookingInfo? earlyBooking = _activeBooking == null ? EarlyUnlockBooking() : null;
            if (_activeLockWindow != null)
            {
                // A lock is already standing: an idle lock is converted to Reserved for the
                // early booking, and a changed booking PIN under a standing Reserved lock for
                // the same booking is installed.
                if (earlyBooking != null &&
                    _activeLockWindow.LockReason == BookingLockReason.SimLock)
                {
                    RegisterBookingPin(earlyBooking);
                    App.Log("BookingLock",
                        $"Early-unlock window open — converting idle lock to Reserved (booking id={earlyBooking.Id})");
                    OpenLockWindow(BookingLockReason.Reserved, "early_unlock_window", null, earlyBooking);
                }
                else if (earlyBooking != null &&
                         _activeLockWindow is { } standing &&
                         standing.LockReason == BookingLockReason.Reserved &&
                         standing.Booking is { } current &&
                         current.Id == earlyBooking.Id &&
                         !string.Equals(
                             current.BookingPin, earlyBooking.BookingPin, StringComparison.Ordinal))
                {
                    App.Log("BookingLock",
                        $"Booking PIN changed under a standing Reserved lock (id={earlyBooking.Id}) — installing");
                    RegisterBookingPin(earlyBooking);
                    standing.UpdateBooking(earlyBooking);
                }
                return;
            }

            // While a staff-grant unlock stands, a booking other than the one the grant was
            // taken under either is admitted, or ends the unlock once it takes the bay.
            if (_simLockUnlockGrant && earlyBooking != null && !SupersedingUnlock &&
                earlyBooking.Id != _simLockGrantUnderBookingId)
            {
                if (AdmitIfThrough(earlyBooking))
                {
                    ConvergeToLock(earlyBooking);
                    return;
                }

                if (WindowModelRules.BookingTakesBayNow(earlyBooking.StartAt, BookingService.ServerNowUtc()))
                {
                    App.Log("BookingLock", $"Booking {earlyBooking.Id} takes the bay: the standing unlock ends");
                    ClearStaffGrant(true);
                    EndUnlockSession($"booking {earlyBooking.Id} took the bay", stood: true);
                    ConvergeToLock(earlyBooking);
                    return;
                }
            }

            // End of a staff-grant unlock: it stays unlocked until its granted end; a
            // manual-PIN grant also ends once its PIN access has lapsed. A grant without an
            // end keeps the bay unlocked.
            if (_simLockUnlockGrant)
            {
                var grantEnded = _simLockGrantExpiresUtc is { } grantEnd &&
                                 (BookingService.ServerNowUtc() >= grantEnd ||
                                  (_simLockGrantKind == GrantExpiryKind.ManualPin &&
                                   PinService.ManualPinExpiresUtc is null));
                if (!grantEnded)
                {
                    return;
                }

                var staffChoice = _simLockGrantKind == GrantExpiryKind.StaffChoice;
                var grantReason = staffChoice
                    ? "the staff unlock reached its end"
                    : "the manual-PIN unlock lapsed";
                App.Log("BookingLock",
                    staffChoice
                        ? "Staff unlock expired — re-locking bay"
                        : "Manual-PIN unlock grant expired — re-locking bay");
                ClearStaffGrant(false);
                EndUnlockSession(grantReason, stood: true);
                if (staffChoice)
                {
                    var expiredBooking = _activeBooking ?? earlyBooking;
                    if (SimLockConvergenceRules.LetsInTheBookingAtAnUnlocksEnd(expiredBooking?.Id, _unlockedBookingId))
                    {
                        _admitNextBookingBy = "staff_pin";
                        _admitNextBookingActionId = null;
                    }
                    _nextLockReasonOverride = "staff_unlock_expired";
                    try { ConvergeToLock(earlyBooking); }
                    finally { _nextLockReasonOverride = null; }
                    return;
                }
            }

            ConvergeToLock(earlyBooking);
        }

        /// <summary>
        /// Locks the bay: a Reserved lock for the active or early booking, otherwise the idle
        /// sim lock once the idle gate and any re-lock grace allow it.
        /// </summary>
        private void ConvergeToLock(BookingInfo? earlyBooking)
        {
            // Admit the arriving booking before the lock is chosen.
            var arrivedBooking = _activeBooking ?? earlyBooking;
            if (arrivedBooking != null)
            {
                AdmitIfThrough(arrivedBooking);
            }

            if (_activeBooking is { } keptBooking && _bookingService.HasActivatedBooking)
            {
                if (UnlockMemoHolds(keptBooking))
                {
                    return;
                }

                App.Log("BookingLock",
                    $"Sim-lock enforcement: re-locking (booking id={keptBooking.Id})");
                OpenLockWindow(BookingLockReason.Reserved, "convergence", null, keptBooking);
                return;
            }

            if (earlyBooking != null)
            {
                RegisterBookingPin(earlyBooking);
                if (UnlockMemoHolds(earlyBooking))
                {
                    return;
                }

                App.Log("BookingLock",
                    $"Sim-lock enforcement: locking for early-unlock window (booking id={earlyBooking.Id})");
                OpenLockWindow(BookingLockReason.Reserved, "early_unlock_window", null, earlyBooking);
                return;
            }

            // No booking about to start: resume the idle lock, unless the idle gate defers it.
            if (!_bookingService.HasActivatedBooking && _activeBooking != null)
            {
                _idleLockAwaitsEndSince ??= DateTime.UtcNow;
            }
            else
            {
                _idleLockAwaitsEndSince = null;
            }

            switch (SimLockConvergenceRules.IdleLockGate(
                _bookingService.HasHeartbeatSnapshot,
                _bookingService.HasActivatedBooking,
                _activeBooking != null,
                _idleLockAwaitsEndSince is { } since ? DateTime.UtcNow - since : null))
            {
                case IdleLockVerdict.AwaitDeactivation:
                    App.Log("BookingLock",
                        $"Sim-lock convergence deferred: booking id={_activeBooking?.Id} has ended, its handler has not run yet");
                    return;
                case IdleLockVerdict.AwaitFirstSnapshot:
                    App.Log("BookingLock",
                        "Sim-lock convergence deferred: the idle lock awaits the first booking snapshot");
                    return;
                case IdleLockVerdict.AwaitActivation:
                    App.Log("BookingLock",
                        $"Sim-lock convergence deferred: booking id={_bookingService.CurrentBooking?.Id} is activated, its handler has not run yet");
                    return;
            }

            if (_relockGraceUntil is { } graceUntil &&
                BookingService.ServerNowUtc() < graceUntil)
            {
                return;
            }

            int? graceEndedBookingId = null;
            if (_relockGraceUntil != null)
            {
                _relockGraceUntil = null;
                graceEndedBookingId = _graceSession?.Booking.Id;
                App.Log("BookingLock", "Re-lock grace elapsed");
            }

            // Record the booking that just ended so the lock record carries it as
            // endedBookingId. Cleared in the finally.
            App.Log("BookingLock", "Sim-lock enforcement: locking idle bay");
            _nextLockEndedBookingId = graceEndedBookingId;
            try
            {
                OpenLockWindow(BookingLockReason.SimLock, "idle_no_booking", null);
            }
            finally
            {
                _nextLockEndedBookingId = null;
            }
        }

        // The next pending booking while it is inside the early-unlock window, or while it
        // is the booking the bay was unlocked for and has not ended.
        private BookingInfo? EarlyUnlockBooking()
        {
            var unlockBefore = Math.Clamp(CurrentBookingOptions().UnlockBeforeMinutes ?? 0, 0, 240);
            if (_bookingService.PendingBooking is not { } pending)
            {
                return null;
            }

            // Judged against the server-corrected clock.
            var now = BookingService.ServerNowUtc();

            if (_unlockedBookingId == pending.Id && now < pending.EndAt)
            {
                return pending;
            }

            if (unlockBefore <= 0)
            {
                return null;
            }

            if (now >= pending.StartAt.AddMinutes(-unlockBefore) &&
                now < pending.EndAt)
            {
                return pending;
            }

            return null;
        }

        /// <summary>Register the PIN a booking announces, so the PIN screen and
        /// both completion paths respond to it while the booking stands.</summary>
        private static void RegisterBookingPin(BookingInfo booking)
        {
            if (!string.IsNullOrEmpty(booking.BookingPin) || booking.Overlapping is { Count: > 0 })
            {
                PinService.SetBookingPins(booking);
            }
        }

        /// <summary>
        /// Server-clock deadline for the sim-lock re-lock grace — lock_after_minutes
        /// past the booking's own end, clipped to the start of the next booking's
        /// early-unlock window. Null when there is no grace.
        /// </summary>
        private DateTime? ComputeRelockGraceUntil(BookingInfo ended)
        {
            var options = CurrentBookingOptions();
            var lockAfter = Math.Clamp(options.LockAfterMinutes ?? 0, 0, 240);
            if (lockAfter <= 0)
            {
                return null;
            }

            var graceUntil = ended.EndAt.AddMinutes(lockAfter);
            var unlockBefore = Math.Clamp(options.UnlockBeforeMinutes ?? 0, 0, 240);
            if (NextKnownBookingStart(ended.Id) is { } nextStart)
            {
                var earlyWindowStart = nextStart.AddMinutes(-unlockBefore);
                if (earlyWindowStart < graceUntil)
                {
                    graceUntil = earlyWindowStart;
                }
            }

            return graceUntil > BookingService.ServerNowUtc() ? graceUntil : null;
        }

        /// <summary>
        /// Earliest known upcoming booking start, skipping the ended booking: the pending
        /// booking, else the soonest of the upcoming bookings. Null when no known booking
        /// starts after the ended one.
        /// </summary>
        private DateTime? NextKnownBookingStart(int endedBookingId)
        {
            DateTime? next = null;

            if (_bookingService.PendingBooking is { } pending && pending.Id != endedBookingId)
            {
                next = pending.StartAt;
            }

            foreach (var booking in _bookingService.UpcomingBookings ?? [])
            {
                if (booking.Id == endedBookingId) continue;
                if (next is null || booking.StartAt < next)
                {
                    next = booking.StartAt;
                }
            }

            return next;
        }

        // Registers one hotkey with its configured combo — the default Ctrl+Shift+key
        // when there is none. An invalid configured combo falls back to the default and is
        // reported; the default failing too is reported separately.
        private HotkeyRegistrationResult RegisterOneHotkey(nint handle, int hotkeyId, string name, HotkeyBinding? binding, System.Windows.Forms.Keys defaultKey, out string? failure)
        {
            const uint ctrlShift = GlobalHotkeyService.MOD_CONTROL | GlobalHotkeyService.MOD_SHIFT;
            uint vk = (uint)defaultKey;
            var defaultToken = defaultKey.ToString();

            var combo = binding?.ToWin32();
            if (binding is not null && combo is null)
            {
                // Invalid configured combo — fall back to the default.
                var fallbackOk = _hotkeyService.TryRegister(handle, hotkeyId, ctrlShift, vk, out var fallbackBadError);
                App.Log("Sources", $"{name} hotkey '{string.Join("+", binding.Modifiers)}+{binding.Key}' is not a valid combo — " +
                    (fallbackOk ? $"registered the default Ctrl+Shift+{defaultToken} instead" : $"and the default failed too ({HotkeyStateReport.ErrorToken(fallbackBadError)})"));
                failure = fallbackOk ? null : $"combo '{string.Join("+", binding.Modifiers)}+{binding.Key}' is invalid and the default failed too ({HotkeyStateReport.ErrorToken(fallbackBadError)})";
                return new HotkeyRegistrationResult(name, binding.Modifiers.ToList(), binding.Key, false, "invalid",
                    new HotkeyFallbackResult(DefaultHotkeyModifierNames, defaultToken, fallbackOk));
            }

            var (modifiers, key) = combo ?? (ctrlShift, vk);
            IReadOnlyList<string> modifierNames = binding is null ? DefaultHotkeyModifierNames : binding.Modifiers.ToList();
            var keyName = binding?.Key ?? defaultToken;
            if (_hotkeyService.TryRegister(handle, hotkeyId, modifiers, key, out var error))
            {
                failure = null;
                return new HotkeyRegistrationResult(name, modifierNames, keyName, true, null);
            }

            var token = HotkeyStateReport.ErrorToken(error);
            failure = token == "in_use" ? HotkeyInUseMessage : $"Failed to register hotkey (Win32 error {error}).";
            return new HotkeyRegistrationResult(name, modifierNames, keyName, false, token);
        }

        // Loads each hotkey's configured combo and (re)registers them.
        private void RegisterHotkeysFromSettings()
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            // Hotkeys are registered only while the subscription is licensed.
            if (!((App)System.Windows.Application.Current).IsSubscriptionLicensed)
            {
                _hotkeyService.UnregisterAll();
                _hotkeyState.Clear();
                return;
            }

            var hotkeys = AppConfigurationService.GetSettings().Hotkeys;

            var screenshot = RegisterOneHotkey(handle, 9000, "Screenshot", hotkeys.Screenshot, System.Windows.Forms.Keys.S, out var screenshotFailure);
            if (screenshotFailure is null)
            {
                StatusIndicator.Fill = BrushLimeGreen;
                StatusText.Text = "Ready to capture.";
            }
            else
            {
                StatusIndicator.Fill = BrushRed;
                StatusText.Text = $"Screenshot hotkey: {screenshotFailure}";
                App.Log("Sources", $"Screenshot hotkey registration failed: {screenshotFailure}");
            }

            var video = RegisterOneHotkey(handle, 9001, "Video", hotkeys.Video, System.Windows.Forms.Keys.V, out var videoFailure);
            if (videoFailure is not null)
            {
                SetupTab.Video.UpdateSourceStatus("Video", "Hotkey registration failed", BrushRed);
                App.Log("Sources", $"Video hotkey registration failed: {videoFailure}");
            }

            var viewLast = RegisterOneHotkey(handle, 9002, "ViewLast", hotkeys.ViewLast, System.Windows.Forms.Keys.L, out var viewLastFailure);
            if (viewLastFailure is not null)
            {
                App.Log("Share", $"View Last Shot hotkey registration failed: {viewLastFailure}");
            }

            var staff = RegisterOneHotkey(handle, 9003, "Staff", hotkeys.Staff, System.Windows.Forms.Keys.F12, out var staffFailure);
            if (staffFailure is not null)
            {
                App.Log("StaffControls", $"Staff hotkey registration failed: {staffFailure}");
            }

            _hotkeyState.Set([screenshot, video, viewLast, staff]);
        }

        private nint DeviceChangeHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                // Rebuild the USB inventory off the change notification.
                _usbInventory.OnDeviceChange();
            }
            return IntPtr.Zero;
        }

        private void OnHotkeyPressed(int hotkeyId)
        {
            switch (hotkeyId)
            {
                case 9000:
                    OnScreenshotHotkeyPressed();
                    break;
                case 9001:
                    OnVideoHotkeyPressed();
                    break;
                case 9002:
                    OpenLastCapture();
                    break;
                case 9003:
                    OpenStaffDoor(null, "hotkey");
                    break;
            }
        }

        private void OnScreenshotHotkeyPressed()
        {
            // No captures while the bay is locked.
            if (_activeLockWindow is { IsLoaded: true })
            {
                App.Log("BookingLock", "Screenshot hotkey suppressed while bay is locked");
                return;
            }

            try
            {
                var config = AppConfigurationService.GetSettings();

                // Capture one screen per enabled screenshot source whose display is currently
                // connected; a disconnected source is skipped without picking another screen.
                var destinations = config.Screenshot.Sources.Where(s => s.Enabled).ToList();
                var screenshots = new List<ScreenshotResult>();
                if (destinations.Count > 0)
                {
                    var topology = DisplayIdentityService.GetCurrentTopology();
                    var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var destination in destinations)
                    {
                        var candidate = DisplaySourceResolver
                            .Resolve(
                                destination.MonitorStableIds,
                                destination.DeviceName,
                                destination.MonitorFriendlyName,
                                topology).Candidates
                            .FirstOrDefault(c => !claimed.Contains(c.DeviceName));
                        if (candidate is null)
                        {
                            App.Log("Display",
                                $"[{destination.Label}] screenshot: display not connected — skipping");
                            continue;
                        }

                        claimed.Add(candidate.DeviceName);
                        var bitmapSource = ScreenCaptureService.CaptureScreen(candidate.DeviceName);
                        if (bitmapSource != null)
                        {
                            bitmapSource = ScreenCaptureService.ResizeToTarget(bitmapSource, destination.OutputSize);
                            screenshots.Add(new ScreenshotResult(
                                destination.Label,
                                bitmapSource,
                                destination.Format,
                                destination.OutputQuality,
                                destination.ShareByDefault,
                                candidate.Monitors.Select(m => m.StableId).ToList(),
                                candidate.DeviceName));
                        }
                    }
                }

                // Fallback: when nothing was captured from the sources, the defaults govern
                // capturing every display in the layout.
                if (screenshots.Count == 0)
                {
                    var defaults = config.Screenshot.Defaults;
                    var layout = DisplayLayoutService.GetDisplayLayout();
                    for (int i = 0; i < layout.Count; i++)
                    {
                        if (!defaults.Enabled) continue;
                        var displayLayout = layout[i];

                        var bitmapSource = ScreenCaptureService.CaptureScreen(displayLayout.DeviceName);
                        if (bitmapSource != null)
                        {
                            bitmapSource = ScreenCaptureService.ResizeToTarget(bitmapSource, defaults.OutputSize);
                            var label = layout.Count > 1 ? $"Screen {i + 1}" : "Screenshot";
                            screenshots.Add(new ScreenshotResult(
                                label,
                                bitmapSource,
                                defaults.Format,
                                defaults.OutputQuality,
                                defaults.ShareByDefault,
                                displayLayout.StableIds,
                                displayLayout.DeviceName));
                        }
                    }

                    if (screenshots.Count == 0)
                    {
                        App.Log("Display", "screenshot: no display could be captured — uploading nothing");
                    }
                }

                var raceContext = LiveRoundService?.GetCurrentContext();
                var prepared = new List<(ScreenshotFile File, int OutputQuality, bool ShareByDefault)>();
                foreach (var screenshot in screenshots)
                {
                    using var stream = ScreenCaptureService.EncodeScreenshot(screenshot.Image, screenshot.Format, screenshot.OutputQuality);
                    prepared.Add((
                        new ScreenshotFile(
                            screenshot.Label,
                            stream.ToArray(),
                            screenshot.Format,
                            ScreenCaptureService.ContentTypeForFormat(screenshot.Format),
                            screenshot.SourceStableIds,
                            screenshot.SourceDeviceName),
                        screenshot.OutputQuality,
                        screenshot.ShareByDefault));
                }
                var (targetPlayerId, targetCaptureLabel, playerSlots) = CurrentAttachTarget();
                // A manual capture is shared to the current round's target; only files
                // marked share-by-default are included.
                var shareRequest = BuildManualShareRequest(raceContext, targetPlayerId, targetCaptureLabel, playerSlots,
                    prepared.Where(item => item.ShareByDefault).Select(item => item.File).ToList());
                var record = LastCaptureService.RecordScreenshots(
                    LastCaptureKind.Manual,
                    prepared,
                    shareRequest);
                var labels = string.Join(", ", prepared.Select(item => item.File.Label));

                var captureToasts = CaptureToastSet.ShowReady(
                    "Screenshot Captured",
                    $"Captured: {labels}",
                    OpenLastCapture);

                OfferCheckInIfUnidentified(captureToasts, targetPlayerId);

                // Upload only while the license enables capture.
                if (LicenseHeartbeatService.IsCaptureEnabled())
                {
                    SilentCaptureFlow.UploadAsync(shareRequest, record, CreateApiSharing(),
                        "Share", "Manual screenshot upload");
                }
                else
                {
                    App.Log("Share", "Manual screenshot captured while unlicensed — upload skipped");
                }
            }
            catch (Exception ex)
            {
                App.LogError("Share", $"Manual screenshot failed: {ex}");
                AppDialog.Error(this, "The screenshot didn't work — please try again.", "Screenshot").ShowDialog();
            }
        }

        private void OnVideoHotkeyPressed()
        {
            // No captures while the bay is locked: see OnScreenshotHotkeyPressed.
            if (_activeLockWindow is { IsLoaded: true })
            {
                App.Log("BookingLock", "Video hotkey suppressed while bay is locked");
                return;
            }

            // Recording is configured but currently stood down: no clip is taken.
            if (RecordingStandDown.Held &&
                VideoRecordingManager.ConfiguredToRecord(AppConfigurationService.GetSettings().Video))
            {
                RecordingStandDown.ReportCaptureSkipped(null);
                App.Log("Share", "Manual clip capture asked for while recording is stood down - none taken");
                AppDialog.Error(this, "Video capture is switched off on this bay for now — please ask staff.", "Video Not Available").ShowDialog();
                return;
            }

            if (!_videoManager.IsRecording)
            {
                AppDialog.Error(this, "Video capture isn't turned on for this bay — please ask staff.", "Video Not Available").ShowDialog();
                return;
            }

            var raceContext = LiveRoundService?.GetCurrentContext();
            var clips = _videoManager.CaptureVideo();

            var (targetPlayerId, targetCaptureLabel, playerSlots) = CurrentAttachTarget();

            var toasts = CaptureToastSet.ShowPending(
                "Video Clip Captured",
                "Preparing your clip…");

            RunManualVideoCaptureAsync(clips, raceContext, targetPlayerId, targetCaptureLabel, playerSlots,
                toasts);
        }
    }
}
