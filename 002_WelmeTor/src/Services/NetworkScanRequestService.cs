/*
 * Each public method only picks a verb and a JSON body and passes them to PostAsync. PostAsync
 * builds the URL from the API base, the request id and the verb, and posts with a client from the
 * subscription service. A non-success status throws with the code and the response body; success
 * returns nothing.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WelmeTor.Services;

/// <summary>
/// The console's client half of the network-scan request (FEATURE-1406): ack/complete/fail
/// against the API's request endpoints with the client the heartbeat uses
/// (SubscriptionService.CreateClient). Failures throw to the caller, which shows a plain
/// message.
/// </summary>
public sealed class NetworkScanRequestService
{
    private readonly SubscriptionService _subscription;

    public NetworkScanRequestService(SubscriptionService subscription)
        => _subscription = subscription;

    /// <summary>
    /// Ack has nothing to report, so it sends an empty JSON object as its body.
    /// </summary>
    public Task AckAsync(string requestId, CancellationToken ct = default)
        => PostAsync(requestId, "ack", "{}", ct);

    public Task CompleteAsync(string requestId, Dictionary<string, object> result, CancellationToken ct = default)
        => PostAsync(requestId, "complete", JsonSerializer.Serialize(result), ct);

    /// <summary>
    /// A reason longer than 2000 characters is cut to its first 2000, so 2500 characters send 2000.
    /// A null reason is sent as "reason": null.
    /// </summary>
    public Task FailAsync(string requestId, string? reason, CancellationToken ct = default)
        => PostAsync(requestId, "fail",
            JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["reason"] = reason == null ? null : reason.Length > 2000 ? reason.Substring(0, 2000) : reason
            }), ct);

    private async Task PostAsync(string requestId, string verb, string json, CancellationToken ct)
    {
        // A new client is created and disposed for every post.
        using var client = _subscription.CreateClient();
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await client.PostAsync(
            $"{_subscription.ApiBaseUrl}/api/computer/network-scans/{requestId}/{verb}", content, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure, so the exception message can carry the server's
            // own explanation.
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {body}");
        }
    }
}
