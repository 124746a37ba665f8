using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SelraVik.Host;

/// <summary>What the distribution host offers for a product: its version, package URL and release stamp.</summary>
public sealed record JalleliaDistAnswer(string Version, string FileUrl, string? Release);

/// <summary>A failed distribution query; <see cref="Kind"/> is the failure kind reported upward.</summary>
public sealed class JalleliaDistException(string kind, string message) : Exception(message)
{
    public string Kind { get; } = kind;
}

/// <summary>
/// The vendor's distribution host: one query per product with the launcher's API key and the
/// installed version. The host's address is a setting (<see cref="BaseAddressVariable"/>); the
/// code names none.
/// </summary>
public static class JalleliaDistApi
{
    /// <summary>The environment variable holding the distribution host's base address.</summary>
    public const string BaseAddressVariable = "WELMETOR_JALLELIA_DIST_URL";

    /// <summary>The API key file beside the launcher exe.</summary>
    public const string ApiKeyFileName = "apikey.txt";

    /// <summary>The distribution host's base address, null while none is set.</summary>
    public static Uri? BaseAddress { get; set; } =
        Uri.TryCreate(Environment.GetEnvironmentVariable(BaseAddressVariable), UriKind.Absolute, out var u) ? u : null;

    /// <summary>The API key in <paramref name="launcherDir"/>, or null with the reason.</summary>
    public static string? TryReadApiKey(string launcherDir, out string? problem)
    {
        var path = Path.Combine(launcherDir, ApiKeyFileName);
        try
        {
            if (!File.Exists(path)) { problem = "no API key file at " + path; return null; }
            var key = File.ReadAllText(path).Trim();
            if (key.Length == 0 || key.Any(char.IsWhiteSpace)) { problem = "the API key file at " + path + " holds no key"; return null; }
            problem = null;
            return key;
        }
        catch (Exception ex)
        {
            problem = "API key unreadable: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// <c>GET {base}/{product}/{channel}?installed={version}</c> with the key as a bearer token,
    /// answered by <c>{"version","file_url","release"}</c>. Null when the host offers nothing (204/404).
    /// </summary>
    public static async Task<JalleliaDistAnswer?> QueryAsync(HttpClient http, string apiKey, JalleliaProduct product,
        string? installed, string channel, CancellationToken ct)
    {
        var baseAddress = BaseAddress
            ?? throw new JalleliaDistException("check_failed", $"no distribution host is set ({BaseAddressVariable})");
        var uri = new Uri(baseAddress, $"{Uri.EscapeDataString(product.DistName)}/{Uri.EscapeDataString(channel)}"
            + (installed is null ? "" : "?installed=" + Uri.EscapeDataString(installed)));
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        HttpResponseMessage response;
        try { response = await http.SendAsync(request, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new JalleliaDistException("version_query_http", ex.Message);
        }
        using (response)
        {
            if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound) return null;
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new JalleliaDistException("version_query_auth", $"the host refused the API key (HTTP {(int)response.StatusCode})");
            if (!response.IsSuccessStatusCode)
                throw new JalleliaDistException("version_query_http", $"HTTP {(int)response.StatusCode}");
            try
            {
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                var root = doc.RootElement;
                var version = root.GetProperty("version").GetString();
                var file = root.GetProperty("file_url").GetString();
                if (string.IsNullOrWhiteSpace(version) || !Uri.TryCreate(file, UriKind.Absolute, out _))
                    throw new JalleliaDistException("version_query_parse", "the answer names no version or package");
                var release = root.TryGetProperty("release", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
                return new JalleliaDistAnswer(version, file!, release);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                throw new JalleliaDistException("version_query_parse", "unreadable answer: " + ex.Message);
            }
        }
    }
}
