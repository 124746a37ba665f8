/*
 * Runs remote commands for the bay and reacts to app-wide status changes. Process commands are
 * dispatched by lowercased target and action and come back as a ProcessCommandOutcome; most GSPro
 * and GSPconnect work goes through the shared process controller. Each lock command is decided
 * once per request id, and the ledger entry is saved. Receipts are then sent in the background,
 * and _lockCommandLedger, _lockReceiptAttempts and _lockReceiptInFlight tie the receipt sender to
 * the decider. The rest marshals plan-gate, recording and license changes onto the UI, replays
 * held uploads, and hides the window instead of closing it unless _isExiting is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GspTools.Core.Services;
using GspTools.Host;
using WelmeTor.Controls;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Projector;
using WelmeTor.Services.Video;
using WpfApplication = System.Windows.Application;

namespace WelmeTor.Windows
{
    public partial class MainWindow : Window
    {
        // Status brushes from the application resources.
        private static readonly SolidColorBrush BrushLimeGreen = (SolidColorBrush) WpfApplication.Current.FindResource("StatusGoodFg");
        private static readonly SolidColorBrush BrushRed       = (SolidColorBrush) WpfApplication.Current.FindResource("StatusBadFg");
        private static readonly SolidColorBrush BrushOrange    = (SolidColorBrush) WpfApplication.Current.FindResource("StatusWarnFg");
        private static readonly SolidColorBrush BrushGray      = (SolidColorBrush) WpfApplication.Current.FindResource("StatusOffFg");

        private static readonly string[] DefaultHotkeyModifierNames = { "Ctrl", "Shift" };

        /// <summary>
        /// Runs one remote process command and returns its outcome. Targets: the projector, an app
        /// restart, the launcher and its autostart, the course view, GSPro (start, stop, restart,
        /// forced update) and GSPconnect (start, stop, restart).
        /// </summary>
        private async Task<ProcessCommandOutcome> PerformProcessCommandAsync(PendingProcessCommand command)
        {
            // Target and action are trimmed and lowercased so matching ignores case and padding,
            // e.g. " GSPro " becomes "gspro". A null Target or Action stays null and matches no
            // branch.
            var target = command.Target?.Trim().ToLowerInvariant();
            var action = command.Action?.Trim().ToLowerInvariant();

            if (target == "projector")
            {
                var projector = _projectorControl;
                // A missing or inactive projector fails before the action is even checked.
                if (projector == null || !projector.IsActive)
                {
                    return new ProcessCommandOutcome(false, "No projector configured on this bay.");
                }

                // Only "on" and "off" are renamed, to "power_on" and "power_off"; any other action
                // string goes through unchanged, and a null action stays null for the check below.
                string wire = action switch
                {
                    "on" => "power_on",
                    "off" => "power_off",
                    _ => action,
                };
                if (wire is null)
                {
                    return new ProcessCommandOutcome(false, "Missing action.");
                }

                // ExecuteActionAsync returns null on success and an error message otherwise. The
                // Portal origin and the request id are passed along with the action.
                string? error = await projector.ExecuteActionAsync(
                    wire, ProjectorCommandOrigin.Portal, command.RequestId);
                return error is null
                    ? new ProcessCommandOutcome(true)
                    : new ProcessCommandOutcome(false, error);
            }

            if (target == "app")
            {
                // Only "restart" is accepted. The error echoes the original-case Action rather
                // than the normalized one.
                if (action != "restart")
                {
                    return new ProcessCommandOutcome(
                        false, $"Unknown action '{command.Action}' for target 'app' (only 'restart').");
                }

                // Let this outcome report back first, then hop onto the dispatcher and restart.
                return new ProcessCommandOutcome(true, AfterReported: () =>
                    Dispatcher.BeginInvoke(() => RestartApplication("command")));
            }

            // The launcher's own commands: no GSPro involvement at all.
            if (target == "jallelia")
            {
                // A null action is passed as an empty string so the lifecycle methods never get
                // null. The same holds for the autostart and view targets below.
                return await _jalleliaLifecycle.PerformLauncherCommandAsync(action ?? "");
            }

            if (target == "jallelia_autostart")
            {
                return await _jalleliaLifecycle.PerformAutostartCommandAsync(action ?? "");
            }

            if (target == "view")
            {
                return await _jalleliaLifecycle.PerformViewCommandAsync(action ?? "");
            }

            // Every remaining target needs the GSPro controller. On a bay without one, even an
            // unknown target gets this message rather than "Unknown target".
            var controller = _gsProController;
            if (controller == null)
            {
                return new ProcessCommandOutcome(false, "Not a GSPro bay — no process controller.");
            }

            switch (target)
            {
                case "gspro":
                    switch (action)
                    {
                        case "start":
                            // Start is idempotent: if the monitor reports GSPro running, success
                            // is returned without launching. A null monitor makes the comparison
                            // false, so the launch goes ahead.
                            if (_gsProMonitor?.IsRunning == true)
                            {
                                return new ProcessCommandOutcome(true); // Already running.
                            }

                            // Apply any pending launch settings before launching.
                            _gsproLaunch?.Apply();
                            // The launch mode is read from the current booking options on every
                            // start, so a settings change takes effect on the next launch.
                            var startMode = ResolveGsproLaunchMode();
                            bool started = controller.Launch(startMode, null);
                            if (!started)
                            {
                                return new ProcessCommandOutcome(
                                    false, "Couldn't start GSPro (executable not found?).");
                            }

                            // The player sync is told about the start only after Launch reports
                            // success.
                            _playerSync?.GsproStarted?.Invoke();
                            return new ProcessCommandOutcome(true);

                        case "stop":
                            // Mark the coming exit as one we asked for.
                            WelmeTorStops.Record("gspro");
                            // Stop reports success once CloseAsync completes; an exception from it
                            // propagates to the caller rather than becoming an outcome.
                            await controller.CloseAsync();
                            return new ProcessCommandOutcome(true);

                        case "restart":
                            // The stop is recorded before RestartAsync begins, so the exit the
                            // restart causes is already marked as requested when it happens.
                            WelmeTorStops.Record("gspro");
                            _startRecords.Forget("gspro"); // This restart is ours, not a GSPro crash.
                            bool restarted = await controller.RestartAsync(ResolveGsproLaunchMode());

                            return restarted
                                ? new ProcessCommandOutcome(true)
                                : new ProcessCommandOutcome(
                                    false, "GSPro relaunch failed (executable not found?).");

                        case "force_update":
                            // A file that can't be written is reported back, not fatal.
                            try
                            {
                                // Only IO and access errors are turned into a failed outcome; any
                                // other exception propagates.
                                GspLauncherSettingsService.ForceUpdate();
                                App.Log("GSPro", $"force_update: FORCE written to GSProV1.dat and GSProV1Connect.dat");
                                return new ProcessCommandOutcome(true);
                            }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                            {
                                return new ProcessCommandOutcome(
                                    false, $"Couldn't mark GSPro for a forced download: {ex.Message}");
                            }

                        default:
                            return new ProcessCommandOutcome(false, $"Unknown action '{command.Action}'.");
                    }

                case "gspconnect":
                    switch (action)
                    {
                        case "start":
                            // Like the GSPro start, this succeeds without doing anything when
                            // GSPconnect is already running.
                            if (controller.IsConnectRunning())
                            {
                                return new ProcessCommandOutcome(true);
                            }

                            bool started = controller.StartConnect();
                            return started
                                ? new ProcessCommandOutcome(true)
                                : new ProcessCommandOutcome(
                                    false, "Couldn't start GSPconnect (executable not found?).");

                        case "stop":
                            // The stop is recorded before StopConnect, so the exit is already
                            // marked when it happens; StopConnect is not awaited and the result is
                            // always success.
                            WelmeTorStops.Record("gspconnect");
                            controller.StopConnect();
                            return new ProcessCommandOutcome(true);

                        case "restart":
                            // Restart goes through the reset service, not StopConnect then
                            // StartConnect, and fails if this bay has none.
                            var reset = _gsProConnectReset;
                            if (reset == null)
                            {
                                return new ProcessCommandOutcome(
                                    false, "GSPro Connect reset is not available on this bay.");
                            }

                            var outcome = await reset.ResetAsync();
                            if (outcome.Succeeded)
                            {
                                return new ProcessCommandOutcome(true);
                            }

                            // AlreadyRunning means another reset is in progress; it is still a
                            // failure, only worded as "not started".
                            return outcome.AlreadyRunning
                                ? new ProcessCommandOutcome(false, $"GSPro Connect reset not started: {outcome.Detail}")
                                : new ProcessCommandOutcome(false, $"GSPro Connect reset failed: {outcome.Detail}");

                        default:
                            return new ProcessCommandOutcome(false, $"Unknown action '{command.Action}'.");
                    }

                default:
                    return new ProcessCommandOutcome(false, $"Unknown target '{command.Target}'.");
            }
        }

        /// <summary>
        /// Applies one remote lock command and sends its receipt. The decision is made once per request
        /// and saved in the ledger; a redelivery of the same request only re-sends the receipt while one
        /// is due.
        /// </summary>
        private void ApplyLockCommand(PendingLockCommand command)
        {
            // Commands are dropped while the app is exiting, so neither a decision nor a receipt
            // happens then.
            if (command == null || _isExiting)
            {
                return;
            }

            // ShouldDecide checks the ledger against this request id. A redelivered request skips
            // the whole decision block and only reaches the receipt check below.
            if (LockCommandRules.ShouldDecide(_lockCommandLedger, command.RequestId))
            {
                // The lock session is restored first so the decision sees any lock state that was
                // saved earlier.
                TryRestoreLockSession();
                App.Log("BookingLock", $"remote lock command {command.Action} (request {command.RequestId})");

                LockCommandDecision decision;
                try
                {
                    decision = DecideLockCommand(command);
                }
                catch (Exception ex)
                {
                    App.LogError("BookingLock", $"remote lock command failed for request {command.RequestId}: {ex.Message}");
                    // A throwing decision becomes a Refused "did_not_open" decision, so a failed
                    // request still gets a ledger entry and a receipt.
                    decision = new LockCommandDecision(LockCommandOutcome.Refused, "did_not_open", ex.Message);
                }

                // The ledger holds one entry, replaced wholesale by each new request and saved
                // straight away so the decision is on record before any receipt is attempted.
                _lockCommandLedger = LockCommandRules.Entry(command.RequestId, decision, BookingService.ServerNowUtc());
                LockCommandLedger.Save(_lockCommandLedger);
                // A new decision restarts the receipt attempt count for this request.
                _lockReceiptAttempts = 0;
                App.Log("BookingLock",
                    $"lock command {command.RequestId}: {LockCommandRules.OutcomeToken(decision.Outcome)}"
                    + (decision.Reason != null ? $" ({decision.Reason})" : "")
                    + (decision.Detail != null ? $": {decision.Detail}" : ""));

                // RowContext can return null, in which case no bay event is emitted for this
                // decision.
                var context = LockCommandRules.RowContext(decision, command.RequestId);
                if (context != null)
                {
                    BayEventOutbox.Emit("sim_lock.lock_command", null, LockCommandRules.RowReason(decision), null, null, null, context);
                }
            }

            // Runs for both fresh and redelivered requests. ReceiptDue weighs the attempts so far
            // and whether a send is already in flight, so overlapping deliveries don't start a
            // second send.
            if (LockCommandRules.ReceiptDue(_lockCommandLedger, command.RequestId, _lockReceiptAttempts, _lockReceiptInFlight))
            {
                // Fire-and-forget: SendLockCommandReceiptAsync catches its own exceptions, so the
                // discarded task won't surface an unobserved failure.
                _ = SendLockCommandReceiptAsync(_lockCommandLedger);
            }
        }

        /// <summary>
        /// Acknowledges the request, then reports complete or fail from the ledger entry. The entry
        /// is marked sent only when that report lands.
        /// </summary>
        private async Task SendLockCommandReceiptAsync(LockCommandLedgerEntry entry)
        {
            var subscription = ((App)WpfApplication.Current).SubscriptionService;
            if (subscription == null)
            {
                // Without a subscription service nothing is sent and no attempt is counted.
                return;
            }

            // The flag and the count are set before the first await, so a redelivery arriving
            // meanwhile sees a send in flight.
            _lockReceiptInFlight = true;
            _lockReceiptAttempts++;
            try
            {
                var service = new LockCommandService(subscription);
                try
                {
                    await service.AckAsync(entry.RequestId);
                }
                catch (Exception ex)
                {
                    // A failed ack is only logged; the complete or fail call is still tried.
                    App.Log("BookingLock", $"ack failed for lock request {entry.RequestId}: {ex.Message}");
                }

                if (entry.Ok)
                {
                    await service.CompleteAsync(entry.RequestId);
                }
                else
                {
                    // A failed entry reports its Detail, falling back to the Reason token when
                    // Detail is null.
                    await service.FailAsync(entry.RequestId, entry.Detail ?? entry.Reason);
                }

                // The ledger may have moved on to a newer request while this send was awaiting;
                // only the entry that was sent gets ReceiptSent.
                if (_lockCommandLedger?.RequestId == entry.RequestId)
                {
                    // The with expression builds a new entry with ReceiptSent set, and that copy
                    // is saved.
                    _lockCommandLedger = _lockCommandLedger with { ReceiptSent = true };
                    LockCommandLedger.Save(_lockCommandLedger);
                }
            }
            catch (Exception ex)
            {
                // If complete or fail throws, ReceiptSent stays false, so ReceiptDue can allow
                // another try on a later delivery.
                App.Log("BookingLock",
                    $"lock request {entry.RequestId}: the {(entry.Ok ? "complete" : "fail")} call did not land"
                    + $" (try {_lockReceiptAttempts}/3): {ex.Message}");
            }
            finally
            {
                // Cleared in finally so a thrown send never leaves later receipts blocked.
                _lockReceiptInFlight = false;
            }
        }

        /// <summary>
        /// Refusal checks run in order: action, license, module, stand-down. Each returns before
        /// any lock state is touched. Past them, remote windows, holds and grants are cleared, then
        /// the bay is re-locked.
        /// </summary>
        private LockCommandDecision DecideLockCommand(PendingLockCommand command)
        {
            if (command.Action?.Trim().ToLowerInvariant() != "lock")
            {
                return new LockCommandDecision(LockCommandOutcome.Refused, "unknown_action", $"Unknown action '{command.Action}'.");
            }

            if (!((App)WpfApplication.Current).IsSubscriptionLicensed)
            {
                return new LockCommandDecision(LockCommandOutcome.Refused, "unlicensed", "Machine is not licensed — lock suppressed.");
            }

            bool simLockEnabled = CurrentBookingOptions().SimLockEnabled.GetValueOrDefault();
            // With the module off, a command that carries Actions still goes on, but ends as
            // ActionsOnly without a lock.
            if (!simLockEnabled && command.Actions == null)
            {
                return new LockCommandDecision(LockCommandOutcome.Refused, "module_off", "sim-lock module off — no normal locking to return to");
            }

            if (StandDownService.Covers(StandDownKey.SimLock))
            {
                App.Log("BookingLock", "Remote lock command refused: the sim lock is stood down on this bay");
                return new LockCommandDecision(LockCommandOutcome.Refused, "stood_down", "The sim lock is stood down on this bay. Lift the stand-down first.");
            }

            var actions = command.Actions;
            App.Log("BookingLock", "Remote lock command"
                + (actions != null
                    ? $" (actions: projector={Show(actions.Projector)} simulator={Show(actions.Simulator)} launch_monitor={Show(actions.LaunchMonitor)})"
                    : "")
                + (command.Purpose != null ? " purpose=" + command.Purpose : ""));

            // The standing unlock is described before the steps below revoke it, so the lock event
            // context can still name it.
            var standingUnlock = DescribeStandingUnlock();
            DateTime now = BookingService.ServerNowUtc();
            bool endedRemoteWindow = EndRemoteWindowLocally(now, false);
            // The current remote lock's id and the current time go into the ignore fields before
            // the remote lock is cleared and its dismissed flag reset.
            _remoteLockIgnoreId = _remoteLock?.Id;
            _remoteLock = null;
            _remoteLockDismissed = false;
            _remoteLockIgnoreBeforeUtc = now;

            bool replacedHold = false;
            var standing = _activeLockWindow;
            // Only a Hold lock is replaced: it is force-closed with actor "replaced" and
            // remembered, so a closed hold that gets no new lock can be reported below. Any other
            // standing lock is left alone.
            if (standing != null && standing.LockReason == BookingLockReason.Hold)
            {
                standing.TeardownActor = "replaced";
                standing.ForceClose();
                _activeLockWindow = null;
                replacedHold = true;
            }

            RevokeUnlockGrants("a lock command arrived", endedRemoteWindow, command.Actions?.Projector);
            // Projector, simulator and launch monitor actions run before the module check, so they
            // apply even when no lock follows.
            ApplyLockActions(command.Actions, "a lock command asked for the projector off", command.RequestId);

            if (!simLockEnabled)
            {
                App.Log("BookingLock", "Remote lock command: sim-lock module off — actions applied, no lock");
                ObserveBayUse();
                return new LockCommandDecision(LockCommandOutcome.ActionsOnly, null, null);
            }

            var existing = _activeLockWindow;
            // A lock still standing here is not a Hold, so the bay is already locked and nothing
            // new opens.
            if (existing != null)
            {
                App.Log("BookingLock", $"Remote lock command: {existing.LockReason} lock already standing — nothing to lock");
                ObserveBayUse();
                return new LockCommandDecision(LockCommandOutcome.AlreadyLocked, null, null);
            }

            App.Log("BookingLock", "Remote lock command — returning the bay to normal locking");
            // The reason override and context are set only for this EnforceSimLockState call and
            // cleared in finally even if it throws, so later locks don't inherit them.
            _nextLockReasonOverride = "remote_command";
            _nextLockContext = LockEventContext(standingUnlock, command.Purpose, command.Actions, command.RequestId, null);
            try
            {
                EnforceSimLockState();
            }
            finally
            {
                _nextLockReasonOverride = null;
                _nextLockContext = null;
            }

            if (_activeLockWindow != null)
            {
                return new LockCommandDecision(LockCommandOutcome.Locked, null, null);
            }

            // A hold was closed but no new lock opened, so an unlocked event for the hold is
            // emitted with this request's id before refusing.
            if (replacedHold)
            {
                BayEventOutbox.Emit("sim_lock.unlocked", BookingLockReason.Hold, null, "remote_command", null, null,
                    HeartbeatBlockRules.WithActionId(null, command.RequestId));
            }

            return new LockCommandDecision(LockCommandOutcome.Refused, "did_not_open", "Lock did not open.");
        }

        private static GspTools.Host.LaunchMode ResolveGsproLaunchMode()
        {
            // Any mode other than Direct, including an unset one, maps to the launcher.
            return CurrentBookingOptions().Gspro.LaunchMode == GsproLaunchMode.Direct
                ? GspTools.Host.LaunchMode.Direct
                : GspTools.Host.LaunchMode.Launcher;
        }

        /// <summary>
        /// async void, so every failure is caught inside and reported through Notify instead of
        /// escaping.
        /// </summary>
        private async void RestartGspConnect()
        {
            var reset = _gsProConnectReset;
            if (reset == null)
            {
                Notify("WelmeTor", "This bay doesn't use GSPro Connect.");
                return;
            }

            // Shown before awaiting the reset, which may take a while.
            Notify("WelmeTor", "Reconnecting your launch monitor…");
            try
            {
                var outcome = await reset.ResetAsync();
                if (outcome.Succeeded)
                {
                    App.Log("GspConnectReset", "reset by user: " + outcome.Detail);
                    Notify("WelmeTor", "GSPro Connect reset.");
                    return;
                }

                if (outcome.AlreadyRunning)
                {
                    App.Log("GspConnectReset", "reset not started: " + outcome.Detail);
                    Notify("WelmeTor", "GSPro Connect is already being reset — give it a moment.");
                    return;
                }

                App.Log("GspConnectReset", "reset failed: " + outcome.Detail);
                Notify("WelmeTor", "Couldn't reset GSPro Connect — please ask staff.");
            }
            catch (Exception ex)
            {
                App.LogError("GspConnectReset", "GSPconnect reset failed: " + ex.Message);
                Notify("WelmeTor", "Couldn't reset GSPro Connect — please ask staff.");
            }
        }

        private void OnPlanGateStateChanged(string? pauseReason, PlanGateService.PauseKind kind)
        {
            // Server-unavailable pauses are silent: the account tab, health and notification are
            // left alone. A resume with a null reason still replays uploads.
            bool silent = kind == PlanGateService.PauseKind.ServerUnavailable;
            // The callback may arrive off the UI thread, so all work is queued to the dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                if (!silent)
                {
                    AccountTab.UpdatePlanGate(pauseReason);
                    _healthPauseReason = pauseReason;
                    RefreshConsoleHealth();
                }

                if (pauseReason != null)
                {
                    if (!silent)
                    {
                        Notify("WelmeTor", pauseReason);
                    }
                }
                else
                {
                    if (!silent)
                    {
                        Notify("WelmeTor", "Uploads resumed. Queued clips are uploading.");
                    }

                    // Discarded task; replay runs in the background once uploads resume.
                    _ = ReplayHeldUploadsAsync();
                }
            });
        }

        /// <summary>
        /// Deferred shares drain first, then each round upload reconciles its saved round before
        /// retrying, then the practice session retries. Each step awaits the one before.
        /// </summary>
        private async Task ReplayHeldUploadsAsync()
        {
            var sharing = _autoTrigger?.ApiSharing;
            if (sharing != null)
            {
                await sharing.DrainDeferredUploadsAsync();
            }

            foreach (var roundUpload in _roundUploads)
            {
                var upload = roundUpload.Upload;
                await upload.ReconcilePersistedRoundAsync();
                upload.RetryPendingUploads();
            }

            _practiceSession?.RetryPendingUploads();
        }

        private void OnRecordingStatusChanged(RecordingStatus status)
        {
            // A global status and a source status are handled separately; a status with neither
            // only reaches the balloon check.
            if (status.GlobalKind.HasValue)
            {
                SetupTab.Video.UpdateRecordingButton(status.GlobalKind == GlobalStatusKind.RecordingStarted);
                // Stopping clears every per-source status on both tabs and in the health map.
                if (status.GlobalKind == GlobalStatusKind.RecordingStopped)
                {
                    SetupTab.Video.ClearSourceStatuses();
                    AccountTab.RecordingStatus.ClearStatuses();
                    _healthRecording.Clear();
                    RefreshConsoleHealth();
                }
            }
            else if (status.SourceKind.HasValue && status.SourceLabel != null)
            {
                // Recovered shows as good like Recording, DisplayMissing shows as a warning like
                // Capturing, and unknown kinds show gray.
                SolidColorBrush brush = status.SourceKind switch
                {
                    SourceStatusKind.Recording or SourceStatusKind.Recovered => BrushLimeGreen,
                    SourceStatusKind.Disabled => BrushGray,
                    SourceStatusKind.Capturing => BrushOrange,
                    SourceStatusKind.Error => BrushRed,
                    SourceStatusKind.DisplayMissing => BrushOrange,
                    _ => BrushGray,
                };
                SetupTab.Video.UpdateSourceStatus(status.SourceLabel, status.Message, brush);
                AccountTab.RecordingStatus.UpdateSourceStatus(status.SourceLabel, status.Message, brush);
                // The health map is keyed by source label; each update overwrites that source's
                // last kind.
                _healthRecording[status.SourceLabel] = status.SourceKind.Value;
                RefreshConsoleHealth();
            }

            if (status.BalloonTitle != null)
            {
                Notify(status.BalloonTitle, status.BalloonMessage ?? "");
            }
        }

        private void LoadSettings()
        {
            var settings = AppConfigurationService.GetSettings();
            // Each tab gets the same settings object from one GetSettings call.
            foreach (var tab in _tabs)
            {
                tab.LoadSettings(settings);
            }
        }

        private void UpdateCaptureEnabled()
        {
            if (LicenseHeartbeatService.IsCaptureEnabled())
            {
                StatusIndicator.Fill = BrushLimeGreen;
                StatusText.Text = "Ready to capture.";
                return;
            }

            StatusIndicator.Fill = BrushOrange;
            StatusText.Text = "Unlicensed — sharing disabled";
        }

        private void OnLicenseStatusChanged()
        {
            // Invoke, not BeginInvoke: the caller waits until the UI has been refreshed.
            Dispatcher.Invoke(() =>
            {
                var app = (App)WpfApplication.Current;
                if (!app.IsSubscriptionLicensed)
                {
                    // Losing the license clears cloud state before settings reload, so the tabs
                    // don't load stale cloud values.
                    app.ClearCloudState();
                }

                // Licensed but without settings yet, an immediate heartbeat is requested instead
                // of waiting for the next one.
                if (app.IsSubscriptionLicensed && app.CurrentSettings == null)
                {
                    _heartbeat.TriggerImmediate();
                }

                LoadSettings();
                UpdateSettingsMode();
                UpdateCaptureEnabled();
                RegisterHotkeysFromSettings();
                // The sim lock is enforced again after settings and hotkeys reload, so it follows
                // the new license state.
                EnforceSimLockState();
                UpdateGuestOverlayVisibility();
                if (!LicenseHeartbeatService.IsCaptureEnabled())
                {
                    // Recording is stopped when capture is no longer allowed.
                    _videoManager.StopAndCleanup();
                }

                AccountTab.RefreshUI();
                ConfigTab.RefreshEnrollment();
                RefreshConsoleHeader();
            });
        }

        private void UpdateSettingsMode()
        {
            var app = (App)WpfApplication.Current;
            // With no settings and no enrollment, the status tab is forced into view.
            if (app.CurrentSettings == null && app.SubscriptionService?.IsSubscriptionEnrolled != true)
            {
                MainTabControl.SelectedItem = StatusTabItem;
            }
        }

        private void StartStatusResetTimer()
        {
            // Stop then Start restarts the full interval from now.
            _statusResetTimer.Stop();
            _statusResetTimer.Start();
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Minimizing hides the window instead of leaving it in the taskbar.
            if (WindowState == WindowState.Minimized)
            {
                Hide();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Unless exiting, closing is cancelled and the window is only hidden.
            if (!_isExiting)
            {
                e.Cancel = true;
                Hide();
                return;
            }

            // The console is remembered only when the window is shown during exit.
            if (IsVisible)
            {
                RememberConsole();
            }
        }

        /// <summary>Runs a projector action from the manual tab on behalf of the given staff PIN.</summary>
        private void ExecuteManualProjectorAction(string action, PinPrincipal pin)
        {
            // A null projector control makes this a no-op; the task is discarded, so errors don't
            // reach the caller.
            _ = _projectorControl?.ExecuteActionAsync(action, ProjectorCommandOrigin.ManualTab, null, pin);
        }
    }
}
