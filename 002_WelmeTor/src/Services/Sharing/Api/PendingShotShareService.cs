using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelmeTor.Models;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// Deferred single-shot shares: a swing email whose recipient isn't mapped
/// yet — jallelia's detach notification is fire-and-forget, so under an ~8s
/// uploader-handoff race the guest can still be unmapped when the email
/// resolves. Same defer-don't-drop family as the room-retry band-aids:
/// remember (slot → shot) and ship the instant the slot's id lands, riding
/// the registry's own MappingsChanged pulse.
/// </summary>
public static class PendingShotShareService
{
    private static readonly object Lock = new();
    private static readonly List<Pending> Items = [];
    private static RoundGuestRegistry? _hookedRegistry;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(12);
    private const int MaxAttempts = 6;

    private sealed record Pending(
        int Slot, string ShotId, int RoundId,
        string RegistryRoundId, ApiSharingService Sharing);

    public static void Register(RoundGuestRegistry registry,
        ApiSharingService sharing, int slot, string shotId, int roundId)
    {
        lock (Lock)
        {
            if (!ReferenceEquals(_hookedRegistry, registry))
            {
                if (_hookedRegistry != null)
                    _hookedRegistry.MappingsChanged -= OnMappingsChanged;
                registry.MappingsChanged += OnMappingsChanged;
                _hookedRegistry = registry;
            }
            if (Items.Any(p => p.Slot == slot && p.ShotId == shotId)) return;
            Items.Add(new Pending(slot, shotId, roundId,
                registry.CurrentRoundId, sharing));
        }
        App.Log("AutoTrigger", $"pending shot-share registered: slot {slot}, shot {shotId}");
    }

    private static void OnMappingsChanged(object? sender, EventArgs e)
    {
        if (sender is not RoundGuestRegistry registry) return;
        List<(Pending Pending, int GuestId)> resolved = [];
        lock (Lock)
        {
            // Round turnover drops everything from the closed plane.
            Items.RemoveAll(p => p.RegistryRoundId != registry.CurrentRoundId);
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                if (registry.TryGetGuest(Items[i].Slot, out GuestInfo guest))
                {
                    resolved.Add((Items[i], guest.Id));
                    Items.RemoveAt(i);
                }
            }
        }
        foreach (var (pending, guestId) in resolved)
            _ = Task.Run(() => ShareWithRetryAsync(pending, guestId));
    }

    /// <summary>Create-link can still trip its server-side guest-id read
    /// against a not-yet-landed guest row (the typed not_verifiable clear),
    /// so a resolved id doesn't guarantee a sendable link. Retries every 12s
    /// up to six times; honest failed-one log when it gives up.</summary>
    private static async Task ShareWithRetryAsync(Pending pending, int guestId)
    {
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                var link = await pending.Sharing
                    .CreateShotShareLinkAsync(pending.RoundId, pending.ShotId,
                        new List<int> { guestId })
                    .ConfigureAwait(false);
                if (link.Success)
                {
                    App.Log("AutoTrigger",
                        $"pending shot-share sent: shot {pending.ShotId} -> guest #{guestId}");
                    return;
                }
                App.Log("AutoTrigger",
                    $"pending shot-share attempt {attempt}/{MaxAttempts} failed for shot {pending.ShotId}: {link.Error}");
            }
            catch (Exception ex)
            {
                App.Log("AutoTrigger",
                    $"pending shot-share attempt {attempt}/{MaxAttempts} threw for shot {pending.ShotId}: {ex.Message}");
            }
            if (attempt < MaxAttempts) await Task.Delay(RetryDelay).ConfigureAwait(false);
        }
        App.LogError("AutoTrigger",
            $"pending shot-share gave up after {MaxAttempts} attempts (shot {pending.ShotId}, guest #{guestId})");
    }
}
