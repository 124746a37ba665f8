using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// The pure authorization core over the bay's cached copy of the managed PIN set.
/// </summary>
/// <remarks>
/// The server decides; the running service stores the set in the registry, and this
/// process only reads it. When no set has been delivered, callers fall back to legacy.
/// </remarks>
public static class ManagedPinRules
{
    /// <summary>The wire token for each permission—the server's own vocabulary.</summary>
    public static string Token(PinPermission permission) => permission switch
    {
        PinPermission.Unlock => "unlock",
        PinPermission.StandDown => "stand_down",
        PinPermission.Console => "console",
        PinPermission.Update => "update",
        PinPermission.Unenroll => "unenroll",
        PinPermission.Exit => "exit",
        PinPermission.WindowsDesktop => "windows_desktop",
        _ => throw new ArgumentOutOfRangeException(nameof(permission))
    };

    public static PinPermission? Parse(string token) => token switch
    {
        "unlock" => PinPermission.Unlock,
        "stand_down" => PinPermission.StandDown,
        "console" => PinPermission.Console,
        "update" => PinPermission.Update,
        "unenroll" => PinPermission.Unenroll,
        "exit" => PinPermission.Exit,
        "windows_desktop" => PinPermission.WindowsDesktop,
        _ => null
    };

    public static string Describe(PinPermission permission) => permission switch
    {
        PinPermission.Unlock => "unlock bays",
        PinPermission.StandDown => "stand WelmeTor down",
        PinPermission.Console => "open the console",
        PinPermission.Update => "install updates",
        PinPermission.Unenroll => "unenroll this bay",
        PinPermission.Exit => "exit WelmeTor",
        PinPermission.WindowsDesktop => "open the Windows desktop",
        _ => Token(permission)
    };

    /// <summary>What a PIN holding any of <paramref name="anyOf"/> may do, in words: "a, b or c".</summary>
    public static string Describe(IReadOnlyList<PinPermission> anyOf) => anyOf.Count switch
    {
        0 => "do that",
        1 => Describe(anyOf[0]),
        _ => string.Join(", ", anyOf.Take(anyOf.Count - 1).Select(Describe)) + " or " + Describe(anyOf[^1]),
    };

    /// <summary>The console's permission family. Deliberately excludes <c>UNLOCK</c> and
    /// the desktop.</summary>
    public static readonly PinPermission[] ConsoleFamily =
        { PinPermission.Console, PinPermission.Update, PinPermission.Unenroll, PinPermission.Exit };

    /// <summary>
    /// Checks one PIN against the cached set. Every cached PIN is tried; the FIRST one that
    /// matches decides: expired → expired; holding any of the wanted permissions → granted;
    /// otherwise denied. No match is reported as such for the surface's own fallback.
    /// </summary>
    public static PinAuthorization Authorize(IReadOnlyList<CachedManagedPin> pins, Func<CachedManagedPin, bool> matches,
        IReadOnlyList<PinPermission> anyOf, DateTime nowUtc)
    {
        if (anyOf.Count == 0)
            throw new ArgumentException("A surface must name what it needs.", nameof(anyOf));

        CachedManagedPin? first = null;
        foreach (var pin in pins)
        {
            bool hit = matches(pin);
            first ??= hit ? pin : null;
        }

        if (first == null) return PinAuthorization.NoMatch(anyOf);

        var principal = first.Principal;
        if (first.IsExpired(nowUtc))
            return new PinAuthorization(PinOutcome.Expired, principal, anyOf);

        return principal.HoldsAny(anyOf)
            ? new PinAuthorization(PinOutcome.Granted, principal, anyOf)
            : new PinAuthorization(PinOutcome.Denied, principal, anyOf);
    }

    /// <summary>
    /// Attribute-only lookup for post-auth surfaces. It must never become a second
    /// authorization path: callers still perform their explicit gate/server checks.
    /// </summary>
    public static PinAuthorization Identify(IReadOnlyList<CachedManagedPin> pins,
        Func<CachedManagedPin, bool> matches, DateTime nowUtc)
    {
        CachedManagedPin? first = null;
        foreach (var pin in pins)
        {
            bool hit = matches(pin);
            first ??= hit ? pin : null;
        }

        return first == null
            ? PinAuthorization.NoMatch(Array.Empty<PinPermission>())
            : new PinAuthorization(first.IsExpired(nowUtc) ? PinOutcome.Expired : PinOutcome.Granted,
                first.Principal, Array.Empty<PinPermission>());
    }

    /// <summary>The bare-number gateway's question: is any cached PIN even live?</summary>
    public static bool AnyUnexpired(IReadOnlyList<CachedManagedPin> pins, DateTime nowUtc)
        => pins.Any(p => !p.IsExpired(nowUtc));

    /// <summary>
    /// The reconcile decision: from the CACHED set, the DELIVERED set, and two seams—verify
    /// a delivered PIN against a cached PIN's stored hash, and rehash when a PIN is new or
    /// its <c>updated_at</c> moved. Unchanged PINs KEEP their cached hash untouched;
    /// vanished PINs are simply absent. Returns the rebuilt set, whether anything moved
    /// (<c>changed</c> false means no write), and how many PINs were rehashed.
    /// </summary>
    public static (IReadOnlyList<CachedManagedPin> Pins, bool Changed, int Rehashed) Reconcile(
        IReadOnlyList<CachedManagedPin> cached, IReadOnlyList<ManagedPinDelivery> delivered,
        Func<ManagedPinDelivery, CachedManagedPin, bool> verifies,
        Func<ManagedPinDelivery, (byte[] Hash, byte[] Salt)> rehash)
    {
        var byId = cached.ToDictionary(p => p.Id);
        var next = new List<CachedManagedPin>(delivered.Count);
        bool changed = cached.Count != delivered.Count;
        int rehashed = 0;
        foreach (var d in delivered)
        {
            byId.TryGetValue(d.Id, out var known);
            byte[] hash, salt;
            if (known != null && known.UpdatedAtUtc == d.UpdatedAtUtc && verifies(d, known))
            {
                // Unchanged PIN: the cached hash is still the one that matches it.
                hash = known.Hash; salt = known.Salt;
            }
            else
            {
                // New, or re-keyed: the server sent the NEW PIN, so hash what was sent.
                (hash, salt) = rehash(d);
                rehashed++;
                changed = true;
            }

            var pin = new CachedManagedPin(d.Id, d.Name, d.Permissions.ToArray(), d.ExpiresAtUtc,
                d.UpdatedAtUtc, hash, salt);
            if (known == null || !SameMetadata(known, pin)) changed = true;
            next.Add(pin);
        }
        return (next, changed, rehashed);
    }

    private static bool SameMetadata(CachedManagedPin a, CachedManagedPin b)
        => a.Name == b.Name && a.ExpiresAtUtc == b.ExpiresAtUtc && a.UpdatedAtUtc == b.UpdatedAtUtc
           && a.Permissions.SequenceEqual(b.Permissions, StringComparer.Ordinal);

    /// <summary>Audit detail when a principal is known—the qualified PIN, never its value.
    /// Adds to the given context, or to a new one when none is given.</summary>
    public static Dictionary<string, object>? Attribute(PinPrincipal? principal, Dictionary<string, object>? context = null)
    {
        if (principal?.Id is not { } id) return context;
        context ??= new Dictionary<string, object>();
        context["pin_id"] = id;
        context["pin_name"] = principal.Name;
        return context;
    }
}

/// <summary>
/// The managed-PIN CACHE: what the update service persisted to its registry from the last
/// heartbeat, read-only to this (user) process, plus a fallback file. Also the heartbeat's
/// APPLY seam: reconcile against the cached set and persist through the service's
/// SETMANAGEDPINS verb, with the file fallback when the service does not accept it.
/// </summary>
public sealed class ManagedPinSet
{
    public static readonly ManagedPinSet Instance = new();

    /// <summary>Raised after an apply that actually changed the cache (a no-op heartbeat
    /// stays silent). Subscribers must re-post to their own dispatcher.</summary>
    public event Action? Changed;

    private ManagedPinSet() { }

    /// <summary>Whether the cache holds any managed PIN.</summary>
    public bool IsActive => Entries.Count > 0;

    /// <summary>The cached set, or none: registry when this build wrote it; the fallback
    /// file when the service did not—whichever is NEWER, so a delayed write can never
    /// revive stale PINs (BOOK-1492). A torn or partial write reads as absent.</summary>
    public IReadOnlyList<CachedManagedPin> Entries => ReadDocument()?.Pins
        .Select(ToCached).ToArray()
        ?? Array.Empty<CachedManagedPin>();

    private static CachedManagedPin ToCached(Entry e)
        => new CachedManagedPin(e.Id, e.Name, e.Permissions.ToArray(),
            e.ExpiresAtUtc, e.UpdatedAtUtc,
            Convert.FromBase64String(e.Hash), Convert.FromBase64String(e.Salt));

    /// <summary>Authorize a typed PIN against the cached set, without mutating the cache.</summary>
    public PinAuthorization Authorize(string pin, IReadOnlyList<PinPermission> anyOf)
        => ManagedPinRules.Authorize(Entries, cached => VerifyHash(pin, cached.Hash, cached.Salt),
            anyOf, BookingService.ServerNowUtc());

    /// <summary>Attribute-only lookup for post-authorization console actions.
    /// Never RUN against this value (BOOK-1504 / 20260806.0).</summary>
    public PinAuthorization Identify(string pin)
        => ManagedPinRules.Identify(Entries, cached => VerifyHash(pin, cached.Hash, cached.Salt),
            BookingService.ServerNowUtc());

    /// <summary>The bare-number gateway's question, against the CACHED set.</summary>
    public bool AnyUnexpired() => ManagedPinRules.AnyUnexpired(Entries, BookingService.ServerNowUtc());

    /// <summary>
    /// Apply one heartbeat's managed-PIN delivery to the cache: reconcile, and persist only
    /// when something CHANGED — a no-op heartbeat writes nothing. An absent or empty
    /// delivery clears a non-empty cache.
    /// </summary>
    public async Task ApplyHeartbeatAsync(IReadOnlyList<ManagedPinDelivery>? delivered)
    {
        // Re-entrancy guard: the apply awaits across its IPC round trip, so a second apply
        // can interleave. Skipping it is safe because the next heartbeat re-delivers the
        // full set anyway.
        if (!await _applyLock.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            var cached = Entries;

            // Nothing delivered, or an empty set: the whole managed set clears.
            if (delivered == null || delivered.Count == 0)
            {
                if (cached.Count == 0) return; // nothing cached, nothing delivered: no-op
                await ClearAsync().ConfigureAwait(false);
                App.Log("Heartbeat", delivered == null
                    ? "managed PIN set cleared (the server sends the legacy blocks only)"
                    : "managed PIN set cleared (no PIN reaches this bay)");
                Changed?.Invoke();
                return;
            }

            var (next, changed, rehashed) = ManagedPinRules.Reconcile(cached, delivered,
                (d, c) => VerifyHash(d.Pin, c.Hash, c.Salt),
                d => { var salt = RandomNumberGenerator.GetBytes(16); return (HashPin(d.Pin, salt), salt); });
            if (!changed) return; // same PINs, same expiries: nothing to rewrite

            bool wroteService = await PersistAsync(next).ConfigureAwait(false);
            App.Log("Heartbeat", $"managed PIN set updated ({next.Count} PIN{(next.Count == 1 ? "" : "s")}, {rehashed} re-hashed, store={(wroteService ? "service" : "file")})");
            Changed?.Invoke();
        }
        catch (Exception ex) { App.Log("Heartbeat", "managed PIN set apply failed: " + ex.Message); }
        finally { _applyLock.Release(); }
    }

    private static Document ToDocument(IReadOnlyList<CachedManagedPin> pins, DateTime savedAtUtc) => new()
    {
        SavedAtUtc = savedAtUtc,
        Pins = pins.Select(p => new Entry
        {
            Id = p.Id, Name = p.Name, Permissions = p.Permissions.ToList(),
            ExpiresAtUtc = p.ExpiresAtUtc, UpdatedAtUtc = p.UpdatedAtUtc,
            Hash = Convert.ToBase64String(p.Hash), Salt = Convert.ToBase64String(p.Salt),
        }).ToList(),
    };

    // A one-line verb with a UTF-8 base64 payload: PIN names are operator-typed and can
    // carry non-ASCII the service never interprets anyway (it only stores the string).
    private async Task<bool> PersistAsync(IReadOnlyList<CachedManagedPin> pins)
    {
        var json = JsonSerializer.Serialize(ToDocument(pins, DateTime.UtcNow), JsonOptions);
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        if (await UpdateServiceClient.SendAsync("SETMANAGEDPINS " + b64).ConfigureAwait(false) == "OK")
        {
            TryDeleteFallbackFile(); // the registry copy is authoritative again
            return true;
        }
        // The service did not take it: write the fallback file.
        Directory.CreateDirectory(Path.GetDirectoryName(FallbackFilePath)!);
        await File.WriteAllTextAsync(FallbackFilePath, json).ConfigureAwait(false);
        return false;
    }

    private async Task ClearAsync()
    {
        if (await UpdateServiceClient.SendAsync(ClearVerb).ConfigureAwait(false) == "OK")
        {
            TryDeleteFallbackFile();
            return;
        }
        // The service did not clear it: a newer, empty fallback file outranks the registry copy.
        var json = JsonSerializer.Serialize(ToDocument(Array.Empty<CachedManagedPin>(), DateTime.UtcNow), JsonOptions);
        Directory.CreateDirectory(Path.GetDirectoryName(FallbackFilePath)!);
        await File.WriteAllTextAsync(FallbackFilePath, json).ConfigureAwait(false);
    }

    /// <summary>managed-pins.json under ProgramData\WelmeTor, written when the service
    /// does not accept the set.</summary>
    public static string FallbackFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelmeTor", FallbackFileName);

    /// <summary>Elevated removal of the cache (registry value + fallback file).</summary>
    public void RemoveCacheElevated()
    {
        try
        {
            using var key = RegistryHelper.OpenWritable();
            key?.DeleteValue(RegistryValue, false);
        }
        catch { }
        TryDeleteFallbackFile();
    }

    private static void TryDeleteFallbackFile()
    {
        try
        {
            if (File.Exists(FallbackFilePath)) File.Delete(FallbackFilePath);
        }
        catch { }
    }

    private const int Pbkdf2Iterations = 100_000;
    private const string RegistryValue = "ManagedPins";
    private const string SetVerb = "SETMANAGEDPINS";
    private const string ClearVerb = "CLEARMANAGEDPINS";
    private const string FallbackFileName = "managed-pins.json";

    private readonly SemaphoreSlim _applyLock = new(1, 1);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    /// <summary>The stored shape: when it was saved, and the pins.</summary>
    internal sealed class Document
    {
        [JsonPropertyName("saved_at")] public DateTime SavedAtUtc { get; set; }
        [JsonPropertyName("pins")] public List<Entry> Pins { get; set; } = new();
    }

    internal sealed class Entry
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("permissions")] public List<string> Permissions { get; set; } = new();
        [JsonPropertyName("expires_at")] public DateTime? ExpiresAtUtc { get; set; }
        [JsonPropertyName("updated_at")] public DateTime UpdatedAtUtc { get; set; }
        [JsonPropertyName("hash")] public string Hash { get; set; } = "";
        [JsonPropertyName("salt")] public string Salt { get; set; } = "";
    }

    // Garbage-as-absence: any entry failing the decode guards rejects the whole document.
    // Registry and file are both read; the newer one wins.
    private static Document? ReadDocument()
    {
        var registry = ReadRegistry();
        var file = ReadFallbackFile();
        if (registry == null) return file;
        if (file == null) return registry;
        return file.SavedAtUtc > registry.SavedAtUtc ? file : registry;
    }

    private static Document? ReadRegistry()
    {
        try
        {
            using var key = RegistryHelper.OpenReadOnly();
            return key?.GetValue(RegistryValue) is string raw ? ParseDocument(raw) : null;
        }
        catch { return null; }
    }

    private static Document? ReadFallbackFile()
    {
        try { return File.Exists(FallbackFilePath) ? ParseDocument(File.ReadAllText(FallbackFilePath)) : null; }
        catch { return null; }
    }

    internal static Document? ParseDocument(string json)
    {
        try
        {
            var doc = JsonSerializer.Deserialize<Document>(json, JsonOptions);
            if (doc == null) return null;
            foreach (var e in doc.Pins)
            {
                if (string.IsNullOrEmpty(e.Name)) return null;
                if (Convert.FromBase64String(e.Hash).Length != 32) return null;
                if (Convert.FromBase64String(e.Salt).Length != 16) return null;
            }
            return doc;
        }
        catch { return null; }
    }

    private static byte[] HashPin(string pin, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);

    private static bool VerifyHash(string pin, byte[] hash, byte[] salt)
        => CryptographicOperations.FixedTimeEquals(HashPin(pin, salt), hash);
}
