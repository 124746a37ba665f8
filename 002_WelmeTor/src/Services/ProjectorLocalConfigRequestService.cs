using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WelmeTor.Services;

/// <summary>
/// Reports back on a request for the projector agent to re-read its local config: the computer
/// acknowledges the request, then says whether it was applied or why it failed.
/// </summary>
public sealed class ProjectorLocalConfigRequestService
{
    private readonly SubscriptionService _subscription;

    public ProjectorLocalConfigRequestService(SubscriptionService subscription)
    {
        _subscription = subscription;
    }

    /// <summary>The computer has the request and has started acting on it.</summary>
    public Task AckAsync(string requestId, CancellationToken ct = default)
        => PostAsync(requestId, "ack", "{}", ct);

    /// <summary>The agent applied it. <paramref name="result"/> is sent along as the outcome.</summary>
    public Task CompleteAsync(string requestId, Dictionary<string, object?> result, CancellationToken ct = default)
        => PostAsync(requestId, "complete", JsonSerializer.Serialize(result), ct);

    /// <summary>
    /// The work did not happen. <paramref name="reason"/> is sent, cut to its first 2000 characters.
    /// </summary>
    public Task FailAsync(string requestId, string reason, CancellationToken ct = default)
        => PostAsync(requestId, "fail",
            JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["reason"] = reason == null ? null : reason.Length > 2000 ? reason.Substring(0, 2000) : reason
            }), ct);

    private async Task PostAsync(string requestId, string verb, string json, CancellationToken ct)
    {
        using var client = _subscription.CreateClient();
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await client.PostAsync(
            $"{_subscription.ApiBaseUrl}/api/computer/projector-local-config/{requestId}/{verb}", content, ct);
        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {detail}");
        }
    }
}
