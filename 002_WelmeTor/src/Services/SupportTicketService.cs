using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace WelmeTor.Services;

/// <summary>One file attached to a support ticket: its name, MIME type and where it lies on disk.</summary>
public sealed record SupportTicketFileInput(string FileName, string ContentType, string Path);

/// <summary>The outcome of a ticket upload: the ticket id, or the error that stopped it.</summary>
public sealed record SupportTicketResult(bool Success, string? Error, string? TicketId);

/// <summary>
/// Opens support tickets for this bay with attached files (crash reports, remote diagnostic
/// bundles), and answers the portal's remote-capture requests (ack / fail), through the
/// enrolled computer's API client.
/// </summary>
public sealed class SupportTicketService
{
    private readonly SubscriptionService _subscription;

    public SupportTicketService(SubscriptionService subscription)
    {
        _subscription = subscription;
    }

    /// <param name="description">The ticket's text; null lets the portal title it.</param>
    /// <param name="progress">Told each step of the upload, for a status line.</param>
    /// <param name="requestId">The remote-capture request this ticket answers.</param>
    /// <param name="source">What raised the ticket, e.g. <c>crash_report</c>.</param>
    public async Task<SupportTicketResult> SubmitAsync(string? description, IReadOnlyList<SupportTicketFileInput> files,
        IProgress<string>? progress = null, CancellationToken ct = default, string? requestId = null, string? source = null)
    {
        try
        {
            using var client = _subscription.CreateClient();
            using var form = new MultipartFormDataContent();
            if (description is not null) form.Add(new StringContent(description, Encoding.UTF8), "description");
            if (requestId is not null) form.Add(new StringContent(requestId, Encoding.UTF8), "request_id");
            if (source is not null) form.Add(new StringContent(source, Encoding.UTF8), "source");
            var streams = new List<Stream>();
            try
            {
                foreach (var file in files)
                {
                    var stream = File.OpenRead(file.Path);
                    streams.Add(stream);
                    var part = new StreamContent(stream);
                    part.Headers.ContentType = new MediaTypeHeaderValue(file.ContentType);
                    form.Add(part, "files[]", file.FileName);
                }
                progress?.Report("Uploading…");
                var response = await client.PostAsync($"{_subscription.ApiBaseUrl}/api/computer/support-tickets", form, ct)
                    .ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return new SupportTicketResult(false, $"HTTP {(int)response.StatusCode}: {Truncate(body)}", null);
                return new SupportTicketResult(true, null, TicketIdOf(body));
            }
            finally
            {
                foreach (var s in streams) s.Dispose();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            return new SupportTicketResult(false, ex.Message, null);
        }
    }

    /// <summary>Tells the portal the remote capture was picked up.</summary>
    public Task AckRequestAsync(string requestId, CancellationToken ct = default)
        => PostAsync(requestId, "ack", "{}", ct);

    /// <summary>Tells the portal the remote capture could not be made.</summary>
    public Task FailRequestAsync(string requestId, string reason, CancellationToken ct = default)
        => PostAsync(requestId, "fail", JsonSerializer.Serialize(new Dictionary<string, object> { ["reason"] = Truncate(reason) }), ct);

    /// <summary>The ticket id from <c>{ticket:{id}}</c> or a bare <c>{id}</c>; null when the answer names none.</summary>
    public static string? TicketIdOf(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (root.TryGetProperty("ticket", out var ticket) && ticket.ValueKind == JsonValueKind.Object) root = ticket;
            return root.TryGetProperty("id", out var id)
                ? id.ValueKind == JsonValueKind.String ? id.GetString() : id.GetRawText()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task PostAsync(string requestId, string verb, string json, CancellationToken ct)
    {
        using var client = _subscription.CreateClient();
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await client.PostAsync(
            $"{_subscription.ApiBaseUrl}/api/computer/support-captures/{Uri.EscapeDataString(requestId)}/{verb}", content, ct);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {body}");
        }
    }

    private static string Truncate(string s) => s.Length > 2000 ? s[..2000] : s;
}
