using System;
using System.Collections.Generic;

namespace WelmeTor.Services;

/// <summary>
/// A course window: its receipt id, the time it stands until, when it was
/// last updated, and whether it was opened here at the bay.
/// </summary>
public sealed record DesktopWindow(string Id, DateTime ExpiresAtUtc, DateTime UpdatedAtUtc, bool OpenedAtBay);

/// <summary>
/// What the desktop is holding: the window (or nothing), when it was last
/// changed locally, and whether a delivered window has acknowledged it.
/// </summary>
public sealed record DesktopWindowState(
    DesktopWindow? Window,
    DateTime? LocalChangeUtc,
    bool Acknowledged)
{
    public static readonly DesktopWindowState None = new(null, null, false);
}

public readonly record struct WindowsDesktopInputs(
    bool Option, bool WindowStands, bool StoodDown);

/// <summary>
/// The desk's rules as pure functions, so the whole decision table is checkable
/// without Explorer, a window id, or a registry key. The caller supplies "now".
/// </summary>
public static class WindowsDesktopRules
{
    public const string StatusDisabled = "disabled";
    public const string StatusOff       = "off";
    public const string StatusWindow    = "window";
    public const string StatusHeld      = "held";
    public const string StatusError     = "error";
    public const string HeldStandDown   = "stand_down";

    public static readonly TimeSpan EndsWindow = TimeSpan.FromHours(1);

    /// <summary>Tolerance when comparing window expiries and update stamps.</summary>
    private static readonly TimeSpan Rounding = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Ends of Explorer after which the loop stops ending it.
    /// </summary>
    public const int MaxEnds = 3;

    /// <summary>Still has a window, and it has not yet expired.</summary>
    public static bool Stands(DesktopWindow? window, DateTime nowUtc)
        => window is not null && nowUtc < window.ExpiresAtUtc;

    /// <summary>One cycle of reconciliation: the received window is adopted,
    /// discarded, or refused, and the returned state replaces the held one.</summary>
    public static DesktopWindowState Reconcile(
        DesktopWindowState held,
        DesktopWindow? delivered,
        DateTime nowUtc)
    {
        if (delivered is null)
        {
            if (held.Window is null) return held;
            // The held window has lapsed: drop it.
            if (!Stands(held.Window, nowUtc))
                return held with { Window = null, Acknowledged = false };
            // Not yet acknowledged: keep waiting for it to arrive.
            if (!held.Acknowledged) return held;
            return new DesktopWindowState(null, null, false);
        }

        // A window opened at the bay is kept when the delivered one is the same
        // window, or, while unacknowledged, one whose expiry matches within rounding.
        var heldWindow = held.Window;
        bool keepHeld =
            heldWindow is not null &&
            heldWindow.OpenedAtBay &&
            (heldWindow.Id == delivered.Id ||
             (!held.Acknowledged &&
              (heldWindow.ExpiresAtUtc - delivered.ExpiresAtUtc).Duration() <= Rounding));

        // A different remote window stamped before our local change cannot have
        // seen it yet, so it does not disturb what is held.
        bool sameDefinition = keepHeld ||
            held.Window?.Id == delivered.Id;
        if (!sameDefinition &&
            held.LocalChangeUtc is { } applied && delivered.UpdatedAtUtc + Rounding < applied)
            return held;

        // Adopted.
        var adopted = delivered with { OpenedAtBay = keepHeld };
        return new DesktopWindowState(adopted, sameDefinition ? held.LocalChangeUtc : null, true);
    }

    /// <summary>A window opened at the bay: unacknowledged, and stamped with
    /// this machine's time.</summary>
    public static DesktopWindowState OpenAtBay(string id, DateTime expiresAtUtc, DateTime nowUtc)
        => new(new DesktopWindow(id, expiresAtUtc, nowUtc, true), nowUtc, false);

    /// <summary>The held window goes, and the local change is stamped.</summary>
    public static DesktopWindowState CloseAtBay(DateTime nowUtc)
        => new(null, nowUtc, false);

    /// <summary>
    /// What the service ought to be doing, and why if it is not: (want,
    /// status, detail). The loop ends Explorer exactly when want is true.
    /// </summary>
    public static (bool Want, string Status, string? Detail) Want(WindowsDesktopInputs s)
    {
        if (!s.Option)
            return (false, StatusDisabled, null);
        if (s.WindowStands)
            return (false, StatusWindow, null);
        if (s.StoodDown)
            return (false, StatusHeld, HeldStandDown);
        return (true, StatusOff, null);
    }

    /// <summary>What one pass of the loop ought to do about Explorer.</summary>
    public static WindowsDesktopAction Decide(
        bool wantOff, bool explorerRunning, bool endedByUs, int recentEnds)
    {
        if (wantOff)
            return explorerRunning && recentEnds < MaxEnds
                ? WindowsDesktopAction.End
                : WindowsDesktopAction.None;   // either nothing to do, or the end guard has tripped
        return !explorerRunning && endedByUs ? WindowsDesktopAction.Start : WindowsDesktopAction.None;
    }

    /// <summary>
    /// What the service reports, as (status, detail).
    /// </summary>
    public static (string Status, string? Detail) Status(
        (bool Want, string Status, string? Detail) want,
        bool explorerRunning, bool endedByUs, int recentEnds, bool startFailed)
    {
        if (want.Want)
        {
            if (!explorerRunning)          return (StatusOff, null);
            if (recentEnds < MaxEnds)      return (StatusError, "Explorer could not be ended");
            return (StatusError, "Explorer keeps coming back after being ended; left running for now");
        }
        if (!explorerRunning && endedByUs)
            return (StatusError, startFailed ? "Explorer could not be started again" : "Explorer is being started again");
        return (want.Status, want.Detail);
    }

    /// <summary>
    /// What the service reports, as (report, signature). Report: {"desired",
    /// "status", "explorer_running", "ended_by_welmetor", "window"} where
    /// window is {"id", "expires_at", "opened_by"} when one stands, + "at" and
    /// "detail". The signature is for the writer's cheap dedupe.
    /// </summary>
    public static (Dictionary<string, object?> Report, string Signature) Report(
        bool desired, string status, bool explorerRunning, bool endedByUs,
        DesktopWindow? window, DateTime? atUtc, string? detail)
    {
        object? windowJson = status == StatusWindow && window is not null ? new Dictionary<string, object?>
            {
                ["id"]         = window.Id,
                ["expires_at"] = WireTime.Iso(window.ExpiresAtUtc),
                // Where this window came from.
                ["opened_by"]  = window.OpenedAtBay ? "pin" : "portal",
            } : null;
        var report = new Dictionary<string, object?>
        {
            ["desired"]               = desired,
            ["status"]                = status,
            ["explorer_running"]      = explorerRunning,
            ["ended_by_welmetor"]  = endedByUs,
            [StatusWindow]                 = windowJson,
            ["at"]                    = WireTime.Iso(atUtc),
            ["detail"]                = detail,
        };
        var signature = $"{desired}|{status}|{explorerRunning}|{endedByUs}|" +
            (windowJson is null ? "" : $"{window!.Id}/{WireTime.Iso(window.ExpiresAtUtc)}/{window.OpenedAtBay}") +
            $"|{WireTime.Iso(atUtc)}|{detail}";
        return (report, signature);
    }
}
