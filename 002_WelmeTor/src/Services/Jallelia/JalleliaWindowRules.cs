using WelmeTor.Models;

namespace WelmeTor.Services.Jallelia;

/// <summary>
/// Decisions about the launcher's own window, made without any Windows calls. They cover which
/// state a setting means, whether a window is in that state, and what the keeper should do.
/// </summary>
public static class JalleliaWindowRules
    {
    /// <summary>How long the window has to stay after the last move before the move count starts again.</summary>
    public static readonly TimeSpan MovesForgottenAfter = TimeSpan.FromSeconds(60);
    public const string WindowMaximized = "Maximized";
    public const string WindowNormal = "Normal";
    public const string WindowMinimized = "Minimized";
    public const string WindowTray = "Tray";

    /// <summary>Applied to: a state is set and the launcher is running, but its window is not in that state yet.</summary>
    public const string AppliedPending = "pending";
    public const string AppliedMaximized = "maximized";
    public const string AppliedNormal = "normal";
    public const string AppliedMinimized = "minimized";
    public const string AppliedTray = "tray";
    public const string AppliedShownByStaff = "shown_by_staff";

    /// <summary>Applied once; someone has since changed the window, and it is left alone because KeepWindow is off.</summary>
    public const string AppliedReleased = "released";
    public const string AppliedFailed = "failed";

    /// <summary>The name of the only window the per-window options apply to.</summary>
    public const string ActiveWindowName = "launcher";

    /// <summary>Most moves onto the chosen display per launcher start.</summary>
    public const int MaxMovesPerStart = 3;

    /// <summary>
    /// Reads a stored state ("Maximized", "Normal", "Minimized" or "Tray", the labels the Jallelia
    /// Launcher page offers). Blank is no state - left to the launcher's own remembered state, as it
    /// always was; an unknown value is no state either and <paramref name="unknown"/> says why, so the
    /// caller can tell the operator rather than silently doing nothing.
    /// </summary>
    public static JalleliaWindowChoice? ParseWindow(string? value, out bool unknown)
    {
        unknown = false;
        switch (value) {
        case null or "": return null;
        case WindowMaximized: return JalleliaWindowChoice.Maximized;
        case WindowNormal: return JalleliaWindowChoice.Normal;
        case WindowMinimized: return JalleliaWindowChoice.Minimized;
        case WindowTray: return JalleliaWindowChoice.Tray;
        }
        unknown = true;
        return null;
    }

    /// <summary>
    /// The state a configuration asks for. A non-blank <c>Window</c> wins and is parsed; a blank
    /// <c>Window</c> falls back to the earlier <c>Maximized</c> bool.
    /// </summary>
    public static JalleliaWindowChoice? Effective(WelmeTor.Models.JalleliaWindowOptions? cfg, out bool unknown)
    {
        unknown = false;
        if (cfg == null) return null;
        if (!string.IsNullOrEmpty(cfg.Window)) return ParseWindow(cfg.Window, out unknown);
        return cfg.Maximized switch {
            true => JalleliaWindowChoice.Maximized,
            false => JalleliaWindowChoice.Normal,
            null => null,
        };
    }

    /// <summary>The launcher's stored window state for a choice. Minimized and Tray are both stored as minimized.</summary>
    public static SelraVik.Core.JalleliaWindowState StoredState(JalleliaWindowChoice choice)
        => choice switch {
            JalleliaWindowChoice.Maximized => SelraVik.Core.JalleliaWindowState.Maximized,
            JalleliaWindowChoice.Normal => SelraVik.Core.JalleliaWindowState.Normal,
            _ => SelraVik.Core.JalleliaWindowState.Minimized,
        };

    /// <summary>The applied-state name for a stored window state.</summary>
    public static string StoredStateName(SelraVik.Core.JalleliaWindowState state)
        => state switch {
            SelraVik.Core.JalleliaWindowState.Minimized => AppliedMinimized,
            SelraVik.Core.JalleliaWindowState.Maximized => AppliedMaximized,
            _ => AppliedNormal,
        };

    /// <summary>Whether a state is chosen at all, so the keeper has anything to do while the launcher is alive.</summary>
    public static bool NeedsKeep(JalleliaWindowChoice? choice) => choice.HasValue;

    /// <summary>The per-window options that apply. Only the launcher's apply.</summary>
    public static WelmeTor.Models.JalleliaWindowOptions? ActiveWindow(
        WelmeTor.Models.JalleliaWindowsOptions? windows)
        => windows?.Launcher;

    /// <summary>
    /// The label for the menu entry. It is null while the launcher is not running or no state is
    /// chosen. For a hidden state the entry shows or hides the window. For a visible state it allows
    /// moving the window, or forces its default location again.
    /// </summary>
    public static string? MenuLabel(JalleliaWindowChoice? choice, bool launcherRunning, bool heldByStaff)
    {
        if (!launcherRunning || choice == null) return null;

        var hides = choice is JalleliaWindowChoice.Minimized or JalleliaWindowChoice.Tray;
        if (heldByStaff)
            return hides ? "Hide Jallelia Launcher" : "Force Default Jallelia Launcher Location";
        return hides ? "Show Jallelia Launcher" : "Allow Moving Jallelia Launcher";
    }

    /// <summary>
    /// What the menu entry does. It re-arms the configured state once staff have taken over.
    /// Otherwise it shows a hidden window or holds a visible one.
    /// </summary>
    public static JalleliaMenuAction MenuAction(JalleliaWindowChoice? choice, bool heldByStaff)
    {
        if (heldByStaff) return JalleliaMenuAction.Rearm;

        return choice is JalleliaWindowChoice.Minimized or JalleliaWindowChoice.Tray
            ? JalleliaMenuAction.Show
            : JalleliaMenuAction.Hold;
    }

    /// <summary>
    /// Whether a running window is already in the kept state. A maximised window counts as
    /// visible, so for Maximized the window state has to be checked as well.
    /// </summary>
    public static bool IsKept(JalleliaWindowChoice choice, bool visible, bool minimized, bool maximized = false)
        => choice switch {
            JalleliaWindowChoice.Maximized => visible && !minimized && maximized,
            JalleliaWindowChoice.Normal => visible && !minimized,
            JalleliaWindowChoice.Minimized => minimized || !visible,
            JalleliaWindowChoice.Tray => !visible,
            _ => true,
        };

    /// <summary>
    /// What to do about a running window. The answer is nothing in these cases:
    /// <list type="bullet">
    /// <item>staff have taken over the window, or it is held;</item>
    /// <item>a visible state is chosen and the launcher is still applying its own state
    /// (<paramref name="awaitingLauncherShow"/>);</item>
    /// <item><paramref name="keep"/> is off and this process has already applied the state.</item>
    /// </list>
    /// With no state chosen, a window that this process put away is restored.
    /// </summary>
    public static JalleliaKeepAction Keep(JalleliaWindowChoice? choice, bool visible, bool minimized,
        bool shownByStaff, bool held, bool appliedByThisProcess, bool keep = true,
        bool maximized = false, bool awaitingLauncherShow = false)
    {
        if (held || shownByStaff) return JalleliaKeepAction.None;
        if (awaitingLauncherShow && choice is JalleliaWindowChoice.Maximized or JalleliaWindowChoice.Normal)
            return JalleliaKeepAction.None;

        if (choice is not { } want) {
            return appliedByThisProcess && (!visible || minimized)
                ? JalleliaKeepAction.Restore
                : JalleliaKeepAction.None;
        }

        if (!keep && appliedByThisProcess) return JalleliaKeepAction.None;

        if (IsKept(want, visible, minimized, maximized)) return JalleliaKeepAction.None;
        return want switch {
            JalleliaWindowChoice.Maximized => JalleliaKeepAction.Maximize,
            JalleliaWindowChoice.Normal => JalleliaKeepAction.ShowNormal,
            JalleliaWindowChoice.Minimized => JalleliaKeepAction.Minimize,
            _ => JalleliaKeepAction.HideToTray,
        };
    }

    /// <summary>
    /// Whether the launcher is still left to apply its own state. This lasts until its window has
    /// been seen in the configured state, for at most <paramref name="grace"/> after the main window
    /// was first seen. It also holds while the main window has not been seen yet.
    /// </summary>
    public static bool LoadGraceRunning(bool seenKept, DateTime? mainSeenAtUtc, DateTime nowUtc, TimeSpan grace)
        => !seenKept && (mainSeenAtUtc is not { } m || nowUtc - m < grace);

    /// <summary>
    /// Whether the keeper should move the launcher's window to the chosen display. This applies only
    /// to a maximised or normal window, and only while that window is in its state, has stayed put
    /// for two ticks, and is known to be off the chosen display. Once <see cref="MaxMovesPerStart"/>
    /// moves have been made, the keeper gives up.
    /// </summary>
    public static JalleliaMoveAction MoveToChosen(
        JalleliaWindowChoice? choice, bool kept, int keptTicks,
        bool shownByStaff, bool held, bool keep, int moves,
        bool? onChosenScreen)
    {
        if (choice is not (JalleliaWindowChoice.Maximized or JalleliaWindowChoice.Normal))
            return JalleliaMoveAction.None;
        if (held || shownByStaff || !kept || keptTicks < 2) return JalleliaMoveAction.None;
        if (onChosenScreen is not false) return JalleliaMoveAction.None;
        if (!keep && moves > 0) return JalleliaMoveAction.None;

        if (moves >= MaxMovesPerStart) return JalleliaMoveAction.GaveUp;
        return JalleliaMoveAction.Move;
    }

    /// <summary>
    /// The move count once the window has stayed on the chosen display. The count starts again after
    /// <see cref="MovesForgottenAfter"/> has passed since the last move.
    /// </summary>
    public static int MovesAfterStaying(int moves, DateTime lastMoveUtc, DateTime nowUtc)
        => moves > 0 && nowUtc - lastMoveUtc >= MovesForgottenAfter ? 0 : moves;

    /// <summary>
    /// What the keeper has applied, and why not if it has not, for the status line and the log.
    /// </summary>
    public static (string? Applied, string? Reason) Applied(
        JalleliaWindowChoice? choice, bool launcherRunning, bool windowFound, bool kept,
        bool shownByStaff, int failStreak, int failAfter, bool released = false)
    {
        if (!NeedsKeep(choice) || !launcherRunning) return (null, null);
        if (shownByStaff) return (AppliedShownByStaff, null);
        if (!windowFound) return (AppliedPending, null);

        if (kept) {
            return (choice switch {
                JalleliaWindowChoice.Maximized => AppliedMaximized,
                JalleliaWindowChoice.Normal => AppliedNormal,
                JalleliaWindowChoice.Minimized => AppliedMinimized,
                _ => AppliedTray,
            }, null);
        }

        if (released) {
            return (AppliedReleased, "applied once; someone has since changed the window, and it stays until the launcher next starts (KeepWindow is off)");
        }

        if (failStreak >= failAfter) {
            return (AppliedFailed, choice switch {
                JalleliaWindowChoice.Minimized => "the launcher's window is still on screen after repeated minimize requests; a launcher running as administrator ignores them",
                JalleliaWindowChoice.Tray => "the launcher's window is still on screen after repeated close requests; a launcher running as administrator ignores them",
                _ => "the launcher's window did not come back after repeated requests; a launcher running as administrator ignores them",
            });
        }

        return (AppliedPending, null);
    }
}
