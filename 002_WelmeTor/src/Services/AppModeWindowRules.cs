/*
 * Reads, writes and merges per-mode window placements for two app groups, Gspro and Jallelia (a
 * launcher and a view). JSON from the configuration is parsed into records through lenient lookup
 * helpers, and empty pieces are dropped so null stands for nothing set. At run time a mode's own
 * windows, or those of a matching parsed entry, are laid over the legacy flat settings field by
 * field, then turned back into option objects, returning the original object when nothing differs.
 * Launch snapshots compare screen keys and windowed flags to decide restarts.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>Pure rules for per-mode app windows.</summary>
public static class AppModeWindowRules
{
    #region Parse

    /// <summary>
    /// Tries the exact name first, then scans case-insensitively, so "displayname" also matches
    /// "DisplayName"; the first such match in document order is taken. On a non-object or a miss,
    /// value is default and the result false.
    /// </summary>
    private static bool Prop(JsonElement e, string name, out JsonElement value)
    {
        value = default;
        if (e.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        if (e.TryGetProperty(name, out value))
        {
            return true;
        }
        foreach (JsonProperty property in e.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A missing, non-string, empty or whitespace-only property gives null, so blank text counts as
    /// unset; a non-blank value is returned untrimmed.
    /// </summary>
    private static string? Str(JsonElement e, string name)
    {
        return Prop(e, name, out JsonElement value)
            && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Only JSON true or false count; a string "true", a number or JSON null gives null, the same
    /// as a missing key.
    /// </summary>
    private static bool? Bool(JsonElement e, string name)
    {
        return Prop(e, name, out JsonElement value)
            ? value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            }
            : null;
    }

    /// <summary>
    /// Keeps non-empty string elements of MonitorStableIds and skips the rest, then reads the two
    /// names; with none of the three the result is null. Example:
    /// {"MonitorStableIds":["",5],"DeviceName":" "} gives null, while {"DeviceName":"X"} gives a
    /// ref with an empty id list.
    /// </summary>
    public static DisplayRef? ParseDisplay(JsonElement display)
    {
        if (display.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        List<string> ids = [];
        if (Prop(display, "MonitorStableIds", out JsonElement stable)
            && stable.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement id in stable.EnumerateArray())
            {
                if (id.ValueKind == JsonValueKind.String && id.GetString() is { Length: > 0 } text)
                {
                    ids.Add(text);
                }
            }
        }
        string? friendly = Str(display, "MonitorFriendlyName");
        string? device = Str(display, "DeviceName");
        return ids.Count > 0 || friendly != null || device != null
            ? new DisplayRef(ids, friendly, device)
            : null;
    }

    private static DisplayRef? DisplayOf(JsonElement e)
    {
        return Prop(e, "Display", out JsonElement display) ? ParseDisplay(display) : null;
    }

    /// <summary>Both banks from a <c>Windows</c> object; null when none of it parses.</summary>
    public static AppModeWindows? ParseWindows(JsonElement windows)
    {
        if (windows.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        GsproWindows? gspro = null;
        if (Prop(windows, "Gspro", out JsonElement g) && g.ValueKind == JsonValueKind.Object)
        {
            // Gspro is built even when its display and both flags are null; the IsEmpty test when
            // the result is assembled decides whether it survives.
            gspro = new GsproWindows(DisplayOf(g), Bool(g, "Windowed"), Bool(g, "BringToFront"));
        }
        JalleliaWindows? jallelia = null;
        if (Prop(windows, "Jallelia", out JsonElement u) && u.ValueKind == JsonValueKind.Object)
        {
            LauncherWindow? launcher = null;
            if (Prop(u, "Launcher", out JsonElement lw) && lw.ValueKind == JsonValueKind.Object)
            {
                // The launcher's fourth slot, Maximized, is not read from this JSON and stays
                // null.
                launcher = new LauncherWindow(DisplayOf(lw), Str(lw, "Window"), Bool(lw, "KeepWindow"), null);
            }
            DisplayRef? view =
                Prop(u, "View", out JsonElement v) && v.ValueKind == JsonValueKind.Object
                    ? DisplayOf(v)
                    : null;
            // An empty launcher becomes null here, before the bank's own IsEmpty test below.
            jallelia = new JalleliaWindows(
                launcher is { IsEmpty: false } ? launcher : null,
                view
            );
        }
        AppModeWindows result = new(
            gspro is { IsEmpty: false } ? gspro : null,
            jallelia is { IsEmpty: false } ? jallelia : null
        );
        return result.IsEmpty ? null : result;
    }

    /// <summary>All modes that carry their own windows; earlier ones win.</summary>
    public static IReadOnlyList<AppModeWindowsEntry> ParseEntries(JsonElement? appModes)
    {
        List<AppModeWindowsEntry> entries = [];
        // A missing, JSON-null or non-array value gives an empty list, not null.
        if (appModes is not { ValueKind: JsonValueKind.Array } array)
        {
            return entries;
        }
        foreach (JsonElement element in array.EnumerateArray())
        {
            AppMode? apps = AppModeRules.ParseMode(element);
            if (apps is null)
            {
                continue;
            }
            AppModeWindows? windows = Prop(element, "Windows", out JsonElement w) ? ParseWindows(w) : null;
            // Modes without parsable windows are skipped, and a later mode with the same apps as a
            // kept entry is ignored. Example: mode A with windows, then mode B with A's apps and
            // other windows, gives one entry holding A's windows.
            if (windows is null || entries.Any(e => e.Apps.SameApps(apps)))
            {
                continue;
            }
            // The stored apps have their own Windows cleared, so an entry's windows live only in
            // its second field.
            entries.Add(new AppModeWindowsEntry(apps with { Windows = null }, windows));
        }
        return entries;
    }

    /// <summary>The screens of a mode JSON object; null when it has no screens array.</summary>
    public static IReadOnlyList<AppModeScreen>? ParseScreens(JsonElement block)
    {
        // Unlike the other readers, "screens" is matched case-sensitively, so "Screens" counts as
        // absent; block must be a JSON object, since TryGetProperty throws on other kinds.
        if (!block.TryGetProperty("screens", out JsonElement arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        List<AppModeScreen> screens = [];
        foreach (JsonElement entry in arr.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            string? role = Str(entry, "role");
            string? name = Str(entry, "name");
            // An entry lacking a non-blank role or name, a display key or a parsable display is
            // skipped; the list may end up empty but is not null.
            if (role is null || name is null)
            {
                continue;
            }
            if (!Prop(entry, "display", out JsonElement d))
            {
                continue;
            }
            if (ParseDisplay(d) is { } display)
            {
                screens.Add(new AppModeScreen(role, name, display));
            }
        }
        return screens;
    }

    #endregion

    #region Writing

    /// <summary>
    /// MonitorStableIds is written in every case, even as an empty array, while each name is
    /// written only when set.
    /// </summary>
    private static Dictionary<string, object?> DisplayWire(DisplayRef display)
    {
        Dictionary<string, object?> keyed = new() { ["MonitorStableIds"] = display.MonitorStableIds.ToList() };
        if (display.MonitorFriendlyName != null)
            keyed["MonitorFriendlyName"] = display.MonitorFriendlyName;
        if (display.DeviceName != null)
            keyed["DeviceName"] = display.DeviceName;
        return keyed;
    }

    /// <summary>
    /// Writes only set values, under the same key names ParseWindows reads; Maximized has no key
    /// and is not written.
    /// </summary>
    public static Dictionary<string, object?> ToWire(AppModeWindows windows)
    {
        Dictionary<string, object?> output = [];
        GsproWindows? gspro = windows.Gspro;
        if (gspro is { IsEmpty: false })
        {
            Dictionary<string, object?> keyed = [];
            if (gspro.Display is { } binding)
                keyed["Display"] = DisplayWire(binding);
            if (gspro.Windowed is bool boardWindowed)
                keyed["Windowed"] = boardWindowed;
            if (gspro.BringToFront is bool front)
                keyed["BringToFront"] = front;
            output["Gspro"] = keyed;
        }
        JalleliaWindows? jallelia = windows.Jallelia;
        if (jallelia is { IsEmpty: false })
        {
            Dictionary<string, object?> windowStates = [];
            // A launcher whose only set field is Maximized writes nothing.
            if (jallelia.Launcher is { } l
                && (l.Display is not null || l.Window is not null || l.KeepWindow is not null))
            {
                Dictionary<string, object?> launcher = [];
                if (l.Display is { } boot)
                    launcher["Display"] = DisplayWire(boot);
                if (l.Window is not null)
                    launcher["Window"] = l.Window;
                if (l.KeepWindow is bool keep)
                    launcher["KeepWindow"] = keep;
                windowStates["Launcher"] = launcher;
            }
            if (jallelia.ViewDisplay is { } view)
                windowStates["View"] = new Dictionary<string, object?>
                {
                    ["Display"] = DisplayWire(view),
                };
            if (windowStates.Count > 0)
            {
                output["Jallelia"] = windowStates;
            }
        }
        return output;
    }

    #endregion

    #region Behaviour

    /// <summary>Today's two banks, read from the legacy flat keys.</summary>
    public static AppModeWindows Today(
        GsproLaunchOptions? startup,
        bool? bringToFront,
        JalleliaWindowsOptions? jallelia
    )
    {
        // Gspro is constructed in every case; a missing Jallelia launcher options object gives a
        // null launcher, while a present one carries Maximized, which per-mode JSON never
        // supplies.
        JalleliaWindowOptions? launcher = jallelia?.Launcher;
        return new AppModeWindows(
            new GsproWindows(DisplayRef.From(startup?.Display), startup?.Windowed, bringToFront),
            new JalleliaWindows(
                launcher != null
                    ? new LauncherWindow(
                        DisplayRef.From(launcher.Display),
                        Blank(launcher.Window),
                        launcher.KeepWindow,
                        launcher.Maximized
                    )
                    : null,
                DisplayRef.From(jallelia?.View?.Display)
            )
        );
    }

    private static string? Blank(string? s)
    {
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>The windows a mode carries itself, else those of the matching entry.</summary>
    public static AppModeWindows? OwnOf(
        AppMode? mode,
        IReadOnlyList<AppModeWindowsEntry> entries
    )
    {
        if (mode is null)
        {
            return null;
        }
        // A mode's own non-empty windows come first; otherwise the first entry with the same apps
        // supplies them, and null means the mode owns nothing.
        return mode.Windows is { IsEmpty: false } own
            ? own
            : entries.FirstOrDefault(e => e.Apps.SameApps(mode))?.Windows;
    }

    /// <summary>The active mode's windows over today's, kind by kind.</summary>
    public static AppModeWindows Resolve(
        AppMode? mode,
        IReadOnlyList<AppModeWindowsEntry> entries,
        AppModeWindows today
    )
    {
        AppModeWindows? own = OwnOf(mode, entries);
        if (own is null)
        {
            return today;
        }
        // Each field falls back on its own: the mode's value when set, else today's. Example: own
        // Gspro has Windowed=true and no display, today has display D and Windowed=false; the
        // result is display D with Windowed=true.
        LauncherWindow? l = own.Jallelia?.Launcher;
        LauncherWindow? todayL = today.Jallelia?.Launcher;
        GsproWindows gspro = new(
            own.Gspro?.Display ?? today.Gspro?.Display,
            own.Gspro?.Windowed ?? today.Gspro?.Windowed,
            own.Gspro?.BringToFront ?? today.Gspro?.BringToFront
        );
        // Maximized comes only from today; the launcher is null only when neither side has one.
        LauncherWindow? launcher =
            l != null || todayL != null
                ? new LauncherWindow(
                    l?.Display ?? todayL?.Display,
                    l?.Window ?? todayL?.Window,
                    l?.KeepWindow ?? todayL?.KeepWindow,
                    todayL?.Maximized
                )
                : null;
        // Jallelia is built even when both launcher and view are null.
        return new AppModeWindows(
            gspro,
            new JalleliaWindows(launcher, own.Jallelia?.ViewDisplay ?? today.Jallelia?.ViewDisplay)
        );
    }

    public static GsproLaunchOptions Startup(GsproLaunchOptions? today, GsproWindows? resolved)
    {
        DisplayRef? display = resolved?.Display;
        bool? windowed = resolved?.Windowed;
        // Returns today itself when the resolved display and windowed value match it; otherwise a
        // new object copying the screen-selector, resolution and quality settings with the
        // resolved pair substituted.
        return
            Equals(display, DisplayRef.From(today?.Display)) && windowed == today?.Windowed
            ? today!
            : new GsproLaunchOptions
            {
                SkipScreenSelector = today?.SkipScreenSelector,
                Resolution = today?.Resolution,
                Quality = today?.Quality,
                Display = display?.ToSaved(),
                Windowed = windowed,
            };
    }

    public static JalleliaWindowsOptions JalleliaOptions(
        JalleliaWindowsOptions? today,
        JalleliaWindows? resolved
    )
    {
        // Today's options are read back through Today so both sides compare as records; a missing
        // launcher on either side counts as an all-null one, so absent and empty launchers are
        // equal.
        JalleliaWindows? have = Today(null, null, today).Jallelia;
        JalleliaWindows want = resolved ?? new JalleliaWindows(null, null);
        static LauncherWindow Empty(LauncherWindow? w) => w ?? new LauncherWindow(null, null, null, null);
        if (
            Equals(Empty(have?.Launcher), Empty(want.Launcher))
            && Equals(have?.ViewDisplay, want.ViewDisplay)
        )
        {
            return today!;
        }
        // Connector is carried over from today untouched; an empty wanted launcher is written as
        // null, and the view keeps only its display.
        return new JalleliaWindowsOptions
        {
            Launcher = want.Launcher is { IsEmpty: false } l
                ? new JalleliaWindowOptions
                {
                    Display = l.Display?.ToSaved(),
                    Window = l.Window,
                    KeepWindow = l.KeepWindow,
                    Maximized = l.Maximized,
                }
                : null,
            Connector = today?.Connector,
            View = want.ViewDisplay is null
                ? null
                : new JalleliaWindowOptions { Display = want.ViewDisplay.ToSaved() },
        };
    }

    public static GsproLaunchOptions StartupFor(
        AppMode? mode,
        IReadOnlyList<AppModeWindowsEntry> entries,
        GsproLaunchOptions? today
    )
    {
        // When the mode owns nothing, today's object passes straight through; otherwise today is
        // resolved under the mode and rebuilt by Startup.
        return OwnOf(mode, entries) is null
            ? today!
            : Startup(today, Resolve(mode, entries, Today(today, null, null)).Gspro);
    }

    public static bool? BringToFrontFor(
        AppMode? mode,
        IReadOnlyList<AppModeWindowsEntry> entries,
        bool? today
    )
    {
        // The flag from the mode or its matching entry wins when set, else today's value.
        return OwnOf(mode, entries)?.Gspro?.BringToFront ?? today;
    }

    /// <summary>Settings twin of <see cref="StartupFor" />; <c>today</c> itself when the mode owns nothing.</summary>
    public static JalleliaWindowsOptions JalleliaFor(
        AppMode? mode,
        IReadOnlyList<AppModeWindowsEntry> entries,
        JalleliaWindowsOptions? today
    )
    {
        return OwnOf(mode, entries) is null
            ? today!
            : JalleliaOptions(today, Resolve(mode, entries, Today(null, null, today)).Jallelia);
    }

    /// <summary>When either start applied a mode's own windows: a different screen, or a different windowed setting.</summary>
    public static bool NeedsRestart(AppStartedUnder? runningUnder, AppStartedUnder next)
    {
        // No restart when nothing ran before or neither start used per-mode windows. Otherwise
        // only a named screen key or windowed value that differs forces one; a null next value
        // never does. Example: running D1, next D2 with PerMode true gives true; a null next key
        // with the same windowed value gives false.
        if (runningUnder is null || (!next.PerMode && !runningUnder.PerMode))
        {
            return false;
        }
        if (next.DisplayKey is not null && next.DisplayKey != runningUnder.DisplayKey)
        {
            return true;
        }
        return next.Windowed is not null && next.Windowed != runningUnder.Windowed;
    }

    /// <summary>Snapshot of an app as it is launched: its screen key, its windowed setting, and whether the mode's own windows applied.</summary>
    /// <param name="applies">False records nothing.</param>
    /// <param name="connected">Maps a screen to its key.</param>
    public static AppStartedUnder StartsUnder(
        string app,
        AppMode? mode,
        IReadOnlyList<AppModeWindowsEntry> entries,
        AppModeWindows today,
        Func<DisplayRef, string?> connected,
        bool applies = true
    )
    {
        // With applies false, or an app name other than the three handled below, the snapshot
        // records no key, no windowed value and no per-mode use.
        if (!applies)
        {
            return new AppStartedUnder(null, null, false);
        }
        AppModeWindows? own = OwnOf(mode, entries);
        AppModeWindows resolved = Resolve(mode, entries, today);
        // Keys come from the resolved windows, but PerMode reflects only what the mode or its
        // entry set: a display or windowed value for Gspro, a display for the launcher and the
        // view.
        return app switch
        {
            "gspro" => new AppStartedUnder(
                Bound(resolved.Gspro?.Display),
                resolved.Gspro?.Windowed,
                own?.Gspro is { Display: not null } or { Windowed: not null }
            ),
            "launcher" => new AppStartedUnder(
                Bound(resolved.Jallelia?.Launcher?.Display),
                null,
                own?.Jallelia?.Launcher?.Display is not null
            ),
            "view" => new AppStartedUnder(
                Bound(resolved.Jallelia?.ViewDisplay),
                null,
                own?.Jallelia?.ViewDisplay is not null
            ),
            _ => new AppStartedUnder(null, null, false),
        };

        // A screen the connected lookup cannot map gives a null key, which NeedsRestart treats as
        // no screen named.
        string? Bound(DisplayRef? display) => display is null ? null : connected(display);
    }

    /// <summary>Identity of a display: every stable id, else the device name.</summary>
    public static string DisplayKey(IEnumerable<string> stableIds, string deviceName)
    {
        // Empty ids are dropped and the rest sorted ordinally, so id order does not change the
        // key; duplicates stay. Example: ["b","a"] gives "a|b"; no ids with device "DEV1" gives
        // "device:DEV1".
        List<string> ids = stableIds
            .Where(id => !string.IsNullOrEmpty(id))
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        return ids.Count > 0 ? string.Join('|', ids) : $"device:{deviceName}";
    }

    #endregion

    #region Glue

    /// <summary>
    /// Holds parsed entries per configuration object without keeping that object alive; entries
    /// reflect its AppModes as of the first call for it.
    /// </summary>
    private static readonly ConditionalWeakTable<
        AppConfiguration,
        IReadOnlyList<AppModeWindowsEntry>
    > Parsed = new();

    /// <summary>The parsed pairing entries for <paramref name="config" />; one parse per config.</summary>
    public static IReadOnlyList<AppModeWindowsEntry> EntriesOf(AppConfiguration? config)
    {
        // A null configuration gives a fresh empty list that is not cached.
        return config is null
            ? ([])
            : Parsed.GetValue(config, static c => ParseEntries(c.AppModes));
    }

    /// <summary>Today's two banks, read from the legacy flat keys of a configuration.</summary>
    public static AppModeWindows TodayOf(AppConfiguration? config)
    {
        return Today(
            config?.Gspro?.Launch,
            config?.Gspro?.BringToFront,
            config?.Booking?.Jallelia?.Windows
        );
    }

    public static AppModeWindows ResolveFor(AppMode mode, AppConfiguration? config)
    {
        // Combines the cached entries with the legacy banks; the result is today's banks whenever
        // the mode owns no windows.
        return Resolve(mode, EntriesOf(config), TodayOf(config));
    }

    #endregion
}

/// <summary>What is known about an app when deciding on a restart.</summary>
public readonly record struct AppRestartFacts(bool Managed, bool Running, bool? Want, bool Busy = false);
