/*
 * Keeps the bay's one stand-down record in a static field and shares it across threads. Load
 * restores the record from a JSON file at startup. After that, the record changes only through
 * Apply, which is reached from ApplyDelivered (heartbeat blocks parsed by ParseBlock), OpenLocal,
 * LiftLocal and Tick. Apply runs each step under Gate: it first lets a lapsed window expire, then
 * applies the step and writes the result to disk when its serialized form differs from the last
 * write. Each transition is logged and emitted as a bay event under the lock, then raised through
 * Changed after the lock is released. Readers (Current, Standing, Covers) take no lock and
 * re-check expiry against server time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace WelmeTor.Services;

/// <summary>The portal's stand-down request, judged and acted on at the bay.
/// Thread-safety: one lock around the record and its write-through; the
/// change event fires outside it.</summary>
public static class StandDownService
{
    private const string LogSource = "StandDown";

    /// <summary>
    /// Serializes every write to _record and _written; readers rely on Volatile.Read instead of
    /// taking this lock.
    /// </summary>
    private static readonly object Gate = new();
    private static StandDownRecord _record = StandDownRecord.Empty;
    /// <summary>
    /// The JSON last written to disk, or null when there is no file; Persist compares against it to
    /// skip identical writes.
    /// </summary>
    private static string? _written;

    public static string StorePath =>
        Path.Combine(AppConfigurationService.SettingsDir, "stand-down.json");

    /// <summary>The wire shape persisted to disk.</summary>
    private sealed record Persisted(
        [property: System.Text.Json.Serialization.JsonPropertyName("expires_at")] string? ExpiresAt,
        [property: System.Text.Json.Serialization.JsonPropertyName("opened_at")] string? OpenedAt,
        [property: System.Text.Json.Serialization.JsonPropertyName("opened_by")] StandDownOpener? OpenedBy,
        [property: System.Text.Json.Serialization.JsonPropertyName("updated_at")] string? UpdatedAt,
        [property: System.Text.Json.Serialization.JsonPropertyName("scope")] Dictionary<string, bool>? Scope,
        [property: System.Text.Json.Serialization.JsonPropertyName("purpose")] string? Purpose,
        [property: System.Text.Json.Serialization.JsonPropertyName("local_change_at")] string? LocalChangeAt,
        [property: System.Text.Json.Serialization.JsonPropertyName("acknowledged")] bool Acknowledged,
        [property: System.Text.Json.Serialization.JsonPropertyName("action_id")] string? ActionId = null)
    {
        /// <summary>
        /// With no State, every state field is null and only LocalChangeAt and Acknowledged carry
        /// over; scope values from ToWire are cast to bool.
        /// </summary>
        public static Persisted From(StandDownRecord record) => new(
            record.State is { } s ? WireTime.Iso(s.ExpiresAtUtc) : null,
            record.State is { } o ? WireTime.Iso(o.OpenedAtUtc) : null,
            record.State?.OpenedBy,
            record.State is { } u ? WireTime.Iso(u.UpdatedAtUtc) : null,
            record.State?.Scope.ToWire().ToDictionary(kv => kv.Key, kv => (bool)kv.Value),
            record.State?.Purpose,
            record.LocalChangeUtc is { } lc ? WireTime.Iso(lc) : null,
            record.Acknowledged,
            record.State?.ActionId);

        public StandDownRecord ToRecord()
        {
            // The local change time is parsed first so it survives even when the stored window
            // itself is missing or unreadable.
            var local = LocalChangeAt is null ? null : CrashReportRules.ParseIsoUtc(LocalChangeAt);
            // A missing or unparseable expires_at yields a stateless record; in that branch
            // Acknowledged is not carried and comes back false.
            if (ExpiresAt is null || CrashReportRules.ParseIsoUtc(ExpiresAt) is not { } expires)
                return local is { } l ? new StandDownRecord(null, l, false) : StandDownRecord.Empty;

            // A scope key absent from the file takes the value from StandDownScope.Default, so
            // files written before a flag existed still load.
            var thisVersion = StandDownScope.Default;
            bool Flag(string name, bool fallback) =>
                Scope is not null && Scope.TryGetValue(name, out var v) ? v : fallback;
            var scope = new StandDownScope(
                Flag("sim_lock", thisVersion.SimLock),
                Flag("projector", thisVersion.Projector),
                Flag("simulator", thisVersion.Simulator),
                Flag("launch_monitor", thisVersion.LaunchMonitor),
                Flag("guest_overlay", thisVersion.GuestOverlay),
                Flag("recording", thisVersion.Recording),
                Flag("simulator_status", thisVersion.SimulatorStatus));
            // Missing times fall back down a chain: if only expires_at is stored, both opened and
            // updated become that same instant, and the opener becomes kind "portal" with no
            // handles.
            var opened = OpenedAt is null ? null : CrashReportRules.ParseIsoUtc(OpenedAt);
            var updated = UpdatedAt is null ? null : CrashReportRules.ParseIsoUtc(UpdatedAt);
            return new StandDownRecord(
                new StandDownState(
                    expires,
                    opened ?? expires,
                    OpenedBy ?? new StandDownOpener("portal", null, null, null),
                    updated ?? opened ?? expires,
                    scope,
                    Purpose,
                    ActionId),
                local,
                Acknowledged);
        }
    }

    /// <summary>Every transition out. Fired outside the lock.</summary>
    public static event Action<StandDownTransition>? Changed;

    /// <summary>The current state, already expiry-checked.</summary>
    public static StandDownState? Current
    {
        get
        {
            // The expiry check uses server time, so a window past its end reads as no stand-down
            // even before Tick clears it.
            var state = System.Threading.Volatile.Read(ref _record).State;
            return state is not null && BookingService.ServerNowUtc() < state.ExpiresAtUtc ? state : null;
        }
    }

    /// <summary>
    /// True only while an unexpired state exists; scope is not consulted.
    /// </summary>
    public static bool Standing => Current is not null;

    /// <summary>Does a stand-down hold this feature from acquiring its
    /// equipment — the seam the pipeline calls through.</summary>
    public static bool Covers(StandDownKey key) => Current?.Scope.Covers(key) == true;

    // ── The maintenance holders ───────────────────────────────────────────

    /// <summary>Whether a stand-down holds maintenance — any standing one,
    /// portal or local, does.</summary>
    public static bool HoldsMaintenance => Standing;

    // MARK: Read

    /// <summary>Load what was standing before a restart, expiry first.</summary>
    public static void Load()
    {
        // Any read or parse failure is logged and leaves the in-memory record unchanged.
        try
        {
            if (!File.Exists(StorePath)) return;
            // A file holding JSON null deserializes to null and is ignored.
            if (JsonSerializer.Deserialize<Persisted>(File.ReadAllText(StorePath)) is not { } p) return;
            var record = p.ToRecord();
            lock (Gate)
            {
                System.Threading.Volatile.Write(ref _record, record);
                // Seeding _written with the loaded record's key means the first Persist does not
                // rewrite an identical file.
                _written = Key(record);
            }
            if (record.State is { } state)
                App.Log(LogSource, $"Restored from before the restart: stood down ({state.Scope}) until {state.ExpiresAtUtc:u}"
                    + (state.Purpose is null ? "" : $", purpose {state.Purpose}"));
        }
        catch (Exception ex) { App.Log(LogSource, $"Saved stand-down could not be read: {ex.Message}"); }
    }

    // MARK: Applying

    /// <summary>A beat arrived: judge the block it carried.</summary>
    public static void ApplyDelivered(StandDownInfo? delivered) =>
        Apply(record => StandDownRules.Reconcile(
            record,
            delivered,
            BookingService.ServerNowUtc()));

    /// <summary>Open a window here, at the operator's PIN desk — held down
    /// the same way a portal one is.</summary>
    public static void OpenLocal(DateTime expiresAtUtc, StandDownScope scope, string? purpose, PinPrincipal? pin) =>
        Apply(record => StandDownRules.OpenLocal(
            record, expiresAtUtc, scope, purpose, pin?.Id, pin?.Id is not null ? pin.Name : null, BookingService.ServerNowUtc()));

    /// <summary>Lift it here.</summary>
    public static void LiftLocal(PinPrincipal? pin) =>
        Apply(record => StandDownRules.LiftLocal(
            record, pin?.Id, pin?.Id is not null ? pin.Name : null, BookingService.ServerNowUtc()));

    /// <summary>Let a window that has run out go — the once-a-minute beat.</summary>
    public static void Tick() =>
        Apply(record => StandDownRules.Expire(record, BookingService.ServerNowUtc()));

    // MARK: Applying

    /// <summary>All the state work happens here, under the lock: first a window
    /// that has run out is let go, then the step is applied and saved.
    /// Any event listeners fire outside the lock.</summary>
    private static void Apply(Func<StandDownRecord, (StandDownRecord Record, StandDownTransition? Transition)> step)
    {
        // Capacity two, because one Apply can produce at most an expiry transition plus the step's
        // own transition.
        var fire = new List<StandDownTransition>(2);
        lock (Gate)
        {
            // Expiring first means the step always sees a record with no lapsed window, and an
            // expiry is reported before the step's transition.
            var (afterExpiry, expired) = StandDownRules.Expire(_record, BookingService.ServerNowUtc());
            if (expired is not null)
            {
                System.Threading.Volatile.Write(ref _record, afterExpiry);
                Report(expired);
                fire.Add(expired);
            }
            // The step reads _record after the expiry write, not the value captured before it.
            var (current, transition) = step(_record);
            System.Threading.Volatile.Write(ref _record, current);
            // Persisting inside the lock keeps the order of writes on disk the same as the order
            // of changes in memory.
            Persist(current);
            if (transition is not null)
            {
                Report(transition);
                fire.Add(transition);
            }
        }
        // Listeners run after Gate is released, so a slow listener does not hold up other threads
        // calling Apply.
        foreach (var t in fire) Raise(t);
    }

    private static void Report(StandDownTransition t)
    {
        // The default arm logs "Expired" for any kind not matched above.
        App.Log(LogSource, t.Kind switch
        {
            StandDownTransitionKind.Opened =>
                $"Opened ({t.After.Scope}) until {t.After.ExpiresAtUtc:u} by {Who(t)}"
                + (t.After.Purpose is null ? "" : $", purpose {t.After.Purpose}"),
            StandDownTransitionKind.Extended => $"End changed to {t.After.ExpiresAtUtc:u} by {Who(t)}",
            StandDownTransitionKind.ScopeChanged => $"Scope changed to ({t.After.Scope}) by {Who(t)}",
            StandDownTransitionKind.Lifted => $"Lifted by {Who(t)}",
            _ => "Expired",
        });

        // The bay event's name and context are derived by StandDownRules from the transition.
        var name = StandDownRules.EventName(t.Kind);
        var context = StandDownRules.EventContext(t);
        BayEventOutbox.Emit(name, context: context);
    }

    /// <summary>Who made the change, by the provenance the service tagged it
    /// with — "the portal" or the operator's PIN.</summary>
    private static string Who(StandDownTransition t) =>
        t.ByPortal ? "the portal"
        : t.PinName is not null ? $"PIN \"{t.PinName}\""
        : "a PIN at the bay";

    private static void Raise(StandDownTransition t)
    {
        // A listener's exception is logged rather than passed back to the Apply caller; because
        // delegate invocation runs subscribers in sequence, a throwing one skips the rest.
        try { Changed?.Invoke(t); }
        catch (Exception ex) { App.LogError(LogSource, $"A stand-down listener failed: {ex.Message}"); }
    }

    // MARK: Persistence

    private static string? Key(StandDownRecord record) =>
        record == StandDownRecord.Empty ? null : JsonSerializer.Serialize(Persisted.From(record));

    private static void Persist(StandDownRecord record)
    {
        // Key returns null for the empty record, which here means the file should be deleted.
        var data = Key(record);
        // An unchanged record costs no disk I/O.
        if (data == _written) return;
        try
        {
            if (data is not null)
            {
                // Creates the settings directory in case it does not exist yet.
                Directory.CreateDirectory(AppConfigurationService.SettingsDir);
                File.WriteAllText(StorePath, data);
            }
            else if (File.Exists(StorePath))
            {
                // Removing the file on an empty record means Load finds nothing after a restart.
                File.Delete(StorePath);
            }
            // Set only after the write succeeds; on failure _written keeps its old value, so the
            // next Apply tries the write again.
            _written = data;
        }
        catch (Exception ex)
        {
            App.Log(LogSource, $"Stand-down could not be saved: {ex.Message}");
        }
    }

    /// <summary>
    /// Clears memory only; any file at StorePath is left in place.
    /// </summary>
    internal static void ResetForTests()
    {
        lock (Gate)
        {
            System.Threading.Volatile.Write(ref _record, StandDownRecord.Empty);
            _written = null;
        }
    }

    // ── The wire block, parsed ────────────────────────────────────────────

    /// <summary>The stand-down block out of a heartbeat, or null when the
    /// heartbeat carries none or the block names no end.</summary>
    public static StandDownInfo? ParseBlock(System.Text.Json.JsonElement heartbeat)
    {
        // A missing stand_down property, or one that is not an object, means the heartbeat carries
        // no block.
        if (!heartbeat.TryGetProperty("stand_down", out var block)
            || block.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        // A block without a parseable expires_at is treated the same as no block.
        if (Instant(block, "expires_at") is not { } expires) return null;

        // The opened_by object — the kind word and whichever handle the chain had.
        StandDownOpener? opener = null;
        // An opener is built only when opened_by is an object with a string kind; a null kind
        // string becomes "portal", and a non-string pin_name becomes null.
        if (block.TryGetProperty("opened_by", out var by) && by.ValueKind == System.Text.Json.JsonValueKind.Object
            && by.TryGetProperty("kind", out var kind) && kind.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            System.Text.Json.JsonElement name;
            var pinName = by.TryGetProperty("pin_name", out name) && name.ValueKind == System.Text.Json.JsonValueKind.String
                ? name.GetString() : null;
            opener = new StandDownOpener(kind.GetString() ?? "portal", IntHandle("pin_id"), pinName, IntHandle("user_id"));
        }

        // The scope, when the block carries one.
        System.Text.Json.JsonElement scope;
        // The scope element is passed through whatever its JSON kind is; when absent, Parse
        // receives null.
        System.Text.Json.JsonElement? parsedScope = block.TryGetProperty("scope", out scope) ? scope : null;

        return new StandDownInfo(
            expires,
            Instant(block, "opened_at"),
            opener,
            Instant(block, "updated_at"),
            StandDownScope.Parse(parsedScope),
            HeartbeatBlockRules.ParsePurpose(block),
            HeartbeatBlockRules.ParseId(block));

        // Captures by, and is called only inside the branch where by was read. A non-number, or a
        // number outside the Int32 range, gives null.
        int? IntHandle(string name) =>
            by.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
    }

    /// <summary>
    /// AssumeUniversal reads a timestamp with no offset as UTC; one carrying +02:00 is shifted back
    /// two hours by UtcDateTime.
    /// </summary>
    private static DateTime? Instant(System.Text.Json.JsonElement block, string name) =>
        block.TryGetProperty(name, out var v)
            && v.ValueKind == System.Text.Json.JsonValueKind.String
            && DateTimeOffset.TryParse(v.GetString(), null,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d.UtcDateTime : null;
}
