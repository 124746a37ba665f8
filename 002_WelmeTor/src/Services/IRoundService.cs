/*
 * Contract for an async-disposable round service. StartAsync takes optional trigger options,
 * ApplyTriggerOptions passes a new set, and Stop halts the service. GetCurrentContext builds a
 * RoundContext whose reason, code and shot id default to null. Triggers, retags, popups and
 * booking violations arrive as events.
 */
using System;
using System.Threading.Tasks;
using WelmeTor.Models;

namespace WelmeTor.Services;

public interface IRoundService : IAsyncDisposable
{
    RoundContext GetCurrentContext(
        string? triggerReason = null,
        string? triggerCode = null,
        string? shotId = null);
    event Action<ShotTriggerContext>? TriggerFired;
    event Action<ShotRetaggedContext>? ShotRetagged;
    event Action<HolePopup>? PopupRequested;
    event Action<HoleStrokesToastContent>? StrokesPopupRequested;
    event Action<BookingViolationArgs>? BookingViolation;
    event Action<int>? BookingViolationCleared;
    BookingRules? ActiveBookingRules { get; set; }
    Task StartAsync(AutoTriggerOptions? triggerOptions = null);
    void ApplyTriggerOptions(AutoTriggerOptions options);
    Task SetReadingHeldAsync(bool held);
    void Stop();
}
