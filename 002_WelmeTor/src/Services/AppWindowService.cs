using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelmeTor.Models;

namespace WelmeTor.Services;

// Starts and closes the bay's apps as the web's answers (and the bay's
// local entry) ask. Every relevant answer runs the closed list of
// AppWindowRules: a different booking is closed and started fresh
// under its own pass, and the same one continued under another id is
// left running as it is. An app opened while its answer says closed
// is closed again, unless Keep off is switched off for it. What was
// carried out is remembered, so each answer is acted on once.
public sealed class AppWindowService
{
    private const string LogSource = "AppWindows";
    private readonly Action<string, bool, PinPrincipal?, string?, string?, string?, string?> _request;
    private readonly Func<string, bool> _running;
    private readonly Func<string, bool> _busy;
    private readonly Func<int?> _currentBookingId;
    private readonly Func<DateTime> _serverNow;
    private readonly string _path;
    private readonly Dictionary<string, AppDesiredInfo> _delivered = [];
    // id per app whose answer was carried out (kept across restarts)
    private readonly Dictionary<string, string> _acted = [];
    // the last six ended manual actions per app, oldest first: an
    // answer still in hand that names one is not asked again
    private const int EndedKept = 6;
    private readonly Dictionary<string, List<string>> _ended = [];
    // the local entry while it stands (saved), and the ids of entries
    // already ended
    private AppLocalEntry? _entry;
    private readonly List<string> _endedEntries = [];
    // the entry and running state last carried out per app, when an
    // answer was first seen waiting, and when each app was last acted on
    private readonly Dictionary<string, (string Choice, bool Running)> _actedEntry = [];
    private readonly Dictionary<string, (string Carried, DateTime At)> _firstSeen = [];
    private readonly Dictionary<string, DateTime?> _actedAt = [];
    private string _unreadableLogged = "";
    // the booking this one was continued under (the web swaps it, never
    // the id, whenever an unattended booking is continued): its app is
    // left running as it is instead of being closed
    private int? _continuedTo;
    // since when an answer naming the current booking is awaited
    private DateTime? _awaitAnswerSince;
    // the pass in progress, fixed for everything one tick does at
    // this bay: its own Update, the closes and starts
    private string? _pass;
    // the keep state per app, computed when an answer changes (or the
    // entry changes, or a tick runs) and read by the UI thread
    private volatile (string App, AppKeepState State)[] _keep = [];

    // what was last put through per app, running or closed
    private readonly Dictionary<string, bool> _actedRunning = [];
    // for the log only: the identity already looked at, per app, so
    // the same answer waiting is not logged again every check
    private readonly Dictionary<string, string> _leftRunning = [];

    public AppWindowService(Action<string, bool, PinPrincipal?, string?, string?, string?, string?> onWindowDown,
        Func<string, bool> isRunning,
        Func<string, bool> isBusy,
        Func<int?> currentBookingId,
        Func<DateTime> serverNow,
        string? path = null)
    {
        _request = onWindowDown;
        _running = isRunning;
        _busy = isBusy;
        _currentBookingId = currentBookingId;
        _serverNow = serverNow;
        _path = path ?? Path.Combine(AppConfigurationService.SettingsDir, "app-windows.json");
        Load();
    }

    // the booking just ended
    public Func<int?>? EndedBookingId { get; set; }
    // the web's next booking for this bay
    public Func<int?>? AheadBookingId { get; set; }
    // the operator's own answer, if the app is open and unresolved
    public Func<AppModeChoice?>? OwnChoice { get; set; }
    // "what changed", for logs only, when a running app has to be
    // restarted to read new settings; null when nothing asks a restart
    public Func<string, string?>? RestartForSettings { get; set; }
    // false when Keep off is switched off for the app on this bay
    public Func<string, bool>? KeepOff { get; set; }

    private void MarkEnded(string app, string id)
    {
        if (!_ended.TryGetValue(app, out var ids)) _ended[app] = ids = [];
        ids.Remove(id);
        ids.Add(id);
        if (ids.Count > EndedKept) ids.RemoveRange(0, ids.Count - EndedKept);
    }

    private bool IsEnded(string app, string? id) =>
        id is not null && _ended.TryGetValue(app, out var ids) && ids.Contains(id);

    private void RefreshKeep()
    {
        _keep = AppWindowRules.Apps
            .Select(app => (app, AppWindowRules.KeepStateOf(_awaitAnswerSince.HasValue, WantNow(app), _acted.GetValueOrDefault(app))))
            .ToArray();
    }

    public AppKeepState KeepState(string app)
    {
        foreach (var (a, state) in _keep)
        {
            if (a == app) return state;
        }
        return AppKeepState.None;
    }

    // the answer in hand, with the operator's own choice on top,
    // unless spent: an entry or a manual action already ended is not
    // asked again
    private AppWant? WantNow(string app)
    {
        var now = _serverNow();
        var answer = _delivered.TryGetValue(app, out var d) ? d : null;
        var want = AppWindowRules.EffectiveWant(_entry, app, answer, now);
        var own = OwnChoice?.Invoke();
        if (own is not null)
        {
            want = AppWindowRules.WithOwnChoice(want,
                AppModeRules.RunningOf(own.Mode, app),
                own.Id, own.BookingId,
                _acted.GetValueOrDefault(app));
        }
        want = AppWindowRules.WithoutEndedBooking(want, EndedBookingId?.Invoke());
        // an entry already ended
        if (want?.EntryId is { } entry && _endedEntries.Contains(entry)) return null;
        // a manual action already ended
        if (want is { Manual: true } w && IsEnded(app, w.ActionId)) return null;
        return want;
    }

    public bool? Wants(string app) => WantNow(app)?.Running;

    // every answer asked has been carried out and has taken effect
    public bool Settled
    {
        get
        {
            var now = _serverNow();
            foreach (var app in AppWindowRules.Apps)
            {
                if (WantNow(app) is not { } want) continue;
                if (_acted.GetValueOrDefault(app) != want.Identity) return false;
                if (_busy(app)) return false;
                if (AppWindowRules.Settling(_actedAt.GetValueOrDefault(app), now)) return false;
                if (_running(app) != want.Running) return false;
            }
            return true;
        }
    }

    public void ApplyDesired(string? json)
    {
        if (json is null) return;
        Dictionary<string, AppDesiredInfo> map;
        IReadOnlyList<string> unreadable;
        try
        {
            map = AppWindowRules.Parse(JsonDocument.Parse(json).RootElement,
                out unreadable);
        }
        catch (JsonException)
        {
            App.Log(LogSource, "app_desired arrived in a shape this build cannot read; the last answers carry on.");
            return;
        }
        foreach (var (app, info) in map)
        {
            _delivered[app] = info;
        }
        _awaitAnswerSince = null;
        // logged once per unreadable shape, not at heartbeat pace
        var label = string.Join(", ", unreadable);
        if (label != _unreadableLogged)
        {
            _unreadableLogged = label;
            if (label.Length > 0)
            {
                App.Log(LogSource, $"app_desired: the entry for {label} is in a shape this build cannot read (no known state, or no good_until); its last answer carries on.");
            }
        }
        RefreshKeep();
    }

    public void RefreshNow() => RefreshKeep();

    // a new local entry: the one it replaces ends there, and the apps
    // are acted on right away, without waiting for a data change or a
    // window event
    public void OpenEntry(string id, string source, Dictionary<string, string> state, DateTime? expiresUtc)
    {
        var old = _entry;
        if (old is not null && old.Id != id) MarkEntryEnded(old.Id);
        _entry = new AppLocalEntry(id, source, state, _serverNow(), expiresUtc);
        // apps the entry asks for: their manual answers are ended, so
        // the entry applies now. hold changes nothing (the bay keeps on)
        foreach (var (app, v) in state)
        {
            if (v == "hold" || !_delivered.TryGetValue(app, out var info)) continue;
            if (AppWindowRules.Want(info, _serverNow()) is { Manual: true } w && w.ActionId is { } act) MarkEnded(app, act);
        }
        Save();
        App.Log(LogSource, $"The {Describe(source)} {id} opened at the bay asks: " +
            string.Join(", ", state.Select(s => $"{AppWindowRules.Name(s.Key)} {s.Value}")) +
            (expiresUtc is { } until ? $", until {until:HH:mm:ss}Z" : ""));
        Tick();
    }

    // the entry no longer stands at the bay
    public void EntryEnded(string id, bool ignoreAnswers = true)
    {
        if (string.IsNullOrEmpty(id)) return;
        if (_entry?.Id == id)
        {
            App.Log(LogSource, $"The {Describe(_entry.Source)} {id} is over at the bay; its state for the apps goes with it");
            _entry = null;
            // when the answers count: an answer already in hand that
            // names the current booking is acted on now; otherwise the
            // next answer is awaited
            if (!ignoreAnswers)
            {
                var now = _serverNow();
                var booking = _currentBookingId();
                if (AppWindowRules.Apps.Any(app => _delivered.TryGetValue(app, out var d) && AppWindowRules.AnswerNamesBooking(d, now, booking)))
                {
                    App.Log(LogSource, $"The answer already in hand names booking {booking}: acted on now, with no wait for the next heartbeat");
                }
                else
                {
                    _awaitAnswerSince = now;
                }
            }
        }
        if (ignoreAnswers)
        {
            _endedEntries.Remove(id);
            _endedEntries.Add(id);
            if (_endedEntries.Count > EndedKept) _endedEntries.RemoveRange(0, _endedEntries.Count - EndedKept);
        }
        Save();
        RefreshKeep();
    }

    private void MarkEntryEnded(string id)
    {
        _endedEntries.Remove(id);
        _endedEntries.Add(id);
        if (_endedEntries.Count > EndedKept) _endedEntries.RemoveRange(0, _endedEntries.Count - EndedKept);
    }

    // the open local entry's state for one app, as its source and
    // value; null when none stands or it has expired
    public (string Source, string Value)? EntryStateFor(string app)
    {
        var entry = _entry;
        if (entry is null || entry.ExpiresUtc is { } e && _serverNow() >= e) return null;
        return entry.State.TryGetValue(app, out var v) ? (entry.Source, v) : null;
    }

    private static string Describe(string source) =>
        source == "staff_lock" ? "Staff key only lock" : "staff use";

    // the web tells this bay a booking was continued under another id:
    // keep this booking's apps running through the swap instead of
    // closing them
    public void BookingContinued(int heldId, int nextId)
    {
        _continuedTo = nextId;
    }

    public void Tick()
    {
        try { TickCore(); }
        finally { RefreshKeep(); }
    }

    private string Pass() => _pass ??= Guid.NewGuid().ToString();

    private void TickCore()
    {
        _pass = null;
        var now = _serverNow();
        if (_awaitAnswerSince is { } since)
        {
            if (now - since < AppWindowRules.BookingWait) return;
            // waited long enough: act on what is in hand
            _awaitAnswerSince = null;
        }
        // the booking this bay stands at now
        var current = _currentBookingId();
        foreach (var app in AppWindowRules.ActOrder(a => WantNow(a) is { } w ? w.Running : null))
        {
            var info = _delivered.TryGetValue(app, out var d) ? d : (AppDesiredInfo?)null;
            var prev = _acted.TryGetValue(app, out var p) ? p : null;
            if (WantNow(app) is not { } want)
            {
                if (prev is not null)
                {
                    _acted.Remove(app);
                    Save();
                    App.Log(LogSource, $"{AppWindowRules.Name(app)}: nothing is asked now ({AppWindowRules.NothingAskedWhy(info, now)}); the app is left as it is");
                }
                continue;
            }
            if (want.Identity != prev)
            {
                // the answer due now may name a booking that has not
                // arrived yet; it is acted on when that booking holds
                // the bay. The wait counts from the first time the
                // answer was seen here
                var first = _firstSeen.TryGetValue(app, out var f) && f.Carried == want.Identity
                    ? f.At : now;
                _firstSeen[app] = (want.Identity, first);
                if (AppWindowRules.WaitsForBooking(want, current, first, now, AheadBookingId?.Invoke()))
                {
                    if (first == now) App.Log(LogSource, $"{AppWindowRules.Name(app)}: {want.Identity} is due; waiting for the bay to hold booking {want.BookingId} before the start");
                    continue;
                }
                _firstSeen.Remove(app);
                // the bay's local entry already carried out with the
                // same running state and choice: only remembered
                if (want.EntryId is { } entryId && _actedEntry.TryGetValue(app, out var ae) &&
                    ae.Choice == entryId && ae.Running == want.Running &&
                    AppWindowRules.ChoiceIdOf(want.Identity) == AppWindowRules.ChoiceIdOf(prev))
                {
                    _acted[app] = want.Identity;
                    Save();
                    continue;
                }
                // the same booking under another id: the app keeps
                // running undisturbed; it is logged once, then left alone
                bool? running;
                if (!_actedRunning.TryGetValue(app, out var wasRunning)) running = null;
                else running = wasRunning;
                if (AppWindowRules.ContinuesWithoutActing(running, prev, want, _continuedTo, current))
                {
                    App.Log(LogSource, $"{AppWindowRules.Name(app)}: {want.Identity} is the same party's next booking ({current}) under another window id: one booking, nothing to do (the web says the id does not change: report this)");
                    _acted[app] = want.Identity;
                    if (want.EntryId is { } changedId) _actedEntry[app] = (changedId, want.Running);
                    else _actedEntry.Remove(app);
                    Save();
                    continue;
                }
                Act(app, want);
            }
            else
            {
                Keep(app, want, now);
            }
        }
    }

    private void Act(string app, AppWant want)
    {
        RefreshKeep();
        // a mode switch carries the choice's id along with the request
        var modeSwitch = AppWindowRules.IsModeSwitch(
            _acted.GetValueOrDefault(app), want.Identity) ? AppWindowRules.ChoiceIdOf(want.Identity) : null;
        _acted[app] = want.Identity;
        if (want.EntryId is { } entryId) _actedEntry[app] = (entryId, want.Running);
        else _actedEntry.Remove(app);
        _actedRunning[app] = want.Running;
        _actedAt[app] = _serverNow();
        Save();
        var changeKind = modeSwitch is { } ? "mode_switch" : "app_answer";

        var name = AppWindowRules.Name(app);
        if (want.Running && want.Fresh && _running(app))
        {   // another party's play in a window already there: close
            // and start a fresh one, both under this pass
            var pass = Pass();
            App.Log(LogSource, $"{name}: a different party's booking takes over ({want.Identity}): closed and started fresh (pass {pass})");
            _request(app, false, null, changeKind, AppWindowRules.ActionIdOf(want.Identity), null, pass);
            _request(app, true, null, changeKind, AppWindowRules.ActionIdOf(want.Identity), null, pass);
        }
        else if (want.Running && _running(app) &&
                 RestartForSettings?.Invoke(app) is { } settings)
        {   // running, but its settings changed: the app reads them
            // only at start, so close and start under this pass
            var pass = Pass();
            App.Log(LogSource, $"{name}: running, and {settings} ({want.Identity}): closed and started (pass {pass})");
            _request(app, false, null, changeKind, AppWindowRules.ActionIdOf(want.Identity), modeSwitch, pass);
            _request(app, true, null, changeKind, AppWindowRules.ActionIdOf(want.Identity), modeSwitch, pass);
        }
        else
        {   // an ordinary start or close for this identity
            var how = modeSwitch switch
            {
                not null when want.Running => $"running under the mode chosen ({want.Identity}; pass {Pass()})",
                not null => $"closed under the mode chosen ({want.Identity}; pass {Pass()})",
                _ => $"{(want.Running ? "start" : "close")} for {want.Identity} (pass {Pass()})",
            };
            App.Log(LogSource, $"{name}: {how}");
            _request(app, want.Running, null, changeKind, AppWindowRules.ActionIdOf(want.Identity), modeSwitch, _pass);
        }
    }

    // the answer already carried out: an app started while its answer
    // says closed is closed again, unless Keep off is switched off
    private void Keep(string app, AppWant want, DateTime now)
    {
        // an act still in flight or settling is left to finish
        if (_busy(app) ||
            AppWindowRules.Settling(_actedAt.GetValueOrDefault(app), now)) return;
        var was = _running(app);
        var name = AppWindowRules.Name(app);
        var change = "app_answer";
        if (want.Running)
        {
            // asked running: nothing to keep closed
            return;
        }
        if (!was)
        {
            _leftRunning.Remove(app);
            return;
        }
        if (KeepOff?.Invoke(app) == false)
        {   // kept on purpose: leave it running, and say so once
            if (_leftRunning.GetValueOrDefault(app) != want.Identity)
            {
                _leftRunning[app] = want.Identity;
                App.Log(LogSource, $"{name} was started while its answer is closed ({want.Identity}): left running, Keep off is switched off for it on this bay");
            }
            return;
        }
        App.Log(LogSource, $"{name} was started while its answer is closed ({want.Identity}): closed again");
        _request(app, false, null, change, AppWindowRules.ActionIdOf(want.Identity), null, null);
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_path));
            if (saved is null) return;
            foreach (var (k, v) in saved.Acted ?? []) _acted[k] = v;
            foreach (var (k, v) in saved.Ended ?? []) _ended[k] = [.. v];
            _entry = saved.Entry;
            _endedEntries.AddRange(saved.EndedEntries ?? []);
        }
        catch (Exception e) { App.Log(LogSource, "Could not read the app windows file: " + e.Message); }
    }

    private void Save()
    {
        try { File.WriteAllText(_path, JsonSerializer.Serialize(new Saved(_acted, _ended, _entry, _endedEntries))); }
        catch (Exception e) { App.Log(LogSource, "Could not save the app windows file: " + e.Message); }
    }

    private sealed record Saved(
        [property: JsonPropertyName("acted")] Dictionary<string, string> Acted,
        [property: JsonPropertyName("ended_ids")] Dictionary<string, List<string>>? Ended,
        [property: JsonPropertyName("entry")] AppLocalEntry? Entry = null,
        [property: JsonPropertyName("ended_entries")] List<string>? EndedEntries = null);
}
