/*
 * Reports a disk cleanup request's progress to the subscription API as ack, complete with a result
 * dictionary sent as JSON, or fail with a reason. Each call builds a new client from
 * SubscriptionService and posts to the request's verb path under ApiBaseUrl.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WelmeTor.Services;

public sealed class DiskCleanupRequestService
{
    private readonly SubscriptionService _subscription;

    public DiskCleanupRequestService(SubscriptionService subscription)
    {
        _subscription = subscription;
    }

    public Task AckAsync(string requestId, CancellationToken ct = default)
        => PostAsync(requestId, "ack", "{}", ct);

    public Task CompleteAsync(string requestId, Dictionary<string, object> result, CancellationToken ct = default)
        => PostAsync(requestId, "complete", JsonSerializer.Serialize(result), ct);

    /// <summary>
    /// A reason longer than 2000 characters is cut to its first 2000, and a null reason is sent as
    /// JSON null.
    /// </summary>
    public Task FailAsync(string requestId, string reason, CancellationToken ct = default)
        => PostAsync(requestId, "fail", JsonSerializer.Serialize(new Dictionary<string, object> { ["reason"] = reason?.Length > 2000 ? reason[..2000] : reason }), ct);
    private async Task PostAsync(string requestId, string verb, string json, CancellationToken ct)
    {
        using var client = _subscription.CreateClient();
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await client.PostAsync($"{_subscription.ApiBaseUrl}/api/computer/disk-cleanup/{requestId}/{verb}", content, ct);
        // A non-success status throws InvalidOperationException with the status code and response
        // body, so callers see a rejection as an exception.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {body}");
        }
    }
}
