using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using WelmeTor.Controls;
using WelmeTor.Services;
using WelmeTor.Services.Projector;

using WelmeTor.Models;
using Services = WelmeTor.Services;
using Microsoft.Data.Sqlite;

namespace WelmeTor.Windows;

public partial class MainWindow : Window
{
    // ---- Staff rail ----------------------------------------------------

    private StaffTile ProjectorTile()
    {
        var projector = _projectorControl;
        var status = projector?.Status;
        // A shed projector has no relay and no lamp count, and wearing Off or 0 h would lie
        // that it can be switched on or has never run — paint it absent instead.
        return StaffTileText.Projector(new StaffProjectorFacts(
            Configured: projector?.HasProjector ?? false,
            Driven: projector?.IsActive ?? false,
            Power: status?.Power switch
            {
                ProjectorPowerState.On => StaffProjectorPower.On,
                ProjectorPowerState.Off => StaffProjectorPower.Off,
                ProjectorPowerState.Warming => StaffProjectorPower.Warming,
                ProjectorPowerState.Cooling => StaffProjectorPower.Cooling,
                _ => StaffProjectorPower.Unknown,
            },
            Source: status?.Info.TryGetValue("source", out var inputs) == true ? inputs : null,
            Busy: status?.CommandInFlight ?? false,
            Reachable: status?.Health == ProjectorReachability.Ok,
            LastError: status?.LastError,
            StoodDown: StandDownService.Covers(StandDownKey.Projector),
            StoodDownUntil: StoodDownUntil(),
            Follows: projector?.IsActive == true
                && projector.FollowsStandingAnswer,
            Held: (projector?.StandingWindow)?.Standing == true,
            HeldOn: (projector?.StandingWindow)?.On == true,
            HeldUntilUtc: (projector?.StandingWindow)?.UntilUtc,
            Owner: CurrentWindowOwner()),
            BookingService.ServerNowUtc(), StaffLocalOffset());
    }

    private StaffTile GsproTile()
    {
        const string display = "GSPro";
        const string running = "Running";
        bool foundPort = _playerSync != null;
        bool managed = _appLifecycle.GsproManaged;
        bool up = _playerSync?.GsproRunning ?? false;
        var phase = _appLifecycle.ActionState("gspro");
        // Disabled by variable means not run and asks for no press, so a press that could
        // only answer "disabled" — and would start it, here where it is meaningless — is
        // offered only when the manager is sold but stood down.
        var offerPress = _playerSync != null
            && BayAppLifecyclePolicy.GsproManaged(CurrentBookingOptions())
            && StandDownService.Covers(StandDownKey.Simulator);
        var restarts = AppRestartRules.Restarts(RestartFacts("gspro"));
        return StaffTileText.App(new StaffAppFacts(
            Name: display,
            RunningWord: running,
            Present: foundPort,
            Managed: managed,
            Running: up,
            Busy: phase.InFlight,
            StoodDown: offerPress,
            StoodDownUntil: StoodDownUntil(),
            CanBringToFront: _gsproForeground?.GsproWindowPresent == true,
            Copies: _gsproCopies.Open,
            HelperCopies: _gsproCopies.Private,
            ModeName: StaffModeName(),
            ModeCanChange: StaffModeCanChange(),
            ModeBlockedByStandDown: StaffModeBlockedByStandDown(),
            CanRestart: restarts),
            front: StaffAction.GsproFront);
    }

    private void CurrentBooking_Changed(long? version, BookingInfo? current, IReadOnlyList<BookingSummary> upcoming)
    {
        _bookingService.ApplyHeartbeatBookings(version, current, upcoming,
            _heartbeat.EndedBooking, _heartbeat.HeldBooking?.Booking.Id ?? _heartbeat.AheadBooking?.Booking.Id,
            endedKnown: true, _heartbeat.LastHeartbeatSentUtc);

        ApplyAheadBooking(_heartbeat.AheadBooking);

        _extensionPrompt?.OnBookingPayload(current);  // offer extend/overstay when their slot ends

        AccountTab.UpdateBookings(current, upcoming);
        BookingsTab.UpdateBookings(current, upcoming);
    }

    // ---- Ended-session persistence -----------------------------------

    /// <summary>The ended booking, the roster its rescan waits on, and the carried-over names.</summary>
    private sealed record EndedSession(BookingInfo Booking,
        HashSet<string> RosterBaseline, IReadOnlyList<string> CarriedNames);

    /// <summary>
    /// Where a let-in walk-up stands, persisted so a restart inside the window can still put
    /// the simulator behind it — and so an order can be chased home after a restart: owed upson
    /// when the board refuses while the simulator is already behind, or unsent when a restart
    /// lands between the release and SRAS's own report of it.
    /// </summary>
    /// <param name="LetInId">The token retrying the open; null when none is owed.</param>
    /// <param name="AtItsTime">Which order the let-in carried.</param>
    /// <param name="AtUtc">When it arrived — the stale baseline.</param>
    private sealed record LetInAhead(
        [property: System.Text.Json.Serialization.JsonPropertyName("booking_id")] int BookingId,
        [property: System.Text.Json.Serialization.JsonPropertyName("let_in_id")] string? LetInId,
        [property: System.Text.Json.Serialization.JsonPropertyName("at_its_time")] bool AtItsTime,
        [property: System.Text.Json.Serialization.JsonPropertyName("at")] DateTime AtUtc,
        [property: System.Text.Json.Serialization.JsonPropertyName("ends")] DateTime EndUtc,
        [property: System.Text.Json.Serialization.JsonPropertyName("pin_id")] int? PinId,
        [property: System.Text.Json.Serialization.JsonPropertyName("pin_name")] string? PinName);

    /// <summary>
    /// The card ids this bay's session unlocks carry — across a restart, so a card
    /// scanned again into the next session still counts as the same guest.
    /// <para>
    /// <c>Ended</c> holds every id tapped since the previous session began (capped);
    /// the rescan reads them all as the previous roster, so a card brought back
    /// later still registers as a newcomer.
    /// </para>
    /// </summary>
    private sealed record PersistedUnlockIds(
        [property: System.Text.Json.Serialization.JsonPropertyName("current")] string? Current,
        [property: System.Text.Json.Serialization.JsonPropertyName("echoed")] bool Echoed,
        [property: System.Text.Json.Serialization.JsonPropertyName("ended")] List<string> Ended);

    /// <summary>What a persisted staff hold re-arms from after a restart.</summary>
    private sealed record PersistedStaffHold(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("expires_at")] string ExpiresAt,
        [property: System.Text.Json.Serialization.JsonPropertyName("opened_at")] string OpenedAt,
        [property: System.Text.Json.Serialization.JsonPropertyName("mode")] string Mode,
        [property: System.Text.Json.Serialization.JsonPropertyName("purpose")] string? Purpose);

}
