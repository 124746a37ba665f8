using System.IO;
using System.Text.Json;
using System.Threading;
using WelmeTor.Windows;

namespace WelmeTor.Services;

public static class BayEventOutbox
{
    // Every queued event, in order, next to the settings. The queue is small, so a whole-file JSON
    // rewrite after each change is cheap, and a crash or a power cut can't lose a queued event.
    private const string StateFileName = "bay-events-outbox.json";
    private static readonly TimeSpan DrainDebounce = TimeSpan.FromSeconds(3);
    // Hard ceiling on what's buffered: a bay offline for days must not fill the disk.
    private const int MaxQueued = 300;
    // Events per POST.
    private const int BatchSize = 100;

    private static readonly object _lock = new();
    private static readonly List<BayEvent> _queue = new();
    private static bool _enabled = true;
    private static readonly HashSet<string> _glued = new(StringComparer.Ordinal);
    private static SubscriptionService? _subscription;
    private static int _drainInFlight;
    private static System.Threading.Timer? _debounceTimer;
    private static int _togetherDepth;
    private static List<string>? _togetherIds;

    // The one PIN context key whose value is a list of digit runs.
    internal const string PinAttemptsKey = "pin_attempts";

    private static readonly HashSet<string> AllowedPinContextKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "booking_pin_source",
        "booking_pin_installed_at",
        "booking_pin_delivered_at",
        "pin_attempt_length",
        "pin_id",
        "pin_name",
        "pin_attempts",
    };

    private static readonly HashSet<string> TransientContextKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "pin_attempts",
    };

    // throttle key → (window start, occurrences suppressed inside it).
    private static readonly Dictionary<string, (DateTime Window, int Suppressed)> _throttle = new();

    public static readonly TimeSpan StandingFaultWindow = TimeSpan.FromMinutes(15);

    // Serializes whole-file rewrites: a timer-driven Persist and FlushToDisk at exit must not write
    // the file at the same time.
    private static readonly object _persistLock = new();

    // Arms a run of events meant to land as ONE batch: while a scope is open the drain holds off,
    // and when the outermost scope is disposed every event of the run but the last is glued to its
    // successor, so a batch never ends in the middle of the run.
    public static IDisposable Together()
    {
        lock (_lock)
        {
            if (_togetherDepth++ == 0)
                _togetherIds = [];
        }
        return new TogetherScope();
    }

    private sealed class TogetherScope : IDisposable
    {
        private bool _done;
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            lock (_lock)
            {
                if (--_togetherDepth > 0) return;
                var ids = _togetherIds ?? [];
                _togetherIds = null;
                // Every event but the last of the scope glues to its successor,
                // in emission order; the last one ends the run.
                for (var i = 0; i < ids.Count - 1; i++)
                    _glued.Add(ids[i]);
                if (ids.Count == 0) return;
            }
            _debounceTimer?.Change(DrainDebounce, Timeout.InfiniteTimeSpan);
        }
    }

    // min(size, queue length), extended past size for as long as the trailing event is glued to the
    // next queued one. Pure, for the test suite.
    internal static int BatchCount(IReadOnlyList<string> queuedIds, int size, IReadOnlySet<string> glued)
    {
        var count = Math.Min(size, queuedIds.Count);
        while (count > 0 && count < queuedIds.Count && glued.Contains(queuedIds[count - 1]))
            count++;
        return count;
    }

    public static void Configure(SubscriptionService subscription)
    {
        _subscription = subscription;
    }

    // Defensive PIN scrub for the context bag — PIN digits never belong in it. Any key mentioning
    // “pin” is dropped unless it is a known provenance key; a known key whose value is a non-empty
    // all-digit string is dropped too. pin_attempts survives only as a non-empty list of 4–8-digit runs.
    // Returns the (possibly emptied) context; null when nothing survives.
    internal static Dictionary<string, object?>? SanitizePinContext(Dictionary<string, object?>? context)
    {
        if (context is null) return null;
        foreach (var key in context.Keys.Where(k => k.Contains("pin", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            bool drop;
            if (string.Equals(key, PinAttemptsKey, StringComparison.OrdinalIgnoreCase))
                drop = !IsDigitRunList(context[key]);
            else
                drop = !AllowedPinContextKeys.Contains(key) ||
                       context[key] is string s && s.Length > 0 && s.All(char.IsAsciiDigit);
            if (drop)
            {
                App.Log("BayEvents", $"Dropped PIN-shaped context key '{key}' from a bay event");
                context.Remove(key);
            }
        }
        return context.Count == 0 ? null : context;
    }

    // Is this value a non-empty list whose every item is a 4–8-digit run?
    private static bool IsDigitRunList(object? value) =>
        value is IEnumerable<string> runs && runs.Any() &&
        runs.All(v => v.Length is >= 4 and <= 8 && v.All(char.IsAsciiDigit));

    // Driven by the control-plane heartbeat: a deactivated bay stops emitting — no events,
    // no outbox entries.
    public static void ApplyAdvertisement(bool enabled)
    {
        bool changed;
        lock (_lock)
        {
            changed = _enabled != enabled;
            _enabled = enabled;
        }
        if (changed) App.Log("BayEvents", enabled ? "Reporting enabled by heartbeat" : "Reporting paused by heartbeat");
    }

    // Rate-limits a per-repeat event. The first occurrence in `window` is submitted — with
    // repeat_count set to how many preceded it — and every repeat inside the window is swallowed;
    // the next occurrence past the window carries the accumulated count and restarts the clock.
    // Scoped by `key` alone.
    public static void EmitThrottled(string name, string key, TimeSpan window,
        Dictionary<string, object?>? context = null)
    {
        int suppressed;
        DateTime now;
        lock (_lock)
        {
            now = DateTime.UtcNow;
            if (_throttle.TryGetValue(key, out var state) && now - state.Window < window)
            {
                _throttle[key] = (state.Window, state.Suppressed + 1);
                return; // inside the window — one event per incident
            }
            suppressed = _throttle.TryGetValue(key, out var gone) ? gone.Suppressed : 0;
            _throttle[key] = (now, 0);
        }
        context ??= [];
        if (suppressed > 0) context["repeat_count"] = suppressed;
        Emit(name, context: context);
    }

    // Lets a condition fault again as soon as it clears and re-occurs — called on the clear edge.
    public static void ResetThrottle(string key)
    {
        lock (_lock) _throttle.Remove(key);
    }

    public static event Action<IReadOnlyList<string>>? EventsAccepted;

    // Queues one event for the batch POST and returns its locally-minted event_id, stamped with the
    // server-aligned current time. Returns null while reporting is disabled. PIN-shaped context keys
    // are dropped before the event is queued.
    public static string? Emit(
        string name,
        BookingLockReason? lockKind = null,
        string? reason = null,
        string? actor = null,
        int? attempts = null,
        int? bookingId = null,
        Dictionary<string, object?>? context = null)
    {
        context = SanitizePinContext(context);
        var id = Guid.NewGuid().ToString();
        var evt = new BayEvent(id, name, BookingService.ServerNowUtc(), lockKind is { } k ? LockKindToken(k) : null, reason, actor, attempts, bookingId, context);
        lock (_lock)
        {
            if (!_enabled) return null;
            // Bounded: drop the oldest events first.
            while (_queue.Count >= MaxQueued)
            {
                App.Log("BayEvents", $"Outbox full ({MaxQueued}); dropping oldest ({_queue[0].Name})");
                _queue.RemoveAt(0);
            }
            _queue.Add(evt);
            _togetherIds?.Add(id);
            _debounceTimer ??= new System.Threading.Timer(_ => _ = DrainAsync());
        }
        Persist();
        // Restart the debounce window so a burst posts as one batch.
        _debounceTimer!.Change(DrainDebounce, Timeout.InfiniteTimeSpan);
        return id;
    }

    // The lock_kind token for a lock, per the port's JSON contract
    // (sim_lock / reserved / cancellation / violation / hold).
    internal static string LockKindToken(BookingLockReason reason) => reason switch
    {
        BookingLockReason.SimLock => "sim_lock",
        BookingLockReason.Reserved => "reserved",
        BookingLockReason.Cancellation => "cancellation",
        BookingLockReason.BookingViolation => "violation",
        BookingLockReason.Hold => "hold",
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, "No lock_kind token for this reason."),
    };

    public static async Task DrainAsync()
    {
        // Re-entrancy guard: the debounce timer can overlap with another drain, and two concurrent
        // drains would double-send.
        var subscription = _subscription;
        if (subscription is null) return;
        if (Interlocked.Exchange(ref _drainInFlight, 1) == 1) return;
        try
        {
            while (true)
            {
                List<BayEvent> batch;
                lock (_lock)
                {
                    if (_queue.Count == 0) return;
                    // Hold off while a Together() run is open; the scope's Dispose restarts the debounce.
                    if (_togetherDepth > 0) return;
                    var ids = new List<string>();
                    ids.AddRange(_queue.Select(e => e.EventId));
                    batch = _queue.Take(BatchCount(ids, BatchSize, _glued)).ToList();
                }
                var result = await subscription.PostBayEventsAsync(batch).ConfigureAwait(false);
                if (!result.Success) return; // transient — the next trigger retries; queue untouched

                // Rejections dequeue exactly like acceptances: a rejection is permanent, and re-posting
                // it would be a batch that never advances.
                foreach (var (eventId, reason) in result.Rejected)
                {
                    var evt = batch.FirstOrDefault(e => e.EventId == eventId);
                    App.LogError("BayEvents", $"Event rejected permanently ({evt?.Name ?? "?"}): {reason}");
                }
                // An answer naming neither accepted nor rejected ids has nothing to dequeue: stop here
                // rather than re-posting the identical batch.
                var done = new HashSet<string>(result.Accepted, StringComparer.Ordinal);
                foreach (var (eventId, _) in result.Rejected) done.Add(eventId);
                if (done.Count == 0)
                    break;

                lock (_lock)
                {
                    _queue.RemoveAll(e => done.Contains(e.EventId));
                    _glued.ExceptWith(done);
                }
                Persist();

                if (result.Accepted.Count > 0)
                {
                    try { EventsAccepted?.Invoke(result.Accepted); }
                    catch (Exception ex) { App.Log("BayEvents", $"An accepted-events listener failed: {ex.Message}"); }
                }
                if (batch.Count < BatchSize)
                {
                    // Events queued while the POST was in flight go out now rather than waiting for a later emit.
                    bool more;
                    lock (_lock) more = _queue.Any(e => !batch.Contains(e));
                    if (!more) break; // backlog drained
                }
            }
        }
        catch (Exception ex) { App.Log("BayEvents", $"Drain failed: {ex.Message}"); }
        finally { Interlocked.Exchange(ref _drainInFlight, 0); }
    }

    // Call once early in startup: events queued before the last exit survive the restart.
    public static void LoadPersisted()
    {
        try
        {
            var path = StateFilePath();
            if (!File.Exists(path)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array) return;
            var loaded = new List<BayEvent>();
            foreach (var el in events.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                var eventId = ReadString(el, "event_id");
                var name = ReadString(el, "name");
                if (eventId is null || name is null) continue;
                var occurredAtUtc = default(DateTime);
                if (el.TryGetProperty("occurred_at", out var occurred) && occurred.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(occurred.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal, out var occurredAt))
                    occurredAtUtc = occurredAt.UtcDateTime;
                if (occurredAtUtc == default) continue;
                Dictionary<string, object?>? context = null;
                if (el.TryGetProperty("context", out var ctx) && ctx.ValueKind == JsonValueKind.Object)
                {
                    context = new Dictionary<string, object?>();
                    foreach (var prop in ctx.EnumerateObject()) context[prop.Name] = ReadContextValue(prop.Value);
                }
                loaded.Add(new BayEvent(
                    eventId,
                    name,
                    occurredAtUtc,
                    ReadString(el, "lock_kind"),
                    ReadString(el, "reason"),
                    ReadString(el, "actor"),
                    el.TryGetProperty("attempts", out var attempts) && attempts.ValueKind == JsonValueKind.Number ? attempts.GetInt32() : null,
                    el.TryGetProperty("booking_id", out var booking) && booking.ValueKind == JsonValueKind.Number ? booking.GetInt32() : null,
                    context));
            }
            lock (_lock)
            {
                _queue.Clear();
                _queue.AddRange(loaded.Count > MaxQueued ? loaded.Skip(loaded.Count - MaxQueued) : loaded);
            }
            if (loaded.Count > 0) App.Log("BayEvents", $"Loaded {loaded.Count} queued event(s) from disk");
        }
        catch (Exception ex) { App.LogError("BayEvents", $"Failed to load persisted outbox: {ex.Message}"); }
    }

    // For clean-exit shutdown: writes the current queue, even an empty one.
    public static void FlushToDisk() => Persist();

    private static object? ReadContextValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => value.TryGetInt64(out var n) ? (object)n : value.GetDouble(),
        JsonValueKind.Null => null,
        JsonValueKind.Array => value.EnumerateArray().Select(ReadContextValue).ToList(),
        _ => value.ToString(),
    };

    private static string? ReadString(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static void Persist()
    {
        try
        {
            // Serialized end to end — see _persistLock: the snapshot and the write are one unit with
            // respect to the other persisting thread.
            lock (_persistLock)
            {
                List<BayEvent> snapshot;
                lock (_lock) snapshot = _queue.ToList();
                var payload = new Dictionary<string, object?> { ["events"] = snapshot.Select(ToPersisted).ToList() };
                Directory.CreateDirectory(AppConfigurationService.SettingsDir);
                File.WriteAllText(StateFilePath(), JsonSerializer.Serialize(payload));
            }
        }
        catch (Exception ex)
        {
            App.LogError("BayEvents", $"Failed to persist outbox: {ex.Message}");
        }
    }

    // The on-disk shape of one event. Nulls are omitted, so a reload reads them back as absent.
    internal static Dictionary<string, object?> ToPersisted(BayEvent e)
    {
        var o = new Dictionary<string, object?>
        {
            ["event_id"] = e.EventId,
            ["name"] = e.Name,
            ["occurred_at"] = WireTime.Iso(e.OccurredAtUtc),
        };
        if (e.LockKind is not null) o["lock_kind"] = e.LockKind;
        if (e.Reason is not null) o["reason"] = e.Reason;
        if (e.Actor is not null) o["actor"] = e.Actor;
        if (e.Attempts is { } attempts) o["attempts"] = attempts;
        if (e.BookingId is { } bookingId) o["booking_id"] = bookingId;
        // Transient context keys (pin_attempts) are never written to disk.
        if (e.Context is { Count: > 0 })
        {
            var persisted = e.Context.Where(kv => !TransientContextKeys.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
            if (persisted.Count > 0) o["context"] = persisted;
        }
        return o;
    }

    private static string StateFilePath() => Path.Combine(AppConfigurationService.SettingsDir, StateFileName);
}

public sealed record BaySoftwareProcess(string Process, bool Running);
