using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelmeTor.Services;

/// <summary>The mode the bay chose itself — its own answer, held until the web's arrives.</summary>
/// <param name="Id">The bay's id for the choice; the web's <c>choice_id</c> may echo it back.</param>
/// <param name="Mode">The mode the bay chose.</param>
/// <param name="AtUtc">When the bay chose.</param>
/// <param name="From">Where the choice was made.</param>
/// <param name="BookingId">The booking the choice was made during; the web may name another, or none.</param>
/// <param name="EntryId">The standing entry holding the bay then, or null.</param>
/// <param name="SameMode">True when the chosen mode is the one already in force.</param>
public sealed record AppModeChoice(string Id, AppMode Mode, DateTime AtUtc, string From, int? BookingId,
    string? EntryId, bool SameMode = false);

/// <summary>
/// The mode the bay runs this booking's apps by: held between heartbeats, settled by every heartbeat's
/// app_mode — the web's block, the bay's own choice held until it is named, an entry's in its place —
/// announced as it changes, and told to the web when the bay chose.
/// </summary>
public sealed class AppModeService
{
    private readonly string _path;
    private readonly Action<string> _log;
    private readonly Func<DateTime> _nowUtc;

    private AppModeInfo? _block;
    private string? _blockJson;
    private AppModeChoice? _own;
    private bool _unreadableLogged;
    private int _missed;
    // A window chosen at the bay and sent with its mode is the choice's to keep while the web's answer for
    // that choice carries the mode without them: the apps then still run the bay's arrangement instead of
    // the web row's defaults replacing it.
    private (string Id, AppModeWindows Windows)? _kept;

    // Heartbeats without a block, this many in a row, read as the link being gone: the block then reads as
    // gone (offers none, apps follow their answers alone). Survives a blip the following heartbeat mends.
    public const int MissedBeforeGone = 3;

    // The mode in force, for threads that read it without the dispatcher. Updated on every save; read
    // lock-free.
    private volatile AppMode? _inForceNow;

    // The web's default, for threads that read it without the dispatcher. Updated on every save; read
    // lock-free.
    private volatile AppMode? _defaultNow;

    public AppModeService(Func<DateTime> nowUtc, Action<string> log, string? path = null)
    {
        _nowUtc = nowUtc;
        _log = log;
        _path = path ?? Path.Combine(AppConfigurationService.SettingsDir, "app-mode.json");
        Load();
        _inForceNow = InForce;
        _defaultNow = _block?.Default;
    }

    /// <summary>
    /// The modes this bay offers at all (the block; null when none). The mode in force meanwhile may be the
    /// bay's own <see cref="Unacknowledged"/> choice.
    /// </summary>
    public AppModeInfo? Block => _block;

    /// <summary>
    /// The mode in force this instant: the bay's own unacknowledged choice, else the web's choice, else the
    /// block's default; null when neither the bay nor the web has made one. When the web named the bay's
    /// own choice without its windows, the windows chosen at the bay are kept on the mode. Built fresh on
    /// every call.
    /// </summary>
    public AppMode? InForce
    {
        get
        {
            AppMode? mode = AppModeRules.InForce(_block, _own?.Id, _own?.Mode, _own?.AtUtc, _own?.EntryId);
            if (_kept is { } kept && _own is null && _block?.ChoiceId == kept.Id && mode is { Windows: null })
                return mode with { Windows = kept.Windows };
            return mode;
        }
    }

    /// <summary>
    /// <see cref="InForce"/>, readable from any thread. Written only at this service's saves, by every
    /// heartbeat and every bay choice.
    /// </summary>
    public AppMode? InForceAnyThread => _inForceNow;

    /// <summary>
    /// The web's <c>default</c> for <c>app_mode</c>, readable from any thread; updated on every save.
    /// </summary>
    public AppMode? DefaultAnyThread => _defaultNow;

    /// <summary>
    /// The bay's own choice awaiting the web's answer, or null.
    /// </summary>
    public AppModeChoice? Unacknowledged => _own;

    /// <summary>Raised with the old mode and the new when the mode in force changes.</summary>
    public event Action<AppMode?, AppMode?>? Changed;

    /// <summary>Raised when the bay chooses a mode; the app tells the web.</summary>
    public event Action<AppModeChoice, PinPrincipal?>? Chosen;

    /// <summary>
    /// Settles the bay's own choice against a heartbeat's app_mode: the web's block replaces what the bay
    /// offers, and the bay's own choice is settled once the block answers it. A heartbeat carrying no block
    /// is survived; <see cref="MissedBeforeGone"/> in a row read as the link being gone.
    /// </summary>
    public void ApplyBlock(string? json)
    {
        AppMode? before = InForce;
        if (json is null)
        {
            // No block this heartbeat: older builds send none, and a blip of the link may drop one. Unless
            // MissedBeforeGone blocks in a row are missing, the held modes carry on; after that the block
            // reads as gone (no shelf, apps follow their answers alone).
            if (_block is null && _own is null) return;
            _missed++;
            if (_block is not null && _missed < MissedBeforeGone)
            {
                _log($"This heartbeat carried no app_mode ({_missed} of {MissedBeforeGone} in a row): the held modes carry on.");
                return;
            }
            _block = null;
            _blockJson = null;
            _own = null;
            _kept = null;
            _log("app_mode is no longer delivered: this bay offers no modes, and the apps follow their answers alone.");
        }
        else
        {
            AppModeInfo? parsed = null;
            try { parsed = AppModeRules.Parse(JsonDocument.Parse(json).RootElement); }
            catch (JsonException) { }
            if (parsed is null)
            {
                // A shape this build cannot read: keep what is held and say so once.
                if (!_unreadableLogged) _log("app_mode arrived in a shape this build cannot read; the last mode carries on.");
                _unreadableLogged = true;
                return;
            }
            _unreadableLogged = false;
            _missed = 0;
            if (json == _blockJson) return;
            if (_block is null)
                _log($"app_mode received: this bay offers {parsed.Offered.Count} mode(s); in force {Describe(parsed.Mode)} ({parsed.Source}).");
            else if (!SameList(_block.Offered, parsed.Offered) || !parsed.Default.SameApps(_block.Default))
                _log($"app_mode: this bay now offers {Names(parsed.Offered)}, default {Describe(parsed.Default)}; it offered {Names(_block.Offered)}, default {Describe(_block.Default)}.");
            _block = parsed;
            _blockJson = json;
            // The bay's own choice is settled once the block answers it: named by its id, replaced by a
            // later choice, or taken over by an entry.
            if (_own is { } own && AppModeRules.OwnChoiceSettled(parsed, own.Id, own.AtUtc, own.EntryId))
            {
                _log(parsed.ChoiceId == own.Id
                    ? $"The web names the bay's choice {own.Id}: {Describe(parsed.Mode)} stands."
                    : parsed.ChoiceId is not null
                        ? $"A later choice from the web ({parsed.Source}, {parsed.ChoiceId}) replaces the bay's own {own.Id}."
                        // No choice_id was sent atop a standing choice of this bay: an entry took the bay.
                        : $"The {parsed.Source} entry {parsed.EntryId} took the bay after the bay's own choice {own.Id}: its mode replaces it.");
                // The web named the bay's own choice's id but not its windows, while carrying its mode with
                // none of their own: the bay's arrangement keeps running — remembered until named again.
                if (parsed.ChoiceId == own.Id && own.Mode.Windows is { } kept && parsed.Mode is { Windows: null } named
                    && named.SameApps(own.Mode))
                {
                    _kept = (own.Id, kept);
                    _log($"The web named choice {own.Id} without its windows: the bay keeps the ones chosen here.");
                }
                _own = null;
            }
            // Any answer naming a different choice drops the kept windows: the keeping is that one choice's.
            if (_kept is { } k && parsed.ChoiceId != k.Id) _kept = null;
        }
        Save();
        Raise(before);
    }

    /// <summary>
    /// The bay's own choice: in force at once, recorded for the web, and announced through Chosen (which the
    /// app fills and sends).
    /// </summary>
    public AppModeChoice Choose(AppMode mode, string from, int? bookingId, string? entryId, PinPrincipal? pin = null,
        bool report = true)
    {
        AppMode? before = InForce;
        bool same = mode.SameApps(before) && Equals(mode.Windows, before?.Windows);
        var choice = new AppModeChoice(Guid.NewGuid().ToString(), mode, _nowUtc(), from, bookingId, entryId, same);
        _own = choice;
        Save();
        // A caller that reports the choice itself passes report: false.
        _log(same
            ? $"Mode chosen at the bay ({from}): {Describe(mode)}, the mode already in force; choice {choice.Id}."
            : $"Mode chosen at the bay ({from}): {Describe(mode)}, was {Describe(before)}; choice {choice.Id}.");
        if (report) Chosen?.Invoke(choice, pin);
        Raise(before);
        return choice;
    }

    /// <summary>Raises the report for a choice again.</summary>
    public void Report(AppModeChoice choice, PinPrincipal? pin) => Chosen?.Invoke(choice, pin);

    /// <summary>
    /// The booking or entry the bay's own choice was made during has ended: the choice is dropped before the
    /// web named it.
    /// </summary>
    public void HolderEnded(int? bookingId, string? entryId)
    {
        if (_own is not { } own) return;
        if (!((bookingId is not null && own.BookingId == bookingId) || (entryId is not null && own.EntryId == entryId))) return;
        AppMode? before = InForce;
        _own = null;
        Save();
        _log($"The bay's own choice {own.Id} is over with {(entryId is not null && own.EntryId == entryId ? "entry " + entryId : $"booking {bookingId}")}, before the web named it.");
        Raise(before);
    }

    /// <summary>The server ran another booking on the same bay after the held one ended: the choice carries over with it.</summary>
    public void BookingContinued(int heldId, int nextId)
    {
        if (_own is { } own && own.BookingId == heldId)
        {
            _own = own with { BookingId = nextId };
            Save();
        }
    }

    private void Raise(AppMode? before)
    {
        AppMode? now = InForce;
        if (before is null ? now is null : before.SameApps(now) && Equals(before.Windows, now?.Windows)) return;
        // While the bay's own choice stands, the choice itself was already logged.
        if (_own is null) _log($"Mode in force: {Describe(now)}, was {Describe(before)}.");
        Changed?.Invoke(before, now);
    }

    private static bool SameList(IReadOnlyList<AppMode> a, IReadOnlyList<AppMode> b) =>
        a.Count == b.Count && a.Zip(b).All(pair => pair.First.SameApps(pair.Second));

    private static string Names(IReadOnlyList<AppMode> modes)
    {
        var names = modes.Select(Describe).ToArray();
        return names.Length == 0 ? "no mode" : string.Join(", ", names);
    }

    // The preset name when a mode is one, else AppModeRules.NameOf; "none" for no mode.
    private static string Describe(AppMode? mode) => mode is null ? "none" : mode.Preset ?? AppModeRules.NameOf(mode);

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_path));
            if (saved is null) return;
            // The block sits verbatim as it was sent, so the reader's "unchanged since last" holds across
            // restarts too.
            if (saved.Block is { } raw && AppModeRules.Parse(JsonDocument.Parse(raw).RootElement) is { } parsed)
            {
                _block = parsed;
                _blockJson = raw;
            }
            if (saved.ChoiceId is { } id && saved.ChoiceMode is { } mode && AppModeRules.ParseMode(mode) is { } chosen
                && saved.ChoiceAt is { } at)
                _own = new AppModeChoice(id, chosen, DateTime.SpecifyKind(at, DateTimeKind.Utc), saved.ChoiceFrom ?? "",
                    saved.BookingId, saved.EntryId);
            if (saved.KeptId is { } keptId && saved.KeptWindows is { } wires && AppModeWindowRules.ParseWindows(wires) is { } keptWindows)
                _kept = (keptId, keptWindows);
        }
        catch (Exception ex) { _log("Could not read the app mode file: " + ex.Message); }
    }

    private void Save()
    {
        _inForceNow = InForce;
        _defaultNow = _block?.Default;
        try
        {
            JsonElement? choiceMode = _own is null ? null : JsonSerializer.SerializeToElement(AppModeRules.ToWire(_own.Mode));
            JsonElement? keptWindows = _kept is { } kept ? JsonSerializer.SerializeToElement(AppModeWindowRules.ToWire(kept.Windows)) : null;
            File.WriteAllText(_path, JsonSerializer.Serialize(new Saved(
                _blockJson, _own?.Id, choiceMode, _own?.AtUtc, _own?.From, _own?.BookingId, _own?.EntryId,
                _kept?.Id, keptWindows)));
        }
        catch (Exception ex) { _log("Could not save the app mode file: " + ex.Message); }
    }

    private sealed record Saved(
        [property: JsonPropertyName("block")] string? Block,
        [property: JsonPropertyName("choice_id")] string? ChoiceId,
        [property: JsonPropertyName("choice_mode")] JsonElement? ChoiceMode,
        [property: JsonPropertyName("choice_at")] DateTime? ChoiceAt,
        [property: JsonPropertyName("choice_from")] string? ChoiceFrom,
        [property: JsonPropertyName("booking_id")] int? BookingId,
        [property: JsonPropertyName("entry_id")] string? EntryId,
        [property: JsonPropertyName("kept_id")] string? KeptId = null,
        [property: JsonPropertyName("kept_windows")] JsonElement? KeptWindows = null);
}
