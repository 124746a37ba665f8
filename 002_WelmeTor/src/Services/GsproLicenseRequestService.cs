using Microsoft.Win32;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelmeTor.Services;

/// <summary>
/// The agent's side of the website's GSPro license requests: it acknowledges,
/// completes or fails a request it was handed, never makes one up.
/// </summary>
public sealed class GsproLicenseRequestService
{
    readonly SubscriptionService _subscription;

    public GsproLicenseRequestService(SubscriptionService subscription)
    {
        _subscription = subscription;
    }

    public Task AckAsync(string requestId, CancellationToken ct = default) =>
        PostAsync(requestId, "ack", "{}", ct);

    public Task CompleteAsync(string requestId, Dictionary<string, object?> result, CancellationToken ct = default) =>
        PostAsync(requestId, "complete", JsonSerializer.Serialize(result), ct);

    public Task FailAsync(string requestId, string reason, CancellationToken ct = default) =>
        PostAsync(requestId, "fail",
            JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["reason"] = reason is { Length: > 2000 } ? reason[..2000] : reason
            }),
            ct);

    async Task PostAsync(string requestId, string verb, string json, CancellationToken ct)
    {
        using var client = _subscription.CreateClient();
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await client.PostAsync(
            $"{_subscription.ApiBaseUrl}/api/computer/gspro-license/{requestId}/{verb}", content, ct);
        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {detail}");
        }
    }
}
