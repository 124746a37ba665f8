/*
 * Drives one bay's projector. It builds a driver from a local override file or the web settings,
 * polls power on jittered timers, and sends power commands either when asked explicitly or from
 * automation. Automation has two modes. In booking mode, booking, unlock and lock callbacks set a
 * target in _desired that AutomationTick converges through the planner. In following mode, a
 * stored standing answer (projector_desired) is resolved on each FollowTick into that same target.
 * Polls and commands share one semaphore. A sent command leaves an intent, a synthesized warm-up
 * or cool-down, and a pending cause that labels the next observed power change. Stand-down,
 * deferred off, alert episode, unlock session, following answer and local window are kept as JSON
 * files so they survive a restart.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using WelmeTor.Models;
using WelmeTor.Services.Projector;

namespace WelmeTor.Services;

/// <summary>
/// Controls this bay's projector through a pluggable driver (PJLink or a
/// manufacturer command set, configured from the web settings or a local projector.json override). Two jobs:
///   1) EXPLICIT control, via <see cref="ExecuteActionAsync"/>.
///   2) AUTOMATION: on each automation tick it either records a target — On for a booking
///      (or its warm-up lead), Off after the booking ends plus the off-grace dwell and
///      no-follow-on gap — or, in following mode, takes the standing answer (projector_desired)
///      as the only input. The planner (<see cref="ProjectorAutomationPlanner"/>) decides whether to
///      command, wait or confirm; retries slow down per <see cref="ProjectorDelayRules"/>.
///      A stand-down, an active web override or a manual contradicting command make the
///      automation stand down.
/// All driver traffic shares one wire lock.
/// </summary>
public sealed class ProjectorControlService : IDisposable
{
    private const string LogSource = "Projector";
    /// <summary>
    /// This protocol value means something else drives the projector. BuildDriver returns no driver
    /// for it, yet HasProjector still reports true through ExternallyDriven.
    /// </summary>
    public const string HomeAssistantProtocol = "home_assistant";
    private readonly BookingService _bookings;
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// Runs AutomationTick every 30 s plus up to 5 s of jitter, but only while a driver exists;
    /// ApplySettings starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _automationTimer;
    /// <summary>
    /// One-shot timer that ArmNextChange sets for the next scheduled change in the standing answer
    /// or the local window. Its tick stops it, follows the answer if still following, and re-arms
    /// it for the change after that.
    /// </summary>
    private readonly DispatcherTimer _changeTimer;

    // Power is polled at 60 s + up to 5 s jitter (so a bay fleet doesn't poll on the exact same second).
    private static readonly TimeSpan PowerPollInterval = TimeSpan.FromSeconds(60);   // may drift to 65 with max jitter
    /// <summary>
    /// The automation tick's base period. Jitter is drawn again on every tick, so each interval
    /// lies between 30 and 35 s.
    /// </summary>
    private static readonly TimeSpan AutomationTickInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PollJitterMax = TimeSpan.FromSeconds(5);
    /// <summary>
    /// With the poll's 5 s jitter, LongestPollInterval works out to 65 s. Pending-cause lifetimes
    /// and retry spacing both add two of these (130 s) after the transition time.
    /// </summary>
    private static readonly TimeSpan AutomationTickJitterMax = TimeSpan.FromSeconds(5);

    // Longest gap between two power polls.
    private static readonly TimeSpan LongestPollInterval = PowerPollInterval + PollJitterMax;

    /// <summary>
    /// Added on top of each RetrySpacing. For example, a 40 s warm-up gives 40 + 130 = 170 s, which
    /// becomes 170 to 200 s once jittered.
    /// </summary>
    private static readonly TimeSpan RetryLadderJitterMax = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Info keys are re-read at least this often while the projector is reachable. A forced poll or
    /// a fresh turn to On reads them sooner.
    /// </summary>
    private static readonly TimeSpan InfoRefreshInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// The least time a command waits for the wire lock. CommandWireWait raises it when the command
    /// set's worst-case power read plus 2 s is longer.
    /// </summary>
    private static readonly TimeSpan CommandWireWaitFloor = TimeSpan.FromSeconds(10);
    // A forced poll's socket wait: a short wait for the one command in flight lets the re-poll land after it.
    private static readonly TimeSpan ForcedPollWireWait = TimeSpan.FromSeconds(2);
    // How long a sent command's target stands in for a poll that reads Unknown.
    private static readonly TimeSpan IntentGrace = TimeSpan.FromSeconds(120);

    /// <summary>The projector alert episode that was reported late, kept across restarts.</summary>
    private static string EpisodePath
        => Path.Combine(AppConfigurationService.SettingsDir, "projector-episode.json");

    /// <summary>The Off deferred by the off-grace dwell after a booking ended, kept across restarts.</summary>
    private static string PendingOffPath
        => Path.Combine(AppConfigurationService.SettingsDir, "projector-pending-off.json");

    /// <summary>The automation stand-down taken by a manual contradicting command, kept across restarts.</summary>
    private static string StandDownPath
        => Path.Combine(AppConfigurationService.SettingsDir, "projector-stand-down.json");

    /// <summary>Whether an unlock stood at this bay, kept across restarts.</summary>
    private static string UnlockSessionPath
        => Path.Combine(AppConfigurationService.SettingsDir, "projector-unlock-session.json");

    /// <summary>
    /// Holds the standing answer and the return-tracking state. If this file merely exists,
    /// LoadFollowing switches to following mode, even when its contents cannot be parsed.
    /// </summary>
    private static string FollowPath
        => Path.Combine(AppConfigurationService.SettingsDir, "projector-following.json");

    /// <summary>
    /// Holds a projector window opened at the bay, so its on/off and end time outlast a restart
    /// until EffectiveAnswer judges it over.
    /// </summary>
    private static string LocalWindowPath
        => Path.Combine(AppConfigurationService.SettingsDir, "projector-window.json");

    /// <summary>
    /// Lives under the user's roaming application data folder rather than SettingsDir. When present
    /// and readable it wins over the web settings in ResolveOptions.
    /// </summary>
    public static string LocalOverridePath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelmeTor", "projector.json");

    // =====================================================================
    //  State
    // =====================================================================
    public event Action? StateChanged;

    /// <summary>
    /// Options last resolved by ApplySettings. They stay set even when no driver could be built,
    /// which lets ExternallyDriven and ResolvePort still read them.
    /// </summary>
    private ProjectorOptions? _options;
    private bool _fromLocalOverride;
    /// <summary>
    /// Only used to log the switch into and out of the home_assistant protocol once each way.
    /// </summary>
    private bool _wasExternallyDriven;
    private IProjectorDriver? _driver;
    /// <summary>
    /// Raw result of the last poll. EffectivePower lays the synthesized transition and the command
    /// intent over it before it is shown or reported.
    /// </summary>
    private ProjectorPowerState _power;
    /// <summary>
    /// Last poll's reachability. A move from Unreachable back to Ok clears the retry wait, and any
    /// value other than Ok marks an alert episode as a contact outage.
    /// </summary>
    private ProjectorReachability _health;
    private DateTime? _lastCheckedUtc;
    /// <summary>
    /// Error detail from the last poll or the last failed command. A successful command clears it,
    /// and the next poll overwrites it.
    /// </summary>
    private string? _lastError;
    /// <summary>
    /// True only while a command holds the wire lock. It goes out in Status so the UI can show a
    /// command running.
    /// </summary>
    private bool _commandInFlight;

    /// <summary>
    /// Info values merged key by key from driver queries. Keys missing from a later query keep
    /// their old value; the dictionary is only emptied on deactivation.
    /// </summary>
    private Dictionary<string, string> _info = [];
    private DateTime _lastInfoUtc = DateTime.MinValue;
    /// <summary>
    /// One-permit lock shared by polls and commands. A normal poll skips when it is taken, a forced
    /// poll waits 2 s, and a command waits CommandWireWait.
    /// </summary>
    private readonly SemaphoreSlim _wire = new(1, 1);
    /// <summary>
    /// Warming or Cooling shown in place of the polled state until _transitionUntilUtc, or until a
    /// poll reads On, Off or this same state.
    /// </summary>
    private ProjectorPowerState _transitionState;
    private DateTime _transitionUntilUtc = DateTime.MinValue;

    // Intent overlay: the state the last sent command commits the projector to, and until when.
    private ProjectorPowerState _intentState = ProjectorPowerState.Unknown;
    /// <summary>
    /// Only matters while the poll reads Unknown. For up to 120 s after a power_on or power_off,
    /// EffectivePower reports the commanded state instead.
    /// </summary>
    private DateTime _intentUntilUtc = DateTime.MinValue;

    // The cause carried from a command to the power observation it produces.
    private ProjectorPendingCause? _pendingCause;
    /// <summary>
    /// Turns rapid back-and-forth power transitions into one summary row. Each poll lets it flush a
    /// summary it was holding.
    /// </summary>
    private readonly ProjectorContactFold _contactFold = new();

    // =====================================================================
    //  The projector-alert episode (delay + recovery wire events)
    // =====================================================================
    private const int MaxConvergenceAttempts = 3;   // then the slow cadence
    /// <summary>
    /// A GUID made at the first automation command of an episode. It is persisted and sent on
    /// events only once the delayed alert has been raised.
    /// </summary>
    private string? _episodeId;
    /// <summary>
    /// When the first command of the current episode went out. It is the start point for the alert
    /// threshold and for after_seconds.
    /// </summary>
    private DateTime? _episodeFirstCommandUtc;
    /// <summary>
    /// Set once staff have been told the projector is late. From then on the episode is written to
    /// EpisodePath and later targets carry on under the same alert.
    /// </summary>
    private bool _episodeDelayedRaised;
    /// <summary>
    /// The alert is out but nothing asks for the projector any more. The episode then waits for
    /// SettleIdleEpisode to see contact recover before closing.
    /// </summary>
    private bool _episodeIdle;
    /// <summary>
    /// Whether health was anything but Ok during the raised episode.
    /// ProjectorDelayRules.IdleEpisodeRecovered uses it to judge when an idle episode has
    /// recovered.
    /// </summary>
    private bool _episodeContactOutage;
    private int? _episodeBookingId;
    private string? _episodeActionId;
    /// <summary>
    /// Counts automation ticks with no target while a raised episode is not idle. On the fourth
    /// tick the target counts as gone. EpisodeTargetSet resets the count.
    /// </summary>
    private int _episodeOrphanTicks;
    /// <summary>
    /// Defaults until RememberEpisodeTarget or RestoreEpisode overwrite them. Episode rows report
    /// these remembered values, not the live target.
    /// </summary>
    private string _episodeDesired = "on";
    private string _episodeReason = "auto_on";

    // =====================================================================
    //  Automation target
    // =====================================================================
    private ProjectorDesire _desired;
    /// <summary>
    /// Booking the current target serves. It is null for unlock, lock, stand-down and
    /// standing-answer targets that carry no booking.
    /// </summary>
    private int? _desiredBookingId;
    private string? _desiredActionId;
    /// <summary>
    /// Where the current target came from. It selects the command reason and decides whether a
    /// booking or action id rides on the pending cause.
    /// </summary>
    private ProjectorCommandOrigin _desiredOrigin = ProjectorCommandOrigin.Automation;
    /// <summary>
    /// Action id of a standing remote unlock. OnUnlockEnded takes it and clears it, so it goes out
    /// with the Off sent at that unlock's end.
    /// </summary>
    private string? _unlockActionId;
    /// <summary>
    /// Commands counted for the current target. It is reset whenever the target changes or a hold
    /// lifts, and it is not raised when the projector was unreachable.
    /// </summary>
    private int _desiredAttempts;
    /// <summary>
    /// Earliest time Converge may command again. DateTime.MinValue means the next tick may command
    /// at once.
    /// </summary>
    private DateTime _nextAttemptUtc = DateTime.MinValue;
    /// <summary>
    /// Booking already given an On target. It stops ScanWarmUpLead from re-targeting On every tick.
    /// It is cleared when that booking deactivates or its PIN re-arms it.
    /// </summary>
    private int? _lastAutoOnBookingId;
    /// <summary>
    /// Due time of an Off put off by the off-grace dwell. AutomationTick fires it once the server
    /// clock passes it.
    /// </summary>
    private DateTime? _pendingOffUtc;
    private int? _pendingOffBookingId;
    /// <summary>
    /// Expiry of a web override. While it lies in the future, Converge stands the booking
    /// automation down.
    /// </summary>
    private DateTime? _overrideExpiresUtc;
    /// <summary>
    /// Last override state Converge saw, used to log its start and end once. Its end also resets
    /// the attempt budget.
    /// </summary>
    private bool _overrideWasActive;
    /// <summary>
    /// Stand-down taken by a manual command that went against the target. It is persisted to
    /// StandDownPath and ignored in following mode.
    /// </summary>
    private bool _localGrant;
    /// <summary>
    /// Booking active when the stand-down was taken, or null for an idle bay.
    /// CheckRestoredStandDown and OnBookingActivated compare bookings against it after a restart.
    /// </summary>
    private int? _localGrantBookingId;
    /// <summary>
    /// Set only when a stand-down came back from disk. It stays set until booking data has been
    /// checked once against _localGrantBookingId.
    /// </summary>
    private bool _localGrantRestoredUnchecked;
    /// <summary>
    /// Mirrors whether an unlock stands, persisted so a restart can tell that an unlock was open
    /// before it.
    /// </summary>
    private bool _unlockStood;
    /// <summary>
    /// Pair of whether an unlock stood before the restart and whether one stands now. It is held
    /// until a driver is active, then applied once.
    /// </summary>
    private (bool Stood, bool Stands)? _restoredVerdict;
    /// <summary>
    /// Remembers the booking whose held-bay skip was logged, so the log line appears once per
    /// booking rather than every tick.
    /// </summary>
    private int? _heldSkipLoggedBookingId;
    /// <summary>
    /// Id returned by the last projector.power_changed emit. BuildBlock reports it so the heartbeat
    /// can point at that event.
    /// </summary>
    private string? _changeEventId;

    /// <summary>Whether an unlock stands at this bay.</summary>
    public Func<bool> UnlockStands { get; set; } = () => false;

    /// <summary>Whether a lock hold is in force at this bay.</summary>
    public Func<bool> BayHeld { get; set; } = () => false;

    // =====================================================================
    //  Projector following the standing answer
    // =====================================================================
    private bool _following;
    /// <summary>
    /// Raw JSON of the last accepted answer, kept so SaveFollowing can write it back exactly.
    /// </summary>
    private string? _answerJson;
    private ProjectorDesiredInfo? _answer;
    /// <summary>
    /// Return-tracking state from ProjectorStandingAnswerRules.Track: a return count, a gave-up
    /// flag, a contested flag and the answer identity.
    /// </summary>
    private ProjectorReturnState? _returns;
    /// <summary>
    /// Makes LoadFollowing read FollowPath at most once per process, even though many properties
    /// call it.
    /// </summary>
    private bool _followingLoaded;
    /// <summary>
    /// Key and time of the last save. ApplyDesired saves again when the key changes or 10 minutes
    /// have passed.
    /// </summary>
    private string? _answerSavedKey;
    private DateTime _answerSavedUtc = DateTime.MinValue;
    // Answer entries the web already showed as ended. Bounded.
    private readonly List<string> _endedEntryIds = [];

    // Projector on at the staff's ask at the bay, until the answer says on or that unlock/booking ends.
    private bool _askedOnAtBay;
    /// <summary>
    /// Null ties the bay's ask-for-On to the standing unlock. A booking id ties it to that booking
    /// until the booking ends.
    /// </summary>
    private int? _askedOnBookingId;
    /// <summary>
    /// One-shot flag set when a PIN re-opens a booking. FollowTick passes it to Track once and then
    /// clears it.
    /// </summary>
    private bool _restartReturnCount;
    /// <summary>
    /// Last decision text logged, so the standing-answer decision is logged only when it changes.
    /// </summary>
    private string? _followLoggedWhy;
    /// <summary>
    /// Window opened at the bay. While it stands it takes the place of the delivered answer.
    /// </summary>
    private ProjectorLocalWindow? _localWindow;
    /// <summary>
    /// Window ended at the bay while the answer may still carry it. DeliveredAnswer skips over it
    /// until the answer's action id moves on.
    /// </summary>
    private string? _endedWindowId;

    /// <summary>
    /// Restores the episode, local window, unlock session and stand-down from disk before any timer
    /// exists. The timers are built but not started; ApplySettings starts them once a driver
    /// exists. Pending off and following state are restored later.
    /// </summary>
    public ProjectorControlService(BookingService bookings)
    {
        _bookings = bookings;
        RestoreEpisode();
        RestoreLocalWindow();
        RestoreUnlockSession();
        RestoreStandDown();

        // The first interval is jittered too, so bays started together do not poll together.
        _pollTimer = new DispatcherTimer { Interval = Jittered(PowerPollInterval, PollJitterMax) };
        _pollTimer.Tick += (_, _) =>
        {
            // A new jitter each tick keeps bays from settling into the same second. The poll is
            // fire-and-forget and not forced, so it is skipped if a command holds the wire.
            _pollTimer.Interval = Jittered(PowerPollInterval, PollJitterMax);
            _ = RefreshAsync(false);
        };

        _automationTimer = new DispatcherTimer { Interval = Jittered(AutomationTickInterval, AutomationTickJitterMax) };
        _automationTimer.Tick += (_, _) =>
        {
            _automationTimer.Interval = Jittered(AutomationTickInterval, AutomationTickJitterMax);
            AutomationTick();
        };

        _changeTimer = new DispatcherTimer();
        _changeTimer.Tick += (_, _) =>
        {
            _changeTimer.Stop();
            // Re-checks the state at fire time, since the driver or following mode may have
            // changed since the timer was armed.
            if (_driver != null && _following && AutomationEnabled)
                FollowTick();
            ArmNextChange();
        };
    }

    /// <summary>
    /// Returns a uniform value from the base up to base plus max. For the power poll that is 60 s
    /// plus anything below 5 s.
    /// </summary>
    private static TimeSpan Jittered(TimeSpan baseInterval, TimeSpan jitterMax)
        => baseInterval + TimeSpan.FromMilliseconds(Random.Shared.NextDouble() * jitterMax.TotalMilliseconds);

    /// <summary>
    /// Worked numbers: a worst-case power read of 15 s gives 17 s. One of 5 s gives 7 s, which is
    /// below the floor, so 10 s. With no resolvable command set the floor is used.
    /// </summary>
    private TimeSpan CommandWireWait()
    {
        var commandSet = ActiveCommandSet();
        if (commandSet == null) return CommandWireWaitFloor;
        var wait = RawTcpProjectorDriver.WorstCasePowerRead(commandSet) + TimeSpan.FromSeconds(2);
        return wait > CommandWireWaitFloor ? wait : CommandWireWaitFloor;
    }

    /// <summary>
    /// Sets the one-shot timer for the next change of the answer or of the local window's end. A
    /// change more than a day away, or no change at all, leaves it unarmed. An overdue change is
    /// clamped to zero so it fires on the next dispatcher pass.
    /// </summary>
    private void ArmNextChange()
    {
        _changeTimer.Stop();
        if (_driver == null || !_following) return;
        var untilNext = ProjectorStandingAnswerRules.UntilNextChange(_answer, _localWindow?.ExpiresUtc, BookingService.ServerNowUtc());
        if (untilNext is not TimeSpan wait || wait > TimeSpan.FromDays(1)) return;
        _changeTimer.Interval = wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
        _changeTimer.Start();
    }

    public string ConfigSource => _fromLocalOverride ? "local_override" : "web";

    public bool IsActive => _driver != null;

    /// <summary>
    /// Needs Enabled to be explicitly true, unlike BuildDriver's override-file rule where a missing
    /// Enabled counts as on. The protocol is compared trimmed and case-insensitively.
    /// </summary>
    public static bool IsExternallyDriven(ProjectorOptions? options)
        => options?.Enabled == true
           && string.Equals(options.Protocol?.Trim(), HomeAssistantProtocol, StringComparison.OrdinalIgnoreCase);

    public bool ExternallyDriven => IsExternallyDriven(_options);

    public bool HasProjector => IsActive || ExternallyDriven;

    /// <summary>
    /// Reports EffectivePower, so a synthesized Warming or Cooling or a recent intent shows here
    /// rather than the raw poll.
    /// </summary>
    public ProjectorStatus Status
        => new(EffectivePower(), _options?.Host ?? "", _options?.Protocol ?? "", ResolvePort(),
               _lastCheckedUtc, _lastError, _info, _commandInFlight, _health);

    public bool SupportsAction(string actionKey) => _driver?.SupportsAction(actionKey) ?? false;

    public IReadOnlyList<string> SupportedInputActions()
    {
        if (_driver == null) return Array.Empty<string>();
        // Fixed candidate input list, filtered by what the driver supports, with the order kept.
        return new[] { "input_hdmi1", "input_hdmi2", "input_rgb", "input_dp", "input_hdbaset" }
            .Where(_driver.SupportsAction)
            .ToList();
    }

    public ProjectorAutomationOptions? Automation => IsActive ? _options?.Automation : null;

    public string? ConfiguredHost
        => !IsActive || string.IsNullOrWhiteSpace(_options?.Host) ? null : _options.Host.Trim();

    /// <summary>
    /// Re-reads the configuration and always builds a fresh driver instance. A poll still awaiting
    /// the old driver then sees a different reference and drops its result. Going from inactive to
    /// active restores the deferred off, applies any restored unlock verdict and forces a poll.
    /// Going from active to inactive wipes poll and automation state.
    /// </summary>
    public void ApplySettings()
    {
        var (options, fromOverride) = ResolveOptions();
        _options = options;
        _fromLocalOverride = fromOverride;
        bool wasActive = _driver != null;
        _driver = BuildDriver(options, fromOverride);

        // Only counts as externally driven when no driver was built, so the log fires on the real
        // switch.
        bool externallyDriven = _driver == null && IsExternallyDriven(options);
        if (externallyDriven != _wasExternallyDriven)
        {
            App.Log(LogSource, externallyDriven
                ? "Home Assistant drives this bay's projector (Protocol home_assistant): no driver, no polling, no automation; the staff-unlock page offers the row and the web acts on the answer."
                : "No longer a Home Assistant projector.");
            _wasExternallyDriven = externallyDriven;
        }

        if (_driver != null)
        {
            _pollTimer.Start();
            _automationTimer.Start();
            ArmNextChange();
            // Restores run only on the inactive-to-active edge, so a settings refresh on a live
            // projector does not replay them.
            if (!wasActive)
            {
                App.Log(LogSource, $"Active: {options!.Protocol} at {options.Host}:{ResolvePort()}"
                    + (fromOverride ? " (local projector.json override)" : " (web settings)"));
                RestorePendingOff();
                ApplyRestoredUnlockVerdict();
                // A forced poll waits up to 2 s for the wire and always re-reads info keys.
                _ = RefreshAsync(true);
            }
        }
        else
        {
            _pollTimer.Stop();
            _automationTimer.Stop();
            _changeTimer.Stop();
            if (wasActive)
            {
                App.Log(LogSource, "Deactivated (no projector configured).");
                // Clears poll results, overlays, the pending cause and all targets. ClearDesire
                // with module_off closes a raised alert, because the bay no longer reads the
                // projector.
                _power = ProjectorPowerState.Unknown;
                _health = ProjectorReachability.Ok;
                _info = [];
                _lastError = null;
                _transitionUntilUtc = DateTime.MinValue;
                _intentUntilUtc = DateTime.MinValue;
                _pendingCause = null;
                _contactFold.Reset();
                ClearDesire("projector deactivated", "module_off");
                CancelPendingOff("projector deactivated");
                _lastAutoOnBookingId = null;
                _overrideExpiresUtc = null;
                _overrideWasActive = false;
                SetLocalGrant(false, null);
                SetUnlockStood(false);
                _changeEventId = null;
            }
        }
        RaiseStateChanged();
    }

    /// <summary>
    /// The override file wins only if it exists and deserializes to a non-null object. A read or
    /// parse error is logged and the web settings are used.
    /// </summary>
    private static (ProjectorOptions? Options, bool FromOverride) ResolveOptions()
    {
        try
        {
            if (File.Exists(LocalOverridePath))
            {
                var local = JsonSerializer.Deserialize<ProjectorOptions>(File.ReadAllText(LocalOverridePath), ProjectorLocalConfigRules.ReadOptions);
                if (local != null) return (local, true);
            }
        }
        catch (Exception ex)
        {
            App.Log(LogSource, "projector.json override unreadable, ignoring: " + ex.Message);
        }
        // Null when there is no running App or its settings have no projector section. BuildDriver
        // then returns null.
        return ((System.Windows.Application.Current as App)?.CurrentSettings?.Projector, false);
    }

    /// <summary>
    /// Returns null for a missing host, a disabled projector, the home_assistant protocol, or an
    /// unknown protocol with no inline command set. Enabled is read differently per source: in the
    /// override file only an explicit false disables, while web settings need an explicit true.
    /// </summary>
    private static IProjectorDriver? BuildDriver(ProjectorOptions? options, bool fromOverride)
    {
        if (options == null || string.IsNullOrWhiteSpace(options.Host)) return null;

        bool enabled = fromOverride ? options.Enabled != false : options.Enabled == true;
        if (!enabled) return null;

        // Normalized only for matching; log lines keep the protocol as configured.
        string protocol = options.Protocol.Trim().ToLowerInvariant();
        if (protocol == HomeAssistantProtocol) return null;
        if (protocol == "pjlink")
            return new PjLinkProjectorDriver(options.Host, options.Port, options.Password);

        // An inline command set takes precedence over a named one.
        var commandSet = options.CommandSet ?? ProjectorCommandSets.ByName(protocol);
        if (commandSet == null)
        {
            App.Log(LogSource, "Unknown protocol '" + options.Protocol + "' and no inline CommandSet — projector control off.");
            return null;
        }

        var driver = new RawTcpProjectorDriver(options.Host, options.Port, commandSet)
        {
            Trace = message => App.Log(LogSource, message),
        };
        // Each bad pattern is logged once here, at driver build.
        foreach (var (key, error) in driver.InvalidPatterns)
            App.Log(LogSource, "Info query '" + key + "' has a ValuePattern .NET cannot compile — that key will never be read: " + error);
        return driver;
    }

    /// <summary>
    /// Precedence: an explicit positive port, then 4352 for pjlink, then the command set's default,
    /// then 0. For example, pjlink with Port 0 reports 4352.
    /// </summary>
    private int ResolvePort()
    {
        if (_options == null) return 0;
        if (_options.Port is int port && port > 0) return port;
        if (_options.Protocol.Equals("pjlink", StringComparison.OrdinalIgnoreCase)) return 4352;
        var commandSet = _options.CommandSet ?? ProjectorCommandSets.ByName(_options.Protocol);
        return commandSet?.DefaultPort ?? 0;
    }

    private ProjectorCommandSet? ActiveCommandSet()
        => _options == null ? null : _options.CommandSet ?? ProjectorCommandSets.ByName(_options.Protocol);

    /// <summary>
    /// Precedence is the synthesized transition, then the intent only while the poll reads Unknown,
    /// then the polled state. Example: power_on with a 30 s warm-up shows Warming for 30 s. After
    /// that, a poll reading Unknown still shows On until 120 s after the command.
    /// </summary>
    private ProjectorPowerState EffectivePower()
    {
        var now = DateTime.UtcNow;
        if (_transitionUntilUtc > now) return _transitionState;
        if (_power == ProjectorPowerState.Unknown && _intentUntilUtc > now) return _intentState;
        return _power;
    }

    /// <summary>
    /// Normal polls give up at once when the wire is held. Forced polls wait 2 s, so they can land
    /// just after a single command in flight.
    /// </summary>
    public async Task RefreshAsync(bool force)
    {
        var driver = _driver;
        if (driver == null) return;
        if (!await _wire.WaitAsync(force ? ForcedPollWireWait : TimeSpan.Zero)) return;

        try
        {
            var previous = _power;
            var previousHealth = _health;
            ProjectorPowerState state;
            ProjectorReachability health;
            string? detail;
            try
            {
                var result = await driver.QueryPowerAsync(CancellationToken.None);
                state = result.State;
                health = result.Health;
                detail = result.Detail;
            }
            catch (ProjectorDriverException ex)
            {
                detail = ex.Message;
                health = ProjectorReachability.Unreachable;
                state = ProjectorPowerState.Unknown;
            }

            // If ApplySettings swapped the driver during the await, this result belongs to the old
            // projector and is dropped. The finally block still releases the wire and raises
            // StateChanged.
            if (!ReferenceEquals(_driver, driver)) return;

            _power = state;
            _health = health;
            _lastError = detail;
            _lastCheckedUtc = DateTime.UtcNow;

            if (_health != previousHealth)
            {
                App.Log(LogSource, _health == ProjectorReachability.Ok ? "Responding normally." : $"{_health}: {_lastError}");
                // Contact coming back clears the retry wait, so a pending target is commanded at
                // the next tick instead of after a slow-cadence gap.
                if (_health == ProjectorReachability.Ok
                    && previousHealth == ProjectorReachability.Unreachable
                    && _desired != ProjectorDesire.None)
                    _nextAttemptUtc = DateTime.MinValue;
            }

            if (_power != previous)
            {
                App.Log(LogSource, $"Power state: {previous} -> {_power}" + (_lastError != null ? " (" + _lastError + ")" : ""));
                // The synthesized transition ends once the poll itself shows the transition state
                // or a settled On or Off.
                if (_power == _transitionState || _power == ProjectorPowerState.On || _power == ProjectorPowerState.Off)
                    _transitionUntilUtc = DateTime.MinValue;
                EmitPowerChanged(previous, _power);
            }

            // Runs on every successful poll, whether or not power changed, so a held flap summary
            // can be released once flapping stops.
            var summary = _contactFold.OnPoll(DateTime.UtcNow);
            if (summary is not null) EmitContactSummary(summary);

            // Info is read only when the projector is reachable, and then only when forced, older
            // than 15 minutes, or just turned On. The driver is told whether the projector is on.
            if (_health != ProjectorReachability.Unreachable
                && (force
                    || DateTime.UtcNow - _lastInfoUtc > InfoRefreshInterval
                    || previous != ProjectorPowerState.On && _power == ProjectorPowerState.On))
            {
                try
                {
                    foreach (var (key, value) in await driver.QueryInfoAsync(_power == ProjectorPowerState.On, CancellationToken.None))
                        _info[key] = value;
                    _lastInfoUtc = DateTime.UtcNow;
                }
                catch (ProjectorDriverException)
                {
                }
            }
        }
        finally
        {
            _wire.Release();
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Explicit path for the UI, portal and similar callers. It returns null on success or an error
    /// message. Outside following mode, a successful power command is checked against the
    /// automation target and may stand automation down.
    /// </summary>
    public async Task<string?> ExecuteActionAsync(string actionKey, ProjectorCommandOrigin origin, string? commandId = null, PinPrincipal? pin = null)
    {
        string? error = await ExecuteActionCoreAsync(actionKey, origin, null, commandId, null, pin);
        if (error == null && !FollowsStandingAnswer)
            NoteManualCommand(actionKey);
        return error;
    }

    /// <summary>
    /// Shared by explicit and automation commands. Holding the wire keeps a command from
    /// overlapping a poll or another command.
    /// </summary>
    private async Task<string?> ExecuteActionCoreAsync(string actionKey, ProjectorCommandOrigin origin, int? bookingId, string? commandId, string? actionId, PinPrincipal? pin = null)
    {
        var driver = _driver;
        if (driver == null) return "No projector configured.";

        if (!await _wire.WaitAsync(CommandWireWait()))
        {
            App.Log(LogSource, "Command " + actionKey + " not sent: the projector connection stayed busy.");
            // An automation command that never got the wire hands back the attempt Converge
            // counted and clears the wait, so the next tick tries again. This only happens when
            // the booking matches the current target.
            if (ProjectorCommandReasons.IsAutomation(origin) && _desiredAttempts > 0 && _desiredBookingId == bookingId)
            {
                _desiredAttempts--;
                _nextAttemptUtc = DateTime.MinValue;
            }
            return "Another projector command is already running.";
        }

        _commandInFlight = true;
        RaiseStateChanged();
        try
        {
            App.Log(LogSource, "Command: " + actionKey);
            await driver.ExecuteActionAsync(actionKey, CancellationToken.None);
            _lastError = null;
            // Intent, transition and cause are recorded only after the driver accepted the
            // command. A failed command leaves the previous overlay and cause untouched.
            RecordIntent(actionKey);
            BeginSynthesizedTransition(actionKey);
            RecordPendingCause(actionKey, origin, bookingId, commandId, actionId, pin);
            return null;
        }
        catch (ProjectorDriverException ex)
        {
            App.Log(LogSource, "Command " + actionKey + " failed: " + ex.Message);
            _lastError = ex.Message;
            return ex.Message;
        }
        finally
        {
            _commandInFlight = false;
            _wire.Release();
            RaiseStateChanged();
            // Starts a normal poll to read the command's effect. It is skipped if something else
            // holds the wire by then.
            _ = RefreshAsync(false);
        }
    }

    /// <summary>
    /// A restart counts as On. Any manual on or off cancels a deferred off. With no target nothing
    /// more happens. A command that agrees clears an existing stand-down. A contradicting one
    /// stands automation down, tied to the booking whose start has passed, or null.
    /// </summary>
    private void NoteManualCommand(string actionKey)
    {
        var manual = actionKey switch
        {
            "power_on" or "restart" => ProjectorDesire.On,
            "power_off" => ProjectorDesire.Off,
            _ => ProjectorDesire.None,
        };
        if (manual == ProjectorDesire.None) return;

        CancelPendingOff("manual " + actionKey + " during the dwell");
        if (_desired == ProjectorDesire.None) return;

        if (manual == _desired)
        {
            if (_localGrant)
            {
                SetLocalGrant(false, null);
                App.Log(LogSource, $"Manual {actionKey} agrees with the automation target ({_desired}); the automation is no longer stood down.");
            }
            return;
        }

        SetLocalGrant(true, ActiveBookingId());
        App.Log(LogSource, $"Manual {actionKey} contradicts the automation target ({_desired}); automation stands down until the next booking transition.");
    }

    /// <summary>
    /// Only power_on and power_off set an intent; restart and input changes leave the overlay as it
    /// is.
    /// </summary>
    private void RecordIntent(string actionKey)
    {
        var intent = actionKey switch
        {
            "power_on" => ProjectorPowerState.On,
            "power_off" => ProjectorPowerState.Off,
            _ => ProjectorPowerState.Unknown,
        };
        if (intent == ProjectorPowerState.Unknown) return;
        _intentState = intent;
        _intentUntilUtc = DateTime.UtcNow + IntentGrace;
    }

    /// <summary>
    /// Needs a command set with a positive duration for the command. Without one, the display keeps
    /// whatever the polls report.
    /// </summary>
    private void BeginSynthesizedTransition(string actionKey)
    {
        var commandSet = ActiveCommandSet();
        if (commandSet == null) return;

        var (state, seconds) = actionKey switch
        {
            "power_on" => (ProjectorPowerState.Warming, commandSet.PowerOnSeconds),
            "power_off" => (ProjectorPowerState.Cooling, commandSet.PowerOffSeconds),
            _ => (ProjectorPowerState.Unknown, 0),
        };
        if (seconds <= 0) return;
        _transitionState = state;
        _transitionUntilUtc = DateTime.UtcNow.AddSeconds(seconds);
    }

    /// <summary>
    /// The cause lives for the transition time plus two longest poll gaps. For example,
    /// PowerOnSeconds 40 gives 40 + 65 + 65 = 170 s. The booking and action ids are kept only for
    /// automation origins, the command id only for Portal, and the PIN only for ManualTab. A new
    /// command replaces any earlier cause.
    /// </summary>
    private void RecordPendingCause(string actionKey, ProjectorCommandOrigin origin, int? bookingId, string? commandId, string? actionId, PinPrincipal? pin = null)
    {
        var (target, isRestart) = actionKey switch
        {
            "power_on" => (ProjectorPowerState.On, false),
            "power_off" => (ProjectorPowerState.Off, false),
            "restart" => (ProjectorPowerState.On, true),
            _ => (ProjectorPowerState.Unknown, false),
        };
        if (target == ProjectorPowerState.Unknown) return;

        string reason = ProjectorCommandReasons.For(origin, target);
        var commandSet = ActiveCommandSet();
        int seconds = target == ProjectorPowerState.On ? commandSet?.PowerOnSeconds ?? 0 : commandSet?.PowerOffSeconds ?? 0;
        var lifetime = TimeSpan.FromSeconds(Math.Max(0, seconds)) + LongestPollInterval + LongestPollInterval;
        bool automation = ProjectorCommandReasons.IsAutomation(origin);

        _pendingCause = new ProjectorPendingCause(
            reason,
            automation ? bookingId : null,
            origin == ProjectorCommandOrigin.Portal ? commandId : null,
            target,
            isRestart,
            DateTime.UtcNow + lifetime,
            automation ? actionId : null,
            origin == ProjectorCommandOrigin.ManualTab ? pin : null);
    }

    /// <summary>
    /// Decide picks the reason from the pending cause. Consume drops the cause. Extend pushes its
    /// expiry to 130 s from now, so a later step of the same change can still use it. Any other
    /// disposition leaves the cause alone.
    /// </summary>
    private void EmitPowerChanged(ProjectorPowerState from, ProjectorPowerState to)
    {
        var now = DateTime.UtcNow;
        var attribution = ProjectorPowerChangeAttribution.Decide(from, to, _pendingCause, now);
        switch (attribution.Disposition)
        {
            case PendingDisposition.Consume:
                _pendingCause = null;
                break;
            case PendingDisposition.Extend:
                if (_pendingCause is not null)
                    _pendingCause = _pendingCause.Value with { ExpiresUtc = now + LongestPollInterval + LongestPollInterval };
                break;
        }

        // The fold decides whether this transition goes out as is or is held as part of a flap. It
        // may first hand back an earlier held summary, which goes out before this row.
        var plan = _contactFold.OnTransition(new ProjectorContactLeg(
            from, to, attribution.Reason, ProjectorWire.HealthToken(_health), _lastError, now));

        App.Log(LogSource, "Power change attributed: " + attribution.Reason
            + (attribution.BookingId is int bookingId ? $" (booking {bookingId})" : "")
            + (attribution.CommandId is string commandId ? " (request " + commandId + ")" : "")
            + (plan.EmitThis ? "" : " — contact flap, event folded"));

        if (plan.Flush is { } flush) EmitContactSummary(flush);
        if (!plan.EmitThis) return;

        EmitPowerChangedRow(from, to, attribution.Reason, attribution.BookingId, attribution.CommandId,
            ProjectorWire.HealthToken(_health), _lastError, plan.RepeatCount, plan.SinceUtc, null,
            attribution.ActionId, attribution.Pin);
    }

    /// <summary>
    /// A summary carries no booking or command id. Its changed_at is the held leg's own time, since
    /// the row goes out later than the change.
    /// </summary>
    private void EmitContactSummary(ProjectorContactSummary held)
    {
        var leg = held.Leg;
        App.Log(LogSource, $"Contact flap episode closed: {leg.From} -> {leg.To} at {WireTime.Iso(leg.AtUtc)} "
            + $"(since {WireTime.Iso(held.SinceUtc)}, repeat_count {held.RepeatCount.GetValueOrDefault()}).");
        EmitPowerChangedRow(leg.From, leg.To, leg.Reason, null, null, leg.Health, leg.LastError,
            held.RepeatCount, held.SinceUtc, leg.AtUtc, null, null);
    }

    /// <summary>
    /// Optional keys are added only when they have values. The returned event id is stored for the
    /// heartbeat block.
    /// </summary>
    private void EmitPowerChangedRow(ProjectorPowerState from, ProjectorPowerState to, string reason, int? bookingId,
        string? commandId, string health, string? lastError, int? repeatCount, DateTime? sinceUtc, DateTime? changedAtUtc,
        string? actionId = null, PinPrincipal? pin = null)
    {
        var context = new Dictionary<string, object?>
        {
            ["from"] = ProjectorWire.PowerToken(from),
            ["to"] = ProjectorWire.PowerToken(to),
            ["health"] = health,
            ["last_error"] = lastError,
            ["protocol"] = _options?.Protocol,
            ["host"] = _options?.Host,
            ["command_id"] = commandId,
        };
        if (repeatCount is int repeats) context["repeat_count"] = repeats;
        if (sinceUtc is DateTime since) context["since"] = WireTime.Iso(since);
        if (changedAtUtc is DateTime changedAt) context["changed_at"] = WireTime.Iso(changedAt);
        HeartbeatBlockRules.WithActionId(context, actionId);
        ManagedPinRules.Attribute(pin, context);

        _changeEventId = BayEventOutbox.Emit("projector.power_changed", null, reason, null, null, bookingId, context);
    }

    // =====================================================================
    //  Booking automation
    // =====================================================================
    private bool AutomationEnabled => IsActive && _options != null;

    /// <summary>
    /// Ignored in following mode. A stand-down restored from disk survives only if it was taken
    /// during this same booking; any other stand-down is cleared. The deferred off is cancelled
    /// even when AutoOn is off.
    /// </summary>
    public void OnBookingActivated(BookingInfo booking)
    {
        if (FollowsStandingAnswer) return;

        if (!(_localGrantRestoredUnchecked && _localGrantBookingId == booking.Id))
            SetLocalGrant(false, null);
        _localGrantRestoredUnchecked = false;
        CancelPendingOff($"booking {booking.Id} activated");

        if (!AutomationEnabled || !_options!.Automation.AutoOn) return;
        TargetOnForBooking(booking.Id, "booking activated");
    }

    /// <summary>
    /// Ignored in following mode. An expired booking with a positive grace defers its Off. Example:
    /// EndAt 18:00 with a 10 minute grace gives 18:10; at 18:00:30 the Off is deferred. A cancelled
    /// booking, zero grace or a due time already past goes straight on to TryAutoOff.
    /// </summary>
    public void OnBookingDeactivated(BookingInfo previous, BookingDeactivationReason reason)
    {
        if (FollowsStandingAnswer) return;

        SetLocalGrant(false, null);
        _localGrantRestoredUnchecked = false;
        if (_lastAutoOnBookingId == previous.Id)
            _lastAutoOnBookingId = null;

        if (!AutomationEnabled || !_options!.Automation.AutoOff) return;

        // The configured grace is clamped to 0 to 240 minutes.
        var offGrace = TimeSpan.FromMinutes(Math.Clamp(_options.Automation.ProjectorOffAfterMinutes, 0, 240));
        var offAt = previous.EndAt + offGrace;
        if (reason == BookingDeactivationReason.Expired && offGrace > TimeSpan.Zero && offAt > BookingService.ServerNowUtc())
        {
            // The target is dropped during the dwell, so an On still being chased for the ended
            // booking stops.
            ClearDesire($"booking {previous.Id} ended — off-grace dwell", "target_gone");
            SetPendingOff(offAt, previous.Id);
            App.Log(LogSource, $"Auto-off deferred until {offAt:HH:mm:ss}Z (off-grace {offGrace.TotalMinutes:0} min after booking {previous.Id}).");
            return;
        }

        // A standing unlock takes over the Off; OnUnlockEnded applies the auto-off rules when it
        // ends.
        if (UnlockStands())
        {
            App.Log(LogSource, $"Auto-off skipped: booking {previous.Id} ended while an unlock still stands; the unlock's end turns the projector off.");
            return;
        }

        TryAutoOff(previous.Id, $"booking {previous.Id} {(reason == BookingDeactivationReason.Cancelled ? "cancelled" : "ended")}");
    }

    /// <summary>
    /// Skips the Off when another booking is current or one starts within the stay-on gap. Example:
    /// with a 15 minute gap, a booking 10 minutes out skips it, while one 20 minutes out lets the
    /// Off target be set. A negative gap counts as 0, and then no upcoming booking can skip it.
    /// </summary>
    private void TryAutoOff(int? endedBookingId, string context, ProjectorCommandOrigin origin = ProjectorCommandOrigin.Automation, string? actionId = null)
    {
        var gap = TimeSpan.FromMinutes(Math.Max(0, _options!.Automation.ProjectorStayOnGapMinutes));
        var now = BookingService.ServerNowUtc();

        var current = _bookings.CurrentBooking;
        // The ended booking itself may still be CurrentBooking and does not block the Off.
        if (current is not null && current.Id != endedBookingId)
        {
            App.Log(LogSource, $"Auto-off skipped: next booking {current.Id} already delivered.");
            return;
        }

        var next = _bookings.UpcomingBookings?.FirstOrDefault(b => b.StartAt > now && b.StartAt - now <= gap);
        if (next is not null)
        {
            App.Log(LogSource, $"Auto-off skipped: booking {next.Id} starts in {(next.StartAt - now).TotalMinutes:0} min (gap {gap.TotalMinutes:0}).");
            return;
        }

        SetDesire(ProjectorDesire.Off, endedBookingId, $"{context}, no follow-on within {gap.TotalMinutes:0} min", origin, actionId);
    }

    /// <summary>
    /// The action id is handled before the active check. Any origin but a remote unlock clears it,
    /// and a standing remote unlock records its own. In following mode only a staff unlock asking
    /// for On matters; that ask is tied to the unlock if it stands, otherwise to the current
    /// booking. In booking mode a standing unlock drops an Off target, and asking for On targets On
    /// unless the projector already reads On and Ok.
    /// </summary>
    public void OnUnlockBegan(ProjectorCommandOrigin origin, bool turnOn, bool stands = true, string? actionId = null)
    {
        if (origin != ProjectorCommandOrigin.RemoteUnlock)
            _unlockActionId = null;
        else if (stands)
            _unlockActionId = actionId;

        if (!IsActive) return;

        if (FollowsStandingAnswer)
        {
            if (turnOn && origin == ProjectorCommandOrigin.StaffUnlock)
            {
                _askedOnAtBay = true;
                _askedOnBookingId = stands ? null : _bookings.CurrentBooking?.Id;
                App.Log(LogSource, "A staff unlock at the bay asked for the projector on: brought on now, and an off nobody asked for is held back until the answer says on or that unlock ends.");
                FollowTick();
            }
            return;
        }

        if (stands && _desired == ProjectorDesire.Off)
            ClearDesire("an unlock began", "target_gone");
        if (!turnOn) return;

        SetLocalGrant(false, null);
        CancelPendingOff("unlock targets On");
        string why = ProjectorCommandReasons.For(origin, ProjectorPowerState.On);
        if (_power == ProjectorPowerState.On && _health == ProjectorReachability.Ok)
        {
            App.Log(LogSource, "Unlock (" + why + ") asked for On: already on.");
            return;
        }
        SetDesire(ProjectorDesire.On, null, "unlock (" + why + ")", origin,
            origin == ProjectorCommandOrigin.RemoteUnlock ? actionId : null);
    }

    /// <summary>
    /// The standing unlock's action id is taken and cleared first, whatever happens next. projector
    /// true returns silently, and false logs and sends nothing. A deferred off still pending keeps
    /// its own time. Otherwise TryAutoOff runs with the UnlockEnd origin.
    /// </summary>
    public void OnUnlockEnded(string cause, bool? projector = null)
    {
        string? actionId = _unlockActionId;
        _unlockActionId = null;

        if (FollowsStandingAnswer)
        {
            SettleAskedOnAtBay();
            if (AutomationEnabled) FollowTick();
            return;
        }

        if (!AutomationEnabled)
        {
            if (IsActive)
                App.Log(LogSource, "Unlock ended (" + cause + "): projector automation inactive, leaving the projector as it is.");
            return;
        }

        if (projector == false)
        {
            App.Log(LogSource, "Unlock ended (" + cause + "): the lock said to leave the projector, so nothing is sent.");
            return;
        }
        if (projector == true) return;

        if (!_options!.Automation.AutoOff)
        {
            App.Log(LogSource, "Unlock ended (" + cause + "): AutoOff is off, leaving the projector as it is.");
            return;
        }

        SetLocalGrant(false, null);
        if (_pendingOffUtc is DateTime offAt)
        {
            App.Log(LogSource, $"Unlock ended ({cause}): a booking's Projector Off is still scheduled for {offAt:HH:mm:ss}Z and fires then.");
            return;
        }
        TryAutoOff(null, "unlock ended (" + cause + ")", ProjectorCommandOrigin.UnlockEnd, actionId);
    }

    /// <summary>
    /// Ignored in following mode. An idle bay with AutoOff on and no deferred off pending gets an
    /// Off target unless a booking is current or due within the gap.
    /// </summary>
    public void OnStandDownEnded(bool bayInUse, string? actionId = null)
    {
        if (!AutomationEnabled) return;
        if (FollowsStandingAnswer) return;

        if (bayInUse)
        {
            App.Log(LogSource, "Stand-down no longer covers the projector: the bay is in use, automation resumes.");
            return;
        }
        if (!_options!.Automation.AutoOff)
        {
            App.Log(LogSource, "Stand-down no longer covers the projector: AutoOff is off, leaving it as it is.");
            return;
        }
        if (_pendingOffUtc.HasValue) return;

        TryAutoOff(null, "stand-down ended on an idle bay", ProjectorCommandOrigin.StandDownEnd, actionId);
    }

    /// <summary>
    /// Outside following mode a lock's request clears any stand-down and deferred off, and sets an
    /// Off target at once, with no gap check.
    /// </summary>
    public void RequestOff(string cause, string? actionId = null)
    {
        if (!IsActive) return;
        if (FollowsStandingAnswer)
        {
            App.Log(LogSource, "A lock asked for the projector off (" + cause + "): this bay follows the standing answer, which decides.");
            return;
        }
        SetLocalGrant(false, null);
        CancelPendingOff(cause);
        SetDesire(ProjectorDesire.Off, null, cause, ProjectorCommandOrigin.LockRequest, actionId);
    }

    /// <summary>
    /// Following mode ties the bay's ask-for-On to this booking and restarts the return count.
    /// Booking mode clears _lastAutoOnBookingId, so TargetOnForBooking targets On again even if
    /// this booking already had its auto-on.
    /// </summary>
    public void RearmBookingOn(int bookingId)
    {
        if (FollowsStandingAnswer)
        {
            if (!IsActive) return;
            _askedOnAtBay = true;
            _askedOnBookingId = bookingId;
            _restartReturnCount = true;
            App.Log(LogSource, $"Booking {bookingId}'s PIN opened the bay: the projector is brought on now, and the return count starts again.");
            FollowTick();
            return;
        }

        if (!AutomationEnabled || !_options!.Automation.AutoOn) return;
        SetLocalGrant(false, null);
        if (_lastAutoOnBookingId == bookingId)
            _lastAutoOnBookingId = null;
        TargetOnForBooking(bookingId, $"booking {bookingId}'s PIN opened the bay");
    }

    /// <summary>
    /// Writes only on a change. The file holds a timestamp, but restoring it only checks that the
    /// file exists.
    /// </summary>
    private void SetUnlockStood(bool on)
    {
        if (_unlockStood == on) return;
        _unlockStood = on;
        try
        {
            if (on)
            {
                Directory.CreateDirectory(AppConfigurationService.SettingsDir);
                File.WriteAllText(UnlockSessionPath, JsonSerializer.Serialize(new PersistedUnlockSession(WireTime.Iso(DateTime.UtcNow))));
            }
            else if (File.Exists(UnlockSessionPath))
            {
                File.Delete(UnlockSessionPath);
            }
        }
        catch (Exception ex)
        {
            App.Log(LogSource, "Unlock session could not be saved: " + ex.Message);
        }
    }

    /// <summary>
    /// Marks that an unlock stood without reading the file. SettleRestoredUnlockSession later
    /// decides what that means.
    /// </summary>
    private void RestoreUnlockSession()
    {
        try
        {
            if (!File.Exists(UnlockSessionPath)) return;
            _unlockStood = true;
            App.Log(LogSource, "An unlock stood before the restart — settling once the lock state is known.");
        }
        catch (Exception ex)
        {
            App.Log(LogSource, "Unlock session could not be restored: " + ex.Message);
        }
    }

    /// <summary>
    /// Records both sides of the verdict at once. It is applied now if a driver is active;
    /// otherwise ApplySettings applies it on activation.
    /// </summary>
    public void SettleRestoredUnlockSession(bool unlockStands)
    {
        _restoredVerdict = (_unlockStood, unlockStands);
        ApplyRestoredUnlockVerdict();
    }

    public void NoteUnlockStands(bool stands) => SetUnlockStood(stands);

    /// <summary>
    /// Consumes the verdict once. If no unlock stood before the restart, nothing happens.
    /// </summary>
    private void ApplyRestoredUnlockVerdict()
    {
        if (_restoredVerdict is not { } verdict || !IsActive) return;
        _restoredVerdict = null;
        if (!verdict.Stood) return;

        if (verdict.Stands)
        {
            App.Log(LogSource, "Restart: an unlock still stands — its end turns the projector off.");
            return;
        }
        App.Log(LogSource, "Restart: the unlock that stood ended with the restart — settling under the auto-off rules.");
        // The unlock is treated as ended with no preference from the lock, so the normal AutoOff
        // path runs.
        OnUnlockEnded("the unlock did not survive the restart");
    }

    /// <summary>
    /// Returns a booking only once its start has passed; its end time is not checked here.
    /// </summary>
    private int? ActiveBookingId()
    {
        var current = _bookings.CurrentBooking;
        if (current is null || !(BookingService.ServerNowUtc() >= current.StartAt)) return null;
        return current.Id;
    }

    /// <summary>
    /// Always rewrites or deletes the file, even if the value did not change.
    /// </summary>
    private void SetLocalGrant(bool on, int? bookingId)
    {
        _localGrant = on;
        _localGrantBookingId = on ? bookingId : null;
        try
        {
            if (on)
            {
                Directory.CreateDirectory(AppConfigurationService.SettingsDir);
                File.WriteAllText(StandDownPath, JsonSerializer.Serialize(new PersistedStandDown(bookingId, WireTime.Iso(DateTime.UtcNow))));
            }
            else if (File.Exists(StandDownPath))
            {
                File.Delete(StandDownPath);
            }
        }
        catch (Exception ex)
        {
            App.Log(LogSource, "Automation stand-down could not be saved: " + ex.Message);
        }
    }

    /// <summary>
    /// A file that reads as null is deleted. A file that throws is logged and left for the next
    /// run.
    /// </summary>
    private void RestoreStandDown()
    {
        try
        {
            if (!File.Exists(StandDownPath)) return;
            var saved = JsonSerializer.Deserialize<PersistedStandDown>(File.ReadAllText(StandDownPath));
            if (saved is null)
            {
                File.Delete(StandDownPath);
                return;
            }
            _localGrant = true;
            _localGrantBookingId = saved.BookingId;
            _localGrantRestoredUnchecked = true;
            App.Log(LogSource, "Automation stand-down restored from before the restart"
                + (saved.BookingId is int bookingId ? $" (taken during booking {bookingId})" : " (taken on an idle bay)")
                + " — holds until the booking state says otherwise.");
        }
        catch (Exception ex)
        {
            App.Log(LogSource, "Automation stand-down could not be restored: " + ex.Message);
        }
    }

    /// <summary>
    /// Waits until a heartbeat snapshot gives real booking data, then compares once. Example: taken
    /// during booking 12 with booking 12 still active, it holds; with no active booking it is
    /// cleared. Taken on an idle bay that is still idle, it holds, since null equals null.
    /// </summary>
    private void CheckRestoredStandDown()
    {
        if (!_localGrantRestoredUnchecked || !_bookings.HasHeartbeatSnapshot) return;
        _localGrantRestoredUnchecked = false;

        int? active = ActiveBookingId();
        if (active == _localGrantBookingId)
        {
            App.Log(LogSource, "Restart: the automation stand-down still holds"
                + (active is int stillActive ? $" (booking {stillActive} is still active)." : " (no booking has taken the bay)."));
            return;
        }

        App.Log(LogSource, "Restart: the automation stand-down ended with the restart — "
            + (active is int taken ? $"booking {taken} has taken the bay." : $"booking {_localGrantBookingId} has ended."));
        SetLocalGrant(false, null);
    }

    private void CancelPendingOff(string reason)
    {
        if (!_pendingOffUtc.HasValue) return;
        App.Log(LogSource, "Deferred auto-off cancelled (" + reason + ").");
        SetPendingOff(null, null);
    }

    /// <summary>
    /// The file is written only when both the due time and the booking are present. Any other call
    /// deletes it.
    /// </summary>
    private void SetPendingOff(DateTime? offAtUtc, int? bookingId)
    {
        _pendingOffUtc = offAtUtc;
        _pendingOffBookingId = bookingId;
        try
        {
            if (offAtUtc is DateTime offAt && bookingId is int id)
            {
                Directory.CreateDirectory(AppConfigurationService.SettingsDir);
                File.WriteAllText(PendingOffPath, JsonSerializer.Serialize(new PersistedPendingOff(id, WireTime.Iso(offAt))));
            }
            else if (File.Exists(PendingOffPath))
            {
                File.Delete(PendingOffPath);
            }
        }
        catch (Exception ex)
        {
            App.Log(LogSource, "Deferred auto-off could not be saved: " + ex.Message);
        }
    }

    /// <summary>
    /// Skipped if a deferred off is already in memory. An unparseable due time deletes the file. A
    /// due time already past is kept and fires at the next automation tick.
    /// </summary>
    private void RestorePendingOff()
    {
        if (_pendingOffUtc.HasValue) return;
        try
        {
            if (!File.Exists(PendingOffPath)) return;
            var saved = JsonSerializer.Deserialize<PersistedPendingOff>(File.ReadAllText(PendingOffPath));
            if (saved is null || CrashReportRules.ParseIsoUtc(saved.OffAt) is not DateTime offAt)
            {
                File.Delete(PendingOffPath);
                return;
            }
            _pendingOffUtc = offAt;
            _pendingOffBookingId = saved.BookingId;
            App.Log(LogSource, $"Deferred auto-off restored from before the restart: due {offAt:HH:mm:ss}Z (booking {saved.BookingId}).");
        }
        catch (Exception ex)
        {
            App.Log(LogSource, "Deferred auto-off could not be restored: " + ex.Message);
        }
    }

    /// <summary>
    /// In following mode only the follow tick and the episode cleanup run. Otherwise the order is:
    /// check a restored stand-down, scan the warm-up lead, fire a due deferred off, converge, then
    /// tidy the episode.
    /// </summary>
    private void AutomationTick()
    {
        if (!AutomationEnabled) return;

        LoadFollowing();
        if (_following)
        {
            FollowTick();
            SettleIdleEpisode();
            return;
        }

        CheckRestoredStandDown();
        if (_options!.Automation.AutoOn)
            ScanWarmUpLead();

        // Cleared before acting, so it fires once. If AutoOff was turned off in the meantime, it
        // is simply dropped.
        if (_pendingOffUtc is DateTime dueUtc && BookingService.ServerNowUtc() >= dueUtc)
        {
            int? bookingId = _pendingOffBookingId;
            SetPendingOff(null, null);
            if (_options.Automation.AutoOff && bookingId is int id)
            {
                if (UnlockStands())
                    App.Log(LogSource, $"Deferred auto-off for booking {id} skipped: an unlock still stands; its end turns the projector off.");
                else
                    TryAutoOff(id, $"off-grace dwell elapsed after booking {id}");
            }
        }

        Converge();
        SettleIdleEpisode();
    }

    /// <summary>
    /// The lead is clamped to 0 to 120 minutes. A current booking that has not ended counts once
    /// its start is within the lead, and that includes a start already passed. Example: with a 10
    /// minute lead, a booking starting in 8 minutes targets On. Otherwise the first qualifying
    /// upcoming booking is used.
    /// </summary>
    private void ScanWarmUpLead()
    {
        var lead = TimeSpan.FromMinutes(Math.Clamp(_options!.Automation.ProjectorOnBeforeMinutes, 0, 120));
        var now = BookingService.ServerNowUtc();

        var current = _bookings.CurrentBooking;
        if (current is not null && current.EndAt > now && current.StartAt - now <= lead)
        {
            TargetOnForBooking(current.Id, $"booking {current.Id} starts within {lead.TotalMinutes:0} min");
            return;
        }

        var next = _bookings.UpcomingBookings?.FirstOrDefault(b => b.EndAt > now && b.StartAt > now && b.StartAt - now <= lead);
        if (next is not null)
            TargetOnForBooking(next.Id, $"booking {next.Id} starts within {lead.TotalMinutes:0} min");
    }

    /// <summary>
    /// The same booking again only cancels a deferred off. A held bay records nothing in
    /// _lastAutoOnBookingId, so a later tick targets On once the hold ends.
    /// </summary>
    private void TargetOnForBooking(int bookingId, string reason)
    {
        if (_lastAutoOnBookingId == bookingId)
        {
            CancelPendingOff($"booking {bookingId} targets On");
            return;
        }

        if (BayHeld())
        {
            if (_heldSkipLoggedBookingId != bookingId)
            {
                _heldSkipLoggedBookingId = bookingId;
                App.Log(LogSource, $"Projector On for booking {bookingId} not sent: a lock hold is in force. Sent when the hold ends if the booking is still there.");
            }
            return;
        }

        _heldSkipLoggedBookingId = null;
        CancelPendingOff($"booking {bookingId} targets On");
        _lastAutoOnBookingId = bookingId;
        SetDesire(ProjectorDesire.On, bookingId, reason);
    }

    /// <summary>
    /// An identical target only refreshes the action id and keeps the attempt count and retry wait.
    /// A new target resets the budget and tells the episode.
    /// </summary>
    private void SetDesire(ProjectorDesire desire, int? bookingId, string reason, ProjectorCommandOrigin origin = ProjectorCommandOrigin.Automation, string? actionId = null)
    {
        if (_desired == desire && _desiredBookingId == bookingId && _desiredOrigin == origin)
        {
            _desiredActionId = actionId;
            return;
        }

        _desired = desire;
        _desiredActionId = actionId;
        _desiredBookingId = bookingId;
        _desiredOrigin = origin;
        _desiredAttempts = 0;
        _nextAttemptUtc = DateTime.MinValue;
        App.Log(LogSource, $"Automation target: {desire} ({reason}).");
        EpisodeTargetSet();
    }

    /// <summary>
    /// The episode is told before the fields are cleared, because EpisodeTargetGone may remember
    /// the still-set target.
    /// </summary>
    private void ClearDesire(string reason, string cause = "target_gone")
    {
        if (_desired == ProjectorDesire.None) return;
        EpisodeTargetGone(cause);
        App.Log(LogSource, "Automation target cleared (" + reason + ").");
        _desired = ProjectorDesire.None;
        _desiredBookingId = null;
        _desiredActionId = null;
        _desiredOrigin = ProjectorCommandOrigin.Automation;
        _desiredAttempts = 0;
        _nextAttemptUtc = DateTime.MinValue;
    }

    // =====================================================================
    //  Episode bookkeeping
    // =====================================================================
    private static string DesireToken(ProjectorDesire desire) => desire == ProjectorDesire.On ? "on" : "off";

    /// <summary>
    /// Copies the live target into the episode fields that persisted rows and events report.
    /// </summary>
    private void RememberEpisodeTarget()
    {
        _episodeDesired = DesireToken(_desired);
        _episodeReason = ProjectorCommandReasons.For(_desiredOrigin, TargetPower());
        _episodeBookingId = _desiredBookingId;
        _episodeActionId = _desiredActionId;
    }

    /// <summary>
    /// Seconds since the episode's first command, or 0 before any command went out.
    /// </summary>
    private int EpisodeSeconds()
    {
        if (_episodeFirstCommandUtc is not DateTime first) return 0;
        return (int)Math.Max(0d, (DateTime.UtcNow - first).TotalSeconds);
    }

    /// <summary>
    /// With no alert raised, a new target drops the episode id and start time, so its first command
    /// opens a fresh episode. With an alert out, only a really different target, or leaving idle,
    /// emits another delayed event; otherwise the alert just stands.
    /// </summary>
    private void EpisodeTargetSet()
    {
        _episodeOrphanTicks = 0;
        if (!_episodeDelayedRaised)
        {
            _episodeId = null;
            _episodeFirstCommandUtc = null;
            return;
        }

        bool changed = _episodeIdle
            || _episodeDesired != DesireToken(_desired)
            || _episodeBookingId != _desiredBookingId
            || _episodeActionId != _desiredActionId;
        _episodeIdle = false;
        RememberEpisodeTarget();
        SaveEpisode();

        if (!changed)
        {
            App.Log(LogSource, "The projector target reported late is still wanted; its alert stands and is not raised again.");
            return;
        }
        App.Log(LogSource, $"A new target ({_desired}) while the projector's alert is out: it carries on under the same alert.");
        EmitAutomationEvent("projector.auto_power_delayed", new Dictionary<string, object?> { ["after_seconds"] = EpisodeSeconds() });
    }

    /// <summary>
    /// module_off closes the alert outright. Any other cause marks the episode idle once, remembers
    /// the target if one is set, and emits a withdrawn row; the alert then waits for recovery.
    /// </summary>
    private void EpisodeTargetGone(string cause)
    {
        if (!_episodeDelayedRaised)
        {
            _episodeId = null;
            _episodeFirstCommandUtc = null;
            return;
        }

        if (cause == "module_off")
        {
            App.Log(LogSource, "The projector was taken out of this bay's settings with its alert out; the alert is closed, since the bay no longer reads it.");
            EmitEpisodeRow("projector.auto_power_withdrawn", new Dictionary<string, object?> { ["cause"] = cause });
            ResetEpisode();
            return;
        }

        if (_episodeIdle) return;
        _episodeIdle = true;
        if (_desired != ProjectorDesire.None)
            RememberEpisodeTarget();
        SaveEpisode();
        App.Log(LogSource, "Nothing is asking for the projector any more (" + cause + "), and it had not answered: the bay stops trying, and the alert stays until the projector is shown to work.");
        EmitEpisodeRow("projector.auto_power_withdrawn", new Dictionary<string, object?> { ["cause"] = cause });
    }

    /// <summary>
    /// The file is deleted only if the alert was raised, since SaveEpisode writes only then.
    /// </summary>
    private void ResetEpisode()
    {
        bool wasRaised = _episodeDelayedRaised;
        _episodeId = null;
        _episodeFirstCommandUtc = null;
        _episodeDelayedRaised = false;
        _episodeIdle = false;
        _episodeContactOutage = false;
        _episodeOrphanTicks = 0;
        if (!wasRaised) return;
        try
        {
            if (File.Exists(EpisodePath))
                File.Delete(EpisodePath);
        }
        catch (Exception ex)
        {
            App.Log(LogSource, "The saved projector episode could not be removed: " + ex.Message);
        }
    }

    private void SaveEpisode()
    {
        // Nothing is saved until the alert is raised and both an id and a start time exist.
        if (!_episodeDelayedRaised || _episodeId == null || _episodeFirstCommandUtc is not DateTime firstCommand) return;
        try
        {
            Directory.CreateDirectory(AppConfigurationService.SettingsDir);
            File.WriteAllText(EpisodePath, JsonSerializer.Serialize(new PersistedEpisode(
                _episodeId, _episodeDesired, _episodeBookingId, _episodeReason, _episodeActionId,
                WireTime.Iso(firstCommand), _episodeIdle, _episodeContactOutage)));
        }
        catch (Exception ex)
        {
            App.Log(LogSource, "The projector episode could not be saved: " + ex.Message);
        }
    }

    /// <summary>
    /// If the file exists, the alert is treated as raised. A first-command time that cannot be
    /// parsed falls back to now.
    /// </summary>
    private void RestoreEpisode()
    {
        try
        {
            if (!File.Exists(EpisodePath)) return;
            var saved = JsonSerializer.Deserialize<PersistedEpisode>(File.ReadAllText(EpisodePath));
            if (saved is null) return;

            _episodeId = saved.EpisodeId;
            _episodeFirstCommandUtc = CrashReportRules.ParseIsoUtc(saved.FirstCommandAt) ?? DateTime.UtcNow;
            _episodeDelayedRaised = true;
            _episodeIdle = saved.Idle;
            _episodeContactOutage = saved.ContactOutage;
            _episodeDesired = saved.Desired;
            _episodeReason = saved.Reason;
            _episodeBookingId = saved.BookingId;
            _episodeActionId = saved.ActionId;
            App.Log(LogSource, "A projector alert was out before the restart (asked " + saved.Desired + "); it is the same alert in this run.");
        }
        catch (Exception ex)
        {
            App.Log(LogSource, "The saved projector episode could not be read (" + ex.Message + "); nothing is sent for it.");
        }
    }

    /// <summary>
    /// Marks a contact outage once health stops being Ok. With no target, four ticks pass (about 2
    /// minutes at 30 to 35 s) before the target counts as gone. An idle episode closes when
    /// IdleEpisodeRecovered accepts the current health.
    /// </summary>
    private void SettleIdleEpisode()
    {
        if (!_episodeDelayedRaised) return;

        if (_health != ProjectorReachability.Ok && !_episodeContactOutage)
        {
            _episodeContactOutage = true;
            SaveEpisode();
        }

        if (_desired == ProjectorDesire.None && !_episodeIdle)
        {
            if (++_episodeOrphanTicks < 4) return;
            EpisodeTargetGone("target_gone");
        }

        if (!_episodeIdle) return;
        if (!ProjectorDelayRules.IdleEpisodeRecovered(_episodeContactOutage, _health)) return;

        App.Log(LogSource, "The projector answers again with nothing asked of it: its alert is closed.");
        EmitEpisodeRow("projector.auto_power_recovered", new Dictionary<string, object?> { ["how"] = "contact_returned" });
        ResetEpisode();
    }

    /// <summary>
    /// Reports the remembered episode target and reason, not the live target, which may already be
    /// cleared.
    /// </summary>
    private void EmitEpisodeRow(string name, Dictionary<string, object?> extra)
    {
        var context = new Dictionary<string, object?>
        {
            ["episode_id"] = _episodeId,
            ["desired"] = _episodeDesired,
            ["observed_power"] = ProjectorWire.PowerToken(_power),
            ["health"] = ProjectorWire.HealthToken(_health),
            ["last_error"] = _lastError,
            ["protocol"] = _options?.Protocol,
            ["host"] = _options?.Host,
        };
        foreach (var (key, value) in extra)
            context[key] = value;

        BayEventOutbox.Emit(name, null, _episodeReason, null, null, _episodeBookingId,
            HeartbeatBlockRules.WithActionId(context, _episodeActionId));
    }

    /// <summary>
    /// None maps to Off.
    /// </summary>
    private ProjectorPowerState TargetPower()
        => _desired == ProjectorDesire.On ? ProjectorPowerState.On : ProjectorPowerState.Off;

    /// <summary>
    /// Transition time plus two 65 s poll gaps, plus up to 30 s of jitter. Example: PowerOffSeconds
    /// 60 gives 190 to 220 s.
    /// </summary>
    private TimeSpan RetrySpacing()
    {
        var commandSet = ActiveCommandSet();
        int seconds = _desired == ProjectorDesire.On ? commandSet?.PowerOnSeconds ?? 0 : commandSet?.PowerOffSeconds ?? 0;
        return Jittered(TimeSpan.FromSeconds(Math.Max(0, seconds)) + LongestPollInterval + LongestPollInterval, RetryLadderJitterMax);
    }

    /// <summary>
    /// In following mode, the stand-down and the web override are left out here; the local
    /// stand-down is also ignored in that mode. A hold ending resets the budget. Next it checks
    /// whether the delayed alert is due, asks the planner what to do, and either confirms and
    /// clears the target or sends a command.
    /// </summary>
    private void Converge(bool following = false)
    {
        var now = DateTime.UtcNow;
        bool standDown = StandDownService.Covers(StandDownKey.Projector);
        bool overridden = !following && (standDown || _overrideExpiresUtc is DateTime until && until > now);

        if (!following && overridden != _overrideWasActive)
        {
            _overrideWasActive = overridden;
            if (overridden)
            {
                App.Log(LogSource, standDown
                    ? "Stand-down covers the projector — automation stands down."
                    : $"Web override active until {_overrideExpiresUtc:u} — automation stands down.");
            }
            else
            {
                App.Log(LogSource, "Projector hold lifted — automation resumes with a fresh attempt budget.");
                _desiredAttempts = 0;
                _nextAttemptUtc = DateTime.MinValue;
            }
        }

        if (_desired == ProjectorDesire.None) return;

        // Standing down withdraws the episode's target. When the target comes back to an idle
        // raised episode, the alert is raised again with the time since the first command.
        bool stoodDown = overridden || !following && _localGrant;
        if (stoodDown)
        {
            EpisodeTargetGone("stood_down");
        }
        else if (_episodeDelayedRaised && _episodeIdle)
        {
            _episodeIdle = false;
            RememberEpisodeTarget();
            SaveEpisode();
            EmitAutomationEvent("projector.auto_power_delayed", new Dictionary<string, object?> { ["after_seconds"] = EpisodeSeconds() });
        }

        var commandSet = ActiveCommandSet();
        int transitionSeconds = _desired == ProjectorDesire.On ? commandSet?.PowerOnSeconds ?? 0 : commandSet?.PowerOffSeconds ?? 0;
        // Alert threshold from the configured minutes, the transition time and the longest poll
        // gap, all computed in ProjectorDelayRules.
        var alertAfter = ProjectorDelayRules.AlertAfter(_options?.Automation.ProjectorAlertAfterMinutes, transitionSeconds, LongestPollInterval);

        // Fires only while the projector is not yet Ok at the target and DelayedDue says the
        // threshold has passed. Staff are told once, and commands keep going.
        if (!(_health == ProjectorReachability.Ok && _power == TargetPower())
            && ProjectorDelayRules.DelayedDue(_episodeFirstCommandUtc, _episodeDelayedRaised, stoodDown, now, alertAfter))
        {
            int afterSeconds = (int)(now - _episodeFirstCommandUtc!.Value).TotalSeconds;
            _episodeDelayedRaised = true;
            _episodeIdle = false;
            _episodeContactOutage = _health != ProjectorReachability.Ok;
            RememberEpisodeTarget();
            SaveEpisode();
            App.Log(LogSource, $"Not {_desired} {afterSeconds} s after the first command (power {_power}, health {_health}, "
                + $"last error: {_lastError ?? "none"}): staff are told once, and the bay keeps trying.");
            EmitAutomationEvent("projector.auto_power_delayed", new Dictionary<string, object?> { ["after_seconds"] = afterSeconds });
        }

        // int.MaxValue as the attempt cap means the planner never stops on count; NextAttemptIn
        // alone paces retries.
        var input = new ProjectorPlanInput(_desired, _power, _health, _transitionUntilUtc, _desiredAttempts, int.MaxValue,
            _nextAttemptUtc, overridden, !following && _localGrant, now);

        switch (ProjectorAutomationPlanner.Plan(in input))
        {
            case ProjectorPlanStep.Confirmed:
                if (_episodeDelayedRaised)
                {
                    App.Log(LogSource, $"Reached {_power} after being reported late: the alert is closed.");
                    EmitAutomationEvent("projector.auto_power_recovered", new Dictionary<string, object?> { ["how"] = "reached_target" });
                }
                ResetEpisode();
                ClearDesire($"confirmed {_power}", "target_gone");
                return;

            case ProjectorPlanStep.ConfirmedAfterRetry:
                App.Log(LogSource, $"Converged to {_power} after {_desiredAttempts} attempts.");
                EmitAutomationEvent("projector.auto_power_recovered",
                    _episodeDelayedRaised ? new Dictionary<string, object?> { ["how"] = "reached_target" } : null);
                ResetEpisode();
                ClearDesire($"confirmed {_power} after retry", "target_gone");
                return;

            case ProjectorPlanStep.Command:
                bool unreachable = _health == ProjectorReachability.Unreachable;
                // An attempt against an unreachable projector is sent but not counted, so an
                // outage does not use up the first three attempts.
                if (!unreachable) _desiredAttempts++;
                _nextAttemptUtc = now + ProjectorDelayRules.NextAttemptIn(_desiredAttempts, unreachable, _episodeDelayedRaised,
                    RetrySpacing(), LongestPollInterval, MaxConvergenceAttempts);
                // The first command of an episode starts the alert clock and makes its id.
                if (!_episodeFirstCommandUtc.HasValue)
                {
                    _episodeFirstCommandUtc = now;
                    _episodeId = Guid.NewGuid().ToString();
                }

                string action = _desired == ProjectorDesire.On ? "power_on" : "power_off";
                // Log text only: the first three counted attempts show as n/3, and later ones
                // mention the slow cadence.
                string attempt = unreachable
                    ? "the last poll could not reach the projector, trying anyway (not counted) "
                    : _desiredAttempts <= MaxConvergenceAttempts
                        ? $"attempt {_desiredAttempts}/{MaxConvergenceAttempts} "
                        : $"attempt {_desiredAttempts}, now one every {ProjectorDelayRules.SlowCadence.TotalMinutes:0} min ";
                string target = _desiredBookingId is int bookingId
                    ? $"for booking {bookingId}."
                    : following
                        ? "for the standing answer (" + ProjectorCommandReasons.For(_desiredOrigin, TargetPower()) + ")."
                        : $"for the unlock ({_desiredOrigin}).";
                App.Log(LogSource, "Auto " + action + ": " + attempt + target);
                // Fire-and-forget. If the wire stays busy, the core method hands this attempt
                // back.
                _ = ExecuteActionCoreAsync(action, _desiredOrigin, _desiredBookingId, null, _desiredActionId);
                return;

            default:
                return;
        }
    }

    /// <summary>
    /// Uses the live target, attempt count and booking. The episode id is added only once the alert
    /// is raised.
    /// </summary>
    private void EmitAutomationEvent(string name, Dictionary<string, object?>? extra = null)
    {
        var context = new Dictionary<string, object?>
        {
            ["desired"] = _desired == ProjectorDesire.On ? "on" : "off",
            ["observed_power"] = ProjectorWire.PowerToken(_power),
            ["health"] = ProjectorWire.HealthToken(_health),
            ["last_error"] = _lastError,
            ["protocol"] = _options?.Protocol,
            ["host"] = _options?.Host,
        };
        if (_episodeDelayedRaised && _episodeId != null)
            context["episode_id"] = _episodeId;
        if (extra != null)
        {
            foreach (var (key, value) in extra)
                context[key] = value;
        }

        BayEventOutbox.Emit(name, null, ProjectorCommandReasons.For(_desiredOrigin, TargetPower()), null,
            _desiredAttempts, _desiredBookingId, HeartbeatBlockRules.WithActionId(context, _desiredActionId));
    }

    // =====================================================================
    //  Following the standing answer
    // =====================================================================
    public bool FollowsStandingAnswer
    {
        // Reading this property may load the following file the first time.
        get
        {
            LoadFollowing();
            return _following;
        }
    }

    public ProjectorAnswerNow? StandingAnswerNow
    {
        get
        {
            LoadFollowing();
            if (!_following) return null;
            return EffectiveAnswer(BookingService.ServerNowUtc(), false);
        }
    }

    public ProjectorLocalWindow? LocalWindow => _localWindow;

    /// <summary>
    /// Null when not following. The end time comes from a timed local window, or from the answer's
    /// first change when the action ids match; otherwise it is null.
    /// </summary>
    public (bool Standing, bool On, DateTime? UntilUtc, string? ActionId)? StandingWindow
    {
        get
        {
            if (StandingAnswerNow is not { } answerNow) return null;
            if (!answerNow.Asked || answerNow.Power == ProjectorAnswerPower.Hold)
                return (false, false, null, null);

            DateTime? untilUtc;
            var window = _localWindow;
            if (window is not null && window.Id == answerNow.ActionId)
                untilUtc = window.Mode == "set_time" ? window.ExpiresUtc : null;
            else if (_answer is { Changes.Count: > 0 } answer && answer.ActionId == answerNow.ActionId)
                untilUtc = answer.Changes[0].AtUtc;
            else
                untilUtc = null;

            return (true, answerNow.Power == ProjectorAnswerPower.On, untilUtc, answerNow.ActionId);
        }
    }

    /// <summary>
    /// Keeps at most six ids, dropping the oldest first; duplicates and empty ids are ignored.
    /// </summary>
    public void EntryEnded(string id)
    {
        if (string.IsNullOrEmpty(id) || _endedEntryIds.Contains(id)) return;
        _endedEntryIds.Add(id);
        if (_endedEntryIds.Count > 6)
            _endedEntryIds.RemoveAt(0);
    }

    /// <summary>
    /// With no answer the bay holds. Otherwise it resolves for now and drops ended entries and the
    /// ended booking. A window closed at the bay is skipped by taking the answer's first change in
    /// its place.
    /// </summary>
    private ProjectorAnswerNow DeliveredAnswer(DateTime serverNowUtc)
    {
        if (_answer is null)
            return new ProjectorAnswerNow(ProjectorAnswerPower.Hold, "hold", null, null, "no_fresh_answer", null);

        var resolved = ProjectorStandingAnswerRules.WithoutEndedBooking(
            ProjectorStandingAnswerRules.WithoutEndedEntries(
                ProjectorStandingAnswerRules.Resolve(_answer, serverNowUtc), _endedEntryIds),
            _bookings.EndedBookingId);

        if (_endedWindowId != null && resolved.ActionId == _endedWindowId && _answer.Changes.Count > 0)
        {
            var next = _answer.Changes[0];
            return new ProjectorAnswerNow(next.Power, next.Source, next.BookingId, next.ActionId, next.HoldReason, null);
        }
        return resolved;
    }

    /// <summary>
    /// Only FollowTick passes settle true. Property reads get the same answer but never clear
    /// windows or log.
    /// </summary>
    private ProjectorAnswerNow EffectiveAnswer(DateTime serverNowUtc, bool settle)
    {
        if (_endedWindowId != null && settle && _answer is not null && _answer.ActionId != _endedWindowId)
            _endedWindowId = null;

        var window = _localWindow;
        if (window is null) return DeliveredAnswer(serverNowUtc);

        var verdict = ProjectorLocalWindowRules.Judge(window, _answer, serverNowUtc, _bookings.CurrentBooking?.Id);
        if (verdict == LocalWindowVerdict.Stands)
            return ProjectorLocalWindowRules.AsAnswer(window);

        if (settle)
        {
            App.Log(LogSource, verdict switch
            {
                LocalWindowVerdict.Recorded => "The projector window opened at this bay is in the web's answer now; the answer carries it from here.",
                LocalWindowVerdict.Replaced => "The projector window opened at this bay was replaced from the portal.",
                _ => "The projector window opened at this bay has reached its end.",
            });
            SetLocalWindow(null);
        }
        return DeliveredAnswer(serverNowUtc);
    }

    private void SetLocalWindow(ProjectorLocalWindow? window)
    {
        _localWindow = window;
        try
        {
            if (window is not null)
            {
                Directory.CreateDirectory(AppConfigurationService.SettingsDir);
                File.WriteAllText(LocalWindowPath, JsonSerializer.Serialize(window));
            }
            else if (File.Exists(LocalWindowPath))
            {
                File.Delete(LocalWindowPath);
            }
        }
        catch (Exception ex)
        {
            App.Log(LogSource, "The projector window opened at this bay could not be saved: " + ex.Message);
        }
    }

    private void RestoreLocalWindow()
    {
        try
        {
            if (!File.Exists(LocalWindowPath)) return;
            _localWindow = JsonSerializer.Deserialize<ProjectorLocalWindow>(File.ReadAllText(LocalWindowPath));
            if (_localWindow is { } window)
                App.Log(LogSource, $"A projector window opened at this bay stood before the restart ({(window.On ? "on" : "off")} until {window.ExpiresUtc:u}).");
        }
        catch (Exception ex)
        {
            App.Log(LogSource, "The projector window opened at this bay could not be restored: " + ex.Message);
        }
    }

    /// <summary>
    /// set_time needs a future end or nothing opens. Other modes get the backstop expiry and no
    /// yield flag. The booking is recorded only if the current one has not ended.
    /// </summary>
    public bool OpenLocalWindow(bool on, string mode, bool? yieldsToBooking, DateTime? endUtc, PinPrincipal? pin)
    {
        if (!IsActive || !FollowsStandingAnswer) return false;

        var now = BookingService.ServerNowUtc();
        bool timed = mode == "set_time" && endUtc is DateTime end && end > now;
        if (mode == "set_time" && !timed) return false;

        var current = _bookings.CurrentBooking;
        int? bookingId = current is not null && now < current.EndAt ? current.Id : null;

        var window = new ProjectorLocalWindow(
            Guid.NewGuid().ToString(),
            on,
            mode,
            timed ? yieldsToBooking.GetValueOrDefault() : null,
            timed ? endUtc!.Value : now + ProjectorLocalWindowRules.Backstop,
            now,
            bookingId,
            pin?.Id,
            pin?.Name);
        SetLocalWindow(window);
        // A new window replaces any closed-window skip.
        _endedWindowId = null;

        App.Log(LogSource, "Projector window opened at this bay: " + (on ? "on" : "off") + ", " + mode
            + (timed ? $" until {window.ExpiresUtc:u}" : "")
            + (pin is not null ? ", by PIN '" + pin.Name + "'" : "") + ".");
        BayEventOutbox.Emit("projector.window_opened", null, null, null, null, bookingId,
            ManagedPinRules.Attribute(pin, ProjectorLocalWindowRules.OpenedContext(window)));

        if (AutomationEnabled) FollowTick();
        ArmNextChange();
        RaiseStateChanged();
        return true;
    }

    /// <summary>
    /// Works only while a standing window with an action id exists. A portal window is closed
    /// locally by remembering its id, since only local windows are on disk.
    /// </summary>
    public bool CloseStandingWindow(PinPrincipal? pin)
    {
        if (StandingWindow is not { Standing: true, ActionId: { } actionId }) return false;

        App.Log(LogSource, "Projector window " + actionId + " ended at this bay"
            + (pin is not null ? " by PIN '" + pin.Name + "'" : "") + ": back to automatic.");
        if (_localWindow?.Id == actionId)
            SetLocalWindow(null);
        _endedWindowId = actionId;

        BayEventOutbox.Emit("projector.window_closed", null, null, null, null, null,
            ManagedPinRules.Attribute(pin, new Dictionary<string, object?> { ["action_id"] = actionId }));

        if (AutomationEnabled) FollowTick();
        RaiseStateChanged();
        return true;
    }

    /// <summary>
    /// Runs once. If the file exists, following starts even when it cannot be read, and the bay
    /// holds until a heartbeat brings an answer.
    /// </summary>
    private void LoadFollowing()
    {
        if (_followingLoaded) return;
        _followingLoaded = true;
        try
        {
            if (!File.Exists(FollowPath)) return;
            var saved = JsonSerializer.Deserialize<PersistedFollowing>(File.ReadAllText(FollowPath));
            _following = true;
            _returns = saved?.Returns;
            if (saved?.Answer is JsonElement answer)
            {
                _answer = ProjectorStandingAnswerRules.Parse(answer);
                _answerJson = answer.GetRawText();
            }
            App.Log(LogSource, "This bay follows the standing projector answer (remembered from before the restart)"
                + (_answer is not null
                    ? $"; the last answer is good until {_answer.GoodUntilUtc:u}."
                    : "; no answer was saved, holding until a heartbeat brings one."));
        }
        catch (Exception ex)
        {
            _following = true;
            App.Log(LogSource, "The saved projector answer could not be read (" + ex.Message + "); following, holding until a heartbeat brings one.");
        }
    }

    /// <summary>
    /// The stored JSON is parsed again and its root cloned, so the element outlives the document it
    /// came from.
    /// </summary>
    private void SaveFollowing()
    {
        try
        {
            Directory.CreateDirectory(AppConfigurationService.SettingsDir);
            JsonElement? answer = null;
            if (_answerJson != null)
            {
                using var document = JsonDocument.Parse(_answerJson);
                answer = document.RootElement.Clone();
            }
            File.WriteAllText(FollowPath, JsonSerializer.Serialize(new PersistedFollowing(answer, _returns)));
            _answerSavedUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            App.Log(LogSource, "The projector answer could not be saved: " + ex.Message);
        }
    }

    /// <summary>
    /// Null JSON changes nothing, and an unreadable answer keeps the last one. The first good
    /// answer switches the bay to following for good; nothing in this class sets it back. That
    /// switch drops all booking-mode targets and the stand-down.
    /// </summary>
    public void ApplyDesired(string? json)
    {
        LoadFollowing();
        if (json == null) return;

        ProjectorDesiredInfo? answer;
        try
        {
            using var document = JsonDocument.Parse(json);
            answer = ProjectorStandingAnswerRules.Parse(document.RootElement);
        }
        catch (JsonException)
        {
            answer = null;
        }
        if (answer is null)
        {
            App.Log(LogSource, "projector_desired arrived in a shape this build cannot read; the last answer carries on.");
            return;
        }

        bool firstAnswer = !_following;
        _following = true;
        _answer = answer;
        _answerJson = json;
        if (firstAnswer)
        {
            App.Log(LogSource, "projector_desired received: this bay follows the standing projector answer from now on. The booking automation's own decisions (lead, pack-up delay, stay-on gap, the Off at an unlock's end) no longer apply here.");
            ClearDesire("the standing answer takes over", "target_gone");
            CancelPendingOff("the standing answer takes over");
            SetLocalGrant(false, null);
            _lastAutoOnBookingId = null;
        }

        string key = AnswerKey(answer);
        bool changed = key != _answerSavedKey;
        // Saved on the first answer, on any change, and otherwise at least every 10 minutes.
        if (firstAnswer || changed || DateTime.UtcNow - _answerSavedUtc > TimeSpan.FromMinutes(10))
        {
            _answerSavedKey = key;
            SaveFollowing();
        }
        // FollowTick runs here only on a change; the change timer and the automation tick cover
        // the rest.
        if (changed && AutomationEnabled)
            FollowTick();
        ArmNextChange();
    }

    /// <summary>
    /// Ticks keep change times exact in the key, so any moved change counts as a new answer.
    /// </summary>
    private static string AnswerKey(ProjectorDesiredInfo answer)
        => $"{answer.Power}|{answer.Source}|{answer.BookingId}|{answer.ActionId}|{answer.HoldReason}|"
           + string.Join(";", answer.Changes.Select(c => $"{c.AtUtc.Ticks}:{c.Power}:{c.Source}:{c.BookingId}:{c.HoldReason}"));

    /// <summary>
    /// True only between start and end of the current booking.
    /// </summary>
    private bool BookingStartedNow()
    {
        var now = BookingService.ServerNowUtc();
        var current = _bookings.CurrentBooking;
        return current is not null && now >= current.StartAt && now < current.EndAt;
    }

    /// <summary>
    /// An ask tied to a booking lasts while that booking is current and not ended. An ask tied to
    /// an unlock lasts while UnlockStands.
    /// </summary>
    private void SettleAskedOnAtBay()
    {
        if (!_askedOnAtBay) return;

        bool stillAsked;
        if (_askedOnBookingId is int bookingId)
        {
            var current = _bookings.CurrentBooking;
            stillAsked = current is not null && current.Id == bookingId && BookingService.ServerNowUtc() < current.EndAt;
        }
        else
        {
            stillAsked = UnlockStands();
        }
        if (stillAsked) return;

        App.Log(LogSource, "The ask for the projector at the bay is over (its unlock or booking ended); the answer alone decides.");
        _askedOnAtBay = false;
        _askedOnBookingId = null;
    }

    /// <summary>
    /// Resolves the answer and settles the bay's ask. Then it takes a decision and tracks returns
    /// against the observed power. It emits give-up or contested events, and finally sets or clears
    /// the target and converges.
    /// </summary>
    private void FollowTick()
    {
        var now = BookingService.ServerNowUtc();
        var answer = EffectiveAnswer(now, true);
        SettleAskedOnAtBay();
        if (_askedOnAtBay && answer.Power == ProjectorAnswerPower.On)
        {
            App.Log(LogSource, "The answer says on: the ask at the bay is settled.");
            _askedOnAtBay = false;
            _askedOnBookingId = null;
        }

        var input = new ProjectorFollowInput(answer, StandDownService.Covers(StandDownKey.Projector), BookingStartedNow(), _askedOnAtBay);
        var decision = ProjectorStandingAnswerRules.Target(in input);
        string why = $"{decision.Target}: {decision.Why}";
        if (why != _followLoggedWhy)
        {
            _followLoggedWhy = why;
            App.Log(LogSource, "Standing answer: " + why + ".");
        }

        var before = _returns;
        var step = ProjectorStandingAnswerRules.Track(_returns, answer.Identity, decision.Target, _power, _health, _restartReturnCount);
        _restartReturnCount = false;
        _returns = step.State;
        // Saved only when count, give-up, contested or identity changed, not on every tick.
        if (!Equals(before, _returns)
            && (before?.Returns != _returns.Returns
                || before?.GaveUp != _returns.GaveUp
                || before?.ContestedRaised != _returns.ContestedRaised
                || before?.Identity != _returns.Identity))
            SaveFollowing();

        // True when On comes only from the bay's ask and not from the answer. The origin, booking
        // and action id then describe that ask.
        bool askedOn = decision.Target == ProjectorFollowTarget.On && answer.Power != ProjectorAnswerPower.On;
        var origin = answer.Asked && !askedOn
            ? ProjectorCommandOrigin.StandingManual
            : askedOn && !_askedOnBookingId.HasValue
                ? ProjectorCommandOrigin.StaffUnlock
                : ProjectorCommandOrigin.Automation;
        int? bookingId = askedOn ? _askedOnBookingId : answer.BookingId;
        string? actionId = askedOn ? null : answer.ActionId;

        switch (step.Event)
        {
            case ProjectorReturnEvent.GaveUpContradicted:
                App.Log(LogSource, "The projector has been turned off 3 times against an answer of on and brought back each time; found off again, it is left as it is. Nothing more is tried until the answer changes.");
                var failed = new Dictionary<string, object?> { ["gave_up"] = "contradicted", ["returns"] = _returns.Returns };
                if (_episodeDelayedRaised && _episodeId != null)
                    failed["episode_id"] = _episodeId;
                EmitFollowEvent("projector.auto_power_failed", origin, ProjectorPowerState.On, bookingId, actionId, failed);
                ResetEpisode();
                break;

            case ProjectorReturnEvent.Contested:
                App.Log(LogSource, $"The projector has been turned on {_returns.Returns} times against an answer of off; it is turned off again every time, and this is said once.");
                EmitFollowEvent("projector.power_contested", origin, ProjectorPowerState.Off, bookingId, actionId,
                    new Dictionary<string, object?> { ["returns"] = _returns.Returns });
                break;
        }

        // Not driving keeps converging on an unchanged target unless tracking gave up. Otherwise
        // the target is cleared, as stood down when the stand-down covers the projector.
        if (!step.Drive || decision.Target == ProjectorFollowTarget.None)
        {
            if (_desired == ProjectorDesire.None) return;
            var wanted = decision.Target == ProjectorFollowTarget.On ? ProjectorDesire.On : ProjectorDesire.Off;
            if (decision.Target != ProjectorFollowTarget.None && !_returns.GaveUp && _desired == wanted)
            {
                Converge(true);
                return;
            }
            ClearDesire(decision.Target == ProjectorFollowTarget.None ? decision.Why : "left as it is",
                StandDownService.Covers(StandDownKey.Projector) ? "stood_down" : "target_gone");
            return;
        }

        SetDesire(decision.Target == ProjectorFollowTarget.On ? ProjectorDesire.On : ProjectorDesire.Off,
            bookingId, decision.Why, origin, actionId);
        Converge(true);
    }

    /// <summary>
    /// Fills the common fields into the caller's dictionary before emitting.
    /// </summary>
    private void EmitFollowEvent(string name, ProjectorCommandOrigin origin, ProjectorPowerState expected, int? bookingId, string? actionId, Dictionary<string, object?> extra)
    {
        extra["desired"] = expected == ProjectorPowerState.On ? "on" : "off";
        extra["observed_power"] = ProjectorWire.PowerToken(_power);
        extra["health"] = ProjectorWire.HealthToken(_health);
        extra["protocol"] = _options?.Protocol;
        extra["host"] = _options?.Host;
        BayEventOutbox.Emit(name, null, ProjectorCommandReasons.For(origin, expected), null, null, bookingId,
            HeartbeatBlockRules.WithActionId(extra, actionId));
    }

    /// <summary>
    /// A null info clears the override.
    /// </summary>
    public void ApplyOverride(ProjectorOverrideInfo? info)
    {
        _overrideExpiresUtc = info?.ExpiresAtUtc;
    }

    /// <summary>
    /// No block and the key none without a driver. The key holds every reported value except
    /// reported_at, with info sorted by key.
    /// </summary>
    public (Dictionary<string, object?>? Block, string Key) BuildBlock()
    {
        if (_driver == null || _options == null) return (null, "none");

        string power = ProjectorWire.PowerToken(EffectivePower());
        string health = ProjectorWire.HealthToken(_health);
        string source = ConfigSource;
        var block = new Dictionary<string, object?>
        {
            ["reported_at"] = WireTime.Iso(DateTime.UtcNow),
            ["protocol"] = _options.Protocol,
            ["host"] = _options.Host,
            ["config_source"] = source,
            ["power"] = power,
            ["health"] = health,
            ["last_error"] = _lastError,
            ["change_event_id"] = _changeEventId,
        };
        if (_info.Count > 0)
            block["info"] = _info.ToDictionary(kv => kv.Key, kv => (object)kv.Value);

        string info = string.Join(";", _info.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value));
        return (block, $"{_options.Protocol}:{_options.Host}:{source}:{power}:{health}:{_lastError}:{_changeEventId}:{info}");
    }

    private void RaiseStateChanged() => StateChanged?.Invoke();

    /// <summary>
    /// Stops the three timers.
    /// </summary>
    public void Dispose()
    {
        _pollTimer.Stop();
        _automationTimer.Stop();
        _changeTimer.Stop();
    }

    // =====================================================================
    //  Persisted state
    // =====================================================================
    private sealed record PersistedEpisode(
        [property: JsonPropertyName("episode_id")] string? EpisodeId,
        [property: JsonPropertyName("desired")] string Desired,
        [property: JsonPropertyName("booking_id")] int? BookingId,
        [property: JsonPropertyName("reason")] string Reason,
        [property: JsonPropertyName("action_id")] string? ActionId,
        [property: JsonPropertyName("first_command_at")] string FirstCommandAt,
        [property: JsonPropertyName("idle")] bool Idle = false,
        [property: JsonPropertyName("contact_outage")] bool ContactOutage = false);

    /// <summary>
    /// Only the file's existence is read back.
    /// </summary>
    private sealed record PersistedUnlockSession(
        [property: JsonPropertyName("since")] string Since);

    /// <summary>
    /// A null booking id means the stand-down was taken on an idle bay.
    /// </summary>
    private sealed record PersistedStandDown(
        [property: JsonPropertyName("booking_id")] int? BookingId,
        [property: JsonPropertyName("since")] string Since);

    /// <summary>
    /// Written only when both values are present.
    /// </summary>
    private sealed record PersistedPendingOff(
        [property: JsonPropertyName("booking_id")] int BookingId,
        [property: JsonPropertyName("off_at")] string OffAt);

    /// <summary>
    /// The answer is kept as raw JSON and parsed again on load.
    /// </summary>
    private sealed record PersistedFollowing(
        [property: JsonPropertyName("answer")] JsonElement? Answer,
        [property: JsonPropertyName("returns")] ProjectorReturnState? Returns);
}
