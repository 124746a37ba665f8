using System.Text.Json;
using GspTools.Core;
using GspTools.Core.Configuration;
using GspTools.Core.Models;
using GspTools.Core.Serialization;
using GspTools.Core.Services;
using GspTools.Host;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Reconciles GSPro's saved player roster (Settings.vgs) and DataPanels layout (dpsV2x3.gss)
/// against the venue's desired state from GET /api/simulator/settings/gspro. When GSPro is
/// running and the launch mode allows it, GSPro is closed, the settings are written and
/// GSPro is relaunched.
/// </summary>
public sealed class GspPlayerSyncService : IAsyncDisposable
{
    private const string LogArea = "GspPlayerSync";
    private const int MaxRosterRecords = 1000;

    private readonly IPlayerSession _session;
    private readonly IGsProProcessMonitor _monitor;
    private readonly IGsProProcessController _controller;

    private readonly HoldNotice _standDownNotice = new();

    public BookingInfo? ActiveBooking { get; set; }
    public GspBookingSyncPolicy? ActivePolicy { get; set; }

    /// <summary>Booking that is about to start; applied on idle reconciles.</summary>
    public BookingInfo? PendingBooking { get; set; }

    /// <summary>
    /// Runs after GSPro was closed for an apply, before the settings are re-read.
    /// </summary>
    public Func<CancellationToken, Task>? AfterGsproClosedForBounce { get; set; }

    /// <summary>
    /// Runs right before GSPro relaunches after an apply. Use this for shell-launched
    /// helpers that should come back with GSPro but that GSPro does not own, for example local
    /// GSPro Connect.
    /// </summary>
    public Func<CancellationToken, Task>? BeforeGsproRelaunch { get; set; }

    /// <summary>Desired GSPro launch mode. See GsproLaunchApplier.</summary>
    public GsproLaunchApplier? LaunchApplier { get; set; }

    /// <summary>
    /// Raised the moment the shell itself has launched GSPro.
    /// </summary>
    public Action? GsproStarted { get; set; }

    /// <summary>
    /// The session-constant round settings, asserted alongside the launch value.
    /// </summary>
    public GsproRoundDefaultsApplier? RoundDefaultsApplier { get; set; }

    /// <summary>Per-bay GSPro license inventory. Null off a bay.</summary>
    public GsproLicenseService? License { get; set; }

    /// <summary>GSPro↔GSPro Connect auto-pairing intent.</summary>
    public GspConnectService? Connect { get; set; }

    /// <summary>Bring GSPro (GSP Golf window) to the front.</summary>
    public GsproForegroundService? Foreground { get; set; }

    /// <summary>
    /// Relaunch tracking for GSPro, reported in the state block.
    /// </summary>
    public BayAppKeepRunningService? KeepRunning { get; set; }

    // ---- settings desired-state ----

    private GsproOptions? _desiredGspro;
    private BookingOptions _bookingOptions = new();
    private string? _stagedSettingsHash;
    private string? _appliedSettingsHash;

    private string _applyStatus = "applied";
    private DateTime? _lastApplyAtUtc;
    private string? _lastApplyError;

    private int _fileChangeScheduled;
    private int _panelsChangeScheduled;
    private readonly IFileSubscription? _panelsSubscription;
    private readonly SettingsOverlayService _overlay = new();
    private readonly DataPanelsSerializer _panelsSerializer = new();
    private readonly SemaphoreSlim _applyLock = new(1, 1);

    // Booking whose launch the shell ran last; a booking activation only keeps its
    // launch mode when GSPro was launched for that same booking.
    private int? _launchedForBookingId;
    private bool _rosterDirty = true;

    // ActiveFolder waiting to be written after a vendor install.
    private string? _pendingActiveFolder;

    // ---- vendor ride ----
    //
    // Server /apply arrives while the shell drives GSPro. The shell stops GSPro and holds
    // off launching until the vendor's apply program has finished.
    public bool HeldForVendorApply { get; private set; }

    /// <summary>Desired GSPro update line ("Stable" or "PublicBeta").</summary>
    public Func<string>? TrackSettingProvider { get; set; }

    private readonly GspTools.Core.Services.GspLauncherSettingsService _launcherSettings = new();

    /// <summary>
    /// Update-line block for the state report: the installed line, the desired line's
    /// status and the launcher's active folder.
    /// </summary>
    private (Dictionary<string, object?> block, string key) BuildTrackBlock()
    {
        var current = GsProUpdateTrack.TrackOf(SimulatorVersionFile.ReadForHeartbeat(GsProPaths.GetAppVersionFilePath()))
                          switch
                          {
                              GsProTrack.PublicBeta => "PublicBeta",
                              GsProTrack.Unstable => "Unstable",
                              _ => "Stable",
                          };

        var activeFolder = SimulatorStatusReads.Read("gspro.launcher_active_folder",
            () => { try { return _launcherSettings.Read()?.ActiveFolder; } catch { return null; } });
        activeFolder = string.IsNullOrEmpty(activeFolder) ? null : activeFolder;

        var desired = TrackSettingProvider?.Invoke()?.Trim();
        string status;
        string? reason = null;
        if (desired is not ("Stable" or "PublicBeta"))
            status = "not_configured";
        else if (desired == current)
            status = "applied";
        else
        {
            status = "pending";
            reason = HeldForVendorApply
                ? $"installing the {desired} line"
                : $"waiting for an idle bay with GSPro closed to install the {desired} line";
        }

        var block = new Dictionary<string, object?>
        {
            ["status"] = status,
            ["reason"] = reason,
            ["current"] = current,
            ["active_folder"] = activeFolder,
        };
        return (block, $"{status}|{reason}|{current}|{activeFolder}");
    }

    public GspPlayerSyncService(
        IPlayerSession session,
        IGsProProcessMonitor monitor,
        IGsProProcessController controller,
        ISharedFileMonitor? fileMonitor = null)
    {
        _session = session;
        _monitor = monitor;
        _controller = controller;

        _session.SettingsChanged += OnSettingsChanged;
        _panelsSubscription = fileMonitor?.Subscribe(GsProPaths.GetDataPanelsPath(), OnPanelsFileChanged);
        _monitor.Stopped += OnGsproStopped;
        // A stand-down whose scope covers the GSPro database releases the pooled connections.
        StandDownService.Changed += OnStandDownChanged;
    }

    private void OnStandDownChanged(StandDownTransition change)
    {
        if (!SimulatorStandDownRules.ReleasesGsproDatabase(change.After?.Scope))
        {
            return;
        }

        _ = Task.Run(ReleaseGsproDatabaseAsync);
    }

    /// <summary>
    /// Closes THIS shell's pooled GSPro.db connections, under _applyLock.
    /// Files on disk are untouched.
    /// </summary>
    private async Task ReleaseGsproDatabaseAsync()
    {
        try
        {
            await _applyLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The stand-down may have ended while we waited.
                if (!SimulatorStandDown.Held)
                {
                    return;
                }

                GspTools.Core.Services.SqliteRoundDataSource.ReleasePooledConnections();
                App.Log(LogArea, "GSPro start and stop stood down: pooled GSPro.db connections released");
            }
            finally
            {
                _applyLock.Release();
            }
        }
        catch (Exception ex)
        {
            App.Log(LogArea, "Could not release the GSPro.db connection pool for the stand-down: " + ex.Message);
        }
    }

    /// <summary>
    /// True when the stand-down is held; logs the start and end of a hold once each.
    /// Every caller returns without doing what it would have done.
    /// </summary>
    private bool WritesStoodDown(ApplyTrigger trigger)
    {
        var held = SimulatorStandDown.Held;
        switch (_standDownNotice.Observe(held, ""))
        {
            case HoldEdge.Began:
                App.LogAlways(LogArea,
                    "GSPro start and stop is stood down: desired state not applied (" + trigger + "). "
                    + "Nothing is written to GSPro's settings, data panels, round defaults, launch values "
                    + "or roster, and none of them is read to decide a write, until the stand-down ends.");
                break;
            case HoldEdge.Ended:
                App.LogAlways(LogArea, "GSPro start and stop is no longer stood down: applying desired state again (" + trigger + ").");
                break;
            default:
                if (held)
                {
                    App.Log(LogArea, trigger + ": skipped, GSPro start and stop is stood down");
                }
                break;
        }

        return held;
    }

    /// <summary>
    /// Desired state staged from the server's GET /api/simulator/settings/gspro.
    /// </summary>
    public void UpdateDesiredSettings(GsproOptions gspro, BookingOptions bookingOptions, string settingsHash)
    {
        _desiredGspro = gspro;
        _bookingOptions = bookingOptions;
        _stagedSettingsHash = settingsHash;

        // Mirror launch-policy movement into the applier immediately.
        if (LaunchApplier is { } applier)
        {
            applier.SetDesired(gspro.Launch, gspro.SettingsSyncEnabled != false);
        }

        // The session-constant round settings follow the same sync switch as launch mode.
        if (RoundDefaultsApplier is { } roundDefaults)
        {
            roundDefaults.SetDesired(gspro.RoundDefaults, gspro.SettingsSyncEnabled != false);
        }

        Connect?.SetDesired(gspro.Connect);

        Foreground?.SetDesired(gspro.BringToFront);

        // No desired state: nothing to write, but the launch and round-default appliers
        // are still told to settle on their own pass.
        if (!gspro.HasAnyDesiredState)
        {
            _appliedSettingsHash = settingsHash;
            SetStatus("applied", null);

            var launch = LaunchApplier;
            var rounds = RoundDefaultsApplier;
            if (launch is not null || rounds is not null)
            {
                _ = Task.Run(() =>
                {
                    launch?.MarkDeferred();
                    rounds?.MarkDeferred();
                });
            }

            return;
        }

        // A booking owns the roster right now → don't touch Settings.vgs. The desired
        // state is already staged and applies at the next booking transition.
        if (ActiveBooking is not null)
        {
            App.Log(LogArea, "Booking active — staging desired state; applies at next booking transition");
            return;
        }

        _ = Task.Run(async () =>
        {
            try { await ApplyCoreAsync(ActiveBooking, ActivePolicy, clearRoster: false, ApplyTrigger.SettingsDelivery); }
            catch (Exception ex) { App.Log(LogArea, "Desired-state apply failed: " + ex.Message); }
        });
    }

    /// <summary>
    /// Applies a booking's roster together with the desired state. Honors the policy's
    /// player/settings sync toggles.
    /// </summary>
    public async Task<GspSyncResult> SyncPlayersToBookingAsync(
        BookingInfo booking, GspBookingSyncPolicy policy, CancellationToken ct = default)
    {
        if (!policy.AppliesAnyChange)
        {
            // No booking policy toggles, but the desired state is still asserted.
            if (_desiredGspro?.HasAnyDesiredState != true)
                return new GspSyncResult(SyncResultKind.Skipped, 0, 0, "Sync disabled by policy");
        }

        return await ApplyCoreAsync(booking, policy, clearRoster: policy.ClearRosterOnStart, ApplyTrigger.BookingActivated, ct);
    }

    /// <summary>
    /// Booking-end reconcile for the next booking.
    /// </summary>
    public Task<GspSyncResult> ApplyBookingTransitionAsync(
        BookingInfo? nextBooking, CancellationToken ct = default)
    {
        return ApplyTransitionInternal(nextBooking, ApplyTrigger.BookingTransition, ct);
    }

    /// <summary>
    /// Pre-stage for a PENDING booking.
    /// </summary>
    public Task<GspSyncResult> PreStagePendingBookingAsync(
        BookingInfo booking, CancellationToken ct = default)
    {
        return ApplyTransitionInternal(booking, ApplyTrigger.BookingPending, ct);
    }

    /// <summary>
    /// Shared transition body: reconciles the GSPro settings under the bay's booking policy.
    /// </summary>
    private Task<GspSyncResult> ApplyTransitionInternal(
        BookingInfo? booking, ApplyTrigger trigger, CancellationToken ct)
    {
        var policy = GspBookingSyncPolicy.FromOptions(_bookingOptions.Gspro);

        return ApplyCoreAsync(booking, policy, clearRoster: policy.ClearRosterOnStart, trigger, ct);
    }

    public bool GsproRunning => _monitor.IsRunning;

    /// <summary>
    /// Game + Connect process counts.
    /// </summary>
    public (int Gspro, int Connect) ProcessCounts()
    {
        var counts = _controller.CountProcesses();
        return (counts.Gspro, counts.Connect);
    }

    /// <summary>
    /// Applies the staged state for the booking, then launches GSPro in the given mode.
    /// </summary>
    public async Task<string> StartForUseAsync(GsproLaunchMode mode, BookingInfo? booking, CancellationToken ct = default)
    {
        // A held vendor apply owns the processes until the install lands.
        if (HeldForVendorApply)
        {
            return "held_for_update";
        }

        if (_monitor.IsRunning)
        {
            return "already_running";
        }

        var effectiveBooking = booking ?? ActiveBooking ?? PendingBooking;

        // Staged desired state first, so the roster lands in Settings.vgs before GSPro opens.
        await ApplyTransitionInternal(effectiveBooking, ApplyTrigger.BookingPending, ct);

        await _applyLock.WaitAsync(ct);
        try
        {
            if (_monitor.IsRunning)
            {
                return "already_running";
            }

            var gsproMode = mode == GsproLaunchMode.Direct ? LaunchMode.Direct : LaunchMode.Launcher;
            var launched = _controller.Launch(gsproMode);
            if (launched)
            {
                _launchedForBookingId = effectiveBooking?.Id;
                GsproStarted?.Invoke();
            }

            App.Log(LogArea, $"Launch for use mode={gsproMode} booking={effectiveBooking?.Id.ToString() ?? "none"} started={launched}");

            return launched ? "started" : ((_controller.CountProcesses().Gspro > 0) ? "already_running" : "launch_failed");
        }
        finally
        {
            _applyLock.Release();
        }
    }

    /// <summary>
    /// Vendor ride: close GSPro and hold off launching, so the vendor's apply program finds
    /// the bay quiet.
    /// </summary>
    public async Task StopForVendorApplyAsync()
    {
        HeldForVendorApply = true;
        await _applyLock.WaitAsync();
        try
        {
            WelmeTorStops.Record("gspro");
            if (await _controller.CloseAsync())
            {
                var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
                while (_monitor.IsRunning && DateTime.UtcNow < deadline)
                {
                    await Task.Delay(250);
                }

                App.Log(LogArea, "vendor install: GSPro closed (" + (_monitor.IsRunning ? "still running" : "down") + ")");
            }
        }
        finally
        {
            _applyLock.Release();
        }
    }

    /// <summary>
    /// The vendor's apply program has finished — clear the hold and write the
    /// launcher's ActiveFolder when a folder is given. No relaunch.
    /// </summary>
    public bool AfterVendorApply(string? folder)
    {
        HeldForVendorApply = false;
        if (string.IsNullOrWhiteSpace(folder))
        {
            return true;
        }

        _pendingActiveFolder = folder;
        return RetryPendingActiveFolder();
    }

    /// <summary>
    /// Retry an ActiveFolder write that lost to a running GSPro.
    /// </summary>
    public bool RetryPendingActiveFolder()
    {
        var folder = _pendingActiveFolder;
        if (folder is null)
        {
            return true;
        }

        try
        {
            _launcherSettings.SetActiveFolder(folder);
            App.LogAlways(LogArea, "ActiveFolder = " + folder + " (vendor install)");
            _pendingActiveFolder = null;
            return true;
        }
        catch (GsProRunningException)
        {
            // GSPro is running; the folder stays pending for a later retry.
            return false;
        }
        catch (InvalidOperationException ex)
        {
            App.Log(LogArea, "ActiveFolder not written: " + ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            App.LogError(LogArea, "ActiveFolder write failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Closes GSPro on an idle bay and waits up to 15 s for it to exit.
    /// </summary>
    public async Task<string> CloseForIdleAsync()
    {
        await _applyLock.WaitAsync();
        try
        {
            WelmeTorStops.Record("gspro");
            if (!await _controller.CloseAsync())
            {
                return "not_running";
            }

            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
            while (_monitor.IsRunning && DateTime.UtcNow < deadline)
            {
                await Task.Delay(250);
            }

            return _monitor.IsRunning ? "close_failed" : "closed";
        }
        finally
        {
            _applyLock.Release();
        }
    }

    private async Task<GspSyncResult> ApplyCoreAsync(
        BookingInfo? booking, GspBookingSyncPolicy? policy, bool clearRoster, ApplyTrigger trigger, CancellationToken ct = default)
    {
        await _applyLock.WaitAsync(ct);
        Func<Task>? relaunchClosedGspro = null;
        try
        {
            // Stand-down: nothing this method touches — Settings.vgs, DataPanels,
            // round defaults, launch values, roster — while the hold stands.
            // Desired state stays staged and lands on the next non-held run.
            if (WritesStoodDown(trigger))
            {
                return new GspSyncResult(SyncResultKind.Skipped, 0, 0, "GSPro start and stop is stood down");
            }

            var launchMode = policy?.LaunchMode ?? GspBookingSyncPolicy.FromOptions(_bookingOptions.Gspro).LaunchMode;
            var effectiveBooking = booking ?? ActiveBooking ?? PendingBooking;

            // A booking transition may always bounce GSPro; a booking activation only when
            // GSPro was launched for that same booking.
            var bounceReasonAllowed = trigger == ApplyTrigger.BookingTransition
                || (trigger == ApplyTrigger.BookingActivated
                    && effectiveBooking is not null
                    && _launchedForBookingId == effectiveBooking.Id);
            if (!bounceReasonAllowed)
            {
                launchMode = GsproLaunchMode.None;
            }

            // Launch values are only written while GSPro is down.
            if (_monitor.IsRunning)
            {
                LaunchApplier?.MarkDeferred();
                RoundDefaultsApplier?.MarkDeferred();
            }
            else
            {
                LaunchApplier?.Apply(force: false);
                RoundDefaultsApplier?.Apply();
            }

            _session.Load();
            if (_session.Settings is null)
            {
                SetStatus("error", "Settings.vgs not loaded");
                return new GspSyncResult(SyncResultKind.Failed, 0, 0, "Settings.vgs not loaded");
            }

            var (changed, added, removed) = ApplyDesiredToSession(effectiveBooking, policy, clearRoster);
            var (panels, panelsChanged) = ComputeDesiredPanels();
            if (!changed && !panelsChanged)
            {
                _appliedSettingsHash = _stagedSettingsHash;
                SetStatus("applied", null);
                return new GspSyncResult(SyncResultKind.Skipped, 0, 0, "No changes needed");
            }

            App.Log(LogArea, $"{trigger}: applying desired state (bounceAllowed={bounceReasonAllowed})");

            var willRelaunch = false;
            if (_monitor.IsRunning)
            {
                // No bounce allowed: the panels still save so the next GSPro start
                // picks them up; the roster waits.
                if (launchMode == GsproLaunchMode.None)
                {
                    if (panelsChanged && panels is not null)
                    {
                        _panelsSerializer.Save(panels, GsProPaths.GetDataPanelsPath());
                        App.Log(LogArea, "Applied DataPanels layout to dpsV2x3.gss while GSPro runs (effective next launch)");
                    }

                    if (!changed)
                    {
                        _appliedSettingsHash = _stagedSettingsHash;
                        SetStatus("applied", null);
                        return new GspSyncResult(SyncResultKind.Applied, 0, 0, "DataPanels written (GSPro running)");
                    }

                    SetStatus("deferred_gspro_running", null);
                    return new GspSyncResult(SyncResultKind.Deferred, 0, 0, "GSPro running (deferred)");
                }

                // Close + relaunch around the apply (GSPro reads Settings.vgs only at
                // startup).
                App.Log(LogArea, "Closing GSPro to apply desired state");
                WelmeTorStops.Record("gspro");
                await _controller.CloseAsync(null, ct);

                var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
                while (_monitor.IsRunning && DateTime.UtcNow < deadline)
                {
                    await Task.Delay(250, ct);
                }

                if (AfterGsproClosedForBounce is { } bounce)
                {
                    try
                    {
                        await bounce(ct);
                    }
                    catch (Exception ex)
                    {
                        App.LogError(LogArea, "Bounce participant failed after GSPro close: " + ex.Message);
                    }
                }

                willRelaunch = true;

                // A failure after the close still relaunches the GSPro it closed, the same way.
                relaunchClosedGspro = async () =>
                {
                    if (BeforeGsproRelaunch is { } participant)
                    {
                        try
                        {
                            await participant(ct);
                        }
                        catch (Exception ex)
                        {
                            App.LogError(LogArea, "Bounce participant failed before GSPro relaunch: " + ex.Message);
                        }
                    }

                    if (_controller.Launch(launchMode == GsproLaunchMode.Direct ? LaunchMode.Direct : LaunchMode.Launcher))
                    {
                        _launchedForBookingId = effectiveBooking?.Id;
                        GsproStarted?.Invoke();
                    }
                };

                // Re-read after close: GSPro may flush players on exit.
                LaunchApplier?.Apply(force: false);
                RoundDefaultsApplier?.Apply();
                _session.Load();
                if (_session.Settings is null)
                {
                    SetStatus("error", "Settings.vgs not loaded after GSPro close");
                    await relaunchClosedGspro();
                    return new GspSyncResult(SyncResultKind.Failed, 0, 0, "Settings.vgs not loaded");
                }

                var merge = ApplyDesiredToSession(effectiveBooking, policy, clearRoster);
                changed = merge.Changed;
                added = merge.Added;
                removed = merge.Removed;
                (panels, panelsChanged) = ComputeDesiredPanels();
            }

            if (changed)
            {
                await _session.SaveAsync(null, true, false, ct);
                App.Log(LogArea, $"Applied desired state to Settings.vgs: +{added} / -{removed}");
            }

            if (panelsChanged && panels is not null)
            {
                _panelsSerializer.Save(panels, GsProPaths.GetDataPanelsPath());
                App.Log(LogArea, "Applied DataPanels layout to dpsV2x3.gss");
            }

            _appliedSettingsHash = _stagedSettingsHash;

            if (willRelaunch)
            {
                var mode = launchMode == GsproLaunchMode.Direct ? LaunchMode.Direct : LaunchMode.Launcher;
                // Bounce participants (local GSPro Connect) go up before GSPro relaunches.
                if (BeforeGsproRelaunch is { } beforeRelaunch)
                {
                    try
                    {
                        await beforeRelaunch(ct);
                    }
                    catch (Exception ex)
                    {
                        App.LogError(LogArea, "Bounce participant failed before GSPro relaunch: " + ex.Message);
                    }
                }

                var started = _controller.Launch(mode);
                if (started)
                {
                    _launchedForBookingId = effectiveBooking?.Id;
                }

                if (started)
                {
                    GsproStarted?.Invoke();
                }

                App.Log(LogArea, $"Relaunch mode={mode} started={started}");
                SetStatus(started ? "applied" : "pending_restart", null);
            }
            else
            {
                SetStatus("applied", null);
            }

            if (!changed && !panelsChanged)
            {
                return new GspSyncResult(SyncResultKind.Skipped, 0, 0, "No changes needed");
            }

            return new GspSyncResult(SyncResultKind.Applied, added, removed, null);
        }
        catch (GsProRunningException)
        {
            // Race: GSPro launched between IsRunning check and Save.
            SetStatus("deferred_gspro_running", null);
            return new GspSyncResult(SyncResultKind.Deferred, 0, 0, "GSPro running (race)");
        }
        catch (Exception ex)
        {
            App.Log(LogArea, "Apply failed: " + ex.Message);
            SetStatus("error", ex.Message);
            if (relaunchClosedGspro is not null)
            {
                await relaunchClosedGspro();
            }

            return new GspSyncResult(SyncResultKind.Failed, 0, 0, ex.Message);
        }
        finally
        {
            _rosterDirty = true;
            _applyLock.Release();
        }
    }

    // ---- desired-state apply ----

    private (bool Changed, int Added, int Removed) ApplyDesiredToSession(
        BookingInfo? booking, GspBookingSyncPolicy? policy, bool clearRoster)
    {
        var game = _session.Settings!;
        var changed = false;
        var added = 0;
        var removed = 0;

        var syncEnabled = _desiredGspro?.SettingsSyncEnabled != false;
        var playerSyncEnabled = _bookingOptions.PlayerSyncEnabled != false;
        var rosterSyncEnabled = _desiredGspro?.RosterSyncEnabled != false;
        var removeUnmanaged = (_desiredGspro?.RemoveUnmanagedPlayers ?? false) && rosterSyncEnabled;

        // 1) Loose GameData/GraphicsData settings.
        if (syncEnabled)
        {
            var gameData = _desiredGspro?.GameData;
            if (gameData is { Count: > 0 })
            {
                var result = _overlay.ApplyGameData(game, ToOverlayDictionary(gameData));
                changed |= result.AnyApplied;
                foreach (var skip in result.Skipped)
                {
                    App.Log(LogArea, "GameData." + skip.Field + " skipped: " + skip.Message);
                }
            }
        }

        if (syncEnabled)
        {
            var graphicsData = _desiredGspro?.GraphicsData;
            if (graphicsData is { Count: > 0 })
            {
                var result = _overlay.ApplyGraphicsData(game, ToOverlayDictionary(graphicsData));
                changed |= result.AnyApplied;
                foreach (var skip in result.Skipped)
                {
                    App.Log(LogArea, "GraphicsData." + skip.Field + " skipped: " + skip.Message);
                }
            }
        }

        // 2) Remove rows that aren't in the target set (unmanaged-player removal, or a
        //    booking's roster clear when player and roster sync are on).
        var clearForBooking = clearRoster && booking is not null && playerSyncEnabled && rosterSyncEnabled;
        if (removeUnmanaged || clearForBooking)
        {
            var target = BuildTargetIdentity(booking);
            foreach (var player in _session.GetActivePlayers().Where(player => !string.IsNullOrWhiteSpace(player.Name)).ToList())
            {
                if (target.UidSet.Contains(player.uid) || target.NameSet.Contains(PlayerEncodings.NormalizeName(player.Name)))
                {
                    continue;
                }

                _session.PlayerService.RemovePlayer(game, player.Name);
                removed++;
                changed = true;
            }
        }

        // 3) The facility roster: upsert each desired row into GSPro's saved roster.
        if (rosterSyncEnabled)
        {
            var facility = _desiredGspro?.Players;
            if (facility is { Count: > 0 })
            {
                foreach (var entry in facility)
                {
                    if (string.IsNullOrWhiteSpace(entry.Name))
                    {
                        continue;
                    }

                    var result = _session.PlayerService.UpsertPlayer(game, new PlayerUpsert(
                        entry.Name,
                        PlayerEncodings.ParseSgtUid(entry.SgtId),
                        entry.Handicap,
                        entry.Tee,
                        entry.Handedness));
                    if (result.Outcome == UpsertOutcome.Added)
                    {
                        added++;
                    }

                    changed |= result.Outcome != UpsertOutcome.Unchanged;
                    foreach (var message in result.Messages)
                    {
                        App.Log(LogArea, "Facility roster '" + entry.Name + "': " + message);
                    }
                }
            }
        }

        // 4) Booking player roster: per-booking roster upsert (when a booking is active).
        if (playerSyncEnabled && booking is not null && policy?.SyncPlayers == true)
        {
            foreach (var p in booking.Players)
            {
                if (string.IsNullOrWhiteSpace(p.Name))
                    continue;
                var u = _session.PlayerService.UpsertPlayer(game, new PlayerUpsert(
                    p.Name,
                    PlayerEncodings.ParseSgtUid(p.SgtId),
                    p.Handicap,
                    p.Tee,
                    p.Handedness));
                if (u.Outcome == UpsertOutcome.Added)
                    added++;
                changed |= u.Outcome != UpsertOutcome.Unchanged;
                foreach (var message in u.Messages)
                    App.Log(LogArea, "Booking roster '" + p.Name + "': " + message);
            }
        }

        return (changed, added, removed);
    }

    private (HashSet<long> UidSet, HashSet<string> NameSet) BuildTargetIdentity(BookingInfo? booking)
    {
        var uids = new HashSet<long>();
        var names = new HashSet<string>();

        foreach (var row in _desiredGspro?.Players ?? [])
        {
            if (PlayerEncodings.ParseSgtUid(row.SgtId) is { } uid)
                uids.Add(uid);
            if (!string.IsNullOrWhiteSpace(row.Name))
                names.Add(PlayerEncodings.NormalizeName(row.Name));
        }

        if (booking is not null)
        {
            foreach (var p in booking.Players)
            {
                if (PlayerEncodings.ParseSgtUid(p.SgtId) is { } uid)
                    uids.Add(uid);
                if (!string.IsNullOrWhiteSpace(p.Name))
                    names.Add(PlayerEncodings.NormalizeName(p.Name));
            }
        }

        return (uids, names);
    }

    private (DataPanelsSetting? Panels, bool Changed) ComputeDesiredPanels()
    {
        if (_desiredGspro?.SettingsSyncEnabled == false)
        {
            return (null, false);
        }

        var panels = _desiredGspro?.DataPanels;
        if (panels?.Gameplay is null && panels?.Practice is null)
        {
            return (null, false);
        }

        // Start from what's on disk so untouched modes are preserved exactly.
        var panelsPath = GsProPaths.GetDataPanelsPath();
        DataPanelsSetting dps;
        try
        {
            dps = File.Exists(panelsPath)
                ? _panelsSerializer.Load(panelsPath)
                : new DataPanelsSetting();
        }
        catch (Exception ex)
        {
            App.Log(LogArea, "dpsV2x3.gss unreadable (" + ex.Message + ") — starting from defaults");
            dps = new DataPanelsSetting();
        }

        var changed = false;
        if (panels!.Gameplay is { } gameplay)
        {
            if (!gameplay.HasValidShape)
            {
                App.Log(LogArea, "DataPanels.Gameplay has invalid array shape — mode skipped");
            }
            else
            {
                changed |= ApplyPanelMode(gameplay, dps.datasource, dps.metric, dps.enabled, null);
            }
        }

        if (panels.Practice is { } practice)
        {
            if (!practice.HasValidShape)
            {
                App.Log(LogArea, "DataPanels.Practice has invalid array shape — mode skipped");
            }
            else
            {
                changed |= ApplyPanelMode(practice, dps.pdatasource, dps.pmetric, dps.penabled, false);
            }
        }

        return changed ? (dps, true) : (null, false);
    }

    private static bool ApplyPanelMode(
        GsproPanelLayout layout, int[] sources, bool[] metric, bool[] enabled, bool? penabledPad)
    {
        var anyChange = false;
        for (var i = 0; i < 12; i++)
        {
            if (sources[i] != layout.Sources[i])
            {
                sources[i] = layout.Sources[i];
                anyChange = true;
            }

            if (metric[i] != layout.Metric[i])
            {
                metric[i] = layout.Metric[i];
                anyChange = true;
            }
        }

        for (var i = 0; i < 11; i++)
        {
            if (enabled[i] != layout.Enabled[i])
            {
                enabled[i] = layout.Enabled[i];
                anyChange = true;
            }
        }

        // penabled's 12th entry has no slot in the server array; mode policy fills it.
        if (penabledPad is { } pad && enabled.Length == 12 && enabled[11] != pad)
        {
            enabled[11] = pad;
            anyChange = true;
        }

        return anyChange;
    }

    private static Dictionary<string, object> ToOverlayDictionary(Dictionary<string, JsonElement> source)
    {
        var result = new Dictionary<string, object>(source.Count);
        foreach (var (key, value) in source)
        {
            result[key] = value;
        }
        return result;
    }

    private void OnGsproStopped(object? sender, EventArgs e)
    {
        KickIdleReconcile(ApplyTrigger.GsproStopped);
    }

    /// <summary>
    /// Idle reconcile kick shared by the process-stopped and file-changed paths.
    /// Nothing applies against an active booking, or with neither desired state
    /// nor a pending booking staged.
    /// </summary>
    private void KickIdleReconcile(ApplyTrigger trigger)
    {
        if (ActiveBooking is not null)
        {
            return;
        }

        if (_desiredGspro?.HasAnyDesiredState != true && PendingBooking is null)
        {
            return;
        }

        var policy = GspBookingSyncPolicy.FromOptions(_bookingOptions.Gspro);
        _ = Task.Run(async () =>
        {
            try { await ApplyCoreAsync(PendingBooking, policy, clearRoster: false, trigger); }
            catch (Exception ex) { App.Log(LogArea, $"{trigger} reconcile failed: {ex.Message}"); }
        });
    }

    /// <summary>
    /// DataPanels changed by an external writer (GSPro's own save). A 750 ms debounce lets
    /// a multi-write burst settle; the reconcile then pulls the file back to the
    /// desired layout. Skipped during an active booking.
    /// </summary>
    private void OnPanelsFileChanged()
    {
        if (ActiveBooking is not null)
        {
            return;
        }

        // Nothing is reconciled under a stand-down.
        if (SimulatorStandDown.Held)
        {
            return;
        }

        if (Interlocked.Exchange(ref _panelsChangeScheduled, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            await Task.Delay(750);
            Interlocked.Exchange(ref _panelsChangeScheduled, 0);
            KickIdleReconcile(ApplyTrigger.FileChanged);
        });
    }

    /// <summary>
    /// Settings.vgs changed while GSPro is not running (manual edits, another producer).
    /// A 750 ms debounce lets a multi-write burst settle before the reconcile re-applies
    /// the desired state.
    /// </summary>
    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        _rosterDirty = true;

        if (_monitor.IsRunning || ActiveBooking is not null || SimulatorStandDown.Held)
        {
            return;
        }

        // One reconcile per burst: further events are ignored while one is scheduled.
        if (Interlocked.Exchange(ref _fileChangeScheduled, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            await Task.Delay(750);
            Interlocked.Exchange(ref _fileChangeScheduled, 0);

            // Re-check IsRunning before the reconcile.
            if (_monitor.IsRunning)
            {
                return;
            }

            KickIdleReconcile(ApplyTrigger.FileChanged);
        });
    }

    private void SetStatus(string status, string? error)
    {
        _applyStatus = status;
        _lastApplyError = error;
        _lastApplyAtUtc = DateTime.UtcNow;
    }

    public (bool GsproRunning, string applyStatus, string? lastApplyError, DateTime? lastApplyAtUtc) GetStatusSummary()
        => (_monitor.IsRunning, _applyStatus, _lastApplyError, _lastApplyAtUtc);

    /// <summary>
    /// The heartbeat's <c>gspro</c> block and its fingerprint. The fingerprint holds every
    /// reported value, so the block is only sent when something changed.
    /// </summary>
    public (Dictionary<string, object?> Block, string Key) BuildGsproStateBlock()
    {
        var rosterSnapshot = BuildRosterSnapshot();

        var connectRunning = _controller.IsConnectRunning();

        var block = new Dictionary<string, object?>
        {
            ["reported_at"] = WireTime.Iso(DateTime.UtcNow),
            ["gspro_running"] = _monitor.IsRunning,
            ["gspconnect_running"] = connectRunning,
            ["apply_status"] = _applyStatus,
            ["applied_settings_hash"] = _appliedSettingsHash,
            ["last_apply_at"] = WireTime.Iso(_lastApplyAtUtc),
            ["last_apply_error"] = _lastApplyError,
            ["roster"] = rosterSnapshot,
        };

        // The GPU GSPro's own log says it rendered on.
        var renderer = SimulatorStatusReads.Read("gspro.renderer_gpu",
            () => GsproPlayerLogRules.TryReadRenderer(
                GsProPaths.GetSceneLogPath()));
        block["renderer_gpu"] = renderer;

        // Launch value and round defaults: refresh when owed, unless status reads are held.
        if (LaunchApplier is { } applier)
        {
            if (applier.RefreshOwed)
            {
                if (!SimulatorStatusReads.Held)
                {
                    applier.Refresh();
                }
                else if (applier.ReportWithheld)
                {
                    SimulatorStatusReads.NoteMissing();
                }
            }
        }

        if (RoundDefaultsApplier is { } roundDefaults)
        {
            if (roundDefaults.RefreshOwed)
            {
                if (!SimulatorStatusReads.Held)
                {
                    roundDefaults.Refresh();
                }
                else if (roundDefaults.ReportWithheld)
                {
                    SimulatorStatusReads.NoteMissing();
                }
            }
        }

        if (LaunchApplier?.Report is { } launchBlock)
        {
            block["launch"] = launchBlock;
        }

        if (RoundDefaultsApplier?.Report is { } roundDefaultsBlock)
        {
            block["round_defaults"] = roundDefaultsBlock;
        }

        // License inventory.
        (Dictionary<string, object?> Block, string Sig)? licenseSnapshot = null;
        if (License is { } licenseService)
        {
            licenseSnapshot = SimulatorStatusReads.Read<(Dictionary<string, object?> Block, string Sig)?>("gspro.license",
                () =>
                {
                    var snapshot = licenseService.Snapshot();
                    return (snapshot.Item1, snapshot.Item2);
                });
        }

        var licenseBlock = licenseSnapshot?.Block;
        if (licenseBlock is not null)
        {
            block["license"] = licenseBlock;
        }

        // GSPro update track.
        string? trackKey = null;
        if (Directory.Exists(@"C:\GSProV1"))
        {
            var (block2, key) = BuildTrackBlock();
            block["track"] = block2;
            trackKey = key;
        }

        // GSPro Connect auto-pairing.
        string? connectKey = null;
        if (Connect is not null && Directory.Exists(@"C:\GSProV1"))
        {
            block["connect"] = Connect.Report;
            connectKey = Connect.ReportKey;
        }

        // Bring-to-front.
        string? foregroundKey = null;
        if (Foreground is not null && Directory.Exists(@"C:\GSProV1"))
        {
            var (foregroundBlock, key) = Foreground.Report;
            block["foreground"] = foregroundBlock;
            foregroundKey = key;
        }

        // GSPro relaunch tracking.
        string? relaunchKey = null;
        if (KeepRunning is not null && Directory.Exists(@"C:\GSProV1"))
        {
            var (reportBlock, key) = KeepRunning.ReportGspro();
            block["relaunch"] = reportBlock;
            relaunchKey = key;
        }

        var rosterKey = string.Join(";", rosterSnapshot.Select(
            r => $"{r.GetValueOrDefault("name")},{r.GetValueOrDefault("uid")},{r.GetValueOrDefault("hcp")},"
                 + $"{r.GetValueOrDefault("tee_index")},{r.GetValueOrDefault("hand")},{r.GetValueOrDefault("source")}"));

        var fingerprint = $"{_monitor.IsRunning}|{connectRunning}|{_applyStatus}|{_appliedSettingsHash}|{_lastApplyError}|{rosterKey}|"
                  + $"{LaunchApplier?.ReportKey}|{RoundDefaultsApplier?.ReportKey}|{licenseSnapshot?.Sig}|"
                  + $"{trackKey}|{connectKey}|{foregroundKey}|{relaunchKey}|{renderer}";
        return (block, fingerprint);
    }

    /// <summary>
    /// The roster GSPro has saved, with decoded handicaps and handedness, each row
    /// classified as facility, booking or local.
    /// </summary>
    private List<Dictionary<string, object?>> BuildRosterSnapshot()
    {
        var held = _applyLock.Wait(TimeSpan.FromSeconds(2));
        try
        {
            try
            {
                // Held status reads: serve the roster as last loaded, never a fresh load.
                if (SimulatorStatusReads.Held)
                {
                    if (_session.Settings is null)
                    {
                        SimulatorStatusReads.NoteMissing();
                        return [];
                    }
                }
                else if (_session.Settings is null || (_rosterDirty && held))
                {
                    _session.Load();
                    if (held)
                    {
                        _rosterDirty = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Diagnostics must never take down the heartbeat.
                App.Log(LogArea, "Roster snapshot load failed: " + ex.Message);
                return [];
            }

            if (_session.Settings is null)
            {
                return [];
            }

            // Source classification: the facility roster vs this booking's roster.
            var facilityNames = new HashSet<string>();
            var facilityUids = new HashSet<long>();
            foreach (var row in _desiredGspro?.Players ?? [])
            {
                if (!string.IsNullOrWhiteSpace(row.Name))
                {
                    facilityNames.Add(PlayerEncodings.NormalizeName(row.Name));
                }

                if (PlayerEncodings.ParseSgtUid(row.SgtId) is { } uid)
                {
                    facilityUids.Add(uid);
                }
            }

            var bookingNames = new HashSet<string>();
            var bookingUids = new HashSet<long>();
            foreach (var p in ActiveBooking?.Players ?? [])
            {
                if (!string.IsNullOrWhiteSpace(p.Name))
                {
                    bookingNames.Add(PlayerEncodings.NormalizeName(p.Name));
                }

                if (PlayerEncodings.ParseSgtUid(p.SgtId) is { } uid)
                {
                    bookingUids.Add(uid);
                }
            }

            var rows = _session.GetActivePlayers().Select(player =>
            {
                var name = PlayerEncodings.NormalizeName(player.Name ?? "");

                // Facility first, then booking, then local.
                var source = facilityUids.Contains(player.uid) || facilityNames.Contains(name) ? "facility"
                    : bookingUids.Contains(player.uid) || bookingNames.Contains(name) ? "booking"
                    : "local";

                return new Dictionary<string, object?>
                {
                    ["name"] = player.Name,
                    ["uid"] = PlayerEncodings.IsValidSgtUid(player.uid) ? player.uid.ToString() : null,
                    ["hcp"] = PlayerEncodings.DecodeHandicap(player.hcp),
                    ["tee_index"] = player.prefTee,
                    ["hand"] = PlayerEncodings.HandToHandedness(player.hand),
                    ["source"] = source,
                };
            }).ToList();

            // Server cap: keep facility rows first, then booking rows, then locals.
            if (rows.Count > MaxRosterRecords)
            {
                var sorted = rows.OrderBy(r => (r["source"] as string) switch { "facility" => 0, "booking" => 1, _ => 2 }).ToList();
                var truncated = sorted.Take(MaxRosterRecords).ToList();
                App.Log(LogArea, $"Roster snapshot truncated {rows.Count} -> {MaxRosterRecords} (locals dropped; server cap)");
                return truncated;
            }

            return rows;
        }
        finally
        {
            if (held)
            {
                _applyLock.Release();
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        StandDownService.Changed -= OnStandDownChanged;
        _session.SettingsChanged -= OnSettingsChanged;
        _monitor.Stopped -= OnGsproStopped;
        _panelsSubscription?.Dispose();
        return ValueTask.CompletedTask;
    }
}
