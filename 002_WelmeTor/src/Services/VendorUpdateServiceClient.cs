using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelmeTor.Services;

/// <summary>A product's update status as reported by the update service.
/// Keep every field nullable and readers tolerant.</summary>
public sealed record VendorUpdateStatus(
    string? Product,
    string? State,                 // e.g. applying | failed; "unknown" when not reported
    string? Installed, string? Available, string? Staged, string? Due,
    DateTime? CheckedAtUtc, DateTime? AppliedAtUtc, VendorUpdateFailure? LastFailure,
    int Attempts,
    bool ApplySupported,
    Dictionary<string, object?>? Components,
    string? Folder)
{
    public bool IsApplying => State == "applying";
    public bool IsFailed => State == "failed";

    /// <summary>Whether the installed version is exactly what was asked for.</summary>
    public bool IsAt(string? target)
        => target != null && Installed != null
        && string.Equals(Installed, target, StringComparison.Ordinal);

    /// <summary>Whether the vendor has landed on <paramref name="target"/>: not applying, and
    /// installed at exactly that version.</summary>
    public bool HasLanded(string target) => !IsApplying && IsAt(target);
}

/// <summary>
/// One verb's reply: either the service's status record, or an error
/// (<see cref="ErrorKind"/>), never both.
/// </summary>
public sealed record VendorVerbReply(
    VendorUpdateStatus? Status,
    string? ErrorKind,       // unknown_product | service_unavailable | no_reply | the service's own error kind
    string? ErrorMessage)
{
    /// <summary>The service does not answer in a form this client can read.</summary>
    public bool ServiceUnavailable => Status == null && ErrorKind == "service_unavailable";

    /// <summary>The service gave no reply.</summary>
    public bool NoReply => Status == null && ErrorKind == "no_reply";
}

/// <summary>
/// Sends the vendor update verbs (status, check, stage, apply) for a product to the update
/// service and parses its replies.
/// </summary>
public static class VendorUpdateServiceClient
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public static Task<VendorVerbReply> StatusAsync(string token) => SendAsync("VENDOR_UPDATE_STATUS", token);
    public static Task<VendorVerbReply> CheckAsync(string token) => SendAsync("VENDOR_UPDATE_CHECK", token);
    public static Task<VendorVerbReply> StageAsync(string token) => SendAsync("VENDOR_UPDATE_STAGE", token);
    public static Task<VendorVerbReply> ApplyAsync(string token) => SendAsync("VENDOR_UPDATE_APPLY", token);

    private static async Task<VendorVerbReply> SendAsync(string verb, string token)
    {
        // An unrecognised product is answered here without asking the service.
        if (!VendorProductWire.IsKnown(token))
            return new VendorVerbReply(null, "unknown_product", token);
        return Parse(await UpdateServiceClient.SendAsync($"{verb} {token}", 10000, Timeout).ConfigureAwait(false));
    }

    // ---- Reply parsing (factored out for testability) ----

    public static VendorVerbReply Parse(string? response)
    {
        if (response == null)
            return new VendorVerbReply(null, "no_reply", "no reply from the update service");

        // A service that does not know the verb answers "unknown command"; that is no answer
        // from a service that speaks these verbs.
        if (response.StartsWith("ERROR unknown command", StringComparison.Ordinal))
            return new VendorVerbReply(null, "service_unavailable", response);

        if (response.StartsWith("ERROR ", StringComparison.Ordinal))
        {
            string rest = response.Substring(6).Trim();
            int sp = rest.IndexOf(' ');
            return sp >= 0
                ? new VendorVerbReply(null, rest.Substring(0, sp), rest.Substring(sp + 1))
                : new VendorVerbReply(null, rest, null);
        }

        if (!response.StartsWith("OK ", StringComparison.Ordinal))
            return new VendorVerbReply(null, "service_unavailable", "unreadable reply: " + response);

        try
        {
            using JsonDocument doc = JsonDocument.Parse(response.Substring(3));
            return new VendorVerbReply(ParseStatus(doc.RootElement), null, null);
        }
        catch (Exception ex)
        {
            return new VendorVerbReply(null, "service_unavailable", "unreadable status: " + ex.Message);
        }
    }

    private static VendorUpdateStatus ParseStatus(JsonElement root)
    {
        VendorUpdateFailure? failure = null;
        if (root.TryGetProperty("last_failure", out var lf) && lf.ValueKind == JsonValueKind.Object)
            failure = new VendorUpdateFailure(
                Str(lf, "stage") ?? "", Str(lf, "kind") ?? "", Str(lf, "message"), Time(lf, "at"));

        Dictionary<string, object?>? comps = null;
        if (root.TryGetProperty("components", out var cj) && cj.ValueKind == JsonValueKind.Object)
        {
            comps = new Dictionary<string, object?>();
            foreach (JsonProperty p in cj.EnumerateObject())
            {
                if (p.Value.ValueKind == JsonValueKind.Object)
                    comps[p.Name] = new Dictionary<string, object?>
                    {
                        ["installed"] = Str(p.Value, "installed"),
                        ["available"] = Str(p.Value, "available"),
                        ["staged"] = Str(p.Value, "staged"),
                    };
            }
        }

        return new VendorUpdateStatus(
            Product: Str(root, "product") ?? "",
            State: Str(root, "state") ?? "unknown",
            Installed: Str(root, "installed"),
            Available: Str(root, "available"),
            Staged: Str(root, "staged"),
            Due: Str(root, "due"),
            CheckedAtUtc: Time(root, "checked_at"),
            AppliedAtUtc: Time(root, "applied_at"),
            LastFailure: failure,
            Attempts: root.TryGetProperty("attempts", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetInt32() : 0,
            ApplySupported: root.TryGetProperty("apply_supported", out var s) && s.ValueKind == JsonValueKind.True,
            Components: comps,
            Folder: Str(root, "folder"));
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static DateTime? Time(JsonElement e, string name)
    {
        string? s = Str(e, name);
        return s != null && DateTimeOffset.TryParse(s, null, DateTimeStyles.AssumeUniversal, out var t)
            ? t.UtcDateTime : null;
    }
}
