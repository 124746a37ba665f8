namespace WelmeTor.Services;

public static class PerAppRules
{
    public const string Title = "Apps, one by one";
    public const string OpensOn = "Opens on";
    public const string Shown = "Shown";
    public const string AppLabel = "App";
    public const string GsproFrontLabel = "Keep GSPro in front of other windows";
    public const string LauncherKeepLabel = "Put it back if someone moves or resizes it";
    public const string GsproWindowHead = "GSPRO'S WINDOW";
    public const string ViewWindowHead = "VIEW'S WINDOW";
    public const string LauncherWindowHead = "THE LAUNCHER'S WINDOW";
    /// <summary>Window states shown to a person, and the saved words: one list, both directions.</summary>
    public static readonly string[] LauncherStates = { "Maximized", "Normal", "Minimized", "Tray" };

    /// <summary>The page's screen list, from two inventories: the roles assigned here (named by their
    /// role, and greyed with where they belong when their screen is not connected) and the screens the
    /// computer has on, named what the computer names them.</summary>
    public static IReadOnlyList<AppScreenChoice> ScreenChoices(
        IReadOnlyList<AppModeScreen> roles,
        IReadOnlyList<ConnectedScreen> connected,
        Func<DisplayRef, string> connectedKey)
    {
        var list = new List<AppScreenChoice>();
        var claimed = new HashSet<string>();
        foreach (var role in roles ?? Array.Empty<AppModeScreen>())
        {
            var key = connectedKey(role.Display);
            var screen = key == null ? null : connected.FirstOrDefault(c => c.Key == key);
            if (screen == null)
            {
                list.Add(new AppScreenChoice("role:" + role.Role, role.Name, role.Display, false,
                    role.Name, null, role.Display.MonitorFriendlyName));
                continue;
            }
            if (!claimed.Add(screen.Key))
            {
                continue;
            }
            list.Add(new AppScreenChoice(screen.Key, role.Name, screen.Display, true,
                role.Name, Blank(screen.VenueLabel), Blank(screen.MonitorName)));
        }
        foreach (var screen in connected)
        {
            if (claimed.Add(screen.Key))
            {
                list.Add(new AppScreenChoice(screen.Key,
                    Blank(screen.VenueLabel) ?? Blank(screen.MonitorName) ?? screen.Display.DeviceName ?? "Screen",
                    screen.Display, true, null, Blank(screen.VenueLabel), Blank(screen.MonitorName)));
            }
        }
        return list;
    }

    private static string Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>The token a stored display is shown under: its role when it is one, else the screen
    /// this computer has it on, else the stored screen itself.</summary>
    public static string TokenOf(DisplayRef display, PerAppFacts facts)
    {
        if (display == null)
        {
            return null;
        }
        var key = facts.ConnectedKey(display);
        if (key != null && facts.Screens.Any(s => s.Token == key))
        {
            return key;
        }
        return facts.Screens.FirstOrDefault(s => !s.Connected && Equals(s.Display, display))?.Token;
    }

    private static AppScreenChoice ScreenOf(string token, IReadOnlyList<AppScreenChoice> screens) =>
        token == null ? null : screens.FirstOrDefault(s => s.Token == token);

    /// <summary>An app's "... here is <screen>" line: where the app belongs and what the screen is
    /// called. Blank when no screen is set.</summary>
    public static string ScreenIsLine(string token, IReadOnlyList<AppScreenChoice> screens)
    {
        var screen = ScreenOf(token, screens);
        if (screen?.RoleName == null)
        {
            return "";
        }
        if (!screen.Connected)
        {
            return screen.RoleName + " is not connected right now.";
        }
        var venue = screen.VenueLabel;
        var monitor = screen.MonitorName;
        if (venue == null && monitor == null)
        {
            return "";
        }
        return venue != null && monitor != null && venue != monitor
            ? $"{screen.RoleName} here is {venue} ({monitor})."
            : screen.RoleName + " here is " + (venue ?? monitor) + ".";
    }

    /// <summary>The page's fields for an entry: exactly what is saved, nothing shown instead.</summary>
    public static PerAppValues PresetOf(AppMode mode, PerAppFacts facts)
    {
        var w = facts.Resolved(mode);
        var gspro = w.Gspro;
        var launcher = w.Jallelia?.Launcher;
        return new PerAppValues(
            mode.GsproRunning,
            mode.HasJallelia,
            mode.Jallelia.HasValue,
            mode.Jallelia.GetValueOrDefault(),
            TokenOf(gspro?.Display, facts),
            gspro?.Windowed,
            gspro?.BringToFront ?? true,
            TokenOf(launcher?.Display, facts),
            LauncherStates.FirstOrDefault(s => string.Equals(s, launcher?.Window, StringComparison.OrdinalIgnoreCase))
                ?? (launcher?.Window == null && launcher?.Maximized is { } m ? (m ? "Maximized" : "Normal") : null),
            launcher?.KeepWindow ?? true,
            TokenOf(w.Jallelia?.ViewDisplay, facts));
    }

    /// <summary>What the page shows: values that belong to a program that does not run are dropped,
    /// so two entries compare by what they actually keep.</summary>
    private static PerAppValues Shown_(PerAppValues v)
    {
        var on = v.GsproRunning ?? false;
        var running = v.HasJallelia && v.JalleliaRunning;
        return v with
        {
            GsproScreen = on ? v.GsproScreen : null,
            GsproWindowed = on ? v.GsproWindowed : null,
            GsproFront = !on || v.GsproFront,
            LauncherScreen = running ? v.LauncherScreen : null,
            LauncherWindow = running ? v.LauncherWindow : null,
            LauncherKeep = !running || v.LauncherKeep,
            ViewScreen = v.RunsView ? v.ViewScreen : null,
            Jallelia = running ? v.Jallelia : default
        };
    }

    /// <summary>The arrangement the page settings say, or null when nothing is changed.</summary>
    public static AppModeWindows WindowsOf(PerAppValues values, IReadOnlyList<AppScreenChoice> screens)
    {
        var v = Shown_(values);
        var gspro = (v.GsproRunning ?? false)
            ? new GsproWindows(ScreenOf(v.GsproScreen, screens)?.Display, v.GsproWindowed, v.GsproFront)
            : null;
        var jallelia = v.HasJallelia && v.JalleliaRunning
            ? new JalleliaWindows(
                new LauncherWindow(
                    ScreenOf(v.LauncherScreen, screens)?.Display,
                    v.LauncherWindow,
                    v.LauncherKeep,
                    null),
                ScreenOf(v.ViewScreen, screens)?.Display)
            : null;
        var w = new AppModeWindows(gspro, jallelia);
        return w.IsEmpty ? null : w;
    }

    /// <summary>The entry the page's settings mean: what the app running means when it is the same
    /// thing, and otherwise a custom entry carrying the arrangement.</summary>
    public static AppMode Build(PerAppValues values, IReadOnlyList<AppMode> listed, PerAppFacts facts)
    {
        var apps = AppModeRules.FromApps(values.GsproRunning,
            values.HasJallelia && values.JalleliaRunning ? values.Jallelia : null,
            values.HasJallelia && !values.JalleliaRunning, null);
        if (apps == null)
        {
            return null;
        }
        var same = listed.FirstOrDefault(m => m.SameApps(apps));
        if (same != null && Shown_(PresetOf(same with { Windows = null }, facts))
            == Shown_(values))
        {
            return same with { Windows = null };
        }
        return apps with { Windows = WindowsOf(values, facts.Screens) };
    }

    /// <summary>The line for an app that is closed: whether it is kept closed, and what holds the
    /// bay.</summary>
    public static string ClosedLine(string app, PerAppHolder holder, bool keptClosed)
    {
        var name = AppWindowRules.Name(app);
        var sentence = keptClosed ? name + " is closed, and kept closed," : name + " is closed";
        return holder switch
        {
            PerAppHolder.StaffUse => sentence + " for this staff use.",
            PerAppHolder.Lock => sentence + " while the bay is locked.",
            _ => sentence + " until the booking or staff use that has the bay ends.",
        };
    }

    private static string AppName(SelraVik.Host.JalleliaLauncherApp app) =>
        SelraVik.Host.JalleliaLauncherApps.RunName(app) ?? app.ToString();

    /// <summary>One phrase for what the bay runs, from the values as they are shown: each program
    /// that runs and where, and each program that is kept closed.</summary>
    public static string Summary(PerAppValues values, IReadOnlyList<AppScreenChoice> screens)
    {
        var v = Shown_(values);
        var phrases = new List<string>();
        if (v.GsproRunning ?? false)
        {
            phrases.Add("GSPro runs" + (v.GsproWindowed switch
            {
                true => " windowed",
                false => " full screen",
                _ => "",
            }) + (ScreenOf(v.GsproScreen, screens) is { Connected: true } g ? " on " + g.Label : "") + ".");
        }
        else if (v.GsproRunning == false)
        {
            phrases.Add("GSPro is closed.");
        }
        if (v.HasJallelia && v.JalleliaRunning)
        {
            phrases.Add("Jallelia runs " + AppName(v.Jallelia)
                + (ScreenOf(v.ViewScreen, screens) is { Connected: true } view ? " on " + view.Label : "")
                + LauncherClause(v, screens) + ".");
        }
        else if (v.HasJallelia)
        {
            phrases.Add("Jallelia is closed.");
        }
        return string.Join(" ", phrases);
    }

    private static string LauncherClause(PerAppValues v, IReadOnlyList<AppScreenChoice> screens)
    {
        var screen = ScreenOf(v.LauncherScreen, screens) is { Connected: true } s ? " on " + s.Label : "";
        return v.LauncherWindow switch
        {
            "Tray" => ", with its launcher in the tray",
            "Minimized" => ", with its launcher minimized",
            "Maximized" => ", with its launcher maximized" + screen,
            _ => screen.Length > 0 ? ", with its launcher" + screen : "",
        };
    }

    /// <summary>Where, and how, what an entry keeps running is set to appear: GSPro's own choices,
    /// then VIEW's, then the launcher's state if there is one, in the plain words the page uses.
    /// Blank when nothing about where the windows go is set.</summary>
    public static string WhereLine(AppMode mode, PerAppFacts facts)
    {
        if (mode?.Windows == null || facts == null)
        {
            return "";
        }
        var v = Shown_(PresetOf(mode, facts));
        var screens = facts.Screens;
        var sentences = new List<string>();
        if (v.GsproRunning ?? false)
        {
            var start = v.GsproWindowed == null ? "" : " " + (v.GsproWindowed == true ? "windowed" : "full screen");
            var where = ScreenOf(v.GsproScreen, screens) is { Connected: true } g ? " on " + g.Label : "";
            if (v.GsproWindowed != null || ScreenOf(v.GsproScreen, screens) != null)
            {
                sentences.Add("GSPro opens" + start + where + ".");
            }
        }
        if (ScreenOf(v.ViewScreen, screens) is { } view)
        {
            sentences.Add("VIEW opens on " + view.Label + ".");
        }
        if (v.HasJallelia && v.JalleliaRunning)
        {
            var where = ScreenOf(v.LauncherScreen, screens) is { Connected: true } l ? " on " + l.Label : "";
            var clause = v.LauncherWindow switch
            {
                "Tray" => "The Jallelia launcher stays in the tray.",
                "Minimized" => "The Jallelia launcher stays minimized.",
                "Maximized" => "The Jallelia launcher opens maximized" + where + ".",
                _ => where.Length > 0 ? "The Jallelia launcher opens" + where + "." : "",
            };
            if (clause.Length > 0)
            {
                sentences.Add(clause);
            }
        }
        return string.Join(" ", sentences);
    }

    /// <summary>A history line with where its entry opens appended, when it has one; the line
    /// unchanged when the entry has none.</summary>
    public static string WithWhere(string line, AppMode mode, Func<PerAppFacts> facts)
    {
        var where = mode?.Windows == null ? "" : WhereLine(mode, facts?.Invoke());
        if (where.Length == 0)
        {
            return line;
        }
        return line.Length == 0 ? where : line + " " + where;
    }
}
