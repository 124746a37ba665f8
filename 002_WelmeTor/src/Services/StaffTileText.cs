namespace WelmeTor.Services;

/// <summary>
/// The words on each tile of the staff board, all in plain English.
/// </summary>
/// <remarks>
/// Kept out of the view so a list can be searched for what it says without anyone starting WPF.
/// </remarks>
public static class StaffTileText
{
    /// <summary>
    /// The clock in this venue's own time.
    /// </summary>
    private static string Clock(DateTime utc, TimeSpan offset) => $"{utc + offset:h:mm tt}";

    /// <summary>The booking's name for itself: "the 7:00 booking".</summary>
    private static string BookingName(DateTime startUtc, TimeSpan offset) =>
        $"the {startUtc + offset:h:mm} booking";

    /// <summary>The bay tile, from what is true of the bay right now.</summary>
    /// <remarks>
    /// What the bay is doing, what put it there, where that comes from, when it ends and
    /// when it comes back, in that order: a booking, someone at this desk, or the quiet
    /// lock-after window that follows them.
    /// </remarks>
    public static StaffTile Bay(StaffBayFacts f, TimeSpan offset)
    {
        string Turn(DateTime utc) => Clock(utc, offset);
        static StaffTileButton Button(StaffAction a, string text, bool first, string? icon = null) =>
            new(a, text, first, true, null, icon);

        if (!f.SimLockEnabled)
        {
            return new StaffTile("bay", "Bay", StaffTileDot.Off, "No sim lock",
                "This bay is not set to lock.", NoButtons);
        }
        if (f.SimLockStoodDown)
        {
            // WelmeTor has left the screens alone, so the tile offers nothing and
            // does not say the bay is locked.
            return new StaffTile("bay", "Bay", StaffTileDot.Warn, "Stood down",
                "Stood down until " + f.StoodDownUntil + ". " +
                    "WelmeTor is not locking this bay.", NoButtons);
        }

        var buttons = new[]
        {
            Button(StaffAction.LockBay, "Lock bay…", first: true, icon: "🔒"),
            Button(StaffAction.UnlockBay, "Unlock bay…", first: false),
        };
        string? restoreAt = f.StandingUnlockEndsUtc is { } ends ? Turn(ends) : null;

        if (f.BookingStartUtc is { } booking)
        {
            string name = char.ToUpperInvariant(BookingName(booking, offset)[0]) +
                BookingName(booking, offset)[1..];
            string line;
            switch (f.StandingUnlock)
            {
                case "staff_unlock":
                case "manual_pin":
                case "remote_window":
                    line = restoreAt is null
                        ? name + ", and unlocked by staff."
                        : name + ", and unlocked by staff until " + restoreAt + ".";
                    break;
                default:
                    line = f.BookingEndUtc is { } end
                        ? name + ". It ends at " + Turn(end) + "."
                        : name + ".";
                    break;
            }
            return new StaffTile("bay", "Bay", StaffTileDot.Good, "In use, unlocked",
                line, buttons, StaffAction.LockBay);
        }

        switch (f.StandingUnlock)
        {
            case "lock_after":
                return new StaffTile("bay", "Bay", StaffTileDot.Good, "Unlocked",
                    "The booking has ended." +
                        (restoreAt is null ? "" : " Locks at " + restoreAt + "."), buttons,
                    StaffAction.LockBay);
            case "staff_unlock":
            case "manual_pin":
            case "remote_window":
                return new StaffTile("bay", "Bay", StaffTileDot.Good, "Unlocked by staff",
                    restoreAt is null ? "Until a booking takes the bay."
                        : "Until " + restoreAt + ", or until a booking takes the bay.",
                    buttons, StaffAction.LockBay);
            default:
                return new StaffTile("bay", "Bay", StaffTileDot.Good, "Unlocked",
                    "Nothing is booked on this bay right now.", buttons, StaffAction.LockBay);
        }
    }

    /// <summary>The projector tile.</summary>
    /// <remarks>
    /// <para>The reason a send did not work is in the line itself.</para>
    /// </remarks>
    public static StaffTile Projector(StaffProjectorFacts f, DateTime nowUtc = default,
        TimeSpan offset = default)
    {
        static StaffTileButton Button(StaffAction a, string text, bool first, bool enabled = true) =>
            new(a, text, first, enabled, null, null);

        if (!f.Configured)
        {
            return new StaffTile("projector", "Projector", StaffTileDot.Off, "None",
                "No projector is set up for this bay.", NoButtons);
        }
        if (!f.Driven)
        {
            return new StaffTile("projector", "Projector", StaffTileDot.Off,
                "Not controlled from this PC",
                "Home Assistant switches this projector. WelmeTor sends it nothing from here.",
                NoButtons);
        }
        if (f.StoodDown)
        {
            // The projector has been taken from WelmeTor, so no buttons are offered
            // and the tile says when that ends.
            return new StaffTile("projector", "Projector", StaffTileDot.Warn, "Stood down",
                "Stood down until " + f.StoodDownUntil + ". WelmeTor is not controlling " +
                    "the projector.", NoButtons);
        }

        var (dot, state) = f.Power switch
        {
            StaffProjectorPower.On => (
                StaffTileDot.Good,
                f.Source is { Length: > 0 } src ? "On · " + src : "On"),
            StaffProjectorPower.Off => (StaffTileDot.Off, "Off"),
            StaffProjectorPower.Warming => (StaffTileDot.Warn, "Warming up"),
            StaffProjectorPower.Cooling => (StaffTileDot.Warn, "Cooling down"),
            _ => f.Reachable
                ? (StaffTileDot.Off, "Not known")
                : (StaffTileDot.Bad, "Not answering"),
        };

        if (f.Follows)
        {
            // The projector follows its own schedule, so the buttons ask first and the
            // line says whether it is held or left automatic.
            string line = f.LastError is { Length: > 0 } follows
                ? follows
                : f.Held
                    ? ProjectorWindowCardRules.HeldLine(f.HeldOn, f.HeldUntilUtc, nowUtc, offset)
                    : ProjectorWindowCardRules.AutomaticLineFor(f.Owner);
            return new StaffTile("projector", "Projector", dot, state, line,
                new[]
                {
                    Button(StaffAction.ProjectorOnAsk, "Turn on…",
                        first: f.Power == StaffProjectorPower.Off),
                    Button(StaffAction.ProjectorOffAsk, "Turn off…", first: false),
                    Button(StaffAction.ProjectorMore, "More…", first: false),
                },
                StaffAction.ProjectorOnAsk);
        }
        else
        {
            string line = f.LastError is { Length: > 0 } error
                ? error
                : f.Busy
                    ? "Sending a command."
                    : "Turn on, Turn off and Restart are sent once, now.";

            var buttons = new List<StaffTileButton>
            {
                Button(StaffAction.ProjectorOn, "Turn on",
                    first: f.Power == StaffProjectorPower.Off, enabled: !f.Busy),
                Button(StaffAction.ProjectorOff, "Turn off", first: false, enabled: !f.Busy),
                Button(StaffAction.ProjectorMore, "More…", first: false, enabled: !f.Busy),
            };

            return new StaffTile("projector", "Projector", dot, state, line, buttons,
                StaffAction.ProjectorOn);
        }
    }

    /// <summary>
    /// The Windows desktop tile for a bay that never turns the desktop off.
    /// </summary>
    public static StaffTile WindowsDesktop() =>
        new("windows_desktop", "Windows desktop", StaffTileDot.Off, "Always on",
            "This bay does not turn the Windows desktop off.", NoButtons);

    /// <summary>The Windows desktop tile.</summary>
    public static StaffTile WindowsDesktop(
        StaffDesktopFacts facts, DateTime nowUtc, TimeSpan offset)
    {
        static StaffTileButton Button(StaffAction a, string text, bool first, bool enabled = true) =>
            new(a, text, first, enabled, null, null);

        (StaffTileDot dot, string state, string line, bool managed, bool canTurnOff) =
            DesktopWindowText.Tile(facts, nowUtc, offset);

        if (!managed)
        {
            // There is nothing for a station to change, so the tile only reports.
            return new StaffTile("windows_desktop", "Windows desktop", dot, state, line,
                NoButtons);
        }

        // Open… when the desktop cannot be turned off from here; Change… and Turn off
        // when it can.
        IReadOnlyList<StaffTileButton> tileButtons = !canTurnOff
            ? new[] { Button(StaffAction.DesktopOpen, "Open…", first: false, enabled: true) }
            : new[]
            {
                Button(StaffAction.DesktopOpen, "Change…", first: false, enabled: true),
                Button(StaffAction.DesktopOff, "Turn off", first: false, enabled: true),
            };
        return new StaffTile("windows_desktop", "Windows desktop", dot, state, line,
            tileButtons, StaffAction.DesktopOpen);
    }

    /// <summary>A managed app's tile.</summary>
    /// <remarks>
    /// The state is judged from <see cref="StaffAppFacts.Busy"/> and
    /// <see cref="StaffAppFacts.Running"/>. <c>Closing</c> and <c>Starting</c> are worded
    /// into place while the app is busy.
    /// </remarks>
    public static StaffTile App(StaffAppFacts f, StaffAction? front = null)
    {
        // Lower-cased for the key only.
        string id = f.Name.ToLowerInvariant();

        StaffTileButton[] frontButtons = front is { } a && f.CanBringToFront
            ? new[] { new StaffTileButton(a, "Bring to front", false, true, null, null) }
            : Array.Empty<StaffTileButton>();

        if (!f.Present)
        {
            return new StaffTile(id, f.Name, StaffTileDot.Off, "Not on this bay",
                f.Name + " was not found on this PC.", NoButtons);
        }

        StaffTileDot dot;
        string state;
        if (f.Busy)
        {
            string word = f.Running ? "Closing" : "Starting";
            state = word;
            dot = StaffTileDot.Warn;
        }
        else if (DuplicateProcessRules.TileState(f.Name, f.Copies, f.HelperCopies) is { } second)
        {
            // More than one copy of this program is running, so the tile says so in
            // the Bad colour.
            state = second;
            dot = StaffTileDot.Bad;
        }
        else
        {
            state = f.Running ? f.RunningWord : "Closed";
            dot = f.Running ? StaffTileDot.Good : StaffTileDot.Off;
        }

        if (f.StoodDown)
        {
            return new StaffTile(id, f.Name, dot, state,
                $"Stood down until {f.StoodDownUntil}. WelmeTor is not controlling {f.Name}.",
                frontButtons);
        }
        if (!f.Managed)
        {
            // WelmeTor does not start or close this app here, so only the
            // bring-to-front button can be offered.
            return new StaffTile(id, f.Name, dot, state,
                "WelmeTor does not start or close " + f.Name + " on this bay.", frontButtons);
        }

        bool canChangeMode = f.ModeName is not null && f.ModeCanChange;
        var buttons = new List<StaffTileButton>();
        if (canChangeMode)
        {
            buttons.Add(new(StaffAction.ModeAsk,
                "Change mode…", false, !f.Busy, null, null));
        }
        if (f.CanRestart)
        {
            // Disabled, not hidden, while the app is busy.
            buttons.Add(new(StaffAction.AppRestartAsk,
                "Restart…", false, !f.Busy, id, null));
        }
        if (f.Running)
        {
            buttons.AddRange(frontButtons);
        }

        string mode = f.Busy
            ? (f.Running ? f.Name + " is closing." : f.Name + " is starting.")
            : f.ModeName is null
                ? "Waiting for this bay's modes from WelmeTor."
                : (!f.ModeCanChange && f.ModeBlockedByStandDown)
                    ? "A stand-down covers another app on this bay. "
                      + "No mode can be chosen until it ends."
                    : !f.ModeCanChange
                        ? "No booking or staff use has the bay. "
                            + "Unlock bay opens it with a mode."
                    : f.ModeName.Length == 0
                        ? "Left as it is by the staff unlock."
                        : "The mode is " + f.ModeName + ".";

        return new StaffTile(id, f.Name, dot, state, mode,
            buttons,
            canChangeMode
                ? StaffAction.ModeAsk
                : f.CanRestart ? StaffAction.AppRestartAsk : null);
    }

    /// <summary>The stand-down tile.</summary>
    /// <remarks>
    /// The line is the one <see cref="StandDownPageRules.Summary"/> builds for the same
    /// window, so the tile and the page cannot disagree about what is still in effect.
    /// </remarks>
    public static StaffTile StandDown(
        StandDownState? standing, bool licensed, DateTime nowUtc, TimeSpan offset)
    {
        if (!licensed)
        {
            return new StaffTile("stand_down", "Stand-down", StaffTileDot.Off, "None",
                "This computer is not assigned to a bay.", NoButtons);
        }
        if (standing is null)
        {
            return new StaffTile("stand_down", "Stand-down", StaffTileDot.Good, "None",
                "WelmeTor is fully active on this bay.",
                new[] { new StaffTileButton(StaffAction.StandDownOpen, "Stand down…", false, true, null, null) },
                StaffAction.StandDownOpen);
        }

        return new StaffTile("stand_down", "Stand-down", StaffTileDot.Warn, "Stood down",
            StandDownPageRules.Summary(standing, nowUtc, offset),
            new[]
            {
                new StaffTileButton(StaffAction.StandDownOpen, "Change…", false, true, null, null),
                new StaffTileButton(StaffAction.StandDownLift, "Lift", false, true, null, null),
            },
            StaffAction.StandDownOpen);
    }

    /// <summary>Buttons on no tile at all.</summary>
    private static readonly IReadOnlyList<StaffTileButton> NoButtons = Array.Empty<StaffTileButton>();
}
