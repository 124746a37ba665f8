using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WelmeTor.Services
{
    /// <summary>
    /// Reporting a forced stream reconnect back (OBS-083, ADR-033). A refused post throws with the
    /// portal's status and body; the portal's own deadline reissues a request that was never
    /// reported as complete.
    /// </summary>
    public sealed class StreamProbeRequestService
    {
        private readonly SubscriptionService _subscription;

        public StreamProbeRequestService(SubscriptionService subscription)
        {
            _subscription = subscription;
        }

        /// <summary>
        /// The surface answered and is resetting its own stream connection. ADR-036: a surface
        /// whose ack is refused does not know it is to reconnect, and must not - the portal
        /// refuses the reconnected-result for an unacknowledged request. The caller gates the
        /// reconnect on this completing without throwing.
        /// </summary>
        public Task AckAsync(string requestId, CancellationToken ct = default)
            => PostAsync(requestId, "ack", "{}", ct);

        /// <summary>The new connection is in place.</summary>
        public Task CompleteAsync(string requestId, Dictionary<string, object?> result,
            CancellationToken ct = default)
            => PostAsync(requestId, "complete",
                JsonSerializer.Serialize(result), ct);

        public Task FailAsync(string requestId, string reason, CancellationToken ct = default)
            => PostAsync(requestId, "fail",
                JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["reason"] = reason?.Length > 2000 ? reason[..2000] : reason,
                }), ct);

        private async Task PostAsync(string requestId, string verb, string json,
            CancellationToken ct)
        {
            using HttpClient client = _subscription.CreateClient();
            using StringContent content = new(json, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await client.PostAsync(
                $"{_subscription.ApiBaseUrl}/api/computer/stream-probes/{requestId}/{verb}",
                content, ct);
            if (!response.IsSuccessStatusCode)
            {
                string body = await response.Content.ReadAsStringAsync(ct);
                throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {body}");
            }
        }
    }
}
