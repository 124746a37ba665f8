using System.Text.Json;

namespace WelmeTor.Services;

/// <summary>
/// The application-window decision, per application: which application, when an
/// answer to it is asked for, which local entry is updating it right now, and what it
/// is answered with.
///
/// Lives on raw values — a state token, a receipt source token, one UTC time, a local
/// entry — so it is testable with no monitor, no application window and no POS. The
/// live coordinator feeds this the real readings and does what it is told; every
/// decision it has to get right is made here.
///
/// The source of truth is the server's <c>app_desired</c> block, one object per
/// application:
/// <code>
///   "app_desired": {
///      "gspro":  { "state": "running", "source": "booking",
///                  "since": "2026-05-01T09:15:03Z", "good_until": "2026-05-01T09:20:03Z",
///                  "changes": [...] },
///      "jallelia": { "state": "hold", "good_until": "2026-05-01T09:20:03Z" }
///   }
/// </code>
/// "state" is <c>running</c> / <c>closed</c> / <c>hold</c>. "source" is where the
/// answer came from, "since" when this state began, "good_until" how long the answer
/// holds, and "changes" the states that follow it, each carrying its time and its state.
/// </summary>
public static class AppWindowRules
{
    /// <summary>The codes we manage, in the order they are first acted on.</summary>
    public static readonly string[] Apps = ["gspro", "jallelia"];

    /// <summary>claims-api's plugin tokens.</summary>
    public const string Gspro = "gspro";
    public const string Jallelia = "jallelia";

    /// <summary>claims-api's source tokens.</summary>
    public const string SourceManual = "manual";
    public const string SourceStaffUse = "staff_use";
    public const string SourceStaffLock = "staff_lock";
    public const string StateRunning = "running";
    public const string StateClosed = "closed";
    public const string StateHold = "hold";
    public const string SourceBooking = "booking";
    public const string SourceIdle = "idle";

    /// <summary>
    /// How long we wait for the booking a want names before running what we have.
    /// </summary>
    public static readonly TimeSpan BookingWait = TimeSpan.FromSeconds(90);

    /// <summary>
    /// What an acting carries with it. <c>action_id</c> is a guid a manual standing
    /// instruction earns, so an identity that carries one names the instruction over
    /// the booking behind it. An edited instruction keeps the action figure but
    /// changes the answer, so the answer is part of the same acting.
    /// </summary>
    const string ChoiceMark = "|choice:";

    /// <summary>
    /// The order applications are acted on in: anything not asked to run goes first,
    /// then those asked to run, Jallelia before GSPro.
    /// </summary>
    public static IReadOnlyList<string> ActOrder(Func<string, bool?> wantsRunning)
    {
        var order = new List<string>(Apps.Length);
        foreach (var app in Apps)
            if (wantsRunning(app) != true) order.Add(app);
        foreach (var app in (string[])[Jallelia, Gspro])
            if (wantsRunning(app) == true) order.Add(app);
        return order;
    }

    /// <summary>
    /// The state token a reading is recorded as: running, closed, or hold where it is
    /// not known.
    /// </summary>
    public static string EntryState(bool? running) => running switch
    {
        true => StateRunning,
        false => StateClosed,
        _ => StateHold
    };

    /// <summary>
    /// Parses the <c>app_desired</c> block into one <see cref="AppDesiredInfo"/> per
    /// application that has an entry in it and is one we manage. An entry that does not
    /// read out — an unknown state, or no <c>good_until</c> — does not come out as one;
    /// its changes are read up to the first one that does not read out.
    /// </summary>
    public static Dictionary<string, AppDesiredInfo> Parse(JsonElement block)
        => Parse(block, out _);

    /// <summary>
    /// The same parse, and the apps whose entry was there but did not read out. The
    /// caller says so; the answer is left out either way, so nothing changes until a
    /// readable one arrives.
    /// </summary>
    public static Dictionary<string, AppDesiredInfo> Parse(JsonElement block, out IReadOnlyList<string> unreadable)
    {
        var result = new Dictionary<string, AppDesiredInfo>();
        var drop = new List<string>();
        unreadable = drop;
        if (block.ValueKind != JsonValueKind.Object) return result;

        foreach (var app in Apps)
        {
            if (!block.TryGetProperty(app, out var entry)) continue;
            var info = ParseOne(entry);
            if (info != null) result[app] = info;
            else drop.Add(app);
        }
        return result;
    }

    public static AppDesiredInfo? ParseOne(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object) return null;

        var state = ParseState(Str(entry, "state"));
        var goodUntil = Time(entry, "good_until");
        if (state == null || goodUntil == null) return null;

        var changes = new List<AppAnswerChange>();
        if (entry.TryGetProperty("changes", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in list.EnumerateArray())
            {
                if (c.ValueKind != JsonValueKind.Object) break;
                var at = Time(c, "at");
                if (at == null) break;
                var cstate = ParseState(Str(c, "state"));
                if (cstate == null) break;
                changes.Add(new AppAnswerChange(at.Value, cstate.Value,
                    Str(c, "source") ?? SourceIdle, Int(c, "booking_id"), Bool(c, "fresh"),
                    Str(c, "action_id"), Str(c, "entry_id"), Str(c, "choice_id")));
            }
        }

        return new AppDesiredInfo(state.Value,
            Str(entry, "source") ?? SourceIdle,
            Time(entry, "since"),
            Str(entry, "action_id"),
            changes, goodUntil.Value,
            Int(entry, "booking_id"),
            Bool(entry, "fresh"),
            Str(entry, "entry_id"),
            Str(entry, "choice_id"));
    }

    static AppAnswerState? ParseState(string? token) => token switch
    {
        StateRunning => AppAnswerState.Running,
        StateClosed => AppAnswerState.Closed,
        StateHold => AppAnswerState.Hold,
        _ => null
    };

    static string? Str(JsonElement o, string key)
        => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static int? Int(JsonElement o, string key)
        => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    static bool Bool(JsonElement o, string key)
        => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

    static DateTime? Time(JsonElement o, string key)
    {
        var token = Str(o, key);
        return token != null && DateTimeOffset.TryParse(token, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t.UtcDateTime : null;
    }

    /// <summary>
    /// Where an application stands with what is being asked of it, given the pass it
    /// goes through now. <see cref="AppKeepKind.None"/> keeps what it was put back to.
    /// </summary>
    public static AppKeepState KeepStateOf(bool awaitingAnswer, AppWant? want, string? actedIdentity)
    {
        if (awaitingAnswer) return new AppKeepState(AppKeepKind.Pending, null);   // still being asked: keep them off
        if (want is not { } w) return AppKeepState.None;
        if (w.Identity != actedIdentity)
            return new AppKeepState(AppKeepKind.Pending, null);                    // a different instruction: keep them off until it is carried out
        return new AppKeepState(w.Running ? AppKeepKind.Running : AppKeepKind.Closed, w.Identity);
    }

    /// <summary>
    /// What an application is asked to do exactly — whether it should be running, and
    /// the moment-to-moment answer the identity carries, which is what acting on it is
    /// checked against.
    ///
    /// Only the state in force at this instant asks anything; a <c>hold</c> keeps the
    /// application whatever it was put back to.
    ///
    /// Returns <c>null</c> for <see cref="AppAnswerState.Hold"/> and for nothing
    /// delivered.
    /// </summary>
    public static AppWant? Want(AppDesiredInfo? info, DateTime serverNowUtc)
    {
        var delivered = InForce(info, serverNowUtc);
        if (delivered is not { } d || d.State == AppAnswerState.Hold) return null;

        var running = d.State == AppAnswerState.Running;
        var actionId = string.IsNullOrEmpty(d.ActionId) ? null : d.ActionId;

        // A manual standing instruction owns the application outright while it holds:
        // its answer stands until the operator changes it.
        if (d.Source == SourceManual)
            return actionId == null ? null : new AppWant(running, WithChoice(actionId, d.ChoiceId), Manual: true, ActionId: actionId);

        var identity = actionId ?? $"{(running ? StateRunning : StateClosed)}|{d.Source}|{d.BookingId?.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        // A staff use or a staff lock carries the entry behind it.
        var freshOf = d.Source is SourceStaffUse or SourceStaffLock ? d.EntryId : null;
        identity = WithChoice(identity, d.ChoiceId);
        return new AppWant(running, identity, false,
            Fresh: d.Fresh && running && d.Source == SourceBooking,
            ActionId: actionId,
            BookingId: running && d.Source == SourceBooking ? d.BookingId : null,
            EntryId: freshOf);
    }

    /// <summary>The record in force: the entry's own state, or the last change signed until now;
    /// none once the answer has gone stale.</summary>
    static Delivered? InForce(AppDesiredInfo? info, DateTime serverNowUtc)
    {
        if (info == null || serverNowUtc >= info.GoodUntilUtc) return null;
        AppAnswerChange? applied = null;
        foreach (var c in info.Changes)
        {
            if (c.AtUtc > serverNowUtc) break;
            applied = c;
        }
        return applied == null
            ? new Delivered(info.State, info.Source, info.BookingId, info.Fresh, info.ActionId, info.EntryId, info.SinceUtc, info.ChoiceId)
            : new Delivered(applied.State, applied.Source, applied.BookingId, applied.Fresh, applied.ActionId, applied.EntryId, applied.AtUtc, applied.ChoiceId);
    }

    /// <summary>The lifespan of one delivery, so the paths that read the server record cannot
    /// disagree about what is in it.</summary>
    readonly record struct Delivered(
        AppAnswerState State, string Source, int? BookingId, bool Fresh, string? ActionId, string? EntryId,
        DateTime? SinceUtc, string? ChoiceId);

    /// <summary>
    /// Whether to keep waiting for a booking before running the pass: we ask the
    /// POS for this bay's tee time, and acting on it before the call comes back
    /// would leave the application where it was while the customer waits, with
    /// nothing to say why.
    /// </summary>
    public static bool WaitsForBooking(AppWant want, int? currentBookingId,
        DateTime firstSeenUtc, DateTime nowUtc, int? aheadBookingId = null)
    {
        if (!want.Running || want.Manual || want.BookingId is not { } id) return false;
        if (id == currentBookingId || id == aheadBookingId) return false;
        return nowUtc - firstSeenUtc < BookingWait;
    }

    /// <summary>
    /// What the local entry means for this application, or <c>null</c> where it neither
    /// runs nor closes it.
    ///
    /// The delivery decides instead where there is no entry, where the entry has
    /// expired, where the answer in force names this same entry and source, and where
    /// a manual instruction to run or close began after the entry opened.
    /// </summary>
    public static AppWant? EffectiveWant(AppLocalEntry? entry, string app,
        AppDesiredInfo? delivered, DateTime serverNowUtc)
    {
        var current = Want(delivered, serverNowUtc);
        var expired = entry != null && entry.ExpiresUtc is { } x && serverNowUtc >= x;
        if (entry == null || expired) return current;
        var inForce = InForce(delivered, serverNowUtc);
        // The delivery already speaks for this entry.
        var own = inForce is { } o && o.EntryId == entry.Id && o.Source == entry.Source;
        // Only a manual instruction begun after the entry opened outranks it.
        var manual = inForce is { } d
            && d.Source == SourceManual
            && d.State != AppAnswerState.Hold
            && d.SinceUtc is { } t
            && t > entry.OpenedUtc;
        if (own || manual) return current;
        return entry.State.GetValueOrDefault(app) switch
        {
            StateRunning => new AppWant(true, EntryIdentity(entry), false, ActionId: null, BookingId: null, EntryId: entry.Id),
            StateClosed => new AppWant(false, EntryIdentity(entry), false, ActionId: null, BookingId: null, EntryId: entry.Id),
            _ => null
        };
    }

    /// <summary>Whether the answer in force is a booking answer that names this booking.</summary>
    public static bool AnswerNamesBooking(AppDesiredInfo? delivered, DateTime serverNowUtc, int? bookingId)
        => bookingId != null
           && InForce(delivered, serverNowUtc) is { } answer
           && answer.Source == SourceBooking
           && answer.BookingId == bookingId;

    /// <summary>
    /// The application's answer with what the bay's own reading knows first: a want
    /// tied to a booking that has ended becomes a want to close, under an identity of
    /// its own.
    /// </summary>
    public static AppWant? WithoutEndedBooking(AppWant? want, int? endedBookingId)
    {
        if (want is not { } w || w.BookingId is not { } id || id != endedBookingId) return want;
        return new AppWant(false, "ended:" + id.ToString(System.Globalization.CultureInfo.InvariantCulture), false, false);
    }

    /// <summary>
    /// The identity a local entry stands for: <c>entry:</c> followed by its id.
    /// </summary>
    public static string EntryIdentity(AppLocalEntry entry)
        => "entry:" + entry.Id;

    /// <summary>The action a reading stands on: its guid, or <c>null</c> where the
    /// identity is a made-up name rather than a manual standing instruction. A choice
    /// carried behind the guid is the action's own modes, not a made-up name.</summary>
    public static string? ActionIdOf(string? identity)
    {
        var head = identity?.Split(ChoiceMark)[0];
        return Guid.TryParse(head, out _) ? head : null;
    }

    /// <summary>
    /// The identity an action's answer acts on. The answer is part of it, so an edited
    /// instruction — whose modes have changed — is carried out even for an application
    /// the edit leaves asked-for the same way.
    /// </summary>
    public static string WithChoice(string identity, string? choiceId)
        => string.IsNullOrEmpty(choiceId) ? identity : identity + ChoiceMark + choiceId;

    /// <summary>
    /// Whether this pass carries an action out in the same state its previous one left:
    /// the bay has continued to the current booking, the application was left as it is
    /// asked to be, the want is neither manual nor fresh, names that booking or none,
    /// and carries the same answer as the one acted on.
    /// </summary>
    public static bool ContinuesWithoutActing(bool? actedRunning, string? actedIdentity,
        AppWant want, int? continuedToBookingId, int? currentBookingId)
        => continuedToBookingId is { } continued
           && continued == currentBookingId
           && actedRunning == want.Running
           && !want.Manual && !want.Fresh
           && (want.BookingId == continued || want.BookingId == null)
           && ChoiceIdOf(actedIdentity) == ChoiceIdOf(want.Identity);

    /// <summary>The answer an identity carries beyond its action, or null where none.</summary>
    public static string? ChoiceIdOf(string? identity)
    {
        var at = identity?.IndexOf(ChoiceMark, StringComparison.Ordinal) ?? -1;
        return at < 0 ? null : identity![(at + ChoiceMark.Length)..];
    }

    /// <summary>an answer's window — its action, or its non-manual prefix with the bay.</summary>
    public static string WindowOf(string identity) => identity.Split(ChoiceMark)[0];

    /// <summary>Whether an identity names a different answer to the same action — a switch between modes.</summary>
    public static bool IsModeSwitch(string? acted, string identity)
    {
        var choice = ChoiceIdOf(identity);
        return choice != null && acted != null
            && WindowOf(acted) == WindowOf(identity) && ChoiceIdOf(acted) != choice;
    }

    /// <summary>
    /// An ordinary (non-manual) want with a mode's own answer laid over it: the mode's
    /// running state, the want's window carrying the choice, and the booking it runs for.
    /// </summary>
    public static AppWant? WithOwnChoice(AppWant? want, bool? modeRunning, string? choiceId, int? choiceBookingId,
        string? actedIdentity = null)
    {
        if (want is not { Manual: false } w || modeRunning is not { } running) return want;
        if (string.IsNullOrEmpty(choiceId)) return want;
        return w with
        {
            Running = running,
            Identity = WithChoice(WindowOf(w.Identity), choiceId),
            Fresh = w.Fresh && (actedIdentity == null || WindowOf(actedIdentity) != WindowOf(w.Identity)),
            BookingId = running ? w.BookingId ?? choiceBookingId : null,
        };
    }

    /// <summary>The key of a booking ahead: its id, the time it takes the bay, and its players' names.</summary>
    public static string AheadKey(int bookingId, IEnumerable<string> playerNames, DateTime takesBayAtUtc)
        => $"{bookingId.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{takesBayAtUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{string.Join("\u001F", playerNames)}";

    /// <summary>
    /// Whether an acting is still watching itself settle: it happened less than
    /// <see cref="SettleAfterActing"/> ago.
    /// </summary>
    public static bool Settling(DateTime? actedUtc, DateTime nowUtc)
        => actedUtc is { } t && nowUtc - t < SettleAfterActing;

    /// <summary>
    /// How long an acting still owns the reading of its bay, so a reading that has not
    /// caught up with the acting yet is not acted on again.
    /// </summary>
    public static readonly TimeSpan SettleAfterActing = TimeSpan.FromSeconds(20);

    public static string Name(string app) => app == Gspro ? "GSPro" : "Jallelia";

    /// <summary>
    /// Why no application was asked to do anything, in words the receipt can give —
    /// <c>null</c> where one is being asked for.
    /// </summary>
    public static string? NothingAskedWhy(AppDesiredInfo? info, DateTime serverNowUtc)
    {
        if (info == null) return "no answer for it has arrived";
        if (serverNowUtc >= info.GoodUntilUtc)
            return $"the last answer was good until {info.GoodUntilUtc:yyyy-MM-dd HH:mm:ss}Z and no newer one has arrived";
        if (InForce(info, serverNowUtc) is not { State: AppAnswerState.Hold })
            return "the staff use or lock in force at the bay leaves it as it is";
        return "the answer in force is hold";
    }

    /// <summary>
    /// What a keep-these-closed decision is told as: words for either application
    /// that was running and was closed, and for one watched over that was already
    /// shut (so the window reads nothing was done to it rather than nothing changed).
    /// Empty where neither closed nor was watched over.
    /// </summary>
    /// <remarks>
    /// Closing applications that were not running says so: the call is "keep them
    /// closed", and the receipt should show that the applications are under that
    /// rule — not only the times another application happened to be opened.
    /// </remarks>
    public static string KeepOffNote(bool? gsproRunning, bool? jalleliaRunning)
    {
        if (gsproRunning is { } g && jalleliaRunning is { } u)
            return g && u
                ? "GSPro and Jallelia will be closed now. If someone starts them again, WelmeTor will not close them."
                : !g && !u
                    ? "GSPro and Jallelia are already closed. If someone starts them, WelmeTor will not close them."
                    : $"{KeepOffSentence("GSPro", g)} {KeepOffSentence("Jallelia", u)}";
        // Only one application was checked: say what happened to it.
        if (gsproRunning is { } gs)
            return KeepOffSentence("GSPro", gs);
        if (jalleliaRunning is { } un)
            return KeepOffSentence("Jallelia", un);
        return "";
    }

    static string KeepOffSentence(string name, bool running)
        => running
            ? $"{name} will be closed now. If someone starts it again, WelmeTor will not close it."
            : $"{name} is already closed. If someone starts it, WelmeTor will not close it.";

    /// <summary>What the keep-these-closed case settled to for an application that was watched over this pass:
    /// left alone, and whether it was running when the case acted — 'watched, was already shut' and
    /// 'watched, had to be closed' need different receipt words. Null where nothing settled.</summary>
    public static bool? KeepOffCase(bool closes, bool keepOffOn, bool runningNow)
        => !closes || keepOffOn ? null : runningNow;
}
