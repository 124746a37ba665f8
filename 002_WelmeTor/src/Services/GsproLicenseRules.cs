using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GspTools.Core.Configuration;
using Microsoft.Win32;

namespace WelmeTor.Services;

/// <summary>
/// What the update service replied. `Locked` and `LockedReason` are the
/// service's own report on the file; when the service answered but could
/// not judge the lock, `Ok` is still true and `Locked` is null.
/// </summary>
public sealed record GsproLicenseServiceReply(
    bool Ok, bool? Locked, string? LockedReason, string? ErrorKind, string? Error);

public static class GsproLicenseRules
{
    /// <summary>
    /// The synchroniser's block for gsp.lic: whether it holds a key, the key,
    /// when the file was written, and whether it is locked.
    /// </summary>
    public static Dictionary<string, object?> Block(GsProLicense? file, bool? locked, string? lockedReason) =>
        new()
        {
            ["present"] = file?.Key is not null,
            ["key"] = file?.Key,
            ["modified_at"] = file is null ? null : WireTime.Iso(file.ModifiedAtUtc),
            ["locked"] = locked,
            ["locked_reason"] = locked == true ? null : lockedReason,
        };

    /// <summary>
    /// Identity of what the block shows; a block that moves counts as a new
    /// session version.
    /// </summary>
    public static string BlockKey(GsProLicense? file, bool? locked, string? lockedReason) =>
        $"{file?.Key}|{file?.ModifiedAtUtc.Ticks}|{locked}|{(locked == true ? null : lockedReason)}";

    /// <summary>
    /// Identity of the file itself: its key and when it was written.
    /// </summary>
    public static string Identity(GsProLicense? file) =>
        file is null ? "absent" : $"{file.Key}|{file.ModifiedAtUtc.Ticks}";

    // What the service returns for an unlocked file. `locked_reason` is the
    // service's words, whatever they are; a reply this program does not
    // understand at all is something else: the service is not there or will
    // not talk, and is shown as such.
    public static GsproLicenseServiceReply ParseServiceReply(string? reply)
    {
        if (reply is null)
            return new GsproLicenseServiceReply(
                false, null, "the update service did not answer",
                "service_unavailable", "the update service did not answer");
        if (reply.StartsWith("OK ", StringComparison.Ordinal))
        {
            try
            {
                using var doc = JsonDocument.Parse(reply[3..]);
                var root = doc.RootElement;
                var locked = root.TryGetProperty("locked", out var l)
                             && l.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? l.GetBoolean() : (bool?)null;
                var reason = root.TryGetProperty("locked_reason", out var r)
                             && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
                return new GsproLicenseServiceReply(true, locked, reason, null, null);
            }
            catch (JsonException)
            {
                return new GsproLicenseServiceReply(false, null,
                    "unreadable reply from the update service",
                    "other", "unreadable reply from the update service");
            }
        }
        // A service that answers this way predates the command.
        if (reply.Trim() == "ERROR unknown command")
            return new GsproLicenseServiceReply(false, null,
                "the update service is too old to write the license",
                "service_unavailable", "the update service is too old to write the license");
        if (reply.StartsWith("ERROR ", StringComparison.Ordinal))
        {
            var rest = reply[6..];
            var space = rest.IndexOf(' ');
            var kind = space < 0 ? rest : rest[..space];
            var text = space < 0 ? kind : rest[(space + 1)..];
            return ServiceErrorKinds.Contains(kind, StringComparer.Ordinal)
                ? new GsproLicenseServiceReply(false, null, text, kind, text)
                : new GsproLicenseServiceReply(false, null, rest, "other", rest);
        }
        return new GsproLicenseServiceReply(false, null,
            "unexpected reply from the update service",
            "other", "unexpected reply from the update service");
    }

    static readonly string[] ServiceErrorKinds = ["invalid_key", "not_installed", "io"];

    /// <summary>
    /// True when gsp.lic holds a valid key to lock it with and the service
    /// reported it as not locked.
    /// </summary>
    public static bool ShouldAutoLock(GsProLicense? file, bool? locked) =>
        file is { IsValid: true, Key: not null } && locked == false;

    /// <summary>
    /// True while a stand-down is the only reason the file stays as it is:
    /// it would be locked, but GSPro start and stop is stood down.
    /// </summary>
    public static bool AutoLockHeld(GsProLicense? file, bool? locked, bool simulatorStoodDown) =>
        simulatorStoodDown && ShouldAutoLock(file, locked);

    /// <summary>
    /// The key with its last five letters or digits kept and every earlier
    /// letter or digit replaced by '•'.
    /// </summary>
    public static string Mask(string key)
    {
        var chars = key.ToCharArray();
        var kept = 0;
        for (var i = chars.Length - 1; i >= 0; i--)
        {
            if (!char.IsLetterOrDigit(chars[i])) continue;
            if (kept < 5) kept++; else chars[i] = '•';
        }
        return new string(chars);
    }
}

/// <summary>
/// This computer's gsp.lic, for the synchroniser's GSPro details (blocks.gspro_license).
/// It reads the file itself; checking and locking it is done by the update
/// service's text commands.
/// </summary>
public sealed class GsproLicenseService
{
    const string Category = "GsproLicense";
    readonly string _root;
    readonly Func<string, Task<string?>> _send;
    public event Action? Changed;
    readonly object _gate = new();
    string? _checkedFor;
    DateTime _recheckAtUtc = DateTime.MinValue;
    bool? _locked;
    string? _lockedReason;
    int _refreshing;
    readonly HoldNotice _standDownNotice = new();

    public GsproLicenseService(string? root = null, Func<string, Task<string?>>? send = null)
    {
        _root = root ?? "C:\\GSProV1";
        _send = send ?? (cmd => UpdateServiceClient.SendAsync(cmd));
    }

    public bool IsInstalled => Directory.Exists(_root);

    public (Dictionary<string, object?>? Block, string BlockKey, GsProLicense? File) Snapshot()
    {
        if (!IsInstalled)
            return (null, "", null);
        var file = Read(out var readError);
        bool? locked;
        string? reason;
        bool recheck;
        lock (_gate)
        {
            recheck = GsproLicenseRules.Identity(file) != _checkedFor || DateTime.UtcNow >= _recheckAtUtc;
            locked = recheck ? null : _locked;
            reason = readError ?? (recheck ? "checking" : _lockedReason);
        }
        if (recheck)
            _ = RefreshAsync();
        return (GsproLicenseRules.Block(file, locked, reason),
                GsproLicenseRules.BlockKey(file, locked, reason), file);
    }

    /// <summary>
    /// Ask the update service whether gsp.lic is locked and, when it is not and
    /// no stand-down holds it back, have the service rewrite the key to lock it.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (Interlocked.Exchange(ref _refreshing, 1) == 1)
            return;
        try
        {
            if (!IsInstalled)
                return;
            var file = Read(out _);
            var reply = GsproLicenseRules.ParseServiceReply(
                await _send("GSPRO_LICENSE_STATUS"));
            var recheck = reply.Ok ? DateTime.MaxValue : DateTime.UtcNow + ServiceRetry;
            var need = reply.Ok
                       && GsproLicenseRules.ShouldAutoLock(file, reply.Locked);
            // While GSPro start and stop is stood down, locking gsp.lic is held back.
            var held = reply.Ok
                       && GsproLicenseRules.AutoLockHeld(file, reply.Locked,
                           SimulatorStandDown.Held);
            switch (_standDownNotice.Observe(held, ""))
            {
                case HoldEdge.Began:
                    App.LogAlways(
                        "GsproLicense",
                        "gsp.lic is not locked (" + reply.LockedReason + "); left as it is:"
                        + " GSPro start and stop is stood down. It is locked when the"
                        + " stand-down ends");
                    break;
                case HoldEdge.Ended:
                    App.LogAlways("GsproLicense", "locking gsp.lic is no longer held by a stand-down");
                    break;
            }
            if (held)
                recheck = DateTime.UtcNow + ServiceRetry;
            else if (need)
            {
                App.Log("GsproLicense",
                    $"gsp.lic is not locked ({reply.LockedReason}); rewriting its"
                    + $" key ({file!.Key!.Length} chars) to lock it");
                var wroteReply = await _send("GSPRO_LICENSE_SET " + file.Key);
                var wrote = GsproLicenseRules.ParseServiceReply(wroteReply);
                if (wrote.Ok)
                {
                    App.Log("GsproLicense",
                        wrote.Locked == true
                            ? "locked"
                            : "written, still not locked (" + wrote.LockedReason + ")");
                    reply = wrote;
                    file = Read(out _);
                }
                else
                {
                    App.Log("GsproLicense",
                        "lock failed (" + wrote.ErrorKind + "): " + wrote.Error);
                    reply = reply with { LockedReason = "locking failed: " + wrote.Error };
                }
                if (reply.Locked != true)
                    recheck = DateTime.UtcNow + LockRetry;
            }
            lock (_gate)
            {
                _checkedFor = GsproLicenseRules.Identity(file);
                _recheckAtUtc = recheck;
                _locked = reply.Ok ? reply.Locked : null;
                _lockedReason = reply.LockedReason;
            }
        }
        catch (Exception ex)
        {
            App.Log("GsproLicense", "check failed: " + ex.Message);
            var blockKey = GsproLicenseRules.Identity(Read(out _));
            lock (_gate)
            {
                _checkedFor = blockKey;
                _recheckAtUtc = DateTime.UtcNow + ServiceRetry;
                _locked = null;
                _lockedReason = "check failed: " + ex.Message;
            }
        }
        finally
        {
            Interlocked.Exchange(ref _refreshing, 0);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Give GSPro a license key. The service writes it to gsp.lic; `source`
    /// is only a label for the log.
    /// </summary>
    public async Task<GsproLicenseServiceReply> SetAsync(string key, string source)
    {
        var normalized = GsProLicenseFile.NormalizeKey(key);
        if (normalized is null)
        {
            App.Log("GsproLicense", $"{source}: refused a key that is not one ({key?.Length ?? 0} chars)");
            return new GsproLicenseServiceReply(
                false, null, null, "invalid_key", "not a license key: 1-64 letters, digits and dashes");
        }
        if (!IsInstalled)
            return new GsproLicenseServiceReply(false, null, null, "not_installed", _root + " does not exist");

        var reply = GsproLicenseRules.ParseServiceReply(
            await _send("GSPRO_LICENSE_SET " + normalized));
        App.Log("GsproLicense",
            reply.Ok
                ? $"{source}: key written ({normalized.Length} chars), {(reply.Locked == true ? "locked" : "not locked (" + reply.LockedReason + ")")}"
                : $"{source}: write failed ({reply.ErrorKind}): {reply.Error}");
        // Re-read at once after a write rather than waiting for the next poll.
        if (reply.Ok)
        {
            var file = Read(out _);
            lock (_gate)
            {
                _checkedFor = GsproLicenseRules.Identity(file);
                _recheckAtUtc = reply.Locked == true
                    ? DateTime.MaxValue
                    : DateTime.UtcNow + LockRetry;
                _locked = reply.Locked;
                _lockedReason = reply.LockedReason;
            }
            Changed?.Invoke();
        }
        return reply;
    }

    GsProLicense? Read(out string? error)
    {
        error = null;
        try
        {
            return GsProLicenseFile.Read(GsProLicenseFile.GetPath(_root));
        }
        catch (Exception ex)
        {
            error = "gsp.lic could not be read: " + ex.Message;
            return null;
        }
    }

    static readonly TimeSpan ServiceRetry = TimeSpan.FromMinutes(5);
    static readonly TimeSpan LockRetry = TimeSpan.FromHours(1);
}
