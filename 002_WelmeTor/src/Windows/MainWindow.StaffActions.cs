/*
 * Builds the main window's staff controls: a table that maps each staff action to a handler taking
 * the PIN holder and an optional choice, tile providers that read live bay, projector, desktop,
 * GSPro, Jallelia and stand-down state, and the facts and restart offers the staff page is drawn
 * from. It also starts round services for simulator platforms found by a background probe. The
 * shared lists `_roundServices`, `_detectedPlatforms` and `_roundUploads` are read by the
 * round-upload and practice resolvers. It also answers which vendor products are installed,
 * whether they are running, and how to stop them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.Projector;
using WelmeTor.Services.Sharing.Api;

namespace WelmeTor.Windows
{
   public partial class MainWindow : Window
   {
      /// <summary>
      /// Each handler gets the PIN that authorised the press and an untyped choice. Handlers that
      /// need a choice pattern-match it and do nothing when it has the wrong type or is null. The
      /// exception is LockBay, which falls back to a relock.
      /// </summary>
      StaffActionService BuildStaffActions()
      {
         // This dictionary is the whole table handed to StaffActionService, so an action missing
         // from it has no handler here.
         var map = new Dictionary<StaffAction, Action<PinPrincipal, object>>
         {
            [StaffAction.LockBay] = (pin, choice) =>
            {
               // A StaffLockChoice opens a staff hold. Any other value, including null, relocks
               // the bay instead.
               if (choice is StaffLockChoice lock_) OpenStaffHold(lock_, pin);
               else RelockBay(pin);
            },
            [StaffAction.EndBooking] = (pin, _) => EndBookingByStaff(pin),
            [StaffAction.UnlockBay] = (pin, choice) => { if (choice is Models.StaffUnlockChoices unlock) UnlockBayAgain(pin, unlock); },
            [StaffAction.ProjectorOn] = (pin, _) => ExecuteManualProjectorAction("power_on", pin),
            [StaffAction.ProjectorOff] = (pin, _) => ExecuteManualProjectorAction("power_off", pin),
            [StaffAction.ProjectorRestart] = (pin, _) => ExecuteManualProjectorAction("restart", pin),
            [StaffAction.ProjectorInput] = (pin, input) => { if (input is string inputAction) ExecuteManualProjectorAction(inputAction, pin); },
            [StaffAction.ProjectorWindowApply] = (pin, choice) =>
            {
               // The window's on/off, mode, yield-to-booking flag and end time go straight to the
               // projector control. Without a projector control, nothing happens.
               if (choice is StaffProjectorWindowChoice window) _projectorControl?.OpenLocalWindow(
                  window.On, window.Mode, window.YieldsToBooking, window.EndUtc, pin);
            },
            [StaffAction.ProjectorAutomatic] = (pin, _) => { _projectorControl?.CloseStandingWindow(pin); },
            [StaffAction.GsproFront] = (_, _) =>
            {
               // The staff controls are closed first, and only then is GSPro raised. The PIN is
               // not used by this action.
               CloseStaffControls("Bring to front was pressed");
               _gsproForeground?.BringToFrontNow();
            },
            [StaffAction.ModeApply] = (pin, mode) =>
            {
               // The mode changes only while StaffModeCanChange allows it. The current holder's
               // booking and entry ids travel with the choice.
               if (mode is AppMode chosenMode && StaffModeCanChange())
                  _appMode.Choose(chosenMode, "staff_controls", ModeHolderBookingId(), ModeHolderEntryId(), pin);
            },
            [StaffAction.AppRestartApply] = (pin, scope) =>
            {
               // The restart plan is computed again from the facts at the moment of the press, not
               // from the offer the page showed earlier.
               if (scope is AppRestartScope chosenScope)
                  // A deliberate, PIN-taken request: the owner was looking at these controls.
                  _appLifecycle.RequestRestart(RestartOffer(chosenScope).Plan, chosenScope, pin, "staff_restart");
            },
            [StaffAction.StandDownApply] = (pin, choice) =>
            {
               // The expiry, scope and purpose come from the page's choice and are opened locally
               // under the PIN.
               if (choice is StaffStandDownChoice window) StandDownService.OpenLocal(
                  window.ExpiresAtUtc, window.Scope, window.Purpose, pin);
            },
            [StaffAction.StandDownLift] = (pin, _) => StandDownService.LiftLocal(pin),
            [StaffAction.DesktopApply] = (pin, end) =>
            {
               // Only a DateTime end opens the desktop at the bay.
               if (end is DateTime chosenEnd) _windowsDesktop?.OpenAtBay(chosenEnd, pin);
            },
            [StaffAction.DesktopOff] = (pin, _) => _windowsDesktop?.CloseAtBay(pin),
            [StaffAction.OpenConsole] = (pin, _) => OpenConsole(pin),
            [StaffAction.InstallUpdate] = (pin, _) =>
            {
               // The request is reported before the download starts. The install task is
               // discarded, so the handler returns without waiting for it.
               ReportUpdateRequested("staff_controls", pin);
               _ = _updateService.DownloadAndInstallAsync();
            },
            [StaffAction.Exit] = (pin, _) =>
            {
               // The operator took the PIN and chose this; the event names who exited the app.
               BayEventOutbox.Emit("app.exited", default(BookingLockReason?), "staff_controls", null, null, null,
                  ManagedPinRules.Attribute(pin));
               // The exit event is handed to the outbox before the application exits.
               ExitApplication();
            },
         };
         return new StaffActionService(map);
      }

      /// <summary>
      /// The offset is taken for the current instant of the local clock, so it follows daylight
      /// saving. For example, a UTC+2 zone gives 02:00.
      /// </summary>
      static TimeSpan StaffLocalOffset() => TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);

      /// <summary>
      /// Returns null when no stand-down is active. Otherwise it returns end text for the
      /// stand-down's expiry, measured against server time and shown at the local offset.
      /// </summary>
      static string StoodDownUntil()
      {
         var stand = StandDownService.Current;
         return stand is null
            ? null
            : StandDownPageRules.EndText(stand.ExpiresAtUtc, BookingService.ServerNowUtc(), StaffLocalOffset());
      }

      /// <summary>
      /// Six providers, in this order: bay, projector, Windows desktop, GSPro, Jallelia and
      /// stand-down. Each is built from a delegate, so the state it reads is the state at the time
      /// the delegate runs.
      /// </summary>
      StaffTileProviders BuildStaffTileProviders() => new(
         new StaffTileProvider(() =>
         {
            var unlockWindow = DescribeStandingUnlock();
            var booking = _bookingService.CurrentBooking;
            // SimLockEnabled is nullable, and comparing it with true counts a null as off.
            bool lightOn = CurrentBookingOptions().SimLockEnabled == true;
            return StaffTileText.Bay(new StaffBayFacts(
               lightOn, StandDownService.Covers(StandDownKey.SimLock), StoodDownUntil(),
               booking?.StartAt, booking?.EndAt, unlockWindow?.Title, unlockWindow?.Until), StaffLocalOffset());
         }),
         new StaffTileProvider(ProjectorTile),
         new StaffTileProvider(() =>
         {
            var desktop = _windowsDesktop;
            // Without a desktop service, the tile is built with no facts at all.
            if (desktop is null) return StaffTileText.WindowsDesktop();
            var (title, subtitle) = desktop.Status;
            return StaffTileText.WindowsDesktop(new StaffDesktopFacts(
               desktop.Option, title, subtitle, desktop.StandingWindow?.ExpiresAtUtc),
               BookingService.ServerNowUtc(), StaffLocalOffset());
         }),
         new StaffTileProvider(GsproTile),
         new StaffTileProvider(() =>
         {
            // A stand-down of the launch monitor splits Managed into two flags: managed and
            // active, or managed but stood down. Jallelia has no bring-to-front and no copy
            // counts, hence false, 0, 0.
            var jalleliaStoodDown = StandDownService.Covers(StandDownKey.LaunchMonitor);
            return StaffTileText.App(
               new StaffAppFacts("Jallelia", "Launcher running",
                  _jalleliaLifecycle.Installed,
                  _jalleliaLifecycle.Managed && !jalleliaStoodDown,
                  _jalleliaLifecycle.LauncherRunning,
                  _appLifecycle.ActionState("jallelia_launcher").InFlight,
                  _jalleliaLifecycle.Managed && jalleliaStoodDown, StoodDownUntil(),
                  false, 0, 0,
                  StaffModeName(), StaffModeCanChange(), StaffModeBlockedByStandDown(),
                  AppRestartRules.Restarts(RestartFacts("jallelia"))));
         }),
         new StaffTileProvider(() => StaffTileText.StandDown(
            StandDownService.Current, ((App)System.Windows.Application.Current).IsSubscriptionLicensed,
            BookingService.ServerNowUtc(), StaffLocalOffset())));

      /// <summary>
      /// Any name other than "gspro" gets Jallelia's facts. Jallelia counts as managed only while
      /// the launch monitor is not stood down.
      /// </summary>
      AppRestartFacts RestartFacts(string app) => app switch
      {
         "gspro" => new AppRestartFacts(_appLifecycle.GsproManaged,
            _playerSync?.GsproRunning == true, _appWindows.Wants("gspro"),
            _appLifecycle.ActionState("gspro").InFlight),
         _ => new AppRestartFacts(_jalleliaLifecycle.Managed
               && !StandDownService.Covers(StandDownKey.LaunchMonitor),
            _jalleliaLifecycle.AnyProgramRunning, _appWindows.Wants("jallelia"),
            _appLifecycle.ActionState("jallelia_launcher").InFlight),
      };

      /// <summary>
      /// The plan is made from both apps' facts. The offer also carries whether Jallelia View runs
      /// now or will run on the next start, and whether a round is in progress.
      /// </summary>
      AppRestartOffer RestartOffer(AppRestartScope scope) => new(AppRestartRules.Plan(
         scope, RestartFacts("gspro"), RestartFacts("jallelia")),
         _jalleliaLifecycle.ViewRunning || _jalleliaLifecycle.NextStartRunsView, // see AppRestartOffer
         ((App)System.Windows.Application.Current).RoundGuests.CurrentRoundId is not null);

      /// <summary>
      /// The guest-menu Restart's button handler: request the restart and record that a guest asked,
      /// or <c>null</c> when the guest may not restart or there is nothing to restart.
      /// The returned func tells when the guest may go back to their round: true once the restart ran
      /// and, when Jallelia View is to be started, once it shows.
      /// </summary>
      Func<bool> RestartAppsForGuest(AppRestartScope scope)
      {
         // Returning null also covers a refused guest, so the caller treats "may not" and "nothing
         // to restart" the same way.
         if (!GuestMayRestartApps()) return null;
         var offer = RestartOffer(scope);
         App.Log("AppRestart", "Guest menu: Restart tapped, " + AppRestartRules.ScopeToken(scope) + " (" + offer.Says + ")");

         // The completion callback may run on another thread. The flag is boxed so that the
         // callback and the returned func share it, and Volatile makes the write visible to the
         // reader.
         var ran = new StrongBox<bool>();
         bool started = _appLifecycle.RequestRestart(
            offer.Plan, scope, null, "guest_restart",
            () => Volatile.Write(ref ran.Value, true));
         if (!started) return null; // nothing to do — the button closes the menu, as it always has

         // This is decided once, at the press. A plan that does not start Jallelia never waits for
         // View.
         bool waitsForView = offer.Plan.WillStart("jallelia") && _jalleliaLifecycle.NextStartRunsView;
         // For example, if the restart has run but View was due and is not yet showing, the func
         // returns false until View appears.
         return () => Volatile.Read(ref ran.Value)
            && (!waitsForView || _jalleliaLifecycle.ViewShowing); // see NextStartRunsView
      }

      /// <summary>The offer for a stand-down now: what on the options page can be stood down.</summary>
      StandDownPageRules.Offer BuildStandDownOffer()
      {
         // SimLockEnabled counts as on only when it is true. The guest overlay counts as on unless
         // it is explicitly false, so a null setting leaves it offered.
         var sim = CurrentBookingOptions().SimLockEnabled == true;
         var hasProjector = _projectorControl?.HasProjector == true;
         return new StandDownPageRules.Offer(sim, hasProjector, _playerSync is not null,
            _jalleliaLifecycle.Installed, AppConfigurationService.GetSettings().GuestOverlay.Enabled != false);
      }

      /// <summary>Everything the staff page shows about the bay's equipment, updates, locking and unlocking.</summary>
      StaffControlsFacts BuildStaffControlsFacts()
      {
         var app = (App)System.Windows.Application.Current;
         var projector = _projectorControl;
         // The unlock facts come from the active booking, or from the early-unlock booking when no
         // booking is active.
         var unlock = BuildStaffUnlockFacts(_activeBooking ?? EarlyUnlockBooking());
         var latest = app.SubscriptionService?.LatestAppVersion;
         // The update button's text and availability depend on the latest version, the installed
         // version, the download state and whether an install follows the download.
         var (updateText, hasUpdate) = AppUpdateService.OneStepButton(
            latest, AppUpdateService.InstalledVersion, _updateService.CurrentState, _updateService.InstallsWhenDownloaded);
         // The latest version is passed only when it is newer than the installed one, otherwise
         // null. The power label is empty when the projector is not actively driven. Modes and
         // AppsNotChosen are overwritten on the resolved unlock options. The RestartOffer method
         // itself is passed, so an offer can be computed for whichever scope is picked later.
         return new StaffControlsFacts(
            BookingLockWindow.ResolveIdentity().BayName,
            AppUpdateService.IsNewerVersion(latest, AppUpdateService.InstalledVersion)
               ? latest : null,
            BuildStandDownOffer(),
            StandDownService.Current,
            projector?.IsActive == true
               ? [.. projector.SupportedInputActions().Select(a => (a, ProjectorInputLabels.For(a)))]
               : [],
            projector?.SupportsAction("restart") == true,
            projector?.IsActive == true && projector.FollowsStandingAnswer,
            projector?.StandingWindow?.On == true,
            new LockBayOffer(
               projector?.HasProjector == true
                  && !StandDownService.Covers(StandDownKey.Projector),
               projector?.IsActive == true ? projector.Status.Power switch
               {
                  ProjectorPowerState.On => "On",
                  ProjectorPowerState.Off => "Off",
                  ProjectorPowerState.Warming => "Warming up",
                  ProjectorPowerState.Cooling => "Cooling down",
                  _ => "Not known",
               } : "",
               _appLifecycle.GsproManaged,
               _playerSync?.GsproRunning == true,
               _jalleliaLifecycle.Managed && !StandDownService.Covers(StandDownKey.LaunchMonitor),
               _jalleliaLifecycle.LauncherRunning,
               _bookingService.CurrentBooking is not null,
               unlock.Booking,
               unlock.Next,
               CurrentWindowOwner(),
               StaffModes(),
               StaffAppsNotChosen()),
            StaffUnlockOptionsRules.Resolve(
               (_activeBooking ?? EarlyUnlockBooking()) is not null,
               projector?.HasProjector == true && !StandDownService.Covers(StandDownKey.Projector),
               _appLifecycle.GsproManaged,
               _jalleliaLifecycle.Managed && !StandDownService.Covers(StandDownKey.LaunchMonitor), unlock)
               with { Modes = StaffModes(), AppsNotChosen = StaffAppsNotChosen() },
            updateText,
            hasUpdate,
            RestartOffer);
      }

      #region Round services
      // Round services are started for whichever simulator platforms are found running; a later
      // probe can start the services of a platform that appears after startup.
      IRoundService LiveRoundService => _roundServices.FirstOrDefault(s => s.GetCurrentContext() is not null);

      /// <summary>
      /// The probe runs on the thread pool. If it fails, the failure is logged and nothing starts.
      /// After the await, a closing window also stops the work.
      /// </summary>
      async Task StartRoundServicesForDetectedPlatforms(bool initial)
      {
         IReadOnlyList<SimulatorPresence> presences;
         try { presences = await Task.Run(SimulatorDetector.Observe); }
         catch (Exception ex)
         {
            App.LogError("Startup", $"Simulator probe failed: {ex.Message}");
            return;
         }
         if (_closing) return;
         // "born" holds the platforms seen now that were not seen by any earlier probe. Only these
         // get services, so repeated probes do not duplicate them.
         var found = SimulatorDetector.DetectedPlatforms(presences);
         var born = found.Where(p => !_detectedPlatforms.Contains(p)).ToList();
         // The first call always logs what was found, even when nothing was. Later calls log only
         // when a new platform appears.
         if (initial)
            App.LogAlways("Startup", found.Count > 0
               ? $"Simulators detected: {string.Join(", ", found.Select(p => p.DisplayName()))} " +
                 $"({SimulatorDetector.Describe(presences)}). Watching all of them."
               : "No simulator detected (" + SimulatorDetector.Describe(presences) + ")." +
                 " Starting no round service; will keep probing every 30 s and start one the moment a platform appears.");
         else if (born.Count > 0)
            App.LogAlways("Startup", $"Simulator appeared since startup: {string.Join(", ", born.Select(p => p.DisplayName()))} " +
               $"({SimulatorDetector.Describe(presences)}). Starting its round service now.");
         if (born.Count == 0) return;
         // GSPro's services start only once GSPro is found.
         if (born.Contains(SimulatorType.GSPro)) BuildGsProServices();
         // The ZaltaRia window guard is created and started only once, however many probes see
         // ZaltaRia.
         if (born.Contains(SimulatorType.ZaltaRia) && _zaltariaWindowGuard is null)
         {
            _zaltariaWindowGuard = new ZaltaRiaWindowGuard();
            _zaltariaWindowGuard.Start();
         }

         var created = new List<(SimulatorType Platform, IRoundService Service)>();
         foreach (var platform in born)
         {
            // The platform is marked detected before its service is made. A platform with no round
            // pipeline is therefore not retried or logged again on later probes.
            _detectedPlatforms.Add(platform);
            var service = CreateRoundService(platform);
            if (service is null)
            {
               App.LogAlways("Startup", $"{platform.DisplayName()} is present but has no round pipeline in this build — not watched.");
               continue;
            }
            created.Add((platform, service));
         }
         // Publish before wiring so wiring code and its early raises can find the initial binding.
         _roundServices = [.. _roundServices, .. created.Select(static created => created.Service)];
         var autoTrigger = AppConfigurationService.GetSettings().AutoTrigger;
         foreach (var (platform, service) in created)
            WireRoundService(platform, service, autoTrigger);
         // The scorecard service is rebuilt after each batch of new services, and the tray item is
         // enabled only when one exists.
         _scorecardService = CreateScorecardService();
         if (_trayScorecardItem is not null) _trayScorecardItem.Enabled = _scorecardService is not null;
         RegisterBaySoftwareProvider();
      }
      #endregion

      /// <summary>This bay's kiosk report body: the taskbar auto-hide block plus the bay's Windows desktop
      /// entry when there is one. The two block reasons travel together, joined by '#'.</summary>
      (Dictionary<string, object> Body, string Reasons) BuildKioskBlock()
      {
         // A missing taskbar or desktop service gives a null body with an empty reason.
         var (auto, autoReason) = _taskbarAutoHide?.BuildBlock() ?? (null, "");
         var (desktop, desktopReason) = _windowsDesktop?.BuildEntry() ?? (null, "");
         // With no desktop entry, the taskbar block is returned alone, and it may be null.
         if (desktop is null) return (auto, autoReason);
         // If there is no taskbar block, a new body is made that holds only reported_at, so the
         // desktop entry still has somewhere to go.
         auto ??= new Dictionary<string, object>{ ["reported_at"] = WireTime.Iso(DateTime.UtcNow) };
         auto["windows_desktop"] = desktop;
         // For example, taskbar reason "a" and desktop reason "b" give "a#b". An empty taskbar
         // reason gives "#b".
         return (auto, autoReason + "#" + desktopReason);
      }

      /// <summary>This bay's round-upload client: the only one when there is one, else the live round
      /// service's, else the first that holds a server round.</summary>
      RoundUploadService ResolveActiveRoundUpload()
      {
         // The array is read once into a local, so all the checks below look at the same set of
         // pipelines.
         var pipelines = _roundUploads;
         if (pipelines.Length == 0) return null;
         if (pipelines.Length == 1) return pipelines[0].Upload;
         // With two or more pipelines, the live round service's own pipeline is preferred. Failing
         // that, the first pipeline that holds a server round id is used, and null means none do.
         var live = LiveRoundService;
         if (live is not null)
         {
            var owned = ResolveRoundUploadFor(live);
            if (owned is not null) return owned;
         }
         foreach (var p in pipelines)
            if (p.Upload.ServerRoundId is not null) return p.Upload;
         return null;
      }

      RoundUploadService ResolveRoundUploadFor(IRoundService roundService)
      {
         // Pipelines are matched to services by reference identity, not by equality.
         foreach (var p in _roundUploads)
            if (ReferenceEquals(p.Service, roundService)) return p.Upload;
         return null;
      }

      PracticeSessionService ResolveOwningPractice()
      {
         // An active practice session belongs to the live round service only when that service owns it;
         // before any round is live, it belongs to its owner.
         var session = _practiceSession;
         // An inactive session counts the same as no session.
         if (session is null || !session.IsActive) return null;
         var live = LiveRoundService;
         // While no round is live, the session is returned. Once a round is live, the session is
         // returned only if that round's service is the practice owner.
         return live is not null && !ReferenceEquals(live, _practiceOwner) ? null : session;
      }

      IReadOnlyList<string> DetectedVendorProducts()
      {
         var result = new List<string>();
         // Each vendor is reported under two product ids. Jallelia counts when its locator
         // resolves, and GSPro counts when the fixed install folder exists.
         if (_jalleliaLocator.Resolve() is not null)
         {
            result.Add("jallelia-launcher");
            result.Add("jallelia-view");
         }
         var gsproRoot = @"C:\GSProV1";
         if (Directory.Exists(gsproRoot))
         {
            result.Add("gspro");
            result.Add("gspro-beta");
         }
         return result;
      }

      /// <summary>
      /// Both ids of a vendor map to the same running check, and unknown products report not
      /// running.
      /// </summary>
      bool VendorProgramRunning(string product) => product switch
      {
         "jallelia-launcher" or "jallelia-view" => _jalleliaLifecycle.LauncherRunning || _jalleliaLifecycle.ViewRunning,
         "gspro" or "gspro-beta" => _playerSync?.GsproRunning == true,
         _ => false,
      };

      async Task StopVendorProgramsAsync(string product)
      {
         // GSPro is stopped only when a player-sync service exists. Unknown products finish
         // without stopping anything.
         if (product is "jallelia-launcher" or "jallelia-view")
            await _jalleliaLifecycle.StopForVendorApplyAsync().ConfigureAwait(false);
         else if (product is "gspro" or "gspro-beta" && _playerSync is not null)
            await _playerSync.StopForVendorApplyAsync().ConfigureAwait(false);
      }
   }
}
