using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WelmeTor.Services;

// Client side of the vendor-update command a running WelmeTor picks up: the app
// acks the command, then completes it with the outcome or fails it with a reason.
// POST /api/computer/vendor-updates/<id>/ack|complete|fail. The ack response body
// doubles as the read of the command's current status.
//
// Every call is FAIL-SOFT: network/HTTP/JSON failures return null (status reads) or
// false (action verbs) and never throw into the app.
public sealed class VendorUpdateCommandService(SubscriptionService subscription)
{
    private readonly SubscriptionService _subscription = subscription;

    // POST ack.
    public Task<bool> AckAsync(string requestId, CancellationToken ct = default)
        => PostAsync(requestId, "ack", body: null, ct);

    // Read via ack — returns ack's response `status` field, or null when the call
    // fails or the server answers with a non-success status.
    public async Task<string?> StatusAsync(string requestId, CancellationToken ct = default)
    {
        try
        {
            using var client = _subscription.CreateClient();
            using var content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(
                _subscription.ApiBaseUrl + "/api/computer/vendor-updates/" + requestId + "/ack",
                content,
                ct);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var text = await response.Content.ReadAsStringAsync(ct);
            return ParseStatus(text);
        }
        catch
        {
            return null;
        }
    }

    // Reads the `status` string field of a JSON object body, trimmed and lower-cased.
    public static string? ParseStatus(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("status", out var s)
                && s.ValueKind == JsonValueKind.String)
            {
                return s.GetString()?.Trim().ToLowerInvariant();
            }
        }
        catch (JsonException)
        {
            return null;
        }
        return null;
    }

    // POST complete with the update's outcome.
    public Task<bool> CompleteAsync(string requestId, string product, string outcome,
        string installedVersion, string fromVersion, Dictionary<string, object?> components,
        string folder, bool? activeFolderWritten, CancellationToken ct = default)
        => PostAsync(requestId, "complete", new Dictionary<string, object?>
        {
            ["product"] = product,
            ["outcome"] = outcome,
            ["installed_version"] = installedVersion,
            ["from_version"] = fromVersion,
            ["components"] = components,
            ["folder"] = folder,
            ["active_folder_written"] = activeFolderWritten
        }, ct);

    // POST fail with a reason code and detail text.
    public Task<bool> FailAsync(string requestId, string reason, string detail,
        CancellationToken ct = default)
        => PostAsync(requestId, "fail", new Dictionary<string, object?>
        {
            ["reason"] = reason,
            ["detail"] = detail
        }, ct);

    private async Task<bool> PostAsync(string requestId, string verb,
        Dictionary<string, object?>? body, CancellationToken ct)
    {
        try
        {
            using var client = _subscription.CreateClient();
            var json = body is null
                ? "{}"
                : JsonSerializer.Serialize(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(
                $"{_subscription.ApiBaseUrl}/api/computer/vendor-updates/{requestId}/{verb}",
                content,
                ct);
            if (response.IsSuccessStatusCode)
            {
                return true;
            }
            App.LogError("VendorUpdate",
                $"{verb} for vendor command {requestId} returned HTTP {(int)response.StatusCode}");
            return false;
        }
        catch (Exception ex)
        {
            App.LogError("VendorUpdate", $"{verb} for vendor command {requestId} failed: {ex.Message}");
            return false;
        }
    }
}
