using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using WelmeTor.Services.Jallelia;
using SelraVik.Host;

namespace WelmeTor.Services;

/// <summary>
/// What an App mode is NAMED. Like every service here it knows nothing about the UI toolkit:
/// these are the wire tokens and the plain states the cards, the stand-down line, the hub and the
/// support file all show, so the name cannot drift between them.
/// </summary>
public static class AppModeRules
{
    // ----- The identifiers. For the log, the support export and the bridge API. ---------------

    public const string PresetGspro = "gspro";
    public const string PresetJalleliaView = "jallelia_view";
    public const string PresetNone = "none";
    public const string PresetJalleliaViewGspro = "jallelia_view_gspro";
    public const string PresetJalleliaRefine = "jallelia_refine";
    public const string PresetJalleliaRefinePlus = "jallelia_refine_plus";
    public const string PresetJalleliaRefineView = "jallelia_refine_view";
    public const string PresetJalleliaRefinePlusView = "jallelia_refine_plus_view";
    public const string PresetJalleliaGameDay = "jallelia_gameday";

    public const string SourceDefault = "default";
    public const string SourceGuest = "guest";
    public const string SourceStaff = "staff";

    public const string FromLockScreen = "lock_screen";
    public const string FromGuestMenu = "guest_menu";
    public const string FromStaffControls = "staff_controls";

    public const string StateRunning = "running";
    public const string StateClosed = "closed";

    public const string StaffTokenNone = "none";
    public const string StaffTokenLeave = "leave";
    public const string StaffTokenPerApp = "per_app";

    // ----- Every shipped Jallelia target, guest-pickable. -------------------------------------

    public static readonly JalleliaLauncherApp[] PerAppJalleliaApps =
    {
        JalleliaLauncherApp.ThirdPartyConnector,
        JalleliaLauncherApp.Launcher,
        JalleliaLauncherApp.View,
        JalleliaLauncherApp.Refine,
        JalleliaLauncherApp.RefinePlus,
        JalleliaLauncherApp.RefineWithView,
        JalleliaLauncherApp.RefinePlusWithView,
        JalleliaLauncherApp.GameDay
    };

    // ===== What reads naturally to a person. =============================================

    public const string StaffAppsNotChosen = "WelmeTor is not choosing this bay's apps right now.";
    public const string LockScreenTitle = "What would you like to play?";
    public const string LockScreenHintBefore = "You can change this any time: tap";
    public const string LockScreenHintAfter = "on the screen, then";
    public const string GuestMenuGlyph = "🔀";
    public static readonly System.TimeSpan LockScreenSwitchLimit = System.TimeSpan.FromMinutes(4);
    public const string GuestMenuItem = "Switch App";
    public const string GuestMenuTitle = "Switch what you're playing";
    public const string EndsARoundLine = "GSPro closes and the round being played ends.";
    public const string RestartEndsARoundLine = "GSPro restarts and the round being played ends.";
    public const string GuestMenuStoodDownLine = "Not available right now. Ask a staff member.";
    public const string JalleliaAccountNote = "Requires a Jallelia account.";
    public const string StartingStatus = "Starting…";
    public const string StartingWord = "Starting";

    /// <summary>
    /// The named mode behind a preset token, against what this bay could run. Null when the bay
    /// runs neither app, when the token is unknown, when the token needs both apps and the bay
    /// does not run both, or when it names only a Jallelia app and the bay does not run Jallelia.
    /// </summary>
    public static AppMode? FromPreset(string token, bool runsGspro, bool runsJallelia)
    {
        if (!runsGspro && !runsJallelia)
        {
            return null;
        }

        (bool, JalleliaLauncherApp?)? named = token switch
        {
            PresetGspro => (true, JalleliaLauncherApp.ThirdPartyConnector),
            PresetJalleliaView => (false, JalleliaLauncherApp.View),
            PresetJalleliaViewGspro => (true, JalleliaLauncherApp.View),
            PresetNone => (false, null),
            PresetJalleliaRefine => (false, JalleliaLauncherApp.Refine),
            PresetJalleliaRefinePlus => (false, JalleliaLauncherApp.RefinePlus),
            PresetJalleliaRefineView => (false, JalleliaLauncherApp.RefineWithView),
            PresetJalleliaRefinePlusView => (false, JalleliaLauncherApp.RefinePlusWithView),
            PresetJalleliaGameDay => (false, JalleliaLauncherApp.GameDay),
            _ => null
        };
        if (named is not { } apps)
        {
            return null;
        }

        if (token == PresetJalleliaViewGspro && !(runsGspro && runsJallelia)
            || !apps.Item1 && apps.Item2 is not null && !runsJallelia)
        {
            return null;
        }

        return new AppMode(
            token,
            runsGspro ? apps.Item1 : null,
            runsJallelia ? apps.Item2 : null,
            runsJallelia && apps.Item2 is null);
    }

    /// <summary>
    /// The name of these apps when one of OUR presets already is them, so a mode the bridge sent
    /// as explicit flags is still recognized; null when it is genuinely none of them.
    /// </summary>
    public static string? PresetOf(AppMode mode)
    {
        foreach (var preset in new[] {
            PresetGspro, PresetJalleliaView, PresetJalleliaViewGspro, PresetNone,
            PresetJalleliaRefine, PresetJalleliaRefinePlus, PresetJalleliaRefineView,
            PresetJalleliaRefinePlusView, PresetJalleliaGameDay })
        {
            var named = FromPreset(preset, mode.GsproRunning.HasValue, mode.HasJallelia);
            if (named is not null && named.SameApps(mode))
            {
                return preset;
            }
        }

        return null;
    }

    public static AppMode? FromApps(
        bool? gsproRunning, JalleliaLauncherApp? jallelia, bool jalleliaClosed, AppModeWindows? windows = null)
    {
        var drafted = new AppMode(
            null,
            gsproRunning,
            jalleliaClosed ? null : jallelia,
            jalleliaClosed,
            windows is { IsEmpty: false } drawn ? drawn : null);
        if (gsproRunning is null && !drafted.HasJallelia)
        {
            return null;
        }

        return drafted with { Preset = PresetOf(drafted) };
    }

    // ----- The wire. -------------------------------------------------------------------------

    /// <summary>One mode ("apps" plus optional "windows") from the bridge, or null if it cannot be.</summary>
    public static AppMode? ParseMode(JsonElement mode)
    {
        if (mode.ValueKind != JsonValueKind.Object
            || !mode.TryGetProperty("apps", out var apps)
            || apps.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        bool? gspro = null;
        if (apps.TryGetProperty("gspro", out var gsproState))
        {
            if (gsproState.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            switch (gsproState.GetString())
            {
                case StateRunning:
                    gspro = true;
                    break;
                case StateClosed:
                    gspro = false;
                    break;
                default:
                    return null;
            }
        }

        JalleliaLauncherApp? jallelia = null;
        var jalleliaClosed = false;
        if (apps.TryGetProperty("jallelia", out var jalleliaState))
        {
            if (jalleliaState.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            var raw = jalleliaState.GetString();
            if (raw == StateClosed)
            {
                jalleliaClosed = true;
            }
            else
            {
                var app = JalleliaLauncherApps.Parse(raw, out var known);
                if (!known || string.IsNullOrWhiteSpace(raw))
                {
                    return null;
                }

                jallelia = app;
            }
        }

        if (gspro is null && jallelia is null && !jalleliaClosed)
        {
            return null;
        }

        var parsed = new AppMode(
            null,
            gspro,
            jallelia,
            jalleliaClosed,
            mode.TryGetProperty("windows", out var windows) ? AppModeWindowRules.ParseWindows(windows) : null);
        return parsed with { Preset = PresetOf(parsed) };
    }

    /// <summary>Everything the bridge sent with a stand-down, or null if it cannot be trusted.</summary>
    public static AppModeInfo? Parse(JsonElement block)
    {
        if (block.ValueKind != JsonValueKind.Object
            || !block.TryGetProperty("offered", out var offeredList)
            || offeredList.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var offered = new List<AppMode>();
        foreach (var item in offeredList.EnumerateArray())
        {
            var parsed = ParseMode(item);
            if (parsed is not null && parsed.Preset != PresetNone && !offered.Any(o => o.SameApps(parsed)))
            {
                offered.Add(parsed);
            }
        }

        if (!block.TryGetProperty("default", out var defaultElement) || ParseMode(defaultElement) is not { } fallback)
        {
            return null;
        }

        var leave = block.TryGetProperty("leave", out var leaveFlag) && leaveFlag.ValueKind == JsonValueKind.True;
        AppMode? current = null;
        if (!leave)
        {
            if (!block.TryGetProperty("mode", out var modeElement) || ParseMode(modeElement) is not { } parsedMode)
            {
                return null;
            }

            current = parsedMode;
        }

        return new AppModeInfo(
            offered,
            fallback,
            current,
            leave,
            Str(block, "source") ?? SourceDefault,
            Time(block, "since"),
            Str(block, "choice_id"),
            Int(block, "booking_id"),
            Str(block, "entry_id"),
            block.TryGetProperty("swing_cameras", out var cameras) && cameras.ValueKind == JsonValueKind.True,
            AppModeWindowRules.ParseScreens(block));
    }

    public static Dictionary<string, object> ToWire(AppMode mode)
    {
        var apps = new Dictionary<string, object>();
        if (mode.GsproRunning is { } gspro)
        {
            apps["gspro"] = gspro ? StateRunning : StateClosed;
        }

        if (mode.HasJallelia)
        {
            apps["jallelia"] = mode.Jallelia?.ToString() ?? StateClosed;
        }

        var wire = new Dictionary<string, object>();
        if (mode.Preset != null)
        {
            wire["preset"] = mode.Preset;
        }

        wire["apps"] = apps;
        if (mode.Windows is { IsEmpty: false } windows)
        {
            wire["windows"] = AppModeWindowRules.ToWire(windows);
        }

        return wire;
    }

    /// <summary>
    /// The body a choice posts: its id, its mode and where it was made, plus the entry and the
    /// same-mode mark where they are set.
    /// </summary>
    public static Dictionary<string, object> ChosenContext(AppModeChoice choice)
    {
        var context = new Dictionary<string, object>
        {
            ["choice_id"] = choice.Id,
            ["mode"] = ToWire(choice.Mode),
            ["from"] = choice.From
        };
        if (choice.EntryId is { Length: > 0 } entryId)
        {
            context["entry_id"] = entryId;
        }

        if (choice.SameMode)
        {
            context["same_mode"] = true;
        }

        return context;
    }

    // ===== Where a mode names an app. =====================================================

    /// <summary>
    /// The per-app reading out of a mode: GSPro running or not, Jallelia closed or running.
    /// Null where the mode says nothing.
    /// </summary>
    public static bool? RunningOf(AppMode mode, string app)
    {
        if (app == "gspro")
        {
            return mode.GsproRunning;
        }

        if (app == "jallelia" && mode.HasJallelia)
        {
            return !mode.JalleliaClosed;
        }

        return null;
    }

    /// <summary>Who holds the bay: the entry when one is known, else the booking.</summary>
    public static (int? BookingId, string? EntryId) Holder(AppModeInfo? block, string? ownEntryId, int? currentBookingId)
    {
        var entryId = string.IsNullOrEmpty(ownEntryId) ? block?.EntryId : ownEntryId;
        if (!string.IsNullOrEmpty(entryId))
        {
            return (null, entryId);
        }

        return (block?.BookingId ?? currentBookingId, null);
    }

    /// <summary>
    /// Which mode is in force right now, given what the bay says and what THIS kiosk chose.
    /// </summary>
    public static AppMode? InForce(
        AppModeInfo? block, string? ownChoiceId, AppMode? ownMode, System.DateTime? ownAtUtc, string? ownEntryId = null)
    {
        if (ownChoiceId is null || ownMode is null)
        {
            return block?.Mode;
        }

        if (block is null)
        {
            return ownMode;
        }

        if (block.ChoiceId == ownChoiceId)
        {
            return block.Mode;
        }

        if (ownAtUtc is { } at && AnotherEntryTookOver(block, ownEntryId, at))
        {
            return block.Mode;
        }

        if (block.ChoiceId is not null && block.SinceUtc is { } since && ownAtUtc is { } own && since > own)
        {
            return block.Mode;
        }

        return ownMode;
    }

    /// <summary>
    /// Whether ownChoiceId has landed: the bay echoes it, or a later choice or another entry has
    /// since replaced it.
    /// </summary>
    public static bool OwnChoiceSettled(AppModeInfo? block, string ownChoiceId, System.DateTime ownAtUtc, string? ownEntryId = null)
    {
        if (block is null)
        {
            return false;
        }

        if (block.ChoiceId == ownChoiceId || block.ChoiceId is not null && block.SinceUtc > ownAtUtc)
        {
            return true;
        }

        return AnotherEntryTookOver(block, ownEntryId, ownAtUtc);
    }

    public static bool AnotherEntryTookOver(AppModeInfo block, string? ownEntryId, System.DateTime ownAtUtc) =>
        block.EntryId is { Length: > 0 } entryId && entryId != ownEntryId && block.SinceUtc > ownAtUtc;

    /// <summary>
    /// A guest is shown a choice only when the mode list has somewhere to go: a list with only
    /// one mode in it has nothing to switch TO.
    /// </summary>
    public static bool GuestHasAChoice(AppModeInfo? block) => block is { Offered: { Count: > 1 } };

    /// <summary>
    /// The lock-screen rule in plain words: a guest still on the credential screen, who has not
    /// just answered the question, on a bay no one is choosing for, with somewhere to go.
    /// </summary>
    public static bool LockScreenAsks(AppModeInfo? block, bool guestCredential, bool askedThisBooking, bool standDownCoversAnApp) => guestCredential && !askedThisBooking && !standDownCoversAnApp && GuestHasAChoice(block);

    /// <summary>
    /// The hint line under the lock screen when the guest overlay is shown; null otherwise.
    /// </summary>
    public static string? LockScreenHint(bool guestOverlayShown) => guestOverlayShown ? "You can change this any time: tap the WelmeTor icon on the screen, then Switch App." : null;

    /// <summary>
    /// A switch has landed when the answers are met and, where the mode in force runs the View,
    /// the View is showing.
    /// </summary>
    public static bool SwitchSettled(AppMode? inForce, bool answersMet, bool viewShowing) => answersMet && (inForce?.Jallelia is not { } app || !JalleliaLifecyclePolicy.RunsView(app) || viewShowing);

    /// <summary>
    /// Safety net only (<see cref="LockScreenSwitchLimit"/>), so a confirmation that is missed does
    /// not hang the screen; <paramref name="appsSettled"/> is <see cref="SwitchSettled"/>.
    /// </summary>
    public static bool LockScreenSwitchOver(bool appsSettled, System.TimeSpan waited) => appsSettled || waited >= LockScreenSwitchLimit;

    /// <summary>
    /// Whether the guest's app switcher is offered: on a held bay that no stand-down covers, with
    /// somewhere to go.
    /// </summary>
    public static bool GuestMenuOffers(AppModeInfo? block, bool bayHeld, bool standDownCoversAnApp) => bayHeld && !standDownCoversAnApp && GuestHasAChoice(block);

    /// <summary>
    /// Why a held bay must not offer the switcher, in the words staff need; null when it does
    /// (or when the bay is free).
    /// </summary>
    public static string? GuestMenuWhyNot(AppModeInfo? block, bool bayHeld, bool standDownCoversAnApp) => bayHeld && standDownCoversAnApp && GuestHasAChoice(block) ? GuestMenuStoodDownLine : null;

    /// <summary>
    /// Whether a choice ends a round being played: GSPro runs with a live round, and the choice
    /// closes or restarts it.
    /// </summary>
    public static bool EndsARound(AppMode? inForce, AppMode chosen, bool roundLive, bool gsproRestarts = false) => roundLive && inForce?.GsproRunning == true && (chosen.GsproRunning != true || gsproRestarts);

    /// <summary>Whether a choice leaves <paramref name="inForce"/>'s GSPro running throughout.</summary>
    public static bool KeepsGsproRunning(AppMode? inForce, AppMode chosen, bool gsproRestarts = false) => inForce?.GsproRunning == true && chosen.GsproRunning == true && !gsproRestarts;

    /// <summary>
    /// Whether landing on a GSPro that is already running closes it and starts it again, where
    /// the bay does that on a switch.
    /// </summary>
    public static bool RestartsGspro(AppMode? inForce, AppMode chosen, bool gsproRestarts) => inForce?.GsproRunning == true && chosen.GsproRunning == true && gsproRestarts;

    // ----- Naming. ----------------------------------------------------------------------------

    /// <summary>
    /// The one icon a mode wears. GSPro and GSPro+Jallelia View sit next to each other, so the
    /// icons have to tell them apart.
    /// </summary>
    public static AppModeLogo LogoOf(AppMode mode) => mode.GsproRunning == true && mode.Jallelia == JalleliaLauncherApp.View ? AppModeLogo.JalleliaWithGspro : mode.GsproRunning == true ? AppModeLogo.Gspro : mode.Jallelia is not null ? AppModeLogo.Jallelia : AppModeLogo.None;

    /// <summary>
    /// The mode's own name: GSPro where it runs, else the Jallelia application it lands on.
    /// </summary>
    public static string NameOf(AppMode mode)
    {
        if (mode.GsproRunning == true && mode.Jallelia == JalleliaLauncherApp.View)
        {
            return "JALLELIA VIEW + GSPro";
        }

        if (mode.GsproRunning == true)
        {
            return "GSPro";
        }

        if (mode.Jallelia is { } app)
        {
            return app switch
            {
                JalleliaLauncherApp.ThirdPartyConnector => "Jallelia Third-party Connector",
                JalleliaLauncherApp.Launcher => "Jallelia Launcher",
                _ => "JALLELIA " + JalleliaLauncherApps.RunName(app)
            };
        }

        return "Nothing running";
    }

    /// <summary>
    /// The short tag over an Jallelia mode's logo, or null where the logo shows no Jallelia.
    /// </summary>
    public static string? TagOf(AppMode mode)
    {
        var kind = LogoOf(mode);
        return kind is AppModeLogo.Jallelia or AppModeLogo.JalleliaWithGspro && mode.Jallelia is { } app
            ? JalleliaLauncherApps.RunName(app)
            : null;
    }

    /// <summary>
    /// The one-line reason a guest gets <paramref name="mode"/>, in a guest's vocabulary.
    /// </summary>
    public static string DescriptionOf(AppMode mode, bool swingCameras)
    {
        var withView = mode.Jallelia == JalleliaLauncherApp.View;
        if (mode.GsproRunning == true && withView)
        {
            return swingCameras
                ? "Adds your swing video and shot data in VIEW."
                : "Adds your shot data in VIEW.";
        }

        if (mode.GsproRunning == true)
        {
            return "Play a round, or practice on the range.";
        }

        if (withView)
        {
            return swingCameras
                ? "Practice with your shot data and swing video."
                : "Practice with your shot data.";
        }

        if (mode.GsproRunning != true)
        {
            return mode.Jallelia switch
            {
                JalleliaLauncherApp.Refine => "Practice and play in Jallelia REFINE.",
                JalleliaLauncherApp.RefinePlus => "Practice and play in Jallelia REFINE+.",
                JalleliaLauncherApp.RefineWithView => "REFINE, with your shot data in VIEW.",
                JalleliaLauncherApp.RefinePlusWithView => "REFINE+, with your shot data in VIEW.",
                JalleliaLauncherApp.GameDay => "Play Jallelia GameDay.",
                _ => ""
            };
        }

        return "";
    }

    public static IReadOnlyList<AppModeTile> GuestTiles(AppModeInfo block, AppModeFacts facts, AppModeSurface surface)
    {
        var items = new List<AppModeTile>();
        items.AddRange(block.Offered.Select(m => Tile(
            m,
            facts with { SwingCameras = block.SwingCameras },
            surface,
            block.Default)));
        return new ReadOnlyCollection<AppModeTile>(items);
    }

    public static AppModeTile Tile(AppMode mode, AppModeFacts facts, AppModeSurface surface, AppMode? recommended = null)
    {
        var inForce = mode.SameApps(facts.InForce) && facts.Switching is null;
        var selected = mode.SameApps(facts.Switching);

        return new AppModeTile(
            mode,
            LogoOf(mode),
            GuestTitleOf(mode),
            TagOf(mode),
            TileStatus(mode, facts, surface, inForce, selected),
            inForce,
            facts.Switching is null,
            DescriptionOf(mode, facts.SwingCameras),
            selected,
            BadgeOf(mode, recommended),
            ShowsView(mode) ? JalleliaAccountNote : "");
    }

    /// <summary>
    /// Whether a mode's Jallelia application runs the View, which needs a Jallelia account.
    /// </summary>
    public static bool ShowsView(AppMode mode) => mode.Jallelia is { } app && JalleliaLifecyclePolicy.RunsView(app);

    /// <summary>
    /// Which badge a tile wears: never more than one. The recommended mode is badged as such;
    /// any other mode with GSPro and the View is badged as advanced.
    /// </summary>
    public static AppModeBadge BadgeOf(AppMode mode, AppMode? recommended) => mode.SameApps(recommended) ? AppModeBadge.Recommended : mode.GsproRunning == true && ShowsView(mode) ? AppModeBadge.Advanced : AppModeBadge.None;

    /// <summary>
    /// The title of one guest mode tile: the mode's name, except for GSPro with the
    /// Jallelia VIEW, which reads as a pairing.
    /// </summary>
    public static string GuestTitleOf(AppMode mode) => mode.GsproRunning == true && mode.Jallelia == JalleliaLauncherApp.View ? "GSPro + JALLELIA VIEW" : NameOf(mode);

    /// <summary>
    /// What one guest mode tile says underneath itself: the change it will make, warned loudly
    /// where a round being played ends.
    /// </summary>
    public static string TileStatus(AppMode mode, AppModeFacts facts, AppModeSurface surface, bool inForce, bool target)
    {
        if (target)
        {
            return StartingStatus;
        }

        if (facts.Switching is not null)
        {
            return "";
        }

        if (inForce)
        {
            return surface == AppModeSurface.LockScreen ? "Ready to play." : "Running now.";
        }

        var restarts = RestartsGspro(facts.InForce, mode, facts.GsproRestarts?.Invoke(mode) ?? false);
        if (EndsARound(facts.InForce, mode, facts.RoundLive, restarts))
        {
            return restarts ? RestartEndsARoundLine : EndsARoundLine;
        }

        var takesLonger = ShowsView(mode);
        if (facts.InForce?.GsproRunning == true && mode.GsproRunning != true)
        {
            return takesLonger
                ? "GSPro closes. Takes longer to start."
                : "GSPro closes. Takes a moment to start.";
        }

        if (restarts)
        {
            return "GSPro restarts. Takes a moment to switch.";
        }

        if (KeepsGsproRunning(facts.InForce, mode))
        {
            return takesLonger
                ? "GSPro stays open. Takes longer to start."
                : "GSPro stays open. Takes a moment to switch.";
        }

        return takesLonger ? "Takes longer to start." : "Takes a moment to start.";
    }

    // ----- The bridge's JSON, read defensively: a field that is not there stays null. --------

    private static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int? Int(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    private static System.DateTime? Time(JsonElement e, string name) { var raw = Str(e, name); return raw != null && System.DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null; }

    // ----- The staff marks ---------------------

    /// <summary>
    /// The "none" mode for the apps the offer's default names; null where it names neither.
    /// </summary>
    public static AppMode? NoneFor(StaffModeOffer offer) => FromPreset(PresetNone, offer.Default.GsproRunning.HasValue, offer.Default.HasJallelia);

    /// <summary>
    /// The offered modes under their durable ids ("m0", "m1", ...), in offered order, then "none"
    /// where the portal did not offer it.
    /// </summary>
    private static IEnumerable<(string Name, AppMode Mode)> StaffNamed(StaffModeOffer offer)
    {
        for (var i = 0; i < offer.Offered.Count; i++)
        {
            yield return ("m" + i.ToString(CultureInfo.InvariantCulture), offer.Offered[i]);
        }

        var none = NoneFor(offer);
        if (none is not null && !offer.Offered.Any(o => o.SameApps(none)))
        {
            yield return (StaffTokenNone, none);
        }
    }

    /// <summary>
    /// The chips of one staff change, in their shown order with the optional "Leave" chip after the
    /// named modes and the "per app" chip last: their labels and their durable ids.
    /// </summary>
    public static IReadOnlyList<(string Label, string Token)> StaffChips(StaffModeOffer offer, bool offerLeave, StaffModeChoice chosen)
    {
        var chips = new List<(string, string)>(
            StaffNamed(offer).Select(n => (NameOf(n.Mode), n.Name)));
        if (offerLeave)
        {
            chips.Add(("Leave as they are", StaffTokenLeave));
        }

        var perApp = StaffSelected(offer, chosen) == StaffTokenPerApp
            ? chosen.Mode is { } drawn ? DescribeApps(drawn) : null
            : null;
        chips.Add((perApp ?? "Per app…", StaffTokenPerApp));
        return chips;
    }

    /// <summary>
    /// Which chip a staff change shows selected: "leave" when that box is ticked, "per_app" when
    /// the mode carries windows or is not among the named chips, the named mode it matches, or ""
    /// when no mode is chosen.
    /// </summary>
    public static string StaffSelected(StaffModeOffer offer, StaffModeChoice chosen)
    {
        if (chosen.Leave)
        {
            return StaffTokenLeave;
        }

        if (chosen.Mode is { Windows: not null })
        {
            return StaffTokenPerApp;
        }

        foreach (var (name, mode) in StaffNamed(offer))
        {
            if (mode.SameApps(chosen.Mode))
            {
                return name;
            }
        }

        return chosen.Mode is null ? "" : StaffTokenPerApp;
    }

    /// <summary>
    /// The staff choice a chip token names; null for a token the chip list did not offer as a
    /// mode ("per_app" included), so the panel keeps what it has instead of guessing.
    /// </summary>
    public static StaffModeChoice? StaffChoiceOf(StaffModeOffer offer, string token)
    {
        if (token == StaffTokenLeave)
        {
            return new StaffModeChoice(null, Leave: true);
        }

        foreach (var (name, mode) in StaffNamed(offer))
        {
            if (name == token)
            {
                return new StaffModeChoice(mode, Leave: false);
            }
        }

        return null;
    }

    /// <summary>
    /// What a staff mode change DOES to the bay, in one line, or "" when nothing about the apps
    /// actually moves.
    /// </summary>
    public static string StaffSwitchLine(AppMode? inForce, AppMode chosen, bool gsproRestarts = false, bool jalleliaRestarts = false)
    {
        var parts = new List<string>();
        if (chosen.GsproRunning is { } gspro && gspro != inForce?.GsproRunning)
        {
            parts.Add(gspro ? "GSPro starts" : "GSPro closes");
        }
        else if (RestartsGspro(inForce, chosen, gsproRestarts))
        {
            parts.Add("GSPro closes and starts again");
        }
        else if (KeepsGsproRunning(inForce, chosen))
        {
            parts.Add("GSPro stays open");
        }

        if (chosen.HasJallelia && (chosen.Jallelia != inForce?.Jallelia || chosen.JalleliaClosed != (inForce?.JalleliaClosed ?? false)))
        {
            parts.Add(
                chosen.Jallelia is not { } app ? "Jallelia closes"
                : (inForce?.Jallelia is null ? "Jallelia starts on " : "Jallelia closes and starts on ")
                    + (JalleliaLauncherApps.RunName(app) ?? app.ToString()));
        }
        else if (jalleliaRestarts && chosen.Jallelia is not null)
        {
            parts.Add("Jallelia closes and starts again");
        }

        return parts.Count == 0
            ? ""
            : string.Join("; ", parts) + ". It lasts until the booking or staff use that has the bay ends.";
    }

    /// <summary>
    /// The apps of a mode spelled out: "GSPro running · Jallelia closed".
    /// </summary>
    public static string DescribeApps(AppMode mode)
    {
        var parts = new List<string>();
        if (mode.GsproRunning is { } gspro)
        {
            parts.Add(gspro ? "GSPro running" : "GSPro closed");
        }

        if (mode.HasJallelia)
        {
            parts.Add("Jallelia " + (mode.Jallelia is { } app ? JalleliaLauncherApps.RunName(app) ?? app.ToString() : "closed"));
        }

        return string.Join(" · ", parts);
    }

    // ----- Staff: the pickers and the screen that is already up -------------------------------

    /// <summary>
    /// The console's "which is running NOW" line; an app whose state is not known is left out,
    /// and the line is empty when neither is known.
    /// </summary>
    public static string AppsNow(bool? gsproRunning, bool? jalleliaRunning) => gsproRunning is { } gspro
        ? gspro
            ? jalleliaRunning is { } runs1 ? runs1 ? "GSPro and Jallelia are running now." : "GSPro is running now; Jallelia is closed." : "GSPro is running now."
            : jalleliaRunning is { } runs2 ? runs2 ? "Jallelia is running now; GSPro is closed." : "GSPro and Jallelia are closed now." : "GSPro is closed now."
        : jalleliaRunning is { } runs ? runs ? "Jallelia is running now." : "Jallelia is closed now." : "";

    /// <summary>
    /// The state each bridge-report entry's window is in under the chosen mode (or the offer's
    /// default where no mode is chosen). An app the stand-down covers gets no state.
    /// </summary>
    public static Dictionary<string, string> EntryState(StaffModeOffer offer, StaffModeChoice choice)
    {
        bool StoodDown(string app) => offer.StoodDown?.Contains(app) ?? false;

        var states = new Dictionary<string, string>();
        var mode = choice.Mode ?? offer.Default;
        if (mode.GsproRunning is not null)
        {
            states[PresetGspro] = AppWindowRules.EntryState(StoodDown(PresetGspro) ? null : choice.Gspro);
        }

        if (mode.HasJallelia)
        {
            states["jallelia"] = AppWindowRules.EntryState(StoodDown("jallelia") ? null : choice.Jallelia);
        }

        return states;
    }
}
