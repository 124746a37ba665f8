/*
 * Sends a message through the SMTP2GO HTTP API, putting the API key inside the JSON body rather
 * than in a header. A send fails on a non-success HTTP status, or on a success reply whose
 * data.succeeded count is zero. TestConnectionAsync posts the key to the API key permissions
 * endpoint and checks only the HTTP status.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace WelmeTor.Services.Email;

public class Smtp2GoEmailProvider : IEmailProvider
{
    private readonly string _apiKey;

    public Smtp2GoEmailProvider(string apiKey)
    {
        _apiKey = apiKey;
    }

    public async Task SendEmailAsync(
        string fromAddress,
        string displayName,
        List<string> recipients,
        string subject,
        string htmlBody,
        string plainTextBody,
        List<EmailAttachment>? inlineImages = null)
    {
        var From = string.IsNullOrWhiteSpace(displayName) ? fromAddress : $"{displayName} <{fromAddress}>";

        // Recipients are serialized as a JSON array, not as a joined string.
        var payload = new Dictionary<string, object>
        {
            ["api_key"] = _apiKey,
            ["sender"] = From,
            ["to"] = recipients,
            ["subject"] = subject,
            ["html_body"] = htmlBody,
            ["text_body"] = plainTextBody
        };

        if (inlineImages != null && inlineImages.Count > 0)
        {
            // Each inline's filename is set from its ContentId; FileName is not sent.
            payload["inlines"] = inlineImages.Select(img => new Dictionary<string, string>
            {
                ["filename"] = img.ContentId,
                ["fileblob"] = Convert.ToBase64String(img.Data),
                ["mimetype"] = img.ContentType
            }).ToList();
        }

        using var client = new HttpClient();
        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync("https://api.smtp2go.com/v3/email/send", content);

        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"SMTP2GO API error ({response.StatusCode}): {responseBody}");
        }

        // On a 2xx reply the body must be JSON, or Parse throws JsonException. When data.succeeded
        // is 0, the raw JSON text of failures becomes the message. A missing data or succeeded
        // property counts as success, and a non-numeric succeeded makes GetInt32 throw.
        using var doc = JsonDocument.Parse(responseBody);
        if (doc.RootElement.TryGetProperty("data", out var data))
        {
            if (data.TryGetProperty("succeeded", out var succeeded) && succeeded.GetInt32() == 0)
            {
                string error = data.TryGetProperty("failures", out var f) ? f.ToString() : "Unknown error";
                throw new InvalidOperationException($"SMTP2GO send failed: {error}");
            }
        }
    }

    public async Task TestConnectionAsync()
    {
        using var client = new HttpClient();
        // Only the HTTP status is checked; the response body is used just for the error message.
        var payload = new Dictionary<string, object>
        {
            ["api_key"] = _apiKey,
            ["count"] = 1
        };

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync("https://api.smtp2go.com/v3/api_keys/permissions", content);

        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"SMTP2GO API key validation failed ({response.StatusCode}): {responseBody}");
        }
    }
}
