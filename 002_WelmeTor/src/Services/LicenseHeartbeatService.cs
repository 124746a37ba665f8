using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Periodic heartbeat that confirms license status with the site server.
/// Runs on a 1-minute DispatcherTimer, detects license revocation or subscription changes.
/// On transient failures, retries at 15-second intervals up to 20 attempts (~5 minutes)
/// before deactivating. Settings sync is hash-driven — server includes full settings only on push.
/// </summary>
public sealed class LicenseHeartbeatService
{
    private readonly DispatcherTimer _timer;
    private int _failCount;
    private bool _tickInFlight;

    private const int MaxFailures = 20;

    /// <summary>Settings payload received during heartbeat (when server detects changes).</summary>
    public event Action<HeartbeatSettingsPayload?>? SettingsReceived;

    /// <summary>Fires after each successful heartbeat.</summary>
    public event Action? HeartbeatSuccess;

    /// <summary>Fires with the server's update requirement after each successful heartbeat.</summary>
    public event Action<bool>? UpdateStatusReceived;

    /// <summary>Fires with any pending update command from the server.</summary>
    public event Action<PendingUpdateCommand?>? UpdateCommandReceived;

    /// <summary>Fires with the app-update automation policy. Null when heartbeat auto_update is absent.</summary>
    public event Action<AutoUpdatePolicy?>? AutoUpdateReceived;

    /// <summary>Fires with any pending vendor-runtime update from the server.</summary>
    public event Action<PendingVendorUpdate?>? VendorUpdateCommandReceived;

    /// <summary>Fires with the vendor-runtime automation policy. Null when heartbeat auto_update_vendors is absent.</summary>
    public event Action<VendorAutoUpdatePolicy?>? VendorAutoUpdateReceived;

    /// <summary>Fires when the heartbeat carries the sponsored-holes version.</summary>
    public event Action<int>? SponsoredHolesVersionReceived;

    /// <summary>Fires when the heartbeat carries the handicap-stroke settings version.</summary>
    public event Action<int>? HandicapStrokesVersionReceived;

    /// <summary>Fires with the bay's booking version, current booking and upcoming bookings.</summary>
    public event Action<long?, BookingInfo?, IReadOnlyList<BookingSummary>?>? BookingsReceived;

    /// <summary>Fires with the parsed plan block after every successful heartbeat; null means the
    /// heartbeat carried no plan block.</summary>
    public event Action<HeartbeatPlan?>? PlanReceived;

    /// <summary>Fires with the remote diagnostics requests carried by the heartbeat.</summary>
    public event Action<RemoteDiagnosticsPayload?>? RemoteDiagnosticsReceived;

    /// <summary>Fires with the build-worker advertisement.</summary>
    public event Action<BuildWorkerAdvertisement?>? BuildWorkerReceived;

    /// <summary>Fires with the booking-sync advertisement.</summary>
    public event Action<BookingSyncAdvertisement?>? BookingSyncReceived;

    /// <summary>Fires with any pending booking-sync relay.</summary>
    public event Action<PendingBookingSyncRelay?>? BookingSyncRelayReceived;

    /// <summary>Fires with the remote unlock, remote lock and pending lock command.</summary>
    public event Action<RemoteUnlockInfo?, RemoteLockInfo?, PendingLockCommand?>? RemoteLockStateReceived;

    /// <summary>Fires with the projector override.</summary>
    public event Action<ProjectorOverrideInfo?>? ProjectorOverrideReceived;

    /// <summary>Fires with the desired projector state as JSON.</summary>
    public event Action<string?>? ProjectorDesiredReceived;

    /// <summary>Fires with the desired app state as JSON.</summary>
    public event Action<string?>? AppDesiredReceived;

    /// <summary>Fires with the app mode as JSON.</summary>
    public event Action<string?>? AppModeReceived;

    /// <summary>Fires with the desktop window settings as JSON.</summary>
    public event Action<string?>? DesktopWindowReceived;

    /// <summary>
    /// The wall-clock instant the last successful heartbeat was sent, or null before the first success.
    /// </summary>
    public DateTime? LastHeartbeatSentUtc { get; private set; }

    /// <summary>
    /// Ended-booking info from the last successful heartbeat.
    /// </summary>
    public EndedBookingInfo? EndedBooking { get; private set; }

    /// <summary>
    /// Held booking from the last successful heartbeat.
    /// </summary>
    public HeldBookingInfo? HeldBooking { get; private set; }

    /// <summary>
    /// Delivered let-in from the last successful heartbeat.
    /// </summary>
    public DeliveredLetIn? LetIn { get; private set; }

    /// <summary>
    /// Withdrawn let-ins from the last successful heartbeat.
    /// </summary>
    public IReadOnlySet<string>? WithdrawnLetIns { get; private set; }

    /// <summary>
    /// Upcoming booking from the last successful heartbeat.
    /// </summary>
    public AheadBookingInfo? AheadBooking { get; private set; }

    public LicenseHeartbeatService()
    {
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(1)
        };
        _timer.Tick += OnTick;
    }

    /// <summary>Start the heartbeat timer. Idempotent -- safe to call multiple times.</summary>
    public void Start()
    {
        if (((App)Application.Current).SubscriptionService?.IsSubscriptionEnrolled == true)
        {
            _timer.Start();
        }
    }

    /// <summary>Stop the heartbeat timer (e.g. during shutdown).</summary>
    public void Stop()
    {
        _timer.Stop();
    }

    /// <summary>
    /// Run a heartbeat immediately, starting the timer if it is not running. No-op when the bay
    /// is not enrolled.
    /// </summary>
    public Task TriggerImmediate()
    {
        if (((App)Application.Current).SubscriptionService?.IsSubscriptionEnrolled != true)
            return Task.CompletedTask;
        if (!_timer.IsEnabled) _timer.Start();
        return TickAsync();
    }

    /// <summary>
    /// Capture is enabled only when the subscription service exists and reports the bay as licensed.
    /// </summary>
    public static bool IsCaptureEnabled()
    {
        return ((App)Application.Current).SubscriptionService?.IsLicensed == true;
    }

    private async void OnTick(object? sender, EventArgs e)
    {
        await TickAsync();
    }

    private async Task TickAsync()
    {
        var service = ((App)Application.Current).SubscriptionService;
        if (service == null || !service.IsSubscriptionEnrolled) return;

        // Single-flight across the timer and immediate triggers: a tick already in flight
        // is skipped rather than queued.
        if (_tickInFlight) return;
        _tickInFlight = true;
        try
        {
            await RunTickAsync(service);
        }
        finally
        {
            _tickInFlight = false;
        }
    }

    private async Task RunTickAsync(SubscriptionService service)
    {
        // Taken before the request so a slow response does not move the send time.
        var sentUtc = DateTime.UtcNow;
        var result = await service.HeartbeatAsync();

        if (result.Success)
        {
            LastHeartbeatSentUtc = sentUtc;
            _failCount = 0;
            // Restore normal interval on success
            _timer.Interval = TimeSpan.FromMinutes(1);
            service.LastSuccessfulHeartbeatUtc = DateTime.UtcNow;
            HeartbeatSuccess?.Invoke();
            // A successful heartbeat proves the server is reachable.
            PlanGateService.NotifyServerReachable();

            App.Log("Heartbeat", $"ok licensed={result.Licensed} " +
                $"hash={Truncate(result.SettingsHash)} " +
                $"inlineSettings={result.InlineSettings != null}");

            if (result.Licensed != service.IsLicensed)
            {
                App.Log("Heartbeat", $"License state changed to {(result.Licensed ? "licensed" : "unlicensed")}");
                service.SetLicensed(result.Licensed);

                if (result.Licensed)
                {
                    PlanGateService.NotifyLicenseRestored();
                }
            }

            // Apply the server's plan before notifying listeners.
            PlanGateService.ApplyHeartbeatPlan(result.Plan?.Status, result.Plan?.ExpiresAtUtc);
            PlanReceived?.Invoke(result.Plan);

            if (result.Pins != null)
            {
                ManagedPinSet.Instance.ApplyHeartbeatAsync(result.Pins);
                ManagedPinCache.Staff.ApplyHeartbeatAsync(null);
                ManagedPinCache.Admin.ApplyHeartbeatAsync(null);
            }
            else
            {
                ManagedPinSet.Instance.ApplyHeartbeatAsync(null);
                ManagedPinCache.Staff.ApplyHeartbeatAsync(result.StaffPin);
                ManagedPinCache.Admin.ApplyHeartbeatAsync(result.AdminPin);
            }

            PinService.SetManualPin(result.ManualPin);
            BayEventOutbox.ApplyAdvertisement(result.BayEvents?.Enabled ?? true);
            BayEventOutbox.DrainAsync();
            service.LatestAppVersion = result.LatestAppVersion;

            if (result.InlineSettings != null)
            {
                SettingsReceived?.Invoke(result.InlineSettings);
            }
            else if (result.SettingsHash != null)
            {
                service.LastSettingsHash = result.SettingsHash;
            }

            if (result.SponsoredHolesVersion is { } version)
            {
                SponsoredHolesVersionReceived?.Invoke(version);
            }
            if (result.HandicapStrokesVersion is { } strokesVersion)
            {
                HandicapStrokesVersionReceived?.Invoke(strokesVersion);
            }

            EndedBooking = result.EndedBooking;
            HeldBooking = result.HeldBooking;
            WithdrawnLetIns = result.WithdrawnLetIns;
            AheadBooking = result.AheadBooking;
            BookingsReceived?.Invoke(result.Bookings?.Version, result.Bookings?.Current, result.Bookings?.Upcoming);
            RemoteDiagnosticsReceived?.Invoke(new RemoteDiagnosticsPayload(
                result.SupportCapture, result.VerboseLogging, result.ProcessCommand,
                result.EncoderBenchmarkRequest, result.NetworkScan, result.StreamProbe,
                result.ProjectorLocalConfig, result.DiskCleanup, result.GsproLicense,
                result.ProcessCommands));
            StandDownService.ApplyDelivered(result.StandDown);
            LetIn = result.LetIn;
            RemoteLockStateReceived?.Invoke(result.RemoteUnlock, result.RemoteLock, result.LockCommand);
            ProjectorOverrideReceived?.Invoke(result.ProjectorOverride);
            ProjectorDesiredReceived?.Invoke(result.ProjectorDesiredJson);
            AppModeReceived?.Invoke(result.AppModeJson);
            AppDesiredReceived?.Invoke(result.AppDesiredJson);
            DesktopWindowReceived?.Invoke(result.DesktopWindowJson);
            BuildWorkerReceived?.Invoke(result.BuildWorker);
            BookingSyncReceived?.Invoke(result.BookingSync);
            BookingSyncRelayReceived?.Invoke(result.BookingSyncRelay);
            AutoUpdateReceived?.Invoke(result.AutoUpdate);
            UpdateCommandReceived?.Invoke(result.UpdateCommand);
            UpdateStatusReceived?.Invoke(result.RequiresUpdate);
            VendorAutoUpdateReceived?.Invoke(result.VendorAutoUpdate);
            VendorUpdateCommandReceived?.Invoke(result.VendorUpdate);
        }
        else if (result.Error == "token_expired" || result.Error == "computer_not_found")
        {
            // License genuinely invalidated by server -- deactivate immediately
            service.SetLicensed(false);
            App.Log("Heartbeat", $"License deactivated - {result.Error}");
            _failCount = 0;
        }
        else
        {
            // Transient failure -- retry quickly before giving up
            _failCount++;
            App.Log("Heartbeat", $"Transient failure (attempt {_failCount}/{MaxFailures}): {result.Error}");

            if (_failCount >= MaxFailures)
            {
                service.SetLicensed(false);
                App.Log("Heartbeat", $"Max failures reached - license deactivated");
                _failCount = 0;
                _timer.Interval = TimeSpan.FromMinutes(1);
            }
            else
            {
                // Speed up retries: 15s instead of 1 min
                _timer.Interval = TimeSpan.FromSeconds(15);
            }
        }
    }

    /// <summary>Truncate a hash to 8 chars for log readability.</summary>
    private static string Truncate(string? hash)
    {
        if (string.IsNullOrEmpty(hash)) return "null";
        return hash.Length <= 8 ? hash : hash[..8];
    }
}
