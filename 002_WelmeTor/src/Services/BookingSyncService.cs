using System.Net;
using System.Text.Json;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// The bay's booking-sync agent. The heartbeat advertises whether this computer syncs bookings
/// and when (<see cref="OnAdvertisement"/>); on each slot it claims the sync lease and fetches the
/// listed projects' days through the signed-in vendor page (<see cref="VendorBrowserSession"/>),
/// uploading each answer as it came. Relays the server parks (<see cref="OnRelayRequest"/>) run
/// the same way and are answered through <see cref="BookingSyncRelayRequestService"/>.
/// A 401/403 from the vendor latches <see cref="NeedsReconnect"/> until someone signs in again.
/// </summary>
public sealed class BookingSyncService
{
    private const string LogSource = "BookingSync";

    /// <summary>The vendor API method one project's day of bookings is fetched with.</summary>
    public const string FetchMethod = "booking/list";

    private readonly SubscriptionService _subscription;
    private readonly BookingSyncTelemetry _telemetry;
    private readonly BookingSyncRelayRequestService _relays;
    private readonly VendorBrowserSession _session = new();
    private readonly SemaphoreSlim _work = new(1, 1);
    private readonly object _gate = new();
    private BookingSyncAdvertisement? _advertisement;
    private System.Threading.Timer? _timer;
    private string? _scheduleKey;
    private bool _needsReconnect;
    private int _inFlight;

    public BookingSyncService(SubscriptionService subscription, BookingSyncTelemetry telemetry)
    {
        _subscription = subscription;
        _telemetry = telemetry;
        _relays = new BookingSyncRelayRequestService(subscription);
    }

    /// <summary>Raised when anything the Bookings tab shows may have changed.</summary>
    public event Action? StateChanged;

    /// <summary>Whether the portal made this computer the booking-sync agent.</summary>
    public bool IsAgent => _advertisement?.Enabled == true;

    /// <summary>Whether the portal asks this computer to fetch bookings; null when it has not said.</summary>
    public bool? IsFetching => _advertisement?.Fetching;

    public bool HasStoredCredential => _telemetry.CurrentTokenStatus() != "missing";

    /// <summary>The vendor refused the session, or the stored sign-in is no longer valid.</summary>
    public bool NeedsReconnect => _needsReconnect || _telemetry.CurrentTokenStatus() == "invalid";

    /// <summary>A fetch or relay is running; an update waits for it.</summary>
    public bool IsDraining => Volatile.Read(ref _inFlight) > 0;

    public void OnAdvertisement(BookingSyncAdvertisement? advertisement)
    {
        lock (_gate)
        {
            _advertisement = advertisement;
            _telemetry.IsAgent = advertisement?.Enabled == true;
            if (advertisement is not { Enabled: true })
            {
                _timer?.Dispose();
                _timer = null;
                return;
            }
            if (advertisement.Fetching != false && (advertisement.PollNow || advertisement.WorkAvailable))
                _ = Task.Run(PollAsync);
            // Every heartbeat repeats the advertisement: the pending slot stands unless the schedule changed.
            var key = string.Join(",", BookingSyncSchedule.Normalize(advertisement.ScheduleMinutes)) + "|" + advertisement.PollIntervalSeconds;
            if (_timer is not null && key == _scheduleKey) return;
            _timer?.Dispose();
            _scheduleKey = key;
            ScheduleNext(advertisement, DateTime.UtcNow);
        }
    }

    /// <summary>The next slot: the advertised minutes past the hour with this computer's jitter, else the poll interval.</summary>
    private void ScheduleNext(BookingSyncAdvertisement ad, DateTime nowUtc)
    {
        var jitter = BookingSyncSchedule.JitterSecondsFor(SubscriptionService.GetHardwareId());
        var next = BookingSyncSchedule.NextPollUtc(ad.ScheduleMinutes, jitter, nowUtc)
            ?? nowUtc.AddSeconds(Math.Max(30, ad.PollIntervalSeconds));
        System.Threading.Timer? self = null;
        _timer = self = new System.Threading.Timer(_ =>
        {
            lock (_gate)
            {
                if (!ReferenceEquals(_timer, self) || _advertisement is not { Enabled: true } current) return;
                if (current.Fetching != false) _ = Task.Run(PollAsync);
                _timer?.Dispose();
                ScheduleNext(current, DateTime.UtcNow);
            }
        }, null, next - nowUtc, Timeout.InfiniteTimeSpan);
    }

    /// <summary>One claim: fetch every listed project day through the vendor page and upload it.</summary>
    private async Task PollAsync()
    {
        if (!HasStoredCredential || NeedsReconnect) return;
        if (!await _work.WaitAsync(0)) return;
        Interlocked.Increment(ref _inFlight);
        try
        {
            var result = await _subscription.ClaimBookingSyncAsync();
            if (!result.Success)
            {
                App.Log(LogSource, "claim failed: " + result.Error);
                return;
            }
            if (result.Claim is not { } claim) return;
            foreach (var item in claim.Fetch)
            {
                var (status, body, isJson) = await _session.PostAsync(FetchMethod, new Dictionary<string, object>
                {
                    ["project_id"] = item.VendorProjectId,
                    ["date"] = item.LocalDate,
                }, CancellationToken.None);
                var step = BookingSyncRelayRules.AfterReply((int)status, isJson, stopOnError: true);
                if (step.LatchReconnect) LatchReconnect();
                if (step.Action == BookingSyncRelayRules.Action.Fail || (int)status is < 200 or >= 300)
                {
                    App.Log(LogSource, $"fetch {item.VendorProjectId} {item.LocalDate}: HTTP {(int)status}");
                    break;
                }
                await _subscription.UploadBookingSyncPayloadAsync(claim.AccountId, item.VendorProjectId, item.LocalDate,
                    1, true, body, BookingSyncRelayRules.ContentHash(body));
            }
        }
        catch (Exception ex)
        {
            App.LogError(LogSource, "poll failed: " + ex.Message);
        }
        finally
        {
            Interlocked.Decrement(ref _inFlight);
            _work.Release();
        }
    }

    /// <summary>A relay the server parked for this bay: acknowledge it, run its calls in order, answer each.</summary>
    public void OnRelayRequest(PendingBookingSyncRelay? relay)
    {
        if (relay is null) return;
        _ = Task.Run(() => RunRelayAsync(relay));
    }

    private async Task RunRelayAsync(PendingBookingSyncRelay relay)
    {
        await _work.WaitAsync();
        Interlocked.Increment(ref _inFlight);
        string? stoppedAt = null;
        try
        {
            if (!await _relays.AckAsync(relay.RequestId)) return;
            foreach (var call in relay.Calls)
            {
                var body = JsonSerializer.Deserialize<Dictionary<string, object>>(
                    string.IsNullOrWhiteSpace(call.BodyJson) ? "{}" : call.BodyJson) ?? new();
                var (status, reply, isJson) = await _session.PostAsync(call.Method, body, CancellationToken.None);
                var step = BookingSyncRelayRules.AfterReply((int)status, isJson, relay.StopOnError);
                if (step.LatchReconnect) LatchReconnect();
                if (step.Action == BookingSyncRelayRules.Action.Fail)
                {
                    await _relays.FailAsync(relay.RequestId, step.FailKind ?? "failed", reply, call.Key);
                    return;
                }
                await _relays.PostResultAsync(relay.RequestId, call.Key, call.Method, (int)status,
                    BookingSyncRelayRules.ContentHash(reply), reply);
                if (step.Stop)
                {
                    stoppedAt = call.Key;
                    break;
                }
            }
            await _relays.CompleteAsync(relay.RequestId, stoppedAt);
        }
        catch (Exception ex)
        {
            App.LogError(LogSource, $"relay {relay.RequestId} failed: {ex.Message}");
            try { await _relays.FailAsync(relay.RequestId, "error", ex.Message, stoppedAt); }
            catch (Exception failEx) { App.Log(LogSource, "relay fail report failed: " + failEx.Message); }
        }
        finally
        {
            Interlocked.Decrement(ref _inFlight);
            _work.Release();
        }
    }

    private void LatchReconnect()
    {
        if (_needsReconnect) return;
        _needsReconnect = true;
        App.Log(LogSource, "vendor refused the session — sign-in needed");
        StateChanged?.Invoke();
    }

    /// <summary>Stops the hidden browser so the sign-in dialog can use its profile.</summary>
    public Task SuspendBrowserAsync() => _session.ShutdownAsync();

    /// <summary>Someone signed in: the latch clears and the next slot fetches.</summary>
    public void OnTokenCaptured()
    {
        _needsReconnect = false;
        StateChanged?.Invoke();
        if (_advertisement is { Enabled: true, Fetching: not false }) _ = Task.Run(PollAsync);
    }

    public void SignOut()
    {
        CredentialVaultService.DeleteBookingSyncToken();
        _ = _session.ClearCookiesAsync();
        _needsReconnect = false;
        App.LogAlways(LogSource, "signed out of the booking system");
        StateChanged?.Invoke();
    }
}
