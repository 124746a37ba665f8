/*
 * Reports the outcome of an encoder-benchmark request to the control plane by posting to a
 * per-request URL whose last segment is ack, complete or fail. Each call creates and disposes its
 * own HTTP client from SubscriptionService, sends an empty JSON object or, for failures, one
 * carrying the reason, and throws InvalidOperationException with the status code and response body
 * on any non-success status.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelmeTor.Services;

/// <summary>
/// Emits the control-plane verdict (ack, complete, fail) for a plane-assigned
/// encoder-benchmark request. A non-success response faults the returned task.
/// </summary>
public sealed class EncoderBenchmarkRequestService {

    private readonly SubscriptionService _subscription;

    public EncoderBenchmarkRequestService(SubscriptionService subscription) {
        _subscription = subscription;
    }

    public Task AckAsync(string requestId, CancellationToken ct = default)
        => PostAsync(requestId, "ack", null, ct);

    public Task CompleteAsync(string requestId, CancellationToken ct = default)
        => PostAsync(requestId, "complete", null, ct);

    public Task FailAsync(string requestId, string reason, CancellationToken ct = default)
        => PostAsync(requestId, "fail", reason, ct);

    private async Task PostAsync(string requestId, string verb, string? reason, CancellationToken ct) {
        using var client = _subscription.CreateClient();
        // A null reason sends an empty object; a non-null reason is cut to MaxReason characters
        // first, so a 2500-character reason sends only its first 2000.
        var json = reason == null ? "{}" : JsonSerializer.Serialize(new Dictionary<string, object?> {
            ["reason"] = reason[..Math.Min(reason.Length, MaxReason)],
        });
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await client.PostAsync(
            $"{_subscription.ApiBaseUrl}/api/computer/encoder-benchmarks/{requestId}/{verb}", content, ct);
        if (!response.IsSuccessStatusCode) {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {body}");
        }
    }

    /// <summary>Reasons are truncated to 2000 chars.</summary>
    private const int MaxReason = 2000;
}
