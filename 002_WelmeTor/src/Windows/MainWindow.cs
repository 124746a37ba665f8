/*
 * Builds the staff console shell and decides how staff reach it. At startup the saved window size
 * and page are restored, the account, config and bookings tabs are wired to each other, and an
 * identity line and health strip are kept current, but only while the window is visible.
 * `_consoleState` is loaded once here, updated as the user changes tabs, and saved each time the
 * window is hidden. Staff "door" requests are turned into a verdict that opens the console,
 * re-activates the one staff-controls overlay, prompts for a PIN or refuses. Notices are passed to
 * the UI thread and dropped once the app is exiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using GspTools.Host;
using WelmeTor.Dialogs;
using WelmeTor.Models;
using WelmeTor.Services;
using WelmeTor.Services.DiskUsage;
using WelmeTor.Services.Sharing.Api;
using WelmeTor.Services.Jallelia;
using WelmeTor.Services.Video;
using WelmeTor.Services.ZaltaRia;
using SelraVik.Host;
using WF = System.Windows.Forms;

namespace WelmeTor.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays false until InitializeConsoleShell finishes, so tab selection events raised while
        /// the shell is being built, including the one from restoring the saved page, do not
        /// rewrite the stored page.
        /// </summary>
        private bool _consoleReady;
        /// <summary>
        /// Set from AccountTab.PlanChanged and passed unchanged into ConsoleHealthFacts, together
        /// with the pause reason and last sync time below.
        /// </summary>
        private string _healthPlanStatus;
        private string _healthPauseReason;
        private DateTime? _healthLastSyncUtc;
        /// <summary>
        /// The single open staff-controls overlay, or null; ShowStaffControls re-activates it
        /// instead of opening a second one.
        /// </summary>
        private StaffControlsWindow _staffControls;
        private StaffActionService _staffActionService;
        /// <summary>
        /// Created lazily through the StaffTiles property; the bookings tab and the health strip
        /// both read the same instance.
        /// </summary>
        private StaffTileProviders _staffTileProviders;
        private AutoTriggerService _autoTrigger;
        private DispatcherTimer _simulatorReprobeTimer;
        private DispatcherTimer _runtimeCheckTimer;
        private RuntimeVerdict _lastRuntimeVerdict;
        private string _runtimeRestartHeldFor;
        private bool _closing;
        private WorkerService _worker;
        private BookingSyncService _bookingSync;
        private LastShot _lastShot;
        private string _configuredSimulatorToken;
        private BayActivityGate _bayActivity;
        private DiskCleanupService _diskCleanup;
        private ShotRowWatcher _shotRowWatcher;
        private PlayerSession _bookingPlayerSession;
        private GsProProcessMonitor _gsProMonitor;
        private ZaltaRiaWindowGuard _zaltariaWindowGuard;
        private GsProProcessController _gsProController;
        private GsProConnectResetService _gsProConnectReset;
        private GspConnectService _gspConnect;
        private GsproForegroundService _gsproForeground;
        private BayAppKeepRunningService _keepRunning;
        private GsproOneCopyService _oneCopy;
        private TaskbarAutoHideService _taskbarAutoHide;
        private WindowsDesktopService _windowsDesktop;
        private WF.ToolStripItem _trayConnectWindowItem;
        private WF.ToolStripItem _trayJalleliaWindowItem;
        private SharedFileMonitor _sharedFileMonitor;
        private GspPlayerSyncService _playerSync;
        private GsproLaunchApplier _gsproLaunch;
        private HashSet<string> _bookingRosterBaseline;
        /// <summary>
        /// While a booking lock window is set, StaffDoorRules is told a lock is showing and
        /// ShowStaffControls refuses to open.
        /// </summary>
        private BookingLockWindow _activeLockWindow;
        private BookingExtensionService _extensionPrompt;
        private WF.NotifyIcon _notifyIcon;
        private WF.ToolStripItem _trayScreenshotItem;
        private WF.ToolStripItem _trayVideoItem;
        private WF.ToolStripItem _trayViewLastItem;
        private IScorecardService _scorecardService;
        private IRoundService _practiceOwner;
        private PracticeSessionService _practiceSession;
        private RoundHandicapStrokesService _handicapStrokes;
        private WF.ToolStripItem _trayScorecardItem;
        private WF.ToolStripItem _trayIdentifyPlayersItem;
        private WF.ToolStripItem _trayRestartConnectItem;
        private WF.ToolStripItem _trayStaffItem;
        private RoundCheckInSession _roundCheckInSession;
        private bool _closingRoundPlayersDialogSet;
        private AutoUpdateScheduler _updateScheduler;
        private VendorUpdateCoordinator _vendorUpdates;
        private RemoteDiagnosticsService _remoteDiagnostics;
        private ScorecardWindow _scorecardWindow;
        private GuestOverlayController _guestOverlay;
        private PracticeChipsController _practiceChips;
        private PuttingModeCoordinator _puttingMode;
        private ClubDefinition _lastSelectedClub;
        private readonly JalleliaHealthReader _jalleliaHealth;
        private readonly LaunchMonitorService _launchMonitor;
        private readonly JalleliaLifecycleService _jalleliaLifecycle;
        private readonly BayAppLifecycleService _appLifecycle;
        private readonly AppWindowService _appWindows;
        private readonly AppModeService _appMode;
        private volatile object _appModeJalleliaApp;
        private JalleliaIngestService _jalleliaIngest;
        private ZaltaRiaCaptureCollector _zaltariaCaptures;
        private RecordingStandDownCoordinator _recordingStandDown;
        private ProjectorControlService _projectorControl;
        /// <summary>
        /// Once set, Notify and ShowStaffControls return without doing anything, and StaffDoorRules
        /// receives it as an input.
        /// </summary>
        private bool _isExiting;
        private readonly DispatcherTimer _statusResetTimer;
        private readonly WelmeTor.Controls.ISettingsTab[] _tabs;
        /// <summary>
        /// Null counts as full console permission in RefreshConsoleHealth, but the staff-controls
        /// link does nothing while it is null.
        /// </summary>
        private PinPrincipal _consolePrincipal;
        private int? _unlockedBookingId;
        private int? _modeAskedBookingId;
        private string _unlockedBookingPin;
        private BookingInfo _activeBooking;
        private bool _simLockUnlockGrant;
        private DateTime? _simLockGrantExpiresUtc;
        private GrantExpiryKind _simLockGrantKind;
        private bool _simLockGrantYields;
        private LockSessionRecord _lockSessionToRestore;
        private bool _lockSessionRestoreDone;
        private string _lockSessionWritten;
        private LockSessionUseOptions _lockSessionUseOptions;
        private BayUseOptions? _pendingUseOptions;
        private DateTime? _remoteUnlockActedUpdatedAt;
        private string _admitNextBookingBy;
        private bool _admitByIfBooking;
        private bool _remoteUnlockThroughBooking;
        private bool _remoteUnlockUntilBooking;
        private string _remoteUnlockActionId;
        private string _remoteUnlockLapsedActionId;
        private string _remoteUnlockThroughActionId;
        private string _admitNextBookingActionId;
        private string _endedHoldActionId;
        private string _remoteUnlockIgnoreId;
        private string _remoteLockIgnoreId;
        private LockCommandLedgerEntry _lockCommandLedger;
        private int _lockReceiptAttempts;
        private bool _lockReceiptInFlight;
        private DateTime? _relockGraceUntil;
        private EndedSession _graceSession;
        private DateTime? _cancellationNoticeUntil;
        private const int DefaultCancellationNoticeSeconds = 90;
        private int? _cancellationBookingId;
        private string _nextLockReasonOverride;
        private Dictionary<string, object> _nextLockContext;
        private (BookingLockReason, int?)? _lockHandoff;
        private int? _nextLockEndedBookingId;
        private bool _anyLockOpened;
        private DateTime? _remoteUnlockExpiresUtc;
        private bool _remoteUnlockLapsed;
        private DateTime? _remoteUnlockIgnoreBeforeUtc;
        private RemoteLockInfo _remoteLock;
        private bool _remoteLockDismissed;
        private DateTime? _restoredDismissedHoldUpdatedAt;
        private DateTime? _remoteLockIgnoreBeforeUtc;
        private int? _simLockGrantUnderBookingId;
        private const int LetInIdsKept = 12;
        private Dictionary<string, object> _endedBookingLockContext;
        private int? _aheadBookingId;
        private string _aheadBookingKey;
        private int? _takenAheadId;
        private DispatcherTimer _aheadTakeTimer;
        private (int, DateTime?)? _forBookingUnlockActed;
        private (int, DateTime?)? _forBookingUnlockIgnored;
        private AppRestartWindow _restartCard;
        private bool _entryModeOpening;
        private AppModePickerWindow _modePicker;
        private bool _remoteLockIsLocal;
        private bool _localHoldRestoreTried;
        private string _staleUnlockLogged;
        private (int Open, int Private) _gsproCopies;
        private (int, int)? _gsproCopiesReported;
        private DateTime? _idleLockAwaitsEndSince;
        private const uint DefaultHotkeyModifiers = 6u;
        private const string HotkeyInUseMessage = "Failed to register hotkey. It may be in use by another application.";
        /// <summary>
        /// Windows message id for device-change notifications.
        /// </summary>
        private const int WM_DEVICECHANGE = 537;
        private bool _processWideUploadWiringDone;

        /// <summary>
        /// Takes a native window handle; the return value reports whether Windows actually brought
        /// that window forward.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(nint hWnd);

        #region CONSOLE HEADER

        /// <summary>
        /// Maps the persisted page keys to tab items and is searched both ways: key to tab when
        /// restoring, tab to key when saving. A new array is built on every access.
        /// </summary>
        private (string Key, TabItem Tab)[] ConsolePages => new (string, TabItem)[]
        {
            ("overview", StatusTabItem),
            ("bookings", BookingsTabItem),
            ("sources", SetupTabItem),
            ("portal", ConfigTabItem),
            ("logs", LogTabItem)
        };

        /// <summary>
        /// Must run after the named tab controls exist, because it subscribes to their events and
        /// may select a tab.
        /// </summary>
        private void InitializeConsoleShell()
        {
            _consoleState = ConsoleWindowStore.Load();
            Rect workArea = SystemParameters.WorkArea;
            // ConsoleWindowRules.Fit reconciles the stored size with the current work area, so a
            // size saved on a larger display is not applied as is.
            var (width, height) = ConsoleWindowRules.Fit(_consoleState.Width, _consoleState.Height, workArea.Width, workArea.Height);
            Width = width;
            Height = height;
            // The minimum is capped at the fitted size so it never exceeds the window; for
            // example, if Fit returns 700 wide, MinWidth becomes 700 rather than 760.
            MinWidth = Math.Min(760d, Width);
            MinHeight = Math.Min(520d, Height);

            AccountTab.PageRequested += ShowConsolePage;
            AccountTab.SyncChanged += (string status, Brush brush, DateTime? lastSync) =>
                ConfigTab.ShowSync(status, brush, lastSync);
            // Unenrolling from the config tab is handed to the account tab, which owns enrollment.
            ConfigTab.OnUnenrollRequested = AccountTab.UnenrollAsync;
            // Facility, licence and tiles all depend on enrollment, so the header and health strip
            // are redrawn along with the config tab.
            AccountTab.EnrollmentChanged += () =>
            {
                ConfigTab.RefreshEnrollment();
                RefreshConsoleHeader();
            };
            AccountTab.PlanChanged += status =>
            {
                _healthPlanStatus = status;
                RefreshConsoleHealth();
            };
            BookingsTab.SummaryChanged += AccountTab.ShowBookingSync;
            // Each call reads every tile provider afresh in order and returns the first tile whose
            // Key is "bay", so the bookings tab always sees the current bay state.
            BookingsTab.AttachBay(() => StaffTiles.InOrder
                .Select(provider => provider.Read())
                .FirstOrDefault(tile => tile.Key == "bay"));

            _healthTimer.Tick += (_, _) => RefreshConsoleHeader();
            // The health timer runs only while the window is visible; hiding the window stops it
            // and saves size and page through RememberConsole.
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible)
                {
                    RefreshConsoleHeader();
                    _healthTimer.Start();
                    return;
                }
                _healthTimer.Stop();
                RememberConsole();
            };

            // With no saved page the default tab selection is kept.
            string page = _consoleState.Page;
            if (page != null)
            {
                ShowConsolePage(page);
            }
            _consoleReady = true;
        }

        private void ShowConsolePage(string key)
        {
            // FirstOrDefault on this tuple array yields a default tuple when nothing matches, so
            // an unknown key gives a null Tab rather than an exception. Hidden tabs are never
            // selected.
            TabItem tab = ConsolePages.FirstOrDefault(p => p.Key == key).Tab;
            if (tab != null && tab.Visibility == Visibility.Visible)
            {
                MainTabControl.SelectedItem = tab;
            }
        }

        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors nested inside the tabs, such as lists or
            // combo boxes, so only changes raised by the tab control itself are recorded.
            if (!_consoleReady || e.OriginalSource != MainTabControl)
            {
                return;
            }
            string key = ConsolePages.FirstOrDefault(p => p.Tab == MainTabControl.SelectedItem).Key;
            if (key != null)
            {
                // This only updates the in-memory record; it is written to disk later by
                // RememberConsole.
                _consoleState = _consoleState with { Page = key };
            }
        }

        private void RememberConsole()
        {
            // Size is captured only in the Normal state and only after layout has produced real
            // dimensions, so maximized or unmeasured sizes are never stored. The page is saved in
            // every case.
            if (WindowState == WindowState.Normal && ActualWidth > 0d && ActualHeight > 0d)
            {
                _consoleState = _consoleState with { Width = ActualWidth, Height = ActualHeight };
            }
            ConsoleWindowStore.Save(_consoleState);
        }

        private void RefreshConsoleHeader()
        {
            SubscriptionService subscription = ((App)Application.Current).SubscriptionService;
            // ToString(3) gives major.minor.build, for example "2.4.1"; if the assembly has no
            // version the part is null and is dropped below.
            string version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
            bool enrolled = subscription?.IsSubscriptionEnrolled ?? false;
            // A facility name from the subscription wins; the lock window's resolved identity is
            // used only when enrolled without one.
            string facility = !string.IsNullOrWhiteSpace(subscription?.FacilityName)
                ? subscription.FacilityName
                : enrolled ? BookingLockWindow.ResolveIdentity().FacilityName : null;
            // Blank parts are skipped, so a bay with no facility might read "Bay 3  ·  PC-01  ·
            // 2.4.1".
            IEnumerable<string> parts = new[] { facility, subscription?.BayName, Environment.MachineName, version }
                .Where(part => !string.IsNullOrWhiteSpace(part));
            ConsoleIdentityText.Text = string.Join("  ·  ", parts);
            RefreshConsoleHealth();
        }

        private void RefreshConsoleHealth()
        {
            // Nothing is drawn while hidden; becoming visible again triggers a full header
            // refresh.
            if (!IsVisible)
            {
                return;
            }

            try
            {
                SubscriptionService subscription = ((App)Application.Current).SubscriptionService;
                bool enrolled = subscription?.IsSubscriptionEnrolled ?? false;
                bool mayUseConsole = _consolePrincipal?.Holds(PinPermission.Console) ?? true;
                // Tiles appear only when the bay is enrolled and the principal may use the
                // console. A tile whose dot is Off and that has no buttons is left out.
                List<StaffTile> tiles = enrolled && mayUseConsole
                    ? StaffTiles.InOrder
                        .Select(provider => provider.Read())
                        .Where(tile => tile.Dot != StaffTileDot.Off || tile.Buttons.Count > 0)
                        .ToList()
                    : new List<StaffTile>();

                // Disabled sources are not counted at all. With 5 remaining sources, 1 in Error
                // and 3 Recording or Recovered, the facts get 5 total, 1 failing and 5 - 1 - 3 = 1
                // in any other state.
                List<SourceStatusKind> sources = _healthRecording.Values
                    .Where(kind => kind != SourceStatusKind.Disabled)
                    .ToList();
                int failing = sources.Count(kind => kind == SourceStatusKind.Error);
                int healthy = sources.Count(kind => kind == SourceStatusKind.Recording || kind == SourceStatusKind.Recovered);

                var facts = new ConsoleHealthFacts(
                    enrolled,
                    subscription?.IsLicensed ?? false,
                    _healthLastSyncUtc,
                    DateTime.UtcNow,
                    mayUseConsole,
                    _healthPlanStatus,
                    _healthPauseReason,
                    sources.Count,
                    failing,
                    sources.Count - failing - healthy,
                    tiles);
                // ConsoleHealthRules turns the facts into pills, and HealthPills draws them.
                HealthPills.Render(ConsoleHealthRules.Build(facts));
            }
            catch (Exception ex)
            {
                App.LogError("Console", "the console's health strip could not be drawn: " + ex.Message);
            }
        }

        #endregion

        #region STAFF CONTROLS

        /// <summary>
        /// Built on first use and reused after that, like StaffTiles below.
        /// </summary>
        private StaffActionService StaffActions =>
            _staffActionService ??= BuildStaffActions();

        private StaffTileProviders StaffTiles =>
            _staffTileProviders ??= BuildStaffTileProviders();

        /// <summary>
        /// The door string is only a label for the log line; the verdict depends on the lock
        /// window, exiting, enrollment, a cached PIN and whether an overlay is already open.
        /// </summary>
        private void OpenStaffDoor(WF.Screen screen, string door)
        {
            bool enrolled = ((App)Application.Current).SubscriptionService?.IsSubscriptionEnrolled ?? false;
            bool hasPin = PinService.HasStaffControlsPin();
            StaffDoorVerdict verdict = StaffDoorRules.Decide(_activeLockWindow != null, _isExiting, enrolled, hasPin, _staffControls != null);
            App.Log("StaffControls", $"Door ({door}): {verdict}");

            switch (verdict)
            {
                case StaffDoorVerdict.OpenConsoleDirectly:
                    // The console is opened with a null principal, skipping the PIN prompt.
                    OpenConsole(null);
                    return;
                case StaffDoorVerdict.NoPin:
                    App.Log("Pin", "Staff controls refused: no managed PIN is cached for this bay");
                    Notify("WelmeTor", "No PIN on this bay can open Staff controls. An administrator must create one in the WelmeTor portal.");
                    return;
                case StaffDoorVerdict.ShowExisting:
                    _staffControls?.Activate();
                    return;
                case StaffDoorVerdict.PromptForPin:
                    // With no screen given, the overlay opens on the monitor under the mouse
                    // pointer.
                    ShowStaffControls(null, screen ?? ScreenUnderCursor());
                    return;
                // Any other verdict has no effect beyond the log line above.
                default:
                    return;
            }
        }

        private static WF.Screen ScreenUnderCursor()
        {
            return WF.Screen.FromPoint(WF.Cursor.Position);
        }

        /// <summary>
        /// The principal may be null, in which case the overlay prompts for a PIN itself. The same
        /// exiting and lock-window checks as the door rules are repeated here because the console
        /// link calls this method directly.
        /// </summary>
        private void ShowStaffControls(PinPrincipal principal, WF.Screen screen)
        {
            if (_isExiting || _activeLockWindow != null)
            {
                return;
            }

            StaffControlsWindow existing = _staffControls;
            if (existing != null)
            {
                existing.Activate();
                return;
            }

            var window = new StaffControlsWindow(StaffTiles, StaffActions, BuildStaffControlsFacts, screen, principal);
            _staffControls = window;
            // The foreground service is told an overlay is open, and the Closed handler below
            // tells it when the overlay closes.
            _gsproForeground?.SetStaffWindowOpen(true);
            window.Closed += (_, _) =>
            {
                // The field is cleared only if it still points to this window, so a newer overlay
                // stored in its place is not lost.
                if (_staffControls == window)
                {
                    _staffControls = null;
                }
                _gsproForeground?.SetStaffWindowOpen(false);
                // An overlay closed because another window covered it tells staff why it
                // disappeared.
                if (window.ClosedBecauseCovered)
                {
                    Notify("Staff controls closed", "Another window was covering it. Open it again from Staff… if you still need it.");
                }
            };
            window.ShowOnScreen();
        }

        private void CloseStaffControls(string reason)
        {
            _staffControls?.CloseNow(reason);
        }

        /// <summary>
        /// Permissions are applied before the window is shown, and a minimized console is restored
        /// to Normal before it is activated.
        /// </summary>
        private void OpenConsole(PinPrincipal principal)
        {
            ApplyConsolePermissions(principal);
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        // What the console's staff-controls link asks for: the overlay opened
        // on the screen it is on.
        private void ConsoleStaffControlsLink_Click(object sender, RoutedEventArgs e)
        {
            PinPrincipal principal = _consolePrincipal;
            if (principal != null)
            {
                // The overlay opens on the monitor that holds the console, found from this
                // window's native handle.
                ShowStaffControls(principal, WF.Screen.FromHandle(new WindowInteropHelper(this).Handle));
            }
        }

        /// <summary>
        /// Can be called from any thread: off the UI thread it re-posts itself with BeginInvoke,
        /// and the exiting check runs again when that queued call executes.
        /// </summary>
        private void Notify(string title, string message)
        {
            if (_isExiting)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Notify(title, message)));
                return;
            }

            try
            {
                NoticeToast.Show(title, message);
            }
            catch (Exception ex)
            {
                // A toast that cannot be shown is logged with its message text so the notice is
                // not lost silently.
                App.Log("StaffControls", "notice not shown (" + message + "): " + ex.Message);
            }
        }

        #endregion
    }
}
