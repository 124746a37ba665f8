using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace WelmeTor.Services.Display;

/// <summary>
/// One physical monitor behind a logical display: a stable identity that survives hot-plug and
/// reboot, plus the name shown to the user.
/// </summary>
public sealed record PhysicalMonitor(string StableId, string FriendlyName);

/// <summary>
/// One logical display — a desktop source addressed by its GDI device name (<c>\\.\DISPLAY1</c>) —
/// paired with the physical monitor(s) driving it. <paramref name="OutputIndex"/> is the index
/// matching <c>System.Windows.Forms.Screen.AllScreens[i].DeviceName</c>.
/// </summary>
public sealed record LogicalDisplayInfo(
    string DeviceName,
    int OutputIndex,
    Rectangle Bounds,
    IReadOnlyList<PhysicalMonitor> Monitors);

/// <summary>
/// The logical displays captured in one pass, together with the UTC time of the capture.
/// </summary>
public sealed record DisplayTopologySnapshot(
    IReadOnlyList<LogicalDisplayInfo> LogicalDisplays,
    DateTime CapturedUtc);

/// <summary>
/// Hook surface for the self-healing layer — a pure observer. It does not decide, own, or act on
/// anything; it surfaces platform display events as snapshots and lets the consumer decide what
/// (if anything) to do.
///
/// Every event subscribers receive has been run through <see cref="DisplayChangeMonitor"/>'s
/// settle-debounce filter: callers see quiet, stable snapshots, not the platform's raw event
/// bursts per dock/undock/wake/resolution-change and never the transient mid-transition states
/// in between.
/// </summary>
public sealed class DisplayChangeMonitor : IDisposable
{
    private static readonly TimeSpan VerifyDelay = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan SettleWindow = TimeSpan.FromSeconds(3);

    public event Action<DisplayTopologySnapshot>? DisplayConfigurationChanged;

    private readonly object _lock = new();
    private readonly TimeSpan _debounce;
    private readonly SynchronizationContext? _syncContext;

    // Reset on every raw event (display settings change, console/remote connect, unlock, resume)
    // so rapid successive churn coalesces into one capture-and-emit pass once quiet for the window.
    // A leading-edge design would latch the FIRST burst of a multi-event hot-plug churn and keep
    // using that snapshot through the whole run, surfacing transient intermediate topologies.
    private readonly System.Threading.Timer _debounceTimer;

    private bool _disposed;

    // Trailing-edge second-pass re-capture: the debounce alone only proves "quiet" — a
    // driver/shell may still be mid-commit past that, and the captured topology can be briefly
    // stale. 12 seconds after each debounced emission, re-capture and emit again unless new raw
    // events have landed since that emission. Guarded by the raw-event tick rather than a captured
    // snapshot: it says definitively whether anything new fired after the last emission.
    private readonly System.Threading.Timer _verifyTimer;
    private long _verifyArmedTicksUtc;

    // Exposed so callers can tell whether anything fired recently, even though the raw burst
    // itself is filtered from subscribers.
    private long _lastRawEventTicksUtc;
    public DateTime? LastRawEventUtc
    {
        get
        {
            long ticks = Interlocked.Read(ref _lastRawEventTicksUtc);
            return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// True while a raw platform event has been seen recently (within <see cref="SettleWindow"/>)
    /// and the display configuration may therefore still be settling.
    /// </summary>
    public bool IsWithinSettleWindow()
    {
        var last = LastRawEventUtc;
        return last.HasValue && (DateTime.UtcNow - last.Value) < SettleWindow;
    }

    public DisplayChangeMonitor(SynchronizationContext? syncContext = null, TimeSpan? debounce = null)
    {
        _syncContext = syncContext ?? SynchronizationContext.Current;
        _debounce = debounce ?? TimeSpan.FromMilliseconds(750);

        _debounceTimer = new System.Threading.Timer(OnDebounceFired, null,
            Timeout.Infinite, Timeout.Infinite);
        _verifyTimer = new System.Threading.Timer(OnVerifyFired, null,
            Timeout.Infinite, Timeout.Infinite);

        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e) => Pulse();

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        ConsoleSessionState.Apply(e.Reason);
        if (e.Reason == SessionSwitchReason.ConsoleConnect
            || e.Reason == SessionSwitchReason.RemoteConnect
            || e.Reason == SessionSwitchReason.SessionUnlock)
            Pulse();
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
            Pulse();
    }

    /// <summary>
    /// Every raw platform event: reset the debounce timer (trailing-edge — emission happens only
    /// after the configured quiet window elapses with no further events) and advance the raw-event
    /// clock that both the settle-window query and the twelve-second verification pass read.
    /// </summary>
    private void Pulse()
    {
        Interlocked.Exchange(ref _lastRawEventTicksUtc, DateTime.UtcNow.Ticks);
        lock (_lock)
        {
            if (_disposed) return;
            _debounceTimer.Change(_debounce, Timeout.InfiniteTimeSpan);
        }
    }

    // Runs on the threadpool, fired by _debounceTimer only after the full quiet window has elapsed
    // with no newer event resetting it. Captures a fresh topology snapshot and hands it to
    // subscribers, marshalled to the context captured at construction when one exists.
    private void OnDebounceFired(object? state)
    {
        lock (_lock)
        {
            if (_disposed) return;
        }
        RaiseWithFreshSnapshot();

        // Trailing-edge verification pass: arm a second pass 12 seconds from the first emission.
        // If nothing raw fires again before then, the second emission confirms (or corrects) it.
        lock (_lock)
        {
            if (_disposed) return;
            Interlocked.Exchange(ref _verifyArmedTicksUtc, DateTime.UtcNow.Ticks);
            _verifyTimer.Change(VerifyDelay, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnVerifyFired(object? state)
    {
        lock (_lock)
        {
            if (_disposed) return;
        }

        // New raw events since this pass was armed means the topology wasn't actually settled —
        // that churn's own debounce timer (re-armed by Pulse) will emit its own fresh snapshot.
        if (Interlocked.Read(ref _lastRawEventTicksUtc) > Interlocked.Read(ref _verifyArmedTicksUtc))
        {
            return;
        }

        App.Log("Display", "settle verification pass (+12s)");
        RaiseWithFreshSnapshot();
    }

    private void RaiseWithFreshSnapshot()
    {
        DisplayTopologySnapshot snapshot;
        try
        {
            snapshot = new DisplayTopologySnapshot(
                DisplayIdentityService.GetCurrentTopology(),
                DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            // Capture failure must not kill subscribers.
            App.Log("Display", $"GetCurrentTopology failed: {ex.Message}");
            return;
        }

        var handler = DisplayConfigurationChanged;
        if (handler is null) return;

        if (_syncContext is not null)
            _syncContext.Post(_ => handler(snapshot), null);
        else
            handler(snapshot);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _debounceTimer.Dispose();
            _verifyTimer.Dispose();
        }
    }
}
