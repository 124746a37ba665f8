/*
 * Reads a camera's settings, performs single raw reads and applies setting changes, returning
 * dictionary bodies built by the rule classes. ProbeAsync always runs ReadOnvifAsync first, then
 * picks a vendor token from the reader profile or the vendor argument and runs ReadReolinkApiAsync
 * for the builtin "reolink" reader or a usable reolink_api profile, unless ONVIF already showed
 * the credentials are refused. The ONVIF paths find a port with an unsigned GetSystemDateAndTime,
 * then sign later calls with a header timed by the camera's clock offset. The Reolink paths go
 * through WithReolinkSessionAsync, which tries HTTPS 443 then HTTP 80, logs in, runs a callback on
 * the token URL and logs out. Network failures come back as error strings and kinds rather than
 * exceptions, while cancellation of the caller's token is rethrown.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace WelmeTor.Services.Network;

/// <summary>
/// Reads a camera's settings over ONVIF (and, for Reolinks, the camera's own
/// JSON API) into a per-reader settings map.
///
/// ONVIF is the baseline and always runs: it answers for every ONVIF camera
/// and needs no vendor code. Without a configured port, 80 is tried first and
/// 8000 second, so a single host setting still finds the device service on
/// most cameras. The unsigned GetSystemDateAndTime reply is the proof a port
/// is right, so a server returning 200 with a non-ONVIF body cannot strand
/// the reader on a dead port.
///
/// Reolinks are also read, raw-read and written through the vendor API's
/// JSON endpoint.
/// </summary>
public static class CameraSettingsProbe
{
    // Per-call timeout: an unreachable camera must fail rather than hang
    // the task.
    private const int CallTimeoutMs = 5000;

    /// <summary>
    /// Vendor tokens that have reader and writer code here. Lookups are ordinal and case-sensitive:
    /// ProbeAsync lowercases the vendor argument first, while RawReadAsync and ApplyAsync use
    /// request.Reader as parsed.
    /// </summary>
    private static readonly HashSet<string> BuiltinVendorReaders = new(StringComparer.Ordinal)
    {
        "reolink",
    };

    /// <param name="readerProfileJson">The task's settings.reader_profile
    /// as raw JSON, or null when none travels. An unparseable profile
    /// blocks exactly the reader it names.</param>
    public static async Task<Dictionary<string, object?>> ProbeAsync(
        string host,
        int? port,
        string? username,
        string? password,
        string? vendor,
        string? readerProfileJson,
        Action<string> log,
        CancellationToken ct)
    {
        // Keyed by reader token: "onvif" always, plus at most one vendor token, then handed to
        // CameraSettingsRules.Body.
        var readers = new Dictionary<string, CameraSettingsRules.Reader>();
        // A parsed profile may carry a null Profile together with an Error; ReaderToken still says
        // which reader it was meant for.
        CameraReaderProfile.ParseResult? parsed = readerProfileJson is null
            ? null
            : CameraReaderProfile.Parse(readerProfileJson);
        if (parsed is not null)
            log($"settings {host}: reader_profile for '{parsed.ReaderToken ?? "?"}' " +
                (parsed.Profile is not null ? "usable" : "unusable — " + parsed.Error) +
                (parsed.Notes.Count > 0 ? $" ({parsed.Notes.Count} note(s))" : ""));

        // ONVIF runs unconditionally and first, because its ErrorKind and AuthenticatedCallRefused
        // decide below whether the vendor API is tried at all.
        var onvif = await ReadOnvifAsync(host, port, username, password, log, ct)
            .ConfigureAwait(false);
        readers["onvif"] = onvif;

        // A profile naming the ONVIF reader attaches its error there.
        if (parsed is not null && parsed.ReaderToken == "onvif")
            onvif.ProfileError = parsed.Error;

        // A profile naming a non-ONVIF reader overrides the vendor argument; otherwise the
        // argument is trimmed and lowercased. Example: no profile and vendor " Reolink " gives
        // "reolink"; a profile naming "onvif" also falls back to the vendor argument.
        var profileToken = parsed?.ReaderToken;
        var vendorToken = profileToken is not null && profileToken != "onvif"
            ? profileToken
            : vendor?.Trim().ToLowerInvariant();
        // The profile is run only when it parsed, names the chosen vendor token and uses the
        // reolink_api transport; any other profile is only reported.
        var usable = parsed?.Profile is not null && parsed.ReaderToken == vendorToken
            && parsed.Profile.Transport == "reolink_api"
            ? parsed.Profile
            : null;
        // Collects the profile's Error and Notes for the vendor reader when the profile names that
        // reader or names none. Example: Error null and notes ["a", "b"] give "a; b"; the Where
        // drops the null Error.
        string? profileError = parsed is not null
            && (parsed.ReaderToken == vendorToken || parsed.ReaderToken is null)
            ? string.Join("; ", new[] { parsed.Error }.Concat(parsed.Notes).Where(n => n is not null))
            : null;
        // An empty join, meaning no error and no notes, becomes null so no reader carries an empty
        // ProfileError.
        if (profileError is { Length: 0 }) profileError = null;

        // With no vendor token the result holds the ONVIF reader alone.
        if (!string.IsNullOrEmpty(vendorToken))
        {
            // A usable profile works even for a token outside the builtin set; a builtin token
            // works with no profile.
            if (usable is not null || BuiltinVendorReaders.Contains(vendorToken))
            {
                // ONVIF already refused these credentials; the vendor API is
                // not tried with them.
                if (onvif.ErrorKind == "auth" || onvif.AuthenticatedCallRefused)
                {
                    // The verdict separates a plain credential refusal ("auth") from an
                    // authenticated call refused for another reason, quoting ONVIF's error in the
                    // second case.
                    var verdict = onvif.ErrorKind == "auth"
                        ? "Not attempted: ONVIF refused these credentials."
                        : "Not attempted: ONVIF reached the camera but refused the " +
                          "authenticated call (" + onvif.Error + ").";
                    log($"settings {host}: {vendorToken} reader not attempted — {verdict}");
                    // Recorded with Attempted false so the body shows the reader was skipped, not
                    // failed on the wire; ErrorKind copies ONVIF's kind, or "other" when ONVIF set
                    // none.
                    readers[vendorToken] = new CameraSettingsRules.Reader
                    {
                        Ok = false, Attempted = false,
                        ErrorKind = onvif.ErrorKind ?? "other", Error = verdict,
                        Source = usable is not null ? "profile" : "builtin",
                        ProfileError = profileError,
                    };
                }
                else
                {
                    // Both branches call the same reader; they differ only in the log tag and
                    // whether the profile's command list replaces the builtin batch.
                    CameraSettingsRules.Reader reolink = usable is not null
                        ? await ReadReolinkApiAsync(
                            host, username, password, "settings " + vendorToken, log, ct, usable)
                            .ConfigureAwait(false)
                        : await ReadReolinkApiAsync(host, username, password, "settings reolink", log, ct, null)
                            .ConfigureAwait(false);
                    // Source tells the body whether the values came from the profile's commands or
                    // the builtin batch.
                    reolink.Source = usable is not null ? "profile" : "builtin";
                    // The profile-level error is put ahead of any error raised while applying the
                    // profile. Example: "bad note" and "missing key" combine to "bad note; missing
                    // key".
                    if (profileError is not null)
                        reolink.ProfileError = reolink.ProfileError is null
                            ? profileError : profileError + "; " + reolink.ProfileError;
                    readers[vendorToken] = reolink;
                }
            }
            else if (parsed?.ReaderToken == vendorToken)
            {
                // Named, unreadable, no builtin to fall back to.
                log($"settings {host}: no reader for '{vendorToken}' — {parsed.Error}");
                readers[vendorToken] = new CameraSettingsRules.Reader
                {
                    Ok = false, Attempted = false, ErrorKind = "unsupported",
                    Error = parsed.Error,
                    Source = "profile", ProfileError = profileError,
                };
            }
            else
            {
                // An unknown vendor with no profile for it adds no entry, so the body carries
                // ONVIF only.
                log($"settings {host}: no vendor reader for '{vendorToken}', ONVIF only");
            }
        }

        return CameraSettingsRules.Body(readers);
    }

    /// <summary>
    /// Uses the first port whose device service answers the unsigned clock query with SOAP for
    /// every later call. Only that port's GetDeviceInformation check can fail the reader there; the
    /// later reads are optional and only add keys.
    /// </summary>
    private static async Task<CameraSettingsRules.Reader> ReadOnvifAsync(
        string host,
        int? port,
        string? username,
        string? password,
        Action<string> log,
        CancellationToken ct)
    {
        // Attempted is set up front so a failed reader still reports that the camera was
        // contacted.
        var reader = new CameraSettingsRules.Reader { Attempted = true };
        // A positive configured port is tried alone; null, zero or negative tries 80, then 8000.
        int[] ports = port is > 0 ? [port.Value] : [80, 8000];

        // The factory client is built without a timeout and then given the per-call one; its
        // expiry surfaces in CallBytesAsync as "timed out".
        using var http = HttpClientFactory.Create(timeout: null);
        http.Timeout = TimeSpan.FromMilliseconds(CallTimeoutMs);
        // Only the last failing port's error and kind survive into the final failure;
        // "unreachable" is the default.
        string? lastError = null;
        var lastKind = "unreachable";

        foreach (var p in ports)
        {
            var deviceService = $"http://{host}:{p}/onvif/device_service";
            // Set before each attempt so a success reports the port that answered.
            reader.Port = p;

            // GetSystemDateAndTime goes out unsigned: it is how the clock
            // skew the WS-Security header needs is read, and it doubles
            // as the does-this-port-speak-ONVIF test — anything not SOAP
            // moves the probe to the next port.
            var (sysBody, sysError) = await CallAsync(
                http, deviceService, OnvifRules.Envelope(null, "<tds:GetSystemDateAndTime/>"), ct)
                .ConfigureAwait(false);
            // No body at all, or a body that is not SOAP, both move on to the next port.
            if (sysBody is null || !OnvifRules.IsSoap(sysBody))
            {
                // A body that came back but is not SOAP has no transport error, so this text
                // stands in for it.
                sysError ??= "not an ONVIF reply";
                lastError = sysError;
                // The kind is derived from the error text: "timed out" becomes "timeout", anything
                // else "unreachable".
                lastKind = sysError.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                    ? "timeout" : "unreachable";
                log($"settings onvif {host}:{p}: no device service ({sysError})");
                continue;
            }

            // Skew is camera time minus local time. Example: camera 12:00:30 and local 12:00:00
            // give +30 s, so headers are stamped with local now plus 30 s. An unparseable reply
            // leaves the skew at zero.
            var utc = OnvifRules.ParseSystemUtc(sysBody);
            var skew = utc.HasValue ? utc.Value - DateTime.UtcNow : TimeSpan.Zero;
            // A local function, so each signed call gets a header stamped at the moment it is sent
            // rather than when the loop began.
            string header() => OnvifRules.SecurityHeader(
                username, password, DateTime.UtcNow + skew);
            // Recorded only when the camera's time parsed, rounded to whole seconds. Example: a
            // skew of 29.6 s is stored as 30.
            if (utc.HasValue)
                reader.Settings["clock_offset_s"] = (int)Math.Round(skew.TotalSeconds);

            // GetDeviceInformation is the authenticated canary — if the
            // header is rejected, the reader fails here.
            var (infoBody, infoError) = await CallAsync(
                http, deviceService, OnvifRules.Envelope(header(), "<tds:GetDeviceInformation/>"), ct)
                .ConfigureAwait(false);
            // The reader fails here without trying the next port, since this port already proved
            // it speaks ONVIF. A "timed out" error leaves the flag false and the kind "other", so
            // ProbeAsync still tries the vendor reader.
            if (infoBody is null)
            {
                // "401 Unauthorized" is the wrong-credential case; any other
                // HTTP status is a refused authenticated call.
                reader.AuthenticatedCallRefused =
                    infoError?.StartsWith("HTTP", StringComparison.Ordinal) == true
                    || infoError?.Contains("401") == true;
                return Fail(reader, infoError,
                    infoError is not null && infoError.Contains("401") ? "auth" : "other");
            }
            // A SOAP fault reaches here with success or failure status, because CallBytesAsync
            // keeps error bodies that hold a fault. Any fault counts as a refused call, but only a
            // not-authorized fault is classed "auth".
            var fault = OnvifRules.ParseFault(infoBody);
            if (fault is not null)
            {
                reader.AuthenticatedCallRefused = true;
                return Fail(reader, fault,
                    OnvifRules.IsNotAuthorized(fault) ? "auth" : "other");
            }
            // Device identity is optional; an unparseable reply leaves Device unset without
            // failing the reader.
            var device = OnvifRules.ParseDeviceInformation(infoBody);
            if (device is not null)
                reader.Device = new CameraSettingsRules.Device(
                    device.Manufacturer, device.Model, device.Firmware, device.Serial, null);

            // Service addresses come from GetServices; the usual paths stand
            // in for any the camera does not list.
            var servicesBody = (await CallAsync(
                http, deviceService, OnvifRules.Envelope(header(),
                    "<tds:GetServices><tds:IncludeCapability>false</tds:IncludeCapability></tds:GetServices>"),
                ct).ConfigureAwait(false)).Body;
            // A failed or missing GetServices reply gives an empty map, so every service falls
            // back to its usual path.
            IReadOnlyDictionary<string, string> services =
                servicesBody is null ? new Dictionary<string, string>() : CameraSettingsRules.ParseServices(servicesBody);
            // GetServices entries are keyed by the service's WSDL namespace.
            var media1 = services.GetValueOrDefault("http://www.onvif.org/ver10/media/wsdl")
                ?? $"http://{host}:{p}/onvif/media_service";
            var media2 = services.GetValueOrDefault("http://www.onvif.org/ver20/media/wsdl")
                ?? $"http://{host}:{p}/onvif/Media2";
            var imaging = services.GetValueOrDefault("http://www.onvif.org/ver20/imaging/wsdl")
                ?? $"http://{host}:{p}/onvif/imaging_service";

            // This and the following reads are optional: a missing body or a fault skips parsing,
            // and the reader still succeeds.
            var ntpBody = (await CallAsync(
                http, deviceService, OnvifRules.Envelope(header(), "<tds:GetNTP/>"), ct)
                .ConfigureAwait(false)).Body;
            if (ntpBody is not null && OnvifRules.ParseFault(ntpBody) is null)
                CameraSettingsRules.ParseNtp(ntpBody, reader.Settings);

            var netIfBody = (await CallAsync(
                http, deviceService, OnvifRules.Envelope(header(), "<tds:GetNetworkInterfaces/>"), ct)
                .ConfigureAwait(false)).Body;
            if (netIfBody is not null && OnvifRules.ParseFault(netIfBody) is null)
                CameraSettingsRules.ParseNetworkInterfaces(netIfBody, reader.Settings);

            var netProtoBody = (await CallAsync(
                http, deviceService, OnvifRules.Envelope(header(), "<tds:GetNetworkProtocols/>"), ct)
                .ConfigureAwait(false)).Body;
            if (netProtoBody is not null && OnvifRules.ParseFault(netProtoBody) is null)
                CameraSettingsRules.ParseNetworkProtocols(netProtoBody, reader.Settings);

            // Encoders: Media2 first, the Media-1 envelope as fallback
            // (Media2 is a newer, not universal, service).
            var encBody = (await CallAsync(
                http, media2, OnvifRules.Envelope(header(),
                    "<GetVideoEncoderConfigurations xmlns=\"http://www.onvif.org/ver20/media/wsdl\"/>"), ct)
                .ConfigureAwait(false)).Body;
            // A Media2 fault or missing body counts as no encoders.
            IReadOnlyList<CameraSettingsRules.Encoder> encoders = encBody is not null && OnvifRules.ParseFault(encBody) is null
                ? CameraSettingsRules.ParseEncoders(encBody)
                : Array.Empty<CameraSettingsRules.Encoder>();
            // Media-1 is asked only when Media2 yields nothing, including a reply that parses to
            // an empty list.
            if (encoders.Count == 0)
            {
                var enc1Body = (await CallAsync(
                    http, media1, OnvifRules.Envelope(header(), "<trt:GetVideoEncoderConfigurations/>"), ct)
                    .ConfigureAwait(false)).Body;
                if (enc1Body is not null && OnvifRules.ParseFault(enc1Body) is null)
                    encoders = CameraSettingsRules.ParseEncoders(enc1Body);
            }
            // Called even with an empty list.
            CameraSettingsRules.AddEncoderKeys(encoders, reader.Settings);

            // ImagingSettings needs the video source token, which
            // GetVideoSources names.
            var sourcesBody = (await CallAsync(
                http, media1, OnvifRules.Envelope(header(), "<trt:GetVideoSources/>"), ct)
                .ConfigureAwait(false)).Body;
            // Only the first video source is used, so imaging settings cover that one source.
            // GetVideoSources goes to the Media-1 address even when Media2 answered.
            var token = sourcesBody is not null
                ? CameraSettingsRules.ParseFirstVideoSourceToken(sourcesBody)
                : null;
            if (token is not null)
            {
                var imgBody = (await CallAsync(
                    http, imaging, OnvifRules.Envelope(header(),
                        CameraSettingsRules.GetImagingSettingsBody(token)), ct)
                    .ConfigureAwait(false)).Body;
                if (imgBody is not null && OnvifRules.ParseFault(imgBody) is null)
                    CameraSettingsRules.ParseImagingSettings(imgBody, reader.Settings);
            }

            // Success means the port answered and GetDeviceInformation passed; any of the optional
            // reads may have added nothing.
            reader.Ok = true;
            log($"settings onvif {host}:{p}: {device?.Manufacturer} {device?.Model}, " +
                $"{encoders.Count} encoder(s), {reader.Settings.Count} key(s)");
            return reader;
        }

        // Port is cleared so a failure does not report the last port tried as if it answered.
        reader.Port = null;
        return Fail(reader, lastError ?? "No ONVIF device service answered.", lastKind);
    }

    /// <summary>
    /// Sets only Ok, Error and ErrorKind and returns the same instance, so callers can return it
    /// directly. Port, Settings, Device and AuthenticatedCallRefused keep whatever was already set.
    /// </summary>
    private static CameraSettingsRules.Reader Fail(
        CameraSettingsRules.Reader reader, string? error, string kind)
    {
        reader.Ok = false;
        reader.Error = error;
        reader.ErrorKind = kind;
        return reader;
    }

    /// <summary>POST a SOAP envelope; the reply body or why there is none
    /// — connection failures included.</summary>
    private static async Task<(string? Body, string? Error)> CallAsync(
        HttpClient http, string url, string envelope, CancellationToken ct)
    {
        // The reply is decoded as UTF-8 whatever charset the response declares.
        var (bytes, error) = await CallBytesAsync(http, url, envelope, ct).ConfigureAwait(false);
        return (bytes is null ? null : Encoding.UTF8.GetString(bytes), error);
    }

    /// <summary>POST a SOAP envelope; the reply bytes or why there are
    /// none. HTTP 401 comes back as "401 Unauthorized"; another failing
    /// status without a SOAP fault as "HTTP" and its code.</summary>
    private static async Task<(byte[]? Body, string? Error)> CallBytesAsync(
        HttpClient http, string url, string envelope, CancellationToken ct)
    {
        // The body is read before the status is checked, so an error status carrying a SOAP fault
        // returns the fault as the body. Examples: 500 with a fault gives the bytes and no error;
        // 500 with HTML gives "HTTP 500"; 401 gives "401 Unauthorized" even when it carries a
        // fault.
        try
        {
            using var content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml");
            using var response = await http.PostAsync(url, content, ct).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (null, "401 Unauthorized");
            if (!response.IsSuccessStatusCode && OnvifRules.ParseFault(Encoding.UTF8.GetString(bytes)) is null)
                return (null, $"HTTP {(int)response.StatusCode}");
            return (bytes, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (TaskCanceledException) { return (null, "timed out"); }
        catch (HttpRequestException e) { return (null, e.Message); }
    }

    /// <summary>
    /// Each call builds its own handler, disposed with the client, with the same per-call timeout
    /// as the ONVIF calls and pooled connections recycled after a minute.
    /// </summary>
    private static HttpClient CreateCameraClient()
    {
        // Cameras serve self-signed certificates.
        var http = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
            PooledConnectionLifetime = TimeSpan.FromMinutes(1),
        }, disposeHandler: true);
        http.Timeout = TimeSpan.FromMilliseconds(CallTimeoutMs);
        return http;
    }

    /// <summary>Logs in to the Reolink API (HTTPS first, then HTTP), runs
    /// <paramref name="work"/> against the token URL and logs out again.</summary>
    private static async Task<ReolinkSession<T>> WithReolinkSessionAsync<T>(
        string host,
        string? username,
        string? password,
        string tag,
        Action<string> log,
        CancellationToken ct,
        Func<HttpClient, string, Task<(T? Result, string? Error, string? ErrorKind)>> work)
        where T : class
    {
        // One client serves both schemes and the login, work and logout of a session.
        using var http = CreateCameraClient();
        string? lastError = null;
        var lastKind = "unreachable";

        // HTTPS on 443 is tried before HTTP on 80; the ONVIF port setting plays no part here.
        foreach (var (scheme, p) in new[] { ("https", 443), ("http", 80) })
        {
            var api = $"{scheme}://{host}:{p}/api.cgi";
            var (loginBody, loginError) = await PostAsync(
                http, api + "?cmd=Login", CameraSettingsRules.ReolinkLoginBody(username, password), ct)
                .ConfigureAwait(false);
            // No reply (network error, timeout or HTTP error status) moves on to the next scheme.
            if (loginBody is null)
            {
                lastError = loginError;
                lastKind = IsTimeout(loginError) ? "timeout" : "unreachable";
                log($"{tag} {host}:{p}: no api ({loginError})");
                continue;
            }

            // A login reply without a token means the camera answered and refused. That returns at
            // once, so refused credentials on HTTPS are not retried on HTTP, and a null kind
            // becomes "other".
            var (token, error, kind) = CameraSettingsRules.ParseReolinkLogin(loginBody);
            if (token is null)
            {
                log($"{tag} {host}:{p}: {kind} — {error}");
                return new ReolinkSession<T>(null, p, error, kind ?? "other");
            }

            // The finally block sends the logout whether the work returns or throws.
            try
            {
                // The token is URL-escaped before it is appended to the API address.
                var (result, workError, workKind) = await work(
                    http, api + "?token=" + Uri.EscapeDataString(token)).ConfigureAwait(false);
                // Result is null when the work failed; Port records the port that accepted the
                // login either way.
                return new ReolinkSession<T>(result, p, workError, workKind);
            }
            finally
            {
                // Logout is best effort.
                try
                {
                    // CancellationToken.None lets the logout go out even after the caller has
                    // cancelled; its reply and any exception are ignored.
                    await PostAsync(http, api + "?cmd=Logout&token=" + Uri.EscapeDataString(token),
                        "[{\"cmd\":\"Logout\",\"action\":0,\"param\":{}}]", CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }

        // Both schemes failed to answer; the error and kind come from the HTTP attempt, the last
        // one tried.
        return new ReolinkSession<T>(null, null, lastError ?? "No Reolink API answered.", lastKind);
    }

    /// <summary>
    /// Reads through a Reolink session with either the builtin batch or the profile's own commands,
    /// then parses the reply into the reader's Settings and Device.
    /// </summary>
    private static async Task<CameraSettingsRules.Reader> ReadReolinkApiAsync(
        string host,
        string? username,
        string? password,
        string tag,
        Action<string> log,
        CancellationToken ct,
        CameraReaderProfile.Profile? profile)
    {
        var reader = new CameraSettingsRules.Reader { Attempted = true };
        // Each profile command becomes one Get entry on channel 0. Example: ["GetEnc"] serializes
        // to [{"cmd":"GetEnc","action":0,"param":{"channel":0}}].
        var batchBody = profile is null
            ? CameraSettingsRules.ReolinkBatchBody()
            : JsonSerializer.Serialize(profile.Commands.Select(c =>
                new Dictionary<string, object?> { ["cmd"] = c, ["action"] = 0, ["param"] = new Dictionary<string, object?> { ["channel"] = 0 } }).ToList());

        // The work posts the batch once; any reply body is the result, and a missing one is
        // classed "timeout" or "other".
        var session = await WithReolinkSessionAsync<string>(
            host, username, password, tag, log, ct,
            async (http, url) =>
            {
                var (body, error) = await PostAsync(http, url, batchBody, ct).ConfigureAwait(false);
                return body is not null
                    ? (body, (string?)null, (string?)null)
                    : ((string?)null, error ?? "settings read failed",
                        IsTimeout(error) ? "timeout" : "other");
            }).ConfigureAwait(false);

        // The port is copied even on failure, since a refused login still names the port that
        // answered.
        reader.Port = session.Port;
        if (session.Result is null)
            return Fail(reader, session.Error, session.ErrorKind ?? "other");

        var notes = new List<string>();
        // Only the builtin batch path computes Writable; the profile path leaves it unset.
        if (profile is null)
        {
            reader.Device = CameraSettingsRules.ParseReolinkBatch(session.Result, reader.Settings, DateTime.UtcNow, notes);
            reader.Writable = CameraApplyRules.Writable(reader.Settings);
        }
        else
        {
            var profileErrors = new List<string>();
            // Profile application shares the notes list and reports its own problems in
            // profileErrors, which become ProfileError.
            reader.Device = CameraReaderProfile.Apply(
                profile, session.Result, DateTime.UtcNow, reader.Settings, notes, profileErrors);
            if (profileErrors.Count > 0)
                reader.ProfileError = string.Join("; ", profileErrors);
        }

        // Ok stays true even when the profile reported errors or notes.
        reader.Ok = true;
        log($"{tag} {host}:{session.Port}: {reader.Device?.Model} {reader.Device?.Firmware}, " +
            $"{reader.Settings.Count} key(s)");
        if (notes.Count > 0)
            log($"{tag} {host}:{session.Port}: {string.Join("; ", notes)}");
        return reader;
    }

    /// <summary>POST a JSON body; the reply text or why there is none.</summary>
    private static async Task<(string? Body, string? Error)> PostAsync(
        HttpClient http, string url, string body, CancellationToken ct)
    {
        // The reply is decoded as UTF-8 whatever charset the response declares.
        var (bytes, error) = await PostBytesAsync(http, url, body, ct).ConfigureAwait(false);
        return (bytes is null ? null : Encoding.UTF8.GetString(bytes), error);
    }

    /// <summary>
    /// Unlike CallBytesAsync, every failing status, 401 included, becomes "HTTP &lt;code&gt;" and
    /// its body is dropped. Example: 401 gives "HTTP 401".
    /// </summary>
    private static async Task<(byte[]? Body, string? Error)> PostBytesAsync(
        HttpClient http, string url, string body, CancellationToken ct)
    {
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(url, content, ct).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (null, $"HTTP {(int)response.StatusCode}");
            return (bytes, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (TaskCanceledException) { return (null, "timed out"); }
        catch (HttpRequestException e) { return (null, e.Message); }
    }

    /// <summary>
    /// Matches the "timed out" text the catch clauses produce, ignoring case.
    /// </summary>
    private static bool IsTimeout(string? error)
        => error is not null && error.Contains("timed out", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// settings.raw_read's client half. One read: the request names a
    /// reader and a command, and the answer carries the camera's reply
    /// bytes as they came.
    /// </summary>
    public static async Task<Dictionary<string, object?>> RawReadAsync(
        string host,
        int? port,
        string? username,
        string? password,
        string readJson,
        string? readerProfileJson,
        Action<string> log,
        CancellationToken ct)
    {
        // An unparseable request is answered without contacting the camera, with a null request in
        // the body.
        var (request, requestError, requestKind) = CameraRawReadRules.ParseRequest(readJson);
        if (request is null)
        {
            log($"raw read {host}: not sent — {requestError}");
            // The positional arguments, here and below, are the request, an argument passed as
            // null in every call in this class, port, reply bytes, ok flag, error, error kind and
            // time.
            return CameraRawReadRules.Body(null,
                null, null, null, false, requestError, requestKind, DateTime.UtcNow);
        }

        // "onvif" is routed before the profile is parsed, so a profile never affects an ONVIF raw
        // read.
        if (request.Reader == "onvif")
            return await RawReadOnvifAsync(
                host, port, username, password, request, log, ct).ConfigureAwait(false);

        // A profile answers only when it names this reader and the
        // Reolink API transport.
        var parsed = readerProfileJson is null
            ? null : CameraReaderProfile.Parse(readerProfileJson);
        // The profile counts only if it parsed; its Reader field must equal the requested reader
        // and its transport must be reolink_api.
        var usable = parsed?.Profile;
        var profiledReolink = usable is not null
            && usable.Reader == request.Reader
            && usable.Transport == "reolink_api";
        // Refused before any network traffic when neither a builtin reader nor a matching profile
        // covers the requested reader.
        if (!BuiltinVendorReaders.Contains(request.Reader) && !profiledReolink)
        {
            // When the profile was meant for this reader, its parse error explains the refusal;
            // otherwise the message lists what is available. Example: with only "reolink" builtin,
            // "No reader for 'x'; this build has: onvif, reolink."
            var why = parsed?.ReaderToken == request.Reader && parsed.Error is not null
                ? "No reader for '" + request.Reader + "': " + parsed.Error
                : $"No reader for '{request.Reader}'; this build has: onvif, " +
                  string.Join(", ", BuiltinVendorReaders) + ".";
            log($"raw read {host}: {why}");
            return CameraRawReadRules.Body(request,
                null, null, null, false, why, "unsupported", DateTime.UtcNow);
        }

        var tag = "raw read " + request.Reader;

        // The request body is built from the request itself, so a profile only unlocks the reader
        // here; its command list is not used.
        var session = await WithReolinkSessionAsync<byte[]>(
            host, username, password, tag, log, ct,
            async (http, url) =>
            {
                var (bytes, error) = await PostBytesAsync(
                    http, url, CameraRawReadRules.ReolinkBody(request), ct).ConfigureAwait(false);
                return bytes is not null
                    ? (bytes, (string?)null, (string?)null)
                    : ((byte[]?)null, error ?? "read failed",
                        IsTimeout(error) ? "timeout" : "other");
            }).ConfigureAwait(false);
        // Port may still be set when the API answered but the login was refused.
        if (session.Result is null)
            return CameraRawReadRules.Body(request,
                null, session.Port, null, false, session.Error, session.ErrorKind, DateTime.UtcNow);

        // The reply is decoded only to test for the not-supported answer; the bytes go back
        // unchanged in both outcomes.
        var notSupported = CameraRawReadRules.IsReolinkNotSupported(Encoding.UTF8.GetString(session.Result));
        log($"{tag} {host}:{session.Port}: {request.Command} → {session.Result.Length} bytes{(notSupported ? " (not support)" : "")}");
        // A not-supported answer keeps the reply bytes but sets ok false with kind "unsupported".
        return notSupported
            ? CameraRawReadRules.Body(request,
                null, session.Port, session.Result, false,
                request.Command + ": the camera answered \"not support\" (rspCode -9)", "unsupported",
                DateTime.UtcNow)
            : CameraRawReadRules.Body(request,
                null, session.Port, session.Result, true, null, null, DateTime.UtcNow);
    }

    /// <summary>
    /// The ONVIF arm of settings.raw_read: one operation per call against
    /// the device's own SOAP service. Mirrors the probe's port discovery:
    /// a device service that answers the unsigned clock query is the probe.
    /// </summary>
    private static async Task<Dictionary<string, object?>> RawReadOnvifAsync(
        string host,
        int? port,
        string? username,
        string? password,
        CameraRawReadRules.Request request,
        Action<string> log,
        CancellationToken ct)
    {
        // A positive configured port is tried alone; otherwise 80, then 8000, the same rule as
        // ReadOnvifAsync.
        int[] ports = port is > 0 ? [port.Value] : [80, 8000];

        using var http = HttpClientFactory.Create(timeout: null);
        http.Timeout = TimeSpan.FromMilliseconds(CallTimeoutMs);
        var tag = "raw read onvif";
        string? lastError = null;
        var lastKind = "unreachable";

        foreach (var p in ports)
        {
            var deviceService = $"http://{host}:{p}/onvif/device_service";

            // Unsigned: the clock skew is the first thing the signed calls
            // need, and the probe doubles as the does-this-port-speak-ONVIF
            // test — anything not SOAP moves to the next port.
            var (sysBody, sysError) = await CallAsync(
                http, deviceService, OnvifRules.Envelope(null, "<tds:GetSystemDateAndTime/>"), ct)
                .ConfigureAwait(false);
            // Same port test as ReadOnvifAsync: no body, or a non-SOAP body, moves on to the next
            // port.
            if (sysBody is null || !OnvifRules.IsSoap(sysBody))
            {
                sysError ??= "not an ONVIF reply";
                lastError = sysError;
                lastKind = IsTimeout(sysError) ? "timeout" : "unreachable";
                log($"{tag} {host}:{p}: no device service ({sysError})");
                continue;
            }

            // The skew only signs the calls here; no clock offset is recorded in the raw-read
            // body.
            var utc = OnvifRules.ParseSystemUtc(sysBody);
            var skew = utc.HasValue ? utc.Value - DateTime.UtcNow : TimeSpan.Zero;
            string header() => OnvifRules.SecurityHeader(
                username, password, DateTime.UtcNow + skew);

            // Device is the device's own endpoint; every other service is
            // resolved through GetServices, as the probe does.
            var target = deviceService;
            // Unlike the settings read, there is no fallback path: a failed GetServices or an
            // unadvertised service ends the raw read on this port.
            if (request.Service != "device")
            {
                var (servicesBody, servicesError) = await CallAsync(
                    http, deviceService, OnvifRules.Envelope(header(),
                        "<tds:GetServices><tds:IncludeCapability>false</tds:IncludeCapability></tds:GetServices>"),
                    ct).ConfigureAwait(false);
                // The fault is parsed only when there is a body, so a transport error leaves it
                // null.
                var getServicesFault = servicesBody is not null
                    ? OnvifRules.ParseFault(servicesBody) : null;
                if (servicesBody is null || getServicesFault is not null)
                {
                    // The fault text is preferred, then the transport error, then a generic
                    // message. Kind is "auth" for a not-authorized fault or any text containing
                    // 401, else "other".
                    var why = getServicesFault ?? servicesError ?? "GetServices failed";
                    var gsKind = getServicesFault is not null && OnvifRules.IsNotAuthorized(getServicesFault) ? "auth"
                        : why.Contains("401") ? "auth"
                        : "other";
                    log($"{tag} {host}:{p}: GetServices {gsKind} — {why}");
                    return CameraRawReadRules.Body(request,
                        null, p, null, false, "GetServices: " + why, gsKind, DateTime.UtcNow);
                }
                var ns = CameraRawReadRules.OnvifServices[request.Service];
                // A service missing from GetServices is reported as "unsupported", naming the
                // namespace that was looked for.
                if (CameraSettingsRules.ParseServices(servicesBody).GetValueOrDefault(ns) is not { } url)
                {
                    log($"{tag} {host}:{p}: camera does not advertise {request.Service}");
                    return CameraRawReadRules.Body(request,
                        null, p, null, false, $"The camera does not advertise the {request.Service} service ({ns}).",
                        "unsupported", DateTime.UtcNow);
                }
                target = url;
            }

            // CallBytesAsync keeps the reply as raw bytes, so they are returned as they came
            // without a decode and re-encode.
            var (bodyBytes, operationBodyError) = await CallBytesAsync(http, target,
                OnvifRules.Envelope(header(), CameraRawReadRules.OnvifOperationBody(request)),
                ct).ConfigureAwait(false);
            // Classed in order: 401 as "auth", "timed out" as "timeout", everything else "other".
            if (bodyBytes is null)
            {
                // 401 is the authenticated refusal (auth); a timeout is
                // the camera going away.
                var kind = operationBodyError is not null && operationBodyError.Contains("401") ? "auth"
                    : IsTimeout(operationBodyError) ? "timeout"
                    : "other";
                log($"{tag} {host}:{p}: {request.Command} {kind} — {operationBodyError}");
                return CameraRawReadRules.Body(request,
                    null, p, null, false, operationBodyError, kind, DateTime.UtcNow);
            }

            // Decoded only to look for a fault. A fault other than not-authorized still counts as
            // a successful read, since the raw fault body is the answer. Example: a fault for an
            // unknown operation returns ok true with that fault as the bytes.
            var fault = OnvifRules.ParseFault(Encoding.UTF8.GetString(bodyBytes));
            log($"{tag} {host}:{p}: {request.Service}/{request.Command} → {bodyBytes.Length} bytes{(fault is not null ? " (fault)" : "")}");
            // A not-authorized fault is the auth verdict; the raw body
            // rides back either way.
            return fault is not null && OnvifRules.IsNotAuthorized(fault)
                ? CameraRawReadRules.Body(request,
                    null, p, bodyBytes, false, fault, "auth", DateTime.UtcNow)
                : CameraRawReadRules.Body(request,
                    null, p, bodyBytes, true, null, null, DateTime.UtcNow);
        }

        // No port answered the clock query; Port is null and the error and kind come from the last
        // port tried.
        return CameraRawReadRules.Body(request,
            null, null, null, false, lastError ?? "No ONVIF device service answered.", lastKind,
            DateTime.UtcNow);
    }

    // ────────────────────────────────────────── settings.apply

    /// <summary>
    /// settings.apply's client half: one write on its own credentials.
    ///
    /// Reolinks write through the vendor API's <c>Set*</c> commands after a
    /// read-before-write, then the camera is read again. Each key that was
    /// sent is confirmed against that re-read; a write that got no reply is
    /// refused unless the re-read shows it applied. Once a write gets no
    /// reply, the remaining writes are skipped.
    /// </summary>
    public static async Task<Dictionary<string, object?>> ApplyAsync(
        string host,
        int? port,
        string? username,
        string? password,
        string applyJson,
        Action<string> log,
        CancellationToken ct)
    {
        // A bad request is reported as "refused" with an empty applied map, before any network
        // traffic.
        var (request, requestError) = CameraApplyRules.ParseRequest(applyJson);
        if (request is null)
        {
            log($"apply {host}: not attempted — {requestError}");
            return ApplyFailure(null, requestError, "refused");
        }

        // Only builtin readers can write; a reader profile is not consulted here.
        if (!BuiltinVendorReaders.Contains(request.Reader))
        {
            var why = $"No writer for '{request.Reader}'; this build writes with: " +
                      string.Join(", ", BuiltinVendorReaders) + ".";
            log($"apply {host}: {why}");
            return ApplyFailure(request, why, "unsupported");
        }

        log($"apply {host}: {request.Changes.Count} key(s) [" +
            string.Join(", ", request.Changes.Select(c => c.Key)) +
            $"] via {request.Reader}" +
            (request.Proof ? " — PROOF RUN, unproven keys allowed" : ""));

        // The Get commands to run before writing; the proof flag is passed on to decide them.
        var gets = CameraApplyRules.GetsFor(request, request.Proof);

        var session = await WithReolinkSessionAsync<ApplyRun>(
            host, username, password, "apply " + request.Reader, log, ct,
            async (http, url) =>
            {
                // Built inside the work so a failed login or unanswered read-before-write returns
                // no run at all.
                var run = new ApplyRun();
                // When no Gets are needed, the plan is built against an empty reply array.
                var before = "[]";
                if (gets.Count > 0)
                {
                    var getsBody = JsonSerializer.Serialize(gets.Select(c =>
                        new Dictionary<string, object?> { ["cmd"] = c, ["action"] = 0, ["param"] = new Dictionary<string, object?> { ["channel"] = 0 } }).ToList());
                    // An unanswered read-before-write aborts the whole apply before any Set is
                    // sent.
                    var (beforeBody, beforeError) = await PostAsync(http, url, getsBody, ct).ConfigureAwait(false);
                    if (beforeBody is null)
                        return ((ApplyRun?)null, "read before write: " + beforeError,
                            IsTimeout(beforeError) ? "timeout" : "other");
                    before = beforeBody;
                }

                // The plan can settle some keys before anything is sent; those statuses are copied
                // first, and Sets lists the commands to post.
                var plan = CameraApplyRules.BuildPlan(request, before, request.Proof);
                foreach (var (key, status) in plan.Statuses)
                    run.Statuses[key] = status;

                // Once a write goes unanswered every later command is skipped, since the camera
                // may no longer be reachable.
                var lost = false;
                foreach (var command in plan.Sets)
                {
                    if (lost)
                    {
                        foreach (var key in command.Keys)
                            run.Statuses[key] = new CameraApplyRules.KeyStatus(
                                "skipped", "an earlier write got no reply; the camera may be restarting");
                        continue;
                    }

                    var (setBody, setError) = await PostAsync(http, url, command.Body(), ct).ConfigureAwait(false);
                    // An unanswered write leaves the key without a status here and records it in
                    // Sent as not replied, so the re-read decides its outcome later.
                    if (setBody is null)
                    {
                        lost = true;
                        foreach (var key in command.Keys)
                            run.Sent[key] = (false, command.Cmd);
                        log($"apply {host}: {command.Cmd} [{string.Join(", ", command.Keys)}] no reply ({setError})");
                    }
                    else
                    {
                        // An accepted command goes to Sent for confirmation; a refused one gets
                        // its status here and is never confirmed against the re-read.
                        var (accepted, reason) = CameraApplyRules.ParseSetReply(setBody);
                        foreach (var key in command.Keys)
                        {
                            if (accepted)
                                run.Sent[key] = (true, command.Cmd);
                            else
                                run.Statuses[key] = new CameraApplyRules.KeyStatus("refused", reason);
                        }
                        log($"apply {host}: {command.Cmd} [{string.Join(", ", command.Keys)}] " +
                            (accepted ? "accepted" : "refused — " + reason));
                    }
                }

                // The re-read always uses the builtin batch, whatever Gets were sent before the
                // write.
                if (!lost)
                {
                    var (afterBody, afterError) = await PostAsync(
                        http, url, CameraSettingsRules.ReolinkBatchBody(), ct).ConfigureAwait(false);
                    if (afterBody is not null)
                    {
                        // No notes list is passed, so the re-read logs no notes.
                        run.After.Device = CameraSettingsRules.ParseReolinkBatch(
                            afterBody, run.After.Settings, DateTime.UtcNow, null);
                        run.After.Writable = CameraApplyRules.Writable(run.After.Settings);
                        run.After.Ok = true;
                    }
                    else
                    {
                        run.After.Ok = false;
                        run.After.Error = "after-read: " + afterError;
                        run.After.ErrorKind = IsTimeout(afterError) ? "timeout" : "other";
                    }
                }
                else
                {
                    // After a lost write no re-read is tried; classing it "timeout" matches the
                    // camera that stopped answering.
                    run.After.Ok = false;
                    run.After.Error = "after-read not attempted: a write got no reply";
                    run.After.ErrorKind = "timeout";
                }

                // The run is always returned from here; re-read failures travel inside After, not
                // as a session error.
                return (run, (string?)null, (string?)null);
            }).ConfigureAwait(false);

        // Reached when the login was refused, no API answered, or the read before write failed.
        if (session.Result is null)
        {
            log($"apply {host}: nothing attempted — {session.ErrorKind}: {session.Error}");
            return ApplyFailure(request, session.Error, session.ErrorKind ?? "other");
        }

        var applyRun = session.Result;
        applyRun.After.Port = session.Port;
        // Null when the re-read failed or was skipped, so confirmation has no settings to compare
        // against.
        var afterSettings = applyRun.After.Ok ? applyRun.After.Settings : null;
        // Keys that got a reply take Confirm's verdict. A key with no reply keeps it only if
        // Confirm says "applied"; otherwise it is refused with "no reply to <cmd>". Example:
        // SetEnc unanswered and no re-read, so unless Confirm reports applied, the key reads "no
        // reply to SetEnc".
        foreach (var (key, (replied, cmd)) in applyRun.Sent)
        {
            // The sent value is taken from the first change with that key.
            var sentValue = request.Changes.First(c => c.Key == key).Value;
            var confirmed = CameraApplyRules.Confirm(key, sentValue, afterSettings);
            applyRun.Statuses[key] = replied || confirmed.Status == "applied"
                ? confirmed
                : new CameraApplyRules.KeyStatus("refused", "no reply to " + cmd);
        }

        var readers = new Dictionary<string, CameraSettingsRules.Reader>();
        // A fresh ONVIF read runs on every apply that reached the camera, and its outcome does not
        // affect the top-level ok.
        readers["onvif"] = await ReadOnvifAsync(host, port, username, password, log, ct).ConfigureAwait(false);
        // The vendor entry is the post-write re-read, not a separate probe.
        readers[request.Reader] = applyRun.After;

        var body = CameraSettingsRules.Body(readers);
        // The top-level ok only means the session ran; each key's outcome is in "applied". These
        // keys overwrite whatever Body put there.
        body["ok"] = true;
        body["error"] = null;
        body["error_kind"] = null;
        body["applied"] = StatusBody(request, applyRun.Statuses);
        log($"apply {host}: " + string.Join(", ", request.Changes.Select(c =>
            c.Key + " " + (applyRun.Statuses.GetValueOrDefault(c.Key)?.Status ?? "?"))));
        return body;
    }

    /// <summary>
    /// One entry per requested key, in the request's order. A key with no recorded status is
    /// reported as skipped, "not attempted", and "error" appears only when set. Example:
    /// {"exposure": {"status": "applied"}}. Duplicate keys in Changes make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, object?> StatusBody(
        CameraApplyRules.Request request,
        IReadOnlyDictionary<string, CameraApplyRules.KeyStatus> statuses)
        => request.Changes.ToDictionary(
            c => c.Key,
            c =>
            {
                var s = statuses.GetValueOrDefault(c.Key) ?? new CameraApplyRules.KeyStatus("skipped", "not attempted");
                Dictionary<string, object?> entry = new() { ["status"] = s.Status };
                if (s.Error is not null) entry["error"] = s.Error;
                return (object?)entry;
            });

    /// <summary>
    /// Same top-level keys as a success but with no reader entries; "applied" lists each requested
    /// key as not attempted, or is empty when the request itself failed to parse.
    /// </summary>
    private static Dictionary<string, object?> ApplyFailure(
        CameraApplyRules.Request? request, string? error, string kind)
        => new()
        {
            ["probed_at"] = WireTime.Iso(DateTime.UtcNow),
            ["ok"] = false,
            ["error"] = error,
            ["error_kind"] = kind,
            ["applied"] = request is null
                ? new Dictionary<string, object?>()
                : StatusBody(request, new Dictionary<string, CameraApplyRules.KeyStatus>()),
        };

    /// <summary>
    /// A null Result means the session failed; Port is the port whose API answered the login, or
    /// null when none answered.
    /// </summary>
    private sealed record ReolinkSession<T>(T? Result, int? Port, string? Error, string? ErrorKind)
        where T : class;

    /// <summary>
    /// State the apply callback fills inside the session and the confirmation step completes
    /// afterwards.
    /// </summary>
    private sealed class ApplyRun
    {
        /// <summary>
        /// The final status of each key, filled by the plan, by refused or skipped writes, and then
        /// by confirmation.
        /// </summary>
        public Dictionary<string, CameraApplyRules.KeyStatus> Statuses { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Keys whose Set was posted, with whether a reply came and the command name used in the
        /// no-reply message.
        /// </summary>
        public Dictionary<string, (bool Replied, string Cmd)> Sent { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// The post-write re-read reported as the vendor reader; Attempted is set from the start.
        /// </summary>
        public CameraSettingsRules.Reader After { get; } = new() { Attempted = true };
    }
}
