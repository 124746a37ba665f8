using System.Threading;
using System.Windows.Threading;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Signs guests in to a round: QR code + shared registry + roster push.
/// Owned by the UI layer — the session knows nothing about which window
/// hosts it.
///
/// A QR is only minted once at least one named roster slot has no linked
/// guest. A fabricated roster with no names needs no check-in at all. The
/// code is polled for completions and replaced by a fresh one when it
/// expires while anyone is still unlinked. Check-in goes inactive once
/// everyone is known.
/// </summary>
public sealed class RoundCheckInSession : IDisposable
{
    public enum QrState
    {
        /// <summary>Nothing to check in — roster fully checked in, or no roster.</summary>
        Inactive,
        /// <summary>Code request in flight (no image to show yet).</summary>
        Generating,
        /// <summary>Code request failed — retrying in the background.</summary>
        Retrying,
        /// <summary>Code live; <see cref="Url"/> and <see cref="ExpiresAt"/> are valid.</summary>
        Ready
    }

    private readonly RoundGuestRegistry _registry;
    private readonly SubscriptionService _subscription;
    private readonly Dispatcher _dispatcher;

    /// <summary>
    /// Auto-assign rounds: a completion is accepted for whichever slot it
    /// names, and guests can claim a slot themselves. Other rounds keep strict
    /// per-slot matching against the roster.
    /// </summary>
    private readonly bool _autoAssign;

    /// <summary>Slot that auto-assign codes start picking from.</summary>
    private readonly int _slotBase;

    /// <summary>Live round id at call time (null = no live round). Drives round-scoped check-in.</summary>
    private readonly Func<int?>? _roundIdProvider;

    private IReadOnlyList<RoundPlayerSlot> _roster;
    private string? _qrCode;

    /// <summary>Bumped on every (re)generation and on shutdown so stale async work skips its tail.</summary>
    private int _qrEpoch;
    private bool _qrStarting;
    private int _appliedCompletionId;
    private int? _stampedRoundId;
    private CancellationTokenSource? _pollCts;
    private bool _disposed;

    public QrState State { get; private set; } = QrState.Inactive;
    public string? Url { get; private set; }
    public DateTime? ExpiresAt { get; private set; }

    public event EventHandler? StateChanged;

    public RoundCheckInSession(RoundGuestRegistry registry, SubscriptionService subscription,
        IReadOnlyList<RoundPlayerSlot> playerSlots, bool autoAssign = false, int slotBase = 0,
        Func<int?>? roundIdProvider = null)
    {
        _registry = registry;
        _subscription = subscription;
        _dispatcher = Dispatcher.CurrentDispatcher;
        _autoAssign = autoAssign;
        _slotBase = slotBase;
        _roundIdProvider = roundIdProvider;
        _roster = FilterRoster(playerSlots);
        _registry.MappingsChanged += OnRegistryChanged;
        Reevaluate();
    }

    /// <summary>
    /// Called when the player roster changes mid-round.
    /// An empty filtered roster stops check-in entirely — guests already linked
    /// keep their round.
    /// </summary>
    public void UpdateRoster(IReadOnlyList<RoundPlayerSlot> playerSlots)
    {
        if (_disposed) return;
        _roster = FilterRoster(playerSlots);
        Reevaluate();
    }

    /// <summary>
    /// Claims a slot on the live code for the guest (auto-assign rounds only)
    /// and links the guest to the slot the server picked. An expired code is
    /// dropped and a fresh one started; the caller is told to try again.
    /// </summary>
    public async Task<(bool Success, string? Error)> ClaimSlotAsync(GuestInfo guest)
    {
        if (_disposed) return (false, "Check-in closed.");
        if (!_autoAssign) return (false, "Not an auto-assign round.");
        var code = _qrCode;
        if (code == null) return (false, "Check-in code is refreshing — try again in a moment.");

        var result = await _subscription.ClaimGuestQrSlotAsync(code, guest.Id);
        if (_disposed) return (false, "Check-in closed.");

        if (!result.Success || result.Slot == null)
        {
            // The code expired — start a fresh one and tell the user to retry.
            if (result.Expired && _qrCode == code)
            {
                _qrCode = null;
                if (HasUnlinked()) _ = StartQrCodeFlowAsync();
                return (false, "Check-in code refreshed — tap Check In again.");
            }
            return (false, result.Error ?? "Check-in failed.");
        }

        _registry.SetGuest(result.Slot.Value, guest);
        return (true, null);
    }

    /// <summary>
    /// Links a slot to a guest checked in from the roster and records the
    /// check-in against the live code. Auto-assign rounds, or a check-in
    /// without a live code, are linked locally only (still logged).
    /// </summary>
    public void RecordRosterCheckIn(int slot, GuestInfo guest)
    {
        if (_disposed) return;
        var code = _autoAssign ? null : _qrCode;
        _registry.SetGuest(slot, guest);
        if (code == null)
        {
            App.Log("Guest",
                $"Manual check-in slot {slot} -> guest #{guest.Id}: linked locally, " +
                $"not recorded (no live check-in code)");
            return;
        }
        _ = ReportRosterCheckInAsync(code, slot, guest);
    }

    private async Task ReportRosterCheckInAsync(string code, int slot, GuestInfo guest)
    {
        try
        {
            var result = await _subscription.ClaimGuestQrSlotAsync(code, guest.Id, slot);
            if (!result.Success && result.Conflict && !_disposed && _qrCode == code)
            {
                // Rejected: push the current slot list and try once more.
                await PushSlotsUpdateAsync();
                result = await _subscription.ClaimGuestQrSlotAsync(code, guest.Id, slot);
            }
            App.Log("Guest", result.Success
                ? $"Manual check-in recorded: slot {slot} -> guest #{guest.Id}"
                : $"Manual check-in slot {slot} -> guest #{guest.Id}: linked locally, " +
                  $"not recorded ({result.Error})");
        }
        catch (Exception ex)
        {
            App.Log("Guest",
                $"Manual check-in slot {slot} -> guest #{guest.Id}: linked locally, " +
                $"not recorded ({ex.Message})");
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _registry.MappingsChanged -= OnRegistryChanged;
        StopQrPolling();
        _qrEpoch++;
        _qrCode = null;
    }

    /// <summary>
    /// Blank names are not real players: synthetic callers (e.g. an icon
    /// launcher) fabricate a Player1/Player2 roster with no names, and those
    /// slots were showing up as blank rows.
    /// </summary>
    private static IReadOnlyList<RoundPlayerSlot> FilterRoster(IReadOnlyList<RoundPlayerSlot> slots)
        => slots.Where(s => !string.IsNullOrWhiteSpace(s.Name)).ToList();

    private bool IsLinked(int slot) => _registry.TryGetGuest(slot, out _);

    private bool HasUnlinked() => _roster.Any(r => !IsLinked(r.Slot));

    private List<QrPlayerSlot> BuildQrSlots()
        => _roster.Select(r => new QrPlayerSlot(r.Slot, r.Name, IsLinked(r.Slot))).ToList();

    private void OnRegistryChanged(object? sender, EventArgs e)
    {
        // Registry callbacks can fire off the UI thread; the UI owns the session.
        _dispatcher.BeginInvoke(() => { if (!_disposed) Reevaluate(); });
    }

    private void Reevaluate()
    {
        if (_roster.Count == 0 || !HasUnlinked())
        {
            // Fully known (or nothing to check): stop polling and drop the code.
            StopQrPolling();
            _qrCode = null;
            _qrEpoch++;
            _qrStarting = false;
            SetState(QrState.Inactive, null, null);
            return;
        }
        if (_qrCode == null && !_qrStarting)
            _ = StartQrCodeFlowAsync();
        else if (_qrCode != null)
            _ = PushSlotsUpdateAsync();
    }

    private async Task StartQrCodeFlowAsync()
    {
        _qrStarting = true;
        var epoch = ++_qrEpoch;
        StopQrPolling();
        _qrCode = null;
        _appliedCompletionId = 0;
        SetState(QrState.Generating, null, null);
        try
        {
            var roundId = _roundIdProvider?.Invoke();
            var result = await _subscription.GenerateGuestQrCodeAsync(
                BuildQrSlots(), _autoAssign, _slotBase, roundId);
            if (epoch != _qrEpoch)
                return; // Shutdown or superseded while the request was in flight.

            if (!result.Success)
            {
                // Don't leave the state in Generating forever: retry later in
                // the background.
                SetState(QrState.Retrying, null, null);
                _ = RetryGenerateLaterAsync(_qrEpoch);
                return;
            }
            _qrCode = result.Code;
            _stampedRoundId = roundId;
            SetState(QrState.Ready, result.Url, result.ExpiresAt);

            var cts = new CancellationTokenSource();
            _pollCts = cts;
            _ = PollLoopAsync(result.Code!, cts.Token);
        }
        finally
        {
            if (epoch == _qrEpoch)
                _qrStarting = false;
        }
    }

    /// <summary>
    /// 20s after a failed code request, try again — only if nothing has changed
    /// in the meantime (session disposed, a newer request started, or everyone
    /// checked in).
    /// </summary>
    private async Task RetryGenerateLaterAsync(int retryEpoch)
    {
        await Task.Delay(TimeSpan.FromSeconds(20));
        if (!_disposed && retryEpoch == _qrEpoch && _qrCode == null && HasUnlinked())
            _ = StartQrCodeFlowAsync();
    }

    private async Task PollLoopAsync(string code, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(2000, ct); }
            catch (OperationCanceledException) { break; }
            if (ct.IsCancellationRequested) return;
            var result = await _subscription.PollGuestQrCodeAsync(code);
            if (ct.IsCancellationRequested) return;

            // A live round the code isn't stamped with yet: push the slots so
            // the code gets bound to it.
            var roundId = _roundIdProvider?.Invoke();
            if (roundId is not null && roundId != _stampedRoundId)
                await PushSlotsUpdateAsync();

            if (!result.Success)
            {
                // "QR code expired" means the server's expires_at has passed, so
                // this code will never return claimable completions.
                if (result.Error == "QR code expired")
                {
                    _qrCode = null;
                    if (HasUnlinked()) _ = StartQrCodeFlowAsync();
                    else SetState(QrState.Inactive, null, null);
                    return;
                }
                continue;
            }
            if (result.Completions == null) continue;

            foreach (var completion in result.Completions.Where(c => c.Id > _appliedCompletionId)
                                                          .OrderBy(c => c.Id))
            {
                _appliedCompletionId = completion.Id;
                // Auto-assign rounds accept a completion for any slot; other
                // rounds only for slots on the roster.
                if (!_autoAssign && !_roster.Any(r => r.Slot == completion.Slot)) continue;
                App.Log("Guest", $"QR check-in: slot {completion.Slot} -> guest #{completion.Guest.Id}");
                _registry.SetGuest(completion.Slot, completion.Guest);
            }
        }
    }

    private async Task PushSlotsUpdateAsync()
    {
        var code = _qrCode;
        if (code == null) return;
        var roundId = _roundIdProvider?.Invoke();
        if (await _subscription.UpdateGuestQrCodeSlotsAsync(code, BuildQrSlots(), roundId)
            && roundId != null)
            _stampedRoundId = roundId;
    }

    private void SetState(QrState state, string? url, DateTime? expiresAt)
    {
        if (State == state && Url == url && ExpiresAt == expiresAt) return;
        State = state;
        Url = url;
        ExpiresAt = expiresAt;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void StopQrPolling()
    {
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
    }
}

public sealed record RoundPlayerSlot(int Slot, string Name);
