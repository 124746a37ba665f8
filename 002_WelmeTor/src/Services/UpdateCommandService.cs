/*
 * Posts to the server's update-commands endpoint for one request id. The last path segment is the
 * verb: ack, complete or fail. Each call creates its own HTTP client from SubscriptionService and
 * sends JSON, or "{}" when there is no body. The Ack, Complete and Fail calls log any non-success
 * status or exception and return false, so callers never see an exception. StatusAsync also posts
 * to the ack endpoint, but it reads the response body for a status and returns null on any failure
 * without logging.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WelmeTor.Services;

/// <summary>
/// Acknowledges a pending staff update request and reports its outcome to
/// the server (the update ack/complete/fail endpoints).
/// </summary>
public sealed class UpdateCommandService
{
    private readonly SubscriptionService _subscription;

    public UpdateCommandService(SubscriptionService subscription)
        => _subscription = subscription;

    /// <summary>
    /// Claims a pending request. Returns true once the server accepted the
    /// acknowledgement; false means nothing was claimed — keep retrying.
    /// </summary>
    public Task<bool> AckAsync(string requestId, CancellationToken ct = default)
        => PostAsync(requestId, "ack", null, ct);

    public async Task<string?> StatusAsync(string requestId, CancellationToken ct = default)
    {
        // Any exception, including cancellation, ends in null.
        try
        {
            using var client = _subscription.CreateClient();
            using var content = new StringContent("{}", Encoding.UTF8, "application/json");
            var response = await client.PostAsync(
                $"{_subscription.ApiBaseUrl}/api/computer/update-commands/{requestId}/ack", content, ct);
            // Only a 2xx answer is parsed, and VendorUpdateCommandService.ParseStatus reads the
            // status out of it.
            return response.IsSuccessStatusCode
                ? VendorUpdateCommandService.ParseStatus(await response.Content.ReadAsStringAsync(ct))
                : null;
        }
        catch { return null; }
    }

    public Task<bool> CompleteAsync(string requestId, string installedVersion, CancellationToken ct = default)
        => PostAsync(requestId, "complete",
            new Dictionary<string, object?> { ["installed_version"] = installedVersion }, ct);

    public Task<bool> FailAsync(string requestId, string reason, CancellationToken ct = default)
        => PostAsync(requestId, "fail",
            new Dictionary<string, object?> { ["reason"] = reason }, ct);

    private async Task<bool> PostAsync(string requestId, string verb, Dictionary<string, object?>? body, CancellationToken ct)
    {
        try
        {
            using var client = _subscription.CreateClient();
            // A null body sends "{}". FailAsync(id, "disk full") sends {"reason":"disk full"}.
            using var content = new StringContent(
                body == null ? "{}" : JsonSerializer.Serialize(body),
                Encoding.UTF8, "application/json");
            var response = await client.PostAsync(
                $"{_subscription.ApiBaseUrl}/api/computer/update-commands/{requestId}/{verb}", content, ct);
            // Only a 2xx status counts as accepted. Any other status is logged with its number.
            if (response.IsSuccessStatusCode) return true;

            App.LogError("Update", $"{verb} for update command {requestId} returned HTTP {(int)response.StatusCode}");
            return false;
        }
        catch (Exception ex)
        {
            // Network errors and cancellation are logged here and reported as false.
            App.LogError("Update", $"{verb} for update command {requestId} failed: {ex.Message}");
            return false;
        }
    }
}
