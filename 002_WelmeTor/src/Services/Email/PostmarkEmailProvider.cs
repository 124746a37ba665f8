/*
 * Sends a message through the Postmark HTTP API. It builds a JSON payload from the sender,
 * recipients, both bodies and any inline images, then posts it with the server token header. A
 * failed HTTP status becomes an InvalidOperationException. TestConnectionAsync uses the same
 * headers against the server endpoint to check the token without sending mail.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace WelmeTor.Services.Email;

public class PostmarkEmailProvider : IEmailProvider
{
    private readonly string _serverToken;

    public PostmarkEmailProvider(string serverToken)
    {
        _serverToken = serverToken;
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
        // A blank or whitespace display name gives the bare address; otherwise the sender takes
        // the "Name <address>" form.
        var From = string.IsNullOrWhiteSpace(displayName) ? fromAddress : $"{displayName} <{fromAddress}>";

        // All recipients go into one comma-separated To string, and an empty list gives an empty
        // string.
        var payload = new Dictionary<string, object>
        {
            ["From"] = From,
            ["To"] = string.Join(",", recipients),
            ["Subject"] = subject,
            ["HtmlBody"] = htmlBody,
            ["TextBody"] = plainTextBody
        };

        // Attachments is added only when there is at least one image. Each ContentID is the
        // image's ContentId with "cid:" put in front.
        if (inlineImages != null && inlineImages.Count > 0)
        {
            payload["Attachments"] = inlineImages.Select(img => new Dictionary<string, string>
            {
                ["Name"] = img.FileName,
                ["Content"] = Convert.ToBase64String(img.Data),
                ["ContentType"] = img.ContentType,
                ["ContentID"] = $"cid:{img.ContentId}"
            }).ToList();
        }

        // A new HttpClient is created and disposed for every send.
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Add("Accept", "application/json");
        client.DefaultRequestHeaders.Add("X-Postmark-Server-Token", _serverToken);

        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var response = await client.PostAsync("https://api.postmarkapp.com/email", content);

        // On a success status the body is read but not inspected.
        var responseBody = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // The error text prefers the Message property of a JSON error body. If the body is not
            // JSON, has no Message, or Message is null, the raw body is used instead, and parse
            // exceptions are swallowed.
            string errorMessage = responseBody;
            try
            {
                using var doc = JsonDocument.Parse(responseBody);
                if (doc.RootElement.TryGetProperty("Message", out var msg))
                {
                    errorMessage = msg.GetString() ?? responseBody;
                }
            }
            catch { }
            throw new InvalidOperationException($"Postmark API error ({response.StatusCode}): {errorMessage}");
        }
    }

    public async Task TestConnectionAsync()
    {
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Add("Accept", "application/json");
        client.DefaultRequestHeaders.Add("X-Postmark-Server-Token", _serverToken);

        // Validate token using Postmark server details endpoint
        var response = await client.GetAsync("https://api.postmarkapp.com/server");
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            string errorMessage = responseBody;
            try
            {
                using var doc = JsonDocument.Parse(responseBody);
                if (doc.RootElement.TryGetProperty("Message", out var msg))
                {
                    errorMessage = msg.GetString() ?? responseBody;
                }
            }
            catch { }
            throw new InvalidOperationException($"Postmark token validation failed ({response.StatusCode}): {errorMessage}");
        }
    }
}
