using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelmeTor.Services;

/// <summary>
/// Vendor sync relays (Cold-open proto project 137): the HTTP calls for answering the relay the
/// bay has parked — its booking-scoped opener, fetched through the checkpoint.
/// </summary>
public sealed class BookingSyncRelayRequestService
{
    private readonly SubscriptionService _subscription;

    public BookingSyncRelayRequestService(SubscriptionService subscription)
    {
        _subscription = subscription;
    }

    /// <summary>
    /// BCP-977 — the relay ACK: the server gates its claim on the acknowledgement, so without it
    /// every claim looked stale. 404 = nothing to acknowledge (row gone/expired) → false; a 200
    /// whose status is pending, acknowledged or absent → true.
    /// </summary>
    public async Task<bool> AckAsync(string requestId, CancellationToken ct = default)
    {
        using var client = _subscription.CreateClient();
        using var content = new StringContent("{}", Encoding.UTF8, "application/json");
        using var response = await client.PostAsync(Url(requestId, "ack"), content, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return false;
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {body}");
        try
        {
            using var doc = JsonDocument.Parse(body);
            var status = doc.RootElement.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString() : null;
            return status is null or "pending" or "acknowledged";
        }
        catch (JsonException)
        {
            return true; // a 200 whose body is not JSON — still acknowledged
        }
    }

    public async Task<bool> PostResultAsync(
        string requestId,
        string key,
        string method,
        int httpStatus,
        string contentHash,
        string body,
        CancellationToken ct = default)
    {
        var answer = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["key"] = key,
            ["method"] = method,
            ["http_status"] = httpStatus,
            ["content_hash"] = contentHash,
            ["body"] = body,
        });
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            await gz.WriteAsync(Encoding.UTF8.GetBytes(answer), ct);
        ms.Position = 0;

        using var client = _subscription.CreateClient();
        using var content = new ByteArrayContent(ms.ToArray());
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        content.Headers.ContentEncoding.Add("gzip");
        using var response = await client.PostAsync(Url(requestId, "results"), content, ct);
        if (response.IsSuccessStatusCode) return true;
        var reply = await response.Content.ReadAsStringAsync(ct);
        App.LogError("BookingSync", $"relay result {key} not stored ({(int)response.StatusCode}): {Trim(reply)}");
        return false;
    }

    /// <summary>
    /// Tells the server the relay ran to its end; <paramref name="stoppedAt"/>, when given, is
    /// sent along as stopped_at.
    /// </summary>
    public Task CompleteAsync(string requestId, string stoppedAt, CancellationToken ct = default)
    {
        var fields = new Dictionary<string, object?>();
        if (stoppedAt != null) fields["stopped_at"] = stoppedAt;
        return PostAsync(requestId, "complete", JsonSerializer.Serialize(fields), ct);
    }

    /// <summary>
    /// The client could not run what the server opened it over (BCP-919; BCP-921): the reaper
    /// abandons it and the booking's next poll opens a fresh one.
    /// </summary>
    public Task FailAsync(string requestId, string reason, string? detail, string? stoppedAt, CancellationToken ct = default)
    {
        var fields = new Dictionary<string, object?> { ["reason"] = reason };
        if (detail != null) fields["detail"] = Trim(detail);
        if (stoppedAt != null) fields["stopped_at"] = stoppedAt;
        return PostAsync(requestId, "fail", JsonSerializer.Serialize(fields), ct);
    }

    private async Task PostAsync(string requestId, string verb, string json, CancellationToken ct)
    {
        using var client = _subscription.CreateClient();
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await client.PostAsync(Url(requestId, verb), content, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {body}");
        }
    }

    private string Url(string requestId, string verb) =>
        $"{_subscription.ApiBaseUrl}/api/computer/booking-sync-relays/{requestId}/{verb}";

    private static string Trim(string s) => s.Length <= 2000 ? s : s[..2000];
}
