using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using GspTools.Core.Services;

namespace GspTools.Host;

/// <summary>
/// The update server's answer for one component. <see cref="Result"/> is <c>"2"</c> when the
/// server offers no valid version (a refused key or track), <c>"1"</c> when the installed version
/// is current, and otherwise the version to install from <see cref="DownloadUrl"/> into
/// <see cref="Folder"/>.
/// </summary>
public sealed record GsProUpdateAnswer(string Result, string? Folder, string? DownloadUrl)
{
    public const string Refused = "2";
    public const string Current = "1";

    public bool IsRefused => Result == Refused;
    public bool IsCurrent => Result == Current;
    public bool IsVersion => !IsRefused && !IsCurrent && GsProUpdateTrack.IsInstalledVersion(Result) && DownloadUrl is not null;
}

/// <summary>A failed update query; <see cref="Kind"/> is the failure kind reported upward.</summary>
public sealed class GsProUpdateException(string kind, string message) : Exception(message)
{
    public string Kind { get; } = kind;
}

/// <summary>
/// Asks GSPro's update server about one component: its track, the installed version (or the
/// track's request token) and the licence key. The server's address is a setting
/// (<see cref="BaseAddressVariable"/>); the code names none.
/// </summary>
public static class GsProUpdateClient
{
    /// <summary>The environment variable holding the update server's base address.</summary>
    public const string BaseAddressVariable = "WELMETOR_GSPRO_UPDATE_URL";

    public static Uri? BaseAddress { get; set; } =
        Uri.TryCreate(Environment.GetEnvironmentVariable(BaseAddressVariable), UriKind.Absolute, out var u) ? u : null;

    public static readonly IReadOnlyList<GsProComponent> AllComponents =
        [GsProComponent.Gspro, GsProComponent.Gspconnect, GsProComponent.Launcher];

    public static string WireName(GsProComponent component) => component switch
    {
        GsProComponent.Gspro => "gspro",
        GsProComponent.Gspconnect => "gspconnect",
        _ => "launcher",
    };

    /// <summary>
    /// <c>POST {base}/{component}</c> with <c>{track, version, key}</c>, answered by
    /// <c>{result, folder, url}</c>. GSPro itself asks with the track's request token unless the
    /// installed build is already on that track.
    /// </summary>
    public static async Task<GsProUpdateAnswer> QueryAsync(HttpClient http, GsProComponent component, GsProTrack track,
        string? installed, string? license, CancellationToken ct)
    {
        var baseAddress = BaseAddress
            ?? throw new GsProUpdateException("check_failed", $"no update server is set ({BaseAddressVariable})");
        var version = component == GsProComponent.Gspro
            ? GsProUpdateTrack.RequestVersion(track, installed ?? "")
            : installed ?? GsProUpdateTrack.StableToken;
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync(new Uri(baseAddress, WireName(component)), new Dictionary<string, string?>
            {
                ["track"] = track == GsProTrack.PublicBeta ? GsProUpdateTrack.BetaToken : GsProUpdateTrack.StableToken,
                ["version"] = version,
                ["key"] = license,
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new GsProUpdateException("version_query_http", $"{WireName(component)}: {ex.Message}");
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new GsProUpdateException(
                    (int)response.StatusCode is 401 or 403 ? "version_query_auth" : "version_query_http",
                    $"{WireName(component)}: HTTP {(int)response.StatusCode}");
            try
            {
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                var root = doc.RootElement;
                var result = root.GetProperty("result").ValueKind == JsonValueKind.Number
                    ? root.GetProperty("result").GetRawText()
                    : root.GetProperty("result").GetString()?.Trim();
                if (string.IsNullOrEmpty(result)) throw new JsonException("no result");
                return new GsProUpdateAnswer(result, Str(root, "folder"), Str(root, "url"));
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                throw new GsProUpdateException("version_query_parse", $"{WireName(component)}: unreadable answer ({ex.Message})");
            }
        }
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;
}
