/*
 * Wires capture and round uploads for the main window. A manual clip waits for its encodes, is
 * recorded locally as the last capture, is shown on a toast, and is uploaded only when capture is
 * licensed. StartRoundServicesAsync starts auto-triggers for a round service. For GspRoundService
 * and ZaltaRiaRoundService it also tries TryWireUploadServices, and retries on
 * LicenseStatusChanged until the wiring succeeds. Wiring is tracked per round service in
 * _uploadServicesWired and must run on the dispatcher. Upload and practice events then drive
 * check-in dialogs, guest hydration from the server, and practice selection state, marshalled
 * through Dispatcher.BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SystemNS = System;
using GspTools.Core.Models.Round;
using GspTools.Host;
using WelmeTor.Dialogs;
using WelmeTor.Helpers;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Sharing.Api;
using WelmeTor.Services.Video;

namespace WelmeTor.Windows;

// Screenshot/video capture wiring, the last-capture preview, and the
// auto-trigger / round upload service boot.
public partial class MainWindow : Window
{
    /// <summary>
    /// Completes a manual clip: waits for the encodes, records the result as the last capture,
    /// marks the toast ready, and uploads if licensed. Any exception from these steps ends in the
    /// single failed toast, even one thrown after SetReady. Because the awaits use
    /// ConfigureAwait(false), the code after them may continue off the UI thread.
    /// </summary>
    private async Task RunManualVideoCaptureAsync(
        List<Services.Video.CaptureResult> captureResults,
        Services.RoundContext roundContext,
        int? roundId,
        string? sourceRoundId,
        IReadOnlyList<Services.RoundPlayerSlot> roster,
        Dialogs.CaptureToastSet toast)
    {
        try
        {
            // Waits for every capture result to finish encoding. Each returned entry pairs a
            // VideoFile with whether that file carries audio.
            List<(VideoFile File, bool HasAudio)> fileList = await Services.Video.SilentCaptureFlow.AwaitEncodesAsync(
                captureResults,
                "Share",
                "Manual clip").ConfigureAwait(false);

            // An empty list means no capture produced a file, so nothing is recorded or uploaded.
            if (fileList.Count == 0)
            {
                App.Log("Share", "Manual clip capture produced no encoded files");
                toast.SetFailed("Couldn't capture that clip.");
                return;
            }

            // Only the clips that carry audio go into the share request.
            List<VideoFile> videoFiles = fileList.Where(f => f.HasAudio).Select(f => f.File).ToList();

            // Screenshots are passed as null, so the request gets an empty screenshot list. Only
            // the audio-carrying clips go in as video files.
            ShareRequest shareRequest = BuildManualShareRequest(
                roundContext, roundId, sourceRoundId, roster, null, videoFiles);

            // Local recording always - the clip is saveable even unlicensed.
            LastCaptureRecord record = LastCaptureService.RecordVideo(LastCaptureKind.Manual, fileList, shareRequest);
            // The toast lists the label of every encoded file, including clips without audio that
            // were left out of the share request. For example, files labelled A and B give
            // "Captured: A, B".
            string fileNames = string.Join(", ", fileList.Select(f => f.File.Label));
            toast.SetReady(
                $"Captured: {fileNames}",
                OpenLastCapture);
            // Runs before the license check, so an unlicensed capture still gets the check-in
            // offer.
            OfferCheckInIfUnidentified(toast, roundId);
            if (!LicenseHeartbeatService.IsCaptureEnabled())
            {
                // Licensed-only upload gate - the capture succeeded, only the
                // upload is skipped.
                App.Log("Share", "Manual clip captured while unlicensed — upload skipped");
                return;
            }

            // The record made above is passed along with the request. CreateApiSharing returns
            // null when the app has no SubscriptionService, and that value is passed through as
            // is.
            await Services.Video.SilentCaptureFlow.UploadAsync(
                shareRequest, record, CreateApiSharing(), "Share", "Manual clip upload").ConfigureAwait(false);
        }
        catch (SystemNS.Exception ex)
        {
            App.LogError("Share", $"Manual clip capture failed: {ex.Message}");
            toast.SetFailed("Couldn't capture that clip.");
        }
    }

    // Only offer the check-in when nobody has been tagged yet this round.
    private void OfferCheckInIfUnidentified(Dialogs.CaptureToastSet toast, int? roundId)
    {
        var app = (App)Application.Current;
        // The offer needs a capture attributed to a round (roundId set) and a guest registry that
        // holds no guest ids at all. A single tagged guest suppresses it.
        if (roundId != null && app.RoundGuests.GetAllGuestIds().Count == 0)
        {
            toast.ShowCheckIn(() => OpenRoundPlayersDialog(null));
        }
    }

    // Builds an attributed ShareRequest from the round context sampled at fire
    // time plus any caller-supplied files.
    private static ShareRequest BuildManualShareRequest(
        Services.RoundContext? ctx,
        int? roundId,
        string? sourceRoundId,
        IReadOnlyList<Services.RoundPlayerSlot> roster,
        List<ScreenshotFile>? screenshots = null,
        List<VideoFile>? videoFiles = null)
    {
        // The list is read once, so the Count test and the Join see the same list. For example,
        // names A and B give "A, B". An empty list or a null context gives null.
        IReadOnlyList<string>? playerNames = ctx?.PlayerNames;
        // Every context field becomes null when ctx is null. The active slot is resolved against
        // the roster through PlayerSlotGuard. The two file lists default to empty, so the request
        // never holds null lists.
        return new ShareRequest
        {
            GameType = ctx?.GameType,
            CourseName = ctx?.CourseName,
            PlayerNames = playerNames is { Count: > 0 } ? string.Join(", ", playerNames) : null,
            HoleNumber = ctx?.CurrentHole,
            ShotNumber = ctx?.CurrentShotNumber,
            ActivePlayerName = ctx?.ActivePlayerName,
            ActivePlayerSlot = PlayerSlotGuard.Resolve(ctx?.ActivePlayerSlot, ctx?.ActivePlayerName, roster, "manual capture"),
            ShotId = ctx?.ShotId,
            RoundId = roundId,
            SourceRoundId = sourceRoundId,
            Screenshots = screenshots ?? new List<ScreenshotFile>(),
            VideoFiles = videoFiles ?? new List<VideoFile>(),
        };
    }

    /// <summary>
    /// Builds a new sharing service on each call, or returns null when the app has no
    /// SubscriptionService.
    /// </summary>
    private ApiSharingService? CreateApiSharing()
    {
        var app = (App)Application.Current;
        if (app.SubscriptionService is null)
        {
            return null;
        }

        // Resolver, not a snapshot: the service must follow whichever round
        // is live now.
        return new ApiSharingService(
            app.SubscriptionService,
            ResolveActiveRoundUpload,
            ResolveOwningPractice);
    }

    /// <summary>
    /// Parameterless form handed to the toast's ready action. It takes the path with no screen
    /// hint.
    /// </summary>
    private void OpenLastCapture()
    {
        OpenLastCapture(targetScreen: null);
    }

    // targetScreen != null is the toast-click path: the window is hinted onto the
    // monitor that was clicked. null = the tray/menu path.
    private void OpenLastCapture(System.Windows.Forms.Screen? targetScreen)
    {
        // The field is copied once, so the null check and the IsLoaded check see the same window.
        // The preview is refused while a loaded lock window stands.
        BookingLockWindow? lockWindow = _activeLockWindow;
        if (lockWindow is not null && lockWindow.IsLoaded)
        {
            App.Log("BookingLock", "View Last Shot suppressed while bay is locked");
            return;
        }

        // With no current record, the user gets a notice instead of an empty window.
        LastCaptureRecord? record = LastCaptureService.Current;
        if (record is null)
        {
            Notify("WelmeTor", "No recent capture to view.");
            return;
        }

        PreviewWindow window;
        // Video records are restored as capture results without a count check. Only screenshot
        // records are checked for surviving files.
        if (record.IsVideoMode)
        {
            window = new PreviewWindow(LastCaptureService.ToCaptureResults(record));
        }
        else
        {
            List<ScreenshotResult> restored = LastCaptureService.ToScreenshotResults(record);
            if (restored.Count == 0)
            {
                // A screenshot record whose image files are gone - don't open an
                // empty preview.
                LastCaptureService.Clear();
                Notify("WelmeTor", "The last capture is no longer available.");
                return;
            }

            window = new PreviewWindow(restored);
        }

        if (targetScreen is not null)
        {
            // Placement is hinted before Show, so the window opens on the clicked monitor.
            ScreenPlacement.HintOnScreen(window, targetScreen, 48);
        }

        // Activate after Show brings the new preview to the front.
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// The auto-trigger start is awaited before the popup handlers are attached and before upload
    /// wiring is tried. TryWireUploadServices insists on the dispatcher, so this await has no
    /// ConfigureAwait(false), and StartAsync must resume on the UI thread.
    /// </summary>
    private async Task StartRoundServicesAsync(
        IRoundService roundService,
        AutoTriggerOptions? triggerOptions = null)
    {
        // _autoTrigger is taken as non-null here. TryWireUploadServices separately returns false
        // when it is null.
        await _autoTrigger!.StartAsync(roundService, triggerOptions);
        roundService.PopupRequested += OnPopupRequested;
        roundService.StrokesPopupRequested += OnStrokesPopupRequested;

        // Only round services with a remote source - the GSPro session and the
        // ZaltaRia room - get upload wiring.
        if (roundService is GspRoundService or ZaltaRiaRoundService)
        {
            // TryWire returns false when the chain isn't ready yet (most commonly
            // no license); retry when the license status changes.
            if (!TryWireUploadServices(roundService))
            {
                // Leaves a retry handler that fires on license status changes.
                WireUploadServicesWhenLicensed(roundService);
            }
        }
        else
        {
            App.Log("Sources", $"{roundService.GetType().Name}: capture triggers only - no upload source for this simulator");
        }
    }

    /// <summary>
    /// Registers at most one LicenseStatusChanged handler per round service, and none without a
    /// SubscriptionService. A failed attempt leaves the handler subscribed for the next change. The
    /// first success removes it, so later license changes do not run it again.
    /// </summary>
    private void WireUploadServicesWhenLicensed(IRoundService roundService)
    {
        var app = (App)Application.Current;
        if (app.SubscriptionService is null || _licenseWireHandlers.ContainsKey(roundService))
        {
            return;
        }

        string source = SourceNameOf(roundService);
        App.Log("Sources", $"{source}: upload services not wired at round-service start (not licensed yet) — will retry on license change");

        Action handler = () =>
        {
            // License events may arrive off the UI thread. BeginInvoke moves the attempt onto the
            // dispatcher, which TryWireUploadServices requires.
            Dispatcher.BeginInvoke(() =>
            {
                if (!TryWireUploadServices(roundService))
                {
                    return;
                }

                // The stored delegate is this same handler, so unsubscribing it detaches this
                // lambda.
                if (_licenseWireHandlers.Remove(roundService, out Action? existing))
                {
                    app.SubscriptionService.LicenseStatusChanged -= existing;
                }

                App.Log("Sources", $"{source}: upload services wired after license became available");
            });
        };
        // The dictionary entry blocks a duplicate registration for this service and also holds the
        // delegate needed to unsubscribe later.
        _licenseWireHandlers[roundService] = handler;
        app.SubscriptionService.LicenseStatusChanged += handler;
    }

    // Stable source role name used in logs.
    private static string SourceNameOf(IRoundService roundService) => roundService switch
    {
        GspRoundService => "gspro",
        ZaltaRiaRoundService => "x-golf",
        _ => roundService.GetType().Name
    };

    /// <summary>
    /// Wires one round service to uploads at most once. Returns true when it is wired, now or
    /// before. Returns false with nothing changed when a prerequisite is missing: the auto-trigger,
    /// the subscription service, the license, or an upload source for the service type. A false
    /// result can therefore be retried.
    /// </summary>
    private bool TryWireUploadServices(IRoundService roundService)
    {
        // Throws instead of marshalling, so a call from another thread fails at once. The message
        // names the expected cause: StartAsync yielded and its continuation left the dispatcher.
        if (!Dispatcher.CheckAccess())
        {
            throw new InvalidOperationException(
                "TryWireUploadServices must run on the dispatcher — a round service's " +
                "StartAsync yielded before returning");
        }
        // An already wired service returns true without getting a second RoundUploadService.
        if (_uploadServicesWired.Contains(roundService))
        {
            return true;
        }
        if (_autoTrigger is null)
        {
            return false;
        }

        var app = (App)Application.Current;
        if (app.SubscriptionService is null)
        {
            return false;
        }
        if (!app.IsSubscriptionLicensed)
        {
            return false;
        }

        // BuildUploadSource gives null for a GspRoundService whose Session is null and for any
        // other service type.
        IRoundUploadSource? uploadSource = BuildUploadSource(roundService, app);
        if (uploadSource is null)
        {
            return false;
        }

        // The service is marked wired only after every check passed. From here on the rest of the
        // wiring runs without further checks.
        _uploadServicesWired.Add(roundService);

        var roundUpload = new RoundUploadService(app.SubscriptionService, app.RoundGuests);
        roundUpload.Subscribe(uploadSource);
        roundUpload.RoundResolved += OnRoundResolved;
        roundUpload.RosterChanged += OnRoundRosterChanged;
        // The collection expression builds a new sequence holding the old pairs plus this one,
        // instead of adding to the existing one.
        _roundUploads = [.. _roundUploads, (roundService, roundUpload)];
        // A resolver, not a fixed upload, so auto-triggers use whichever round upload
        // ResolveActiveRoundUpload returns when they fire.
        _autoTrigger.RoundUploadResolver = ResolveActiveRoundUpload;

        // A retag re-sends the shot's tags through this round's upload channel.
        roundService.ShotRetagged += ctx =>
            roundUpload.QueueShotTags(ctx.ShotId, ctx.NewMatchedRules, roundUpload.SourceRoundId);

        // GSPro-driven rounds only: handicap strokes, practice session and the
        // shot-row watcher hang off the GSPro session.
        if (roundService is GspRoundService { Session: { } handicapStrokesSession })
        {
            // Each wired GspRoundService that has a session assigns these fields, replacing any
            // earlier values.
            _handicapStrokes = new RoundHandicapStrokesService(app.SubscriptionService, app.RoundGuests, roundUpload);

            _practiceSession = new PracticeSessionService(
                app.SubscriptionService,
                app.RoundGuests,
                _gsProMonitor!,
                _practiceSelection);
            _practiceSession.Subscribe(handicapStrokesSession);
            _practiceSession.SessionStarted += OnPracticeSessionStarted;
            _practiceSession.SlotsChanged += OnPracticeSlotsChanged;
            _practiceSession.SessionEnded += OnPracticeSessionEnded;

            // The local is captured by the watcher's lambda, so the watcher keeps reading this
            // session even if _practiceSession is reassigned later.
            PracticeSessionService? practiceForWatcher = _practiceSession;
            // The watcher reads ids through delegates at each call: the round upload's
            // SourceRoundId, and the practice session's active flag with its own SourceRoundId.
            _shotRowWatcher = new ShotRowWatcher(
                handicapStrokesSession,
                () => roundUpload.SourceRoundId,
                () => (practiceForWatcher.IsActive, practiceForWatcher.SourceRoundId));

            // A heartbeat success ticks the watcher before its next poll.
            _heartbeat.HeartbeatSuccess += () => _shotRowWatcher?.OnTick();

            // Session end asks the watcher for one more scan.
            _practiceSession.SessionEnded += (_, _) => _shotRowWatcher?.RequestScan();

            // The auto-trigger and this window both record this round service as the owner of the
            // practice session.
            _autoTrigger.PracticeSession = _practiceSession;
            _autoTrigger.PracticeOwner = roundService;
            _practiceOwner = roundService;

            // Observed shots feed the putting-mode switch-back while a practice
            // session is active.
            handicapStrokesSession.EventOccurred += (_, ev) =>
            {
                // Only ShotTaken events that carry a shot go further.
                if (ev.Event.Type != RoundEventType.ShotTaken || ev.Shot is not { } shot)
                {
                    return;
                }

                // Reads the current field on every event, unlike the watcher's captured copy, so a
                // replaced or ended session is seen.
                WelmeTor.Services.Sharing.Api.PracticeSessionService? practice = _practiceSession;
                if (practice is null || !practice.IsActive)
                {
                    return;
                }

                // For example, a putt during an active session passes true. Shots outside a
                // session never reach putting mode.
                _puttingMode?.OnShotObserved(shot.IsPutt);
            };
        }

        // Replaces any earlier sharing service on the auto-trigger with one that resolves the
        // round upload and the owning practice at use time.
        _autoTrigger.ApiSharing = new ApiSharingService(
            app.SubscriptionService,
            ResolveActiveRoundUpload,
            ResolveOwningPractice);

        // Process-wide subscriptions are made once, by the first wired service.
        if (!_processWideUploadWiringDone)
        {
            // The flag is set before subscribing, and later wired services skip this block, so the
            // registry handler is attached only once.
            _processWideUploadWiringDone = true;

            // The tray Identify players item follows the shared registry's open round.
            app.RoundGuests.MappingsChanged += (_, _) =>
                Dispatcher.BeginInvoke(() =>
                {
                    if (_trayIdentifyPlayersItem is not null)
                    {
                        // Enabled only while the registry has an open round, that is, when
                        // CurrentRoundId is not null.
                        _trayIdentifyPlayersItem.Enabled = app.RoundGuests.CurrentRoundId is not null;
                    }
                });
        }

        // Signalled only after all the wiring above is done.
        SilentCaptureFlow.NotifyUploadPathAvailable();

        return true;
    }

    /// <summary>
    /// Chooses the upload source by the service's type. A GspRoundService needs a non-null Session.
    /// Types not matched here give null.
    /// </summary>
    private IRoundUploadSource? BuildUploadSource(IRoundService roundService, App app)
    {
        return roundService switch
        {
            GspRoundService { Session: { } session } => new GspUploadSource(
                app.SubscriptionService!, session, _gsProMonitor,
                app.CourseRenderer),

            ZaltaRiaRoundService zaltaRiaService => new ZaltaRiaUploadSource(zaltaRiaService.Session,
                courseRenderer: app.CourseRenderer),

            _ => null
        };
    }

    /// <summary>
    /// Re-queues the tags through whichever round upload is active now, with a null source round
    /// id. Does nothing when no upload is active.
    /// </summary>
    private void OnShotRetagged(ShotRetaggedContext ctx)
    {
        ResolveActiveRoundUpload()?.QueueShotTags(ctx.ShotId, ctx.NewMatchedRules, null);
    }

    private void OnPracticeSessionStarted(object? sender, EventArgs e)
    {
        // The reset comes before SyncWithRoster, so the new session's roster is applied to an
        // empty selection.
        Dispatcher.BeginInvoke(() =>
        {
            if (_trayIdentifyPlayersItem is not null)
            {
                _trayIdentifyPlayersItem.Enabled = true;
            }

            // Fresh selection every session: nothing carries between sessions.
            _practiceSelection.Reset();
            // No prior club point for the new session.
            _lastSelectedClub = null;
            _puttingMode?.ResetForNewSession();

            _practiceChips?.SetSessionActive(true);

            // The selection follows the session roster; open the players dialog
            // when the roster is already known.
            IReadOnlyList<RoundPlayerSlot>? launchRoster = _practiceSession?.CurrentSlots;
            // The sync runs even with no roster, using an empty list.
            _practiceSelection.SyncWithRoster(launchRoster ?? Array.Empty<RoundPlayerSlot>());
            if (launchRoster is { Count: > 0 })
            {
                OpenRoundPlayersDialog(launchRoster);
            }
        });
    }

    // Club changes in the practice selection drive the putting-mode coordinator.
    private void OnPracticeSelectionChanged(object? sender, EventArgs e)
    {
        // A change counts only when the club is a different ClubDefinition instance. For example,
        // selecting the same club object again returns early. After a session start
        // _lastSelectedClub is null, so the first club chosen is always forwarded.
        ClubDefinition? club = _practiceSelection.Current.Club;
        if (ReferenceEquals(club, _lastSelectedClub))
        {
            return;
        }

        _lastSelectedClub = club;
        _puttingMode?.OnClubSelected(club);
    }

    private void OnPracticeSessionEnded(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            _practiceChips?.SetSessionActive(false);
        });
    }

    private void OnPracticeSlotsChanged(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Selection follows the roster.
            _practiceSelection.SyncWithRoster(_practiceSession?.CurrentSlots ?? Array.Empty<RoundPlayerSlot>());

            // Keep any open players dialog in sync with the new composition.
            if (_practiceSession?.IsActive is true
                && _roundPlayersDialogs.Any(d => d.IsLoaded))
            {
                // The slots are read once, so the check-in session and every dialog receive the
                // same list.
                IReadOnlyList<RoundPlayerSlot> updatedPlayers = _practiceSession.CurrentSlots;
                _roundCheckInSession?.UpdateRoster(updatedPlayers);
                foreach (RoundPlayersDialog d in _roundPlayersDialogs.Where(d => d.IsLoaded))
                {
                    d.UpdatePlayers(updatedPlayers);
                }
            }
        });
    }
}

// Attach target, hole popups and round resolution / check-in handlers.
public partial class MainWindow
{
    // The owning practice session wins when it already has a server round;
    // otherwise the active round upload supplies the target.
    private (int? RoundId, string? SourceRoundId, IReadOnlyList<RoundPlayerSlot> Roster) CurrentAttachTarget()
    {
        PracticeSessionService? practice = ResolveOwningPractice();
        RoundUploadService? upload = ResolveActiveRoundUpload();
        // The roster prefers the practice slots even when the round ids come from the upload. For
        // example, a practice without a ServerRoundId but with slots yields the upload's ids
        // together with the practice roster.
        IReadOnlyList<RoundPlayerSlot> roster = practice?.CurrentSlots
            ?? upload?.CurrentPlayerSlots
            ?? Array.Empty<RoundPlayerSlot>();

        if (practice?.ServerRoundId is not null)
        {
            return (practice.ServerRoundId, practice.SourceRoundId, roster);
        }

        return (upload?.ServerRoundId, upload?.SourceRoundId, roster);
    }

    private void OnPopupRequested(HolePopup popup)
    {
        Dispatcher.BeginInvoke(() => HolePopupToast.ShowOnAllScreens(popup, null));
    }

    private void OnStrokesPopupRequested(HoleStrokesToastContent content)
    {
        // The dwell is read from settings on the raising thread before marshalling, so each popup
        // uses the value current when it was requested.
        TimeSpan dwell = AppConfigurationService.GetSettings().HandicapStrokes.ToastDuration;
        Dispatcher.BeginInvoke(() => HoleStrokesToast.ShowOnAllScreens(content, dwell));
    }

    private void OnRoundRosterChanged(
        string sourceRoundId,
        IReadOnlyList<RoundPlayerSlot> before,
        IReadOnlyList<RoundPlayerSlot> now)
    {
        // Checked on the raising thread. Only roster changes that SharedPlayerNames flags go on to
        // reopen check-in.
        if (!SharedPlayerNames.ReopenCheckInAfterChange(before, now))
        {
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            App.Log("RoundStart", $"Round {sourceRoundId}: players changed from a shared name — reopening check-in");
            OpenRoundPlayersDialog(now);
        });
    }

    // A newly created round opens the check-in dialog; a round that already
    // existed on the server gets its guest mappings hydrated instead.
    private void OnRoundResolved(object? sender, RoundResolvedEventArgs args)
    {
        // A round resolved with no players does nothing: no log, no dialog, no hydration.
        IReadOnlyList<RoundPlayerSlot> playerSlots = args.Players;
        if (playerSlots.Count == 0)
        {
            return;
        }

        Dispatcher.BeginInvoke(async () =>
        {
            // The outer catch logs any exception, so none escapes the dispatched lambda.
            try
            {
                App.Log(
                    "RoundStart",
                    $"Round {args.SourceRoundId} resolved (server={args.ServerRoundId}, wasCreated={args.WasCreated}) "
                    + $"— {playerSlots.Count} player(s): "
                    + string.Join(", ", playerSlots.Select(s => $"{s.Name}@slot{s.Slot}")));

                var app = (App)Application.Current;
                if (app.SubscriptionService is null)
                {
                    return;
                }

                // A newly created round enables the tray item and opens the players dialog without
                // any hydration.
                if (args.WasCreated)
                {
                    if (_trayIdentifyPlayersItem is not null)
                    {
                        _trayIdentifyPlayersItem.Enabled = true;
                    }

                    OpenRoundPlayersDialog(playerSlots);
                    return;
                }

                // A hydration failure is only logged, and the tray item below is still enabled.
                try
                {
                    int hydrated = await HydrateRoundGuestsFromServerAsync(
                        args.ServerRoundId, args.SourceRoundId, app.SubscriptionService, app.RoundGuests);
                    App.Log("RoundStart", $"Hydrated {hydrated} guest mapping(s) from server round {args.ServerRoundId}; dialog skipped");
                }
                catch (SystemNS.Exception hydrationError)
                {
                    App.Log("RoundStart", $"Hydration failed for server round {args.ServerRoundId}: {hydrationError.Message}");
                }

                if (_trayIdentifyPlayersItem is not null)
                {
                    _trayIdentifyPlayersItem.Enabled = true;
                }
            }
            catch (SystemNS.Exception ex)
            {
                App.Log("RoundStart", $"OnRoundResolved lambda threw: {ex}");
            }
        });
    }

    /// <summary>
    /// Copies the server's guest assignments into the registry for the open round and returns how
    /// many players were set. Returns 0 when the registry's open round is not sourceRoundId,
    /// checked before the request and again after it. Also returns 0 when the response lacks a
    /// round.players array. A non-success status throws.
    /// </summary>
    private static async Task<int> HydrateRoundGuestsFromServerAsync(
        int serverRoundId,
        string sourceRoundId,
        SubscriptionService subscription,
        RoundGuestRegistry registry)
    {
        if (registry.CurrentRoundId != sourceRoundId)
        {
            return 0;
        }

        using HttpClient client = subscription.CreateClient();
        // The round is fetched by its server id under the subscription's ApiBaseUrl.
        HttpResponseMessage response = await client.GetAsync($"{subscription.ApiBaseUrl}/api/rounds/{serverRoundId}");
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"GET /api/rounds/{serverRoundId} returned HTTP {(int)response.StatusCode}");
        }

        using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // Expected shape: an object whose round property holds a players array.
        if (!document.RootElement.TryGetProperty("round", out JsonElement round)
            || !round.TryGetProperty("players", out JsonElement players)
            || players.ValueKind != JsonValueKind.Array)
        {
            return 0;
        }

        // The active round may have switched while the request was in flight.
        if (registry.CurrentRoundId != sourceRoundId)
        {
            return 0;
        }

        int count = 0;
        // A player without a numeric id, or without a guest object that has a numeric id, is
        // skipped and not counted. For example, one complete entry with player id 5 and guest id
        // 9, plus one entry whose guest is null, sets player 5 to guest 9 and returns 1.
        foreach (JsonElement player in players.EnumerateArray())
        {
            if (player.TryGetProperty("id", out JsonElement playerId)
                && playerId.ValueKind == JsonValueKind.Number
                && player.TryGetProperty("guest", out JsonElement guest)
                && guest.ValueKind == JsonValueKind.Object
                && guest.TryGetProperty("id", out JsonElement guestId)
                && guestId.ValueKind == JsonValueKind.Number)
            {
                // GetInt32 throws for a non-integer or out-of-range number. That exception reaches
                // the caller's catch.
                int playerKey = playerId.GetInt32();
                int guestKey = guestId.GetInt32();
                string? guestName = guest.TryGetProperty("name", out JsonElement nameElement)
                    && nameElement.ValueKind == JsonValueKind.String
                        ? nameElement.GetString()
                        : null;
                // The name is null when it is absent or not a string, and the remaining GuestInfo
                // fields are left null.
                registry.SetGuest(playerKey, new GuestInfo(guestKey, guestName, null, null, null, null));
                count++;
            }
        }

        return count;
    }
}
