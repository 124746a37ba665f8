using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace WelmeTor.Services;

/// <summary>The process-command agent-write endpoints: ack (pickup), complete
/// (success) and fail (with a reason token). A non-success HTTP status is
/// thrown as an exception.</summary>
public sealed class ProcessControlService
{
    private readonly SubscriptionService _subscription;

    public ProcessControlService(SubscriptionService subscription)
    {
        _subscription = subscription;
    }

    /// <summary>POST /api/computer/process-commands/{requestId}/ack — returns the
    /// server's "status" token, or null when the reply carries none.</summary>
    public Task<string?> AckAsync(string requestId, CancellationToken ct = default)
        => PostAsync(requestId, "ack", reason: null, ct);

    /// <summary>POST /api/computer/process-commands/{requestId}/complete.</summary>
    public Task CompleteAsync(string requestId, CancellationToken ct = default)
        => PostAsync(requestId, "complete", reason: null, ct);

    /// <summary>POST /api/computer/process-commands/{requestId}/fail with a
    /// reason token capped at 2000 characters.</summary>
    public Task FailAsync(string requestId, string reason, CancellationToken ct = default)
        => PostAsync(requestId, "fail", reason, ct);

    private async Task<string?> PostAsync(string requestId, string verb, string? reason, CancellationToken ct)
    {
        using var client = _subscription.CreateClient();
        using var body = new StringContent(
            reason is null
                ? "{}"
                : JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    // Cap the reason at 2000 characters.
                    ["reason"] = reason.Length <= 2000 ? reason : reason[..2000],
                }),
            Encoding.UTF8,
            "application/json");

        var response = await client.PostAsync(
            $"{_subscription.ApiBaseUrl}/api/computer/process-commands/{requestId}/{verb}", body, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {text}");

        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String)
                return s.GetString();
        }
        catch (JsonException) { /* no status → caller treats as failure */ }
        return null;
    }
}
