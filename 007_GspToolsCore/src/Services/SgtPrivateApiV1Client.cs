/*
 * Fetches a club's member list from a remote HTTP endpoint: the club id is serialized to JSON,
 * encrypted, and posted as form fields, and the JSON reply is checked and mapped to SgtClubMember
 * records. The HttpClient and encryption service are injected and held for the client's lifetime,
 * while JsonOptions is static and reused by every call.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

using GspTools.Core.Encryption;

namespace GspTools.Core.Services;

/// <summary>
/// Calls the private SGT API at simulatorgolftour.com/sgt-api/gspro.
/// The request data is encrypted with the Rijndael encryption service before it is posted.
/// </summary>
public class SgtPrivateApiV1Client : ISgtPrivateApiV1Client
{
    private const string ApiUrl = "https://simulatorgolftour.com/sgt-api/gspro";

    /// <summary>
    /// Case-insensitive matching lets Successful, Data, Feedback and UID bind whatever casing the
    /// server sends.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _httpClient;
    private readonly IRijndaelEncryptionService _encryption;

    public SgtPrivateApiV1Client(HttpClient httpClient, IRijndaelEncryptionService encryption)
    {
        _httpClient = httpClient;
        _encryption = encryption;
    }

    public async Task<IReadOnlyList<SgtClubMember>> GetClubMembersAsync(int clubId, CancellationToken ct = default)
    {
        // The anonymous object keeps the variable's name, so clubId 42 serializes as
        // {"clubId":42}.
        var requestJson = JsonSerializer.Serialize(new { clubId });
        var encryptedData = _encryption.Encrypt(requestJson);

        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["request"] = "club-members",
            ["request-data"] = encryptedData,
        });

        var response = await _httpClient.PostAsync(ApiUrl, content, ct);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(ct);
        var parsed = JsonSerializer.Deserialize<SgtApiResponse>(json, JsonOptions);

        // A 2xx reply can still report failure in its body; Feedback, when present, is carried
        // into the exception message.
        if (parsed is null || !parsed.Successful || parsed.Data is null)
        {
            var detail = parsed?.Feedback ?? "unknown error";
            throw new InvalidOperationException($"SGT API returned no data: {detail}");
        }

        var members = new List<SgtClubMember>();
        foreach (var m in parsed.Data)
        {
            // Members whose UID isn't a parseable integer are dropped rather than failing the
            // whole list, and a null user name becomes an empty string.
            if (long.TryParse(m.UID, out var uid))
                members.Add(new SgtClubMember(m.UserName ?? "", uid));
        }
        return members;
    }

    private class SgtApiResponse
    {
        public bool Successful { get; set; }
        public List<SgtMemberDto>? Data { get; set; }
        public string? Feedback { get; set; }
    }

    private class SgtMemberDto
    {
        [JsonPropertyName("user_name")]
        public string? UserName { get; set; }

        public string? UID { get; set; }
    }
}
