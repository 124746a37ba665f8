/*
 * Keeps a salted PBKDF2 hash of one managed PIN so it can be checked with no network, for two
 * fixed instances that differ only in value names, file name, service verbs and log wording.
 * ApplyHeartbeatAsync compares a snapshot with ReadCache, hashes a changed PIN with a fresh salt
 * and hands it to PersistAsync. PersistAsync asks the update service to store it, and on any reply
 * other than "OK" writes the JSON fallback file instead. Every read re-reads both the registry and
 * the file, keeps nothing in memory, and prefers the registry when both hold a copy.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>The offline PIN cache behind one family of administrator-managed PINs (staff and admin).
/// A verify is always against the cached copy, so a PIN keeps working through a portal outage.</summary>
/// <remarks>The registry copy is written through the update service. When the service does not accept
/// the write, a fallback file in ProgramData is used instead, but only while there is no registry copy.</remarks>
public sealed class ManagedPinCache
{
    /// <summary>
    /// No iteration count is stored with a hash, so changing this makes every cached hash fail
    /// VerifyHash until the next heartbeat rewrites it.
    /// </summary>
    private const int Pbkdf2Iterations = 100000;

    /// <summary>
    /// The prefix keeps the instances' value names apart, e.g. StaffPinHash against AdminPinHash.
    /// </summary>
    public static readonly ManagedPinCache Staff = new(
        valuePrefix: "Staff",
        fallbackFileName: "staff-pin.json",
        setVerb: "SETSTAFFPIN",
        clearVerb: "CLEARSTAFFPIN",
        logName: "staff PIN");

    public static readonly ManagedPinCache Admin = new(
        valuePrefix: "Admin",
        fallbackFileName: "admin-pin.json",
        setVerb: "SETADMINPIN",
        clearVerb: "CLEARADMINPIN",
        logName: "admin PIN");

    private readonly string _hashValue, _saltValue, _updatedAtValue;
    private readonly string _fallbackFileName;
    private readonly string _setVerb, _clearVerb, _logName;
    /// <summary>
    /// Each instance has its own lock, so a Staff apply and an Admin apply can overlap.
    /// </summary>
    private readonly SemaphoreSlim _applyLock = new(1, 1);

    private ManagedPinCache(string valuePrefix, string fallbackFileName, string setVerb, string clearVerb, string logName)
    {
        _hashValue = valuePrefix + "PinHash";
        _saltValue = valuePrefix + "PinSalt";
        _updatedAtValue = valuePrefix + "PinUpdatedAt";
        _fallbackFileName = fallbackFileName;
        _setVerb = setVerb;
        _clearVerb = clearVerb;
        _logName = logName;
    }

    public string FallbackFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "WelmeTor", _fallbackFileName);

    /// <summary>
    /// Each of these reads both stores anew, so IsActive followed by Verify can see two different
    /// states if a write lands between them.
    /// </summary>
    public bool IsActive => ReadCache() is not null;
    public DateTime? UpdatedAtUtc => ReadCache()?.UpdatedAtUtc;
    public bool Verify(string pin) => ReadCache() is { } cached && VerifyHash(pin, cached);

    /// <summary>Raised after the cache changes.</summary>
    public event Action? Changed;

    /// <summary>Installs or refreshes the cached hash from a current configuration snapshot, and clears it
    /// when given `null`. A PIN unchanged since the last install is left as it is.</summary>
    public async Task ApplyHeartbeatAsync(ManagedPinInfo? info)
    {
        // Only one apply at a time; an overlapping call is skipped.
        if (!await _applyLock.WaitAsync(0).ConfigureAwait(false))
            return;
        try
        {
            var cached = ReadCache();
            if (info is null)
            {
                if (cached is not null)
                {
                    await ClearAsync().ConfigureAwait(false);
                    App.Log("Heartbeat", _logName + " cache cleared (portal PIN removed)");
                    Changed?.Invoke();
                }
                return;
            }

            // A cached copy is kept only when the timestamp matches and the incoming PIN hashes to
            // it under the old salt. A PIN changed without a new timestamp is still rewritten.
            if (cached is not null
                && cached.UpdatedAtUtc == info.UpdatedAtUtc
                && VerifyHash(info.Pin, cached))
            {
                return;                                              // already current
            }

            // A new salt on every write gives even an unchanged PIN a new hash.
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = HashPin(info.Pin, salt);
            var viaService = await PersistAsync(hash, salt, info.UpdatedAtUtc).ConfigureAwait(false);
            App.Log("Heartbeat", $"{_logName} cache updated (rotated {info.UpdatedAtUtc:yyyy-MM-dd HH:mm}Z, store={(viaService ? "service" : "file")})");
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            // Changed is not raised on failure. The cache still differs from the snapshot, so the
            // next heartbeat tries again.
            App.Log("Heartbeat", _logName + " apply failed: " + ex.Message);
        }
        finally
        {
            _applyLock.Release();
        }
    }

    /// <returns><c>true</c> when the service wrote the registry store.</returns>
    private async Task<bool> PersistAsync(byte[] hash, byte[] salt, DateTime updatedAtUtc)
    {
        // Fields are space-separated, which holds because base64 and the round-trip "O" timestamp
        // contain no spaces.
        var reply = await UpdateServiceClient.SendAsync(
            $"{_setVerb} {Convert.ToBase64String(hash)} {Convert.ToBase64String(salt)} {updatedAtUtc:O}").ConfigureAwait(false);
        // Only the exact reply "OK" counts as stored. Error text, or any other reply, goes to the
        // file path.
        if (reply == "OK")
        {
            // Removing the file once the registry holds the hash stops the unprotected copy from
            // outliving it.
            TryDeleteFallbackFile();
            return true;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(FallbackFilePath)!);
        var file = new FallbackFile
        {
            Hash = Convert.ToBase64String(hash),
            Salt = Convert.ToBase64String(salt),
            UpdatedAtUtc = updatedAtUtc,
        };
        await File.WriteAllTextAsync(FallbackFilePath, JsonSerializer.Serialize(file)).ConfigureAwait(false);
        return false;
    }

    /// <remarks>Only called while a cache is active.</remarks>
    private async Task ClearAsync()
    {
        // The file is deleted whatever the reply.
        var reply = await UpdateServiceClient.SendAsync(_clearVerb).ConfigureAwait(false);
        TryDeleteFallbackFile();
        // A failed service reply is an error only when a copy can still be read afterwards. If the
        // registry was empty, deleting the file is enough.
        if (reply != "OK" && IsActive)
            throw new InvalidOperationException("update service did not clear the cache: " + reply);
    }

    /// <summary>Clears every cache from an elevated process.</summary>
    public static void RemoveAllElevated()
    {
        Staff.RemoveCacheElevated();
        Admin.RemoveCacheElevated();
    }

    private void RemoveCacheElevated()
    {
        try
        {
            // Writes the registry directly, without the service. A null key skips the deletes, and
            // any exception is swallowed so the fallback file is still removed.
            using var key = RegistryHelper.OpenWritable();
            key?.DeleteValue(_hashValue, throwOnMissingValue: false);
            key?.DeleteValue(_saltValue, throwOnMissingValue: false);
            key?.DeleteValue(_updatedAtValue, throwOnMissingValue: false);
        }
        catch { }
        TryDeleteFallbackFile();
    }

    private void TryDeleteFallbackFile()
    {
        try { if (File.Exists(FallbackFilePath)) File.Delete(FallbackFilePath); }
        catch { }
    }

    private CacheEntry? ReadCache()
    {
        var fromRegistry = ReadRegistry();
        var fromFile = ReadFallbackFile();
        // When both stores hold a copy, the service-written registry copy wins: the file is not protected.
        return (fromRegistry, fromFile) switch
        {
            (null, var file) => file,
            (var registry, null) => registry,
            (var registry, _) => registry,
        };
    }

    private CacheEntry? ReadRegistry()
    {
        try
        {
            using var key = RegistryHelper.OpenReadOnly();
            // All three values must be strings and the timestamp must parse. AssumeUniversal reads
            // a timestamp with no zone as UTC. Any missing piece means no registry copy.
            if (key?.GetValue(_hashValue) is not string hash || key.GetValue(_saltValue) is not string salt ||
                key.GetValue(_updatedAtValue) is not string at ||
                !DateTimeOffset.TryParse(at, null, System.Globalization.DateTimeStyles.AssumeUniversal, out var updatedAt))
            {
                return null;
            }
            // Bad base64 throws here and the catch below turns it into no copy.
            return new CacheEntry(Convert.FromBase64String(hash), Convert.FromBase64String(salt), updatedAt.UtcDateTime);
        }
        catch { return null; }
    }

    private CacheEntry? ReadFallbackFile()
    {
        try
        {
            if (!File.Exists(FallbackFilePath)) return null;
            var file = JsonSerializer.Deserialize<FallbackFile>(File.ReadAllText(FallbackFilePath));
            // A file whose Hash or Salt is empty counts as absent, so ReadCache can fall through
            // to null.
            if (file is null || string.IsNullOrEmpty(file.Hash) || string.IsNullOrEmpty(file.Salt))
                return null;
            return new CacheEntry(Convert.FromBase64String(file.Hash), Convert.FromBase64String(file.Salt), file.UpdatedAtUtc);
        }
        catch { return null; }
    }

    /// <summary>
    /// Produces a 32-byte key, matching the length FixedTimeEquals compares against in VerifyHash.
    /// </summary>
    private static byte[] HashPin(string pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// FixedTimeEquals returns false on a length mismatch. Otherwise its run time does not depend
    /// on where the bytes first differ.
    /// </summary>
    private static bool VerifyHash(string pin, CacheEntry cached) =>
        CryptographicOperations.FixedTimeEquals(HashPin(pin, cached.Salt), cached.Hash);

    private sealed record CacheEntry(byte[] Hash, byte[] Salt, DateTime UpdatedAtUtc);

    private sealed class FallbackFile
    {
        public string Hash { get; set; } = "";
        public string Salt { get; set; } = "";
        public DateTime UpdatedAtUtc { get; set; }
    }
}
