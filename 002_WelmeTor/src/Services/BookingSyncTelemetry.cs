using System;
using System.Collections.Generic;
using System.Text.Json;
using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// The Booking Sync state a device reports in its heartbeat body (the
/// `device_telemetry.booking_sync` shape). Built fresh each beat from a vault
/// read, so a sync connected or disconnected mid-session shows within one
/// interval instead of staying pinned to launch-time state.
/// </summary>
public sealed class BookingSyncTelemetry
{
    public const string VendorBirrdi = "birrdi";
    private static readonly TimeSpan ExpiryWarning = TimeSpan.FromDays(30);

    private readonly string _vendor;

    public BookingSyncTelemetry(string vendor = VendorBirrdi)
    {
        _vendor = vendor;
    }

    /// <summary>
    /// Whether this device reports a block even when no token is stored.
    /// </summary>
    public bool IsAgent { get; set; }

    /// <summary>
    /// Reads the org's BIRRDi token from the vault and reports its state.
    ///
    /// Returns the block plus a stable basis string (`vendor|connected|
    /// token_status`) for the heartbeat's change detection — `reported_at` is
    /// left out of it because it changes every beat.
    /// </summary>
    /// <remarks>
    /// A device that is not an agent and has no token stored reports nothing:
    /// the block is <c>null</c> and the basis is empty.
    /// </remarks>
    public (Dictionary<string, object?>? Block, string Basis) BuildBlock()
    {
        string? token = SafeLoadToken();
        if (!IsAgent && string.IsNullOrWhiteSpace(token))
        {
            return (null, "");
        }
        string status = ResolveTokenStatus(token);
        bool connected = status == "ok" || status == "expiring";
        var block = new Dictionary<string, object?>
        {
            ["reported_at"] = WireTime.Iso(DateTime.UtcNow),
            ["vendor"] = _vendor,
            ["connected"] = connected,
            ["token_status"] = status,
        };
        return (block, $"{_vendor}|{connected}|{status}");
    }

    /// <summary>
    /// The token status computed on demand: "ok" | "expiring" | "invalid" |
    /// "missing" — the same values the block's token_status reports.
    /// </summary>
    public string CurrentTokenStatus() => ResolveTokenStatus(SafeLoadToken());

    /// <summary>
    /// A failed vault read is logged and treated as no token stored.
    /// </summary>
    private static string? SafeLoadToken()
    {
        try { return CredentialVaultService.LoadBookingSyncToken(); }
        catch (Exception ex)
        {
            App.LogError("BookingSync", "vault read failed: " + ex.Message);
            return null;
        }
    }

    private static string ResolveTokenStatus(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return "missing";
        }
        DateTime? expiry = TryReadJwtExpiry(token);
        if (expiry is null)
        {
            return "invalid";
        }
        if (expiry <= DateTime.UtcNow)
        {
            return "invalid";
        }
        if (expiry - DateTime.UtcNow <= ExpiryWarning)
        {
            return "expiring";
        }
        return "ok";
    }

    /// <summary>
    /// Best-effort read of the JWT payload's own <c>exp</c> claim — returns
    /// <c>null</c> if the shape doesn't parse, not a guess at a default expiry.
    /// </summary>
    public static DateTime? TryReadJwtExpiry(string token)
    {
        try
        {
            string[] parts = token.Split('.');
            if (parts.Length < 2)
            {
                return null;
            }
            byte[] payloadBytes = Convert.FromBase64String(PadBase64Url(parts[1]));
            using JsonDocument doc = JsonDocument.Parse(payloadBytes);
            if (!doc.RootElement.TryGetProperty("exp", out JsonElement exp) ||
                exp.ValueKind != JsonValueKind.Number)
            {
                return null;
            }
            return DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64()).UtcDateTime;
        }
        catch
        {
            return null;
        }
    }

    private static string PadBase64Url(string value)
    {
        string standard = value.Replace('-', '+').Replace('_', '/');
        return (standard.Length % 4) switch
        {
            2 => standard + "==",
            3 => standard + "=",
            _ => standard,
        };
    }
}
