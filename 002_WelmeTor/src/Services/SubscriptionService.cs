/*
 * Handles all of this computer's traffic with the cloud API. Enrollment and login obtain a bearer
 * token, keep it in memory and in the credential vault, and CreateClient attaches it to every
 * later request. HeartbeatAsync is the core loop. It collects optional status blocks from
 * caller-set provider delegates, adds each one only when its SendOnChangeBlock accepts the key,
 * posts the body, records the server clock offset and parses a large response of settings,
 * bookings, locks, PINs and pending remote commands into one HeartbeatResult. The remaining
 * methods cover guests and QR codes, booking extensions, build-task and booking-sync leases,
 * activation and bay events. Each turns HTTP failures into a result carrying an error string, and
 * the methods that take a CancellationToken rethrow cancellation instead of swallowing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using WelmeTor.Models;
using WelmeTor.Services.Display;

namespace WelmeTor.Services;

/// <summary>
/// The access token, the fifteen send-on-change block states, the clock offset and the names
/// learned from the server live on the instance and are shared by every request method. The
/// rename-note log state is static and shared across instances.
/// </summary>
public class SubscriptionService
{
    private const string DefaultApiBaseUrl = "https://app.welmetor.com";
    /// <summary>
    /// The bearer token held in memory. EnrollAsync, LoginAsync and LoadStoredToken set it, and
    /// ClearStoredToken clears it. Its presence alone decides the enrolled and authenticated flags,
    /// and CreateClient reads it each time it builds a client.
    /// </summary>
    private string _accessToken;

    /// <summary>
    /// Each request concatenates this base with a path that starts with '/', so the base is
    /// expected to have no trailing slash.
    /// </summary>
    public string ApiBaseUrl { get; set; } = DefaultApiBaseUrl;

    /// <summary>
    /// Reflects only the in-memory token. After a restart it stays false until LoadStoredToken
    /// copies the vault token in, even though HasStoredToken may already return true.
    /// </summary>
    public bool IsSubscriptionEnrolled => !string.IsNullOrEmpty(_accessToken);

    /// <summary>
    /// Setting this property directly raises no event. SetLicensed sets it and also fires
    /// LicenseStatusChanged.
    /// </summary>
    public bool IsLicensed { get; set; }

    /// <summary>
    /// Needs both a held token and the license flag. For example, a licensed flag left set after
    /// ClearStoredToken reads false here because the token is gone.
    /// </summary>
    public bool IsSubscriptionLicensed => IsSubscriptionEnrolled && IsLicensed;

    public bool IsAuthenticated => IsSubscriptionEnrolled;

    /// <summary>The account signed in through <see cref="LoginAsync"/>; null after a restart, when only the token is stored.</summary>
    public string Email { get; private set; }

    /// <summary>
    /// When non-null it is sent as settings_hash in every heartbeat body. HeartbeatAsync only reads
    /// it; the hash from the response comes back in HeartbeatResult for the caller to store.
    /// </summary>
    public string LastSettingsHash { get; set; }

    public string LatestAppVersion { get; set; }

    // Send-on-change state for each heartbeat body block.
    private readonly SendOnChangeBlock _displayLayoutBlock = new();
    private readonly SendOnChangeBlock _gsproStateBlock = new();
    private readonly SendOnChangeBlock _baySoftwareBlock = new();
    private readonly SendOnChangeBlock _usbDevicesBlock = new();
    private readonly SendOnChangeBlock _launchMonitorBlock = new();
    private readonly SendOnChangeBlock _kioskBlock = new();
    private readonly SendOnChangeBlock _projectorStateBlock = new();
    private readonly SendOnChangeBlock _videoEncodersBlock = new();
    private readonly SendOnChangeBlock _hardwareBlock = new();
    private readonly SendOnChangeBlock _diskUsageBlock = new();
    private readonly SendOnChangeBlock _vendorUpdatesBlock = new();
    private readonly SendOnChangeBlock _networkBlock = new();
    private readonly SendOnChangeBlock _hotkeyStateBlock = new();
    private readonly SendOnChangeBlock _buildWorkerBlock = new();
    private readonly SendOnChangeBlock _bookingSyncBlock = new();

    // Offset of the server's clock from the local clock, taken from the response Date header.
    // Zero until the first header arrives.
    public TimeSpan ServerClockOffset { get; private set; } = TimeSpan.Zero;

    public DateTime? LastSuccessfulHeartbeatUtc { get; set; }

    /// <summary>
    /// Exposes the same process-start stamp that every heartbeat body carries as app_started_at.
    /// </summary>
    public static string AppStartedAt => AppStartedAtIso;

    /// <summary>
    /// A changed layout is held back while the last topology event is younger than this. An event
    /// 10 s old defers the send; one 20 s old lets it through.
    /// </summary>
    private static readonly TimeSpan DisplayLayoutSettleWindow = TimeSpan.FromSeconds(15);
    // Stable for the life of the process — goes in every heartbeat body.
    private static readonly string AppStartedAtIso = ReadAppStartedAt();

    /// <summary>
    /// Runs once, during static initialization of AppStartedAtIso. If reading the process start
    /// time throws, the UTC time of this first read is used instead, and either value then stays
    /// fixed for the life of the process.
    /// </summary>
    private static string ReadAppStartedAt()
    {
        try { return WireTime.Iso(System.Diagnostics.Process.GetCurrentProcess().StartTime); }
        catch { return WireTime.Iso(DateTime.UtcNow); }
    }

    // Body blocks offered into this heartbeat, marked delivered on success.
    private SendOnChangeBlock[] Blocks => _blocks ??= new[]
    {
        _displayLayoutBlock, _gsproStateBlock, _usbDevicesBlock, _launchMonitorBlock,
        _projectorStateBlock, _videoEncodersBlock, _hardwareBlock, _diskUsageBlock,
        _vendorUpdatesBlock, _networkBlock, _hotkeyStateBlock, _buildWorkerBlock,
        _bookingSyncBlock, _baySoftwareBlock, _kioskBlock,
    };
    /// <summary>
    /// Backing array for Blocks, built on first use. The same block instances are reused for every
    /// heartbeat.
    /// </summary>
    private SendOnChangeBlock[] _blocks;

    // Time of the last display topology change; the layout is held back while it settles.
    public Func<DateTime?> LastDisplayEventProvider { get; set; }

    /// <summary>
    /// Each provider returns a body block and a change key. HeartbeatAsync adds the block only when
    /// the matching SendOnChangeBlock's Offer accepts the key. A null provider skips the block
    /// completely, and a provider that throws is only logged, so the heartbeat still goes out.
    /// </summary>
    public Func<(Dictionary<string, object> Block, string Key)> BuildWorkerProvider { get; set; }

    public Func<(Dictionary<string, object> Block, string Key)> BookingSyncProvider { get; set; }

    /// <summary>
    /// Providers returning a State tuple are handled exactly like the Block ones; the tuple element
    /// name plays no part in how HeartbeatAsync uses them.
    /// </summary>
    public Func<(Dictionary<string, object> State, string Key)> BaySoftwareProvider { get; set; }

    public Func<(Dictionary<string, object> State, string Key)> ProjectorStateProvider { get; set; }

    public Func<(Dictionary<string, object> Block, string Key)> HardwareProvider { get; set; }

    public Func<(Dictionary<string, object> Block, string Key)> DiskUsageProvider { get; set; }

    public Func<(Dictionary<string, object> Block, string Key)> VendorUpdatesProvider { get; set; }

    public Func<(Dictionary<string, object> State, string Key)> NetworkProvider { get; set; }

    public Func<(Dictionary<string, object> State, string Key)> HotkeyStateProvider { get; set; }

    public Func<(Dictionary<string, object> Block, string Key)> UsbDevicesProvider { get; set; }

    /// <summary>
    /// HeartbeatAsync runs this provider, BaySoftwareProvider and LaunchMonitorProvider inside a
    /// SimulatorStatusReads scope. Their block is withheld whenever that scope reports Incomplete.
    /// </summary>
    public Func<(Dictionary<string, object> State, string Key)> GsproStateProvider { get; set; }

    public Func<(Dictionary<string, object> State, string Key)> LaunchMonitorProvider { get; set; }

    public Func<(Dictionary<string, object> State, string Key)> VideoEncodersProvider { get; set; }

    public Func<(Dictionary<string, object> State, string Key)> KioskProvider { get; set; }

    /// <summary>
    /// EnrollAsync fills this from the facility object and ClearStoredToken resets it.
    /// LoadStoredToken restores only the token, so after a restart it stays null.
    /// </summary>
    public string FacilityName { get; set; }

    public string OperatorName { get; set; }

    /// <summary>
    /// Unlike the facility names, every successful heartbeat overwrites this. It becomes null when
    /// the response has no bay object with a string name.
    /// </summary>
    public string BayName { get; set; }

    /// <summary>
    /// Raised by SetLicensed and NotifyLicenseChanged. The null-conditional invoke makes raising it
    /// a no-op when nothing is subscribed.
    /// </summary>
    public event Action LicenseStatusChanged;

    // Log (once, on change) the settings keys that arrived under a legacy name.
    private static string _lastRenameNotes = "";

    /// <summary>
    /// With these options a JSON key that differs from a C# property only in letter case still
    /// binds, and an enum value may arrive as its member name instead of a number. The field is
    /// internal, so ReadConfig and any other caller in the assembly share one options instance.
    /// </summary>
    internal static readonly JsonSerializerOptions CloudSettingsJsonOptions =
        new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() },
        };

    /// <summary>
    /// The flag is set before the event fires, so handlers that read IsLicensed or
    /// IsSubscriptionLicensed already see the new value.
    /// </summary>
    public void SetLicensed(bool licensed)
    {
        IsLicensed = licensed;
        LicenseStatusChanged?.Invoke();
    }

    /// <summary>
    /// Raises LicenseStatusChanged without touching IsLicensed. This covers changes that affect
    /// IsSubscriptionLicensed through the token side instead.
    /// </summary>
    public void NotifyLicenseChanged()
    {
        LicenseStatusChanged?.Invoke();
    }

    public static string GetHardwareId() => HardwareIdService.Generate();

    public static string GetMachineName() => Environment.MachineName;

    /// <summary>
    /// Reads the vault on every call, not the in-memory token, so it can be true while
    /// IsSubscriptionEnrolled is still false.
    /// </summary>
    public bool HasStoredToken() => !string.IsNullOrEmpty(CredentialVaultService.LoadSubscriptionToken());

    /// <summary>
    /// Copies the vault token into memory; an empty vault leaves the service unenrolled. The
    /// facility names and Email are not restored here. BayName comes back with the next successful
    /// heartbeat.
    /// </summary>
    public void LoadStoredToken()
    {
        _accessToken = CredentialVaultService.LoadSubscriptionToken();
    }

    /// <summary>
    /// Drops the token from memory and from the vault, together with the names learned at
    /// enrollment. Email is not touched here; LogoutAsync clears it itself.
    /// </summary>
    public void ClearStoredToken()
    {
        _accessToken = null;
        FacilityName = null;
        OperatorName = null;
        BayName = null;
        CredentialVaultService.DeleteSubscriptionToken();
    }

    /// <summary>
    /// Sends the enrollment token with this machine's hardware id, name, app version and live
    /// display layout. A success response must contain token, licensed, computer and facility; bay
    /// is optional and may be JSON null. A missing required member throws inside the try and comes
    /// back as a failed EnrollmentResult with a connection-error message, just like a network
    /// failure.
    /// </summary>
    public async Task<EnrollmentResult> EnrollAsync(string enrollmentToken)
    {
        try
        {
            // No token is held during a first enrollment, so CreateClient then sends the request
            // without an Authorization header.
            using var client = CreateClient();
            var payload = new Dictionary<string, object>
            {
                ["enrollment_token"] = enrollmentToken,
                ["hardware_id"] = GetHardwareId(),
                ["computer_name"] = GetMachineName(),
                ["app_version"] = WireVersion.Current,
                ["display_layout"] = BuildDisplayLayout(),
            };

            var response = await PostJsonAsync(client, "/api/computer/enroll", payload);
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // The raw response body is logged together with the numeric and named status
                // before the error text is chosen.
                App.Log("Enroll", $"HTTP {(int)response.StatusCode} {response.StatusCode}: {body}");
                // A JSON error or message member in the body wins. Otherwise FormatStatusError
                // supplies a fixed text for the status; for example, 429 gives the
                // too-many-requests hint.
                var error = TryParseError(body) ?? FormatStatusError(response.StatusCode);
                return new EnrollmentResult(false, error);
            }

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // GetProperty throws when token or licensed is missing. That lands in the catch below
            // before any state has changed.
            var token = root.GetProperty("token").GetString();
            var licensed = root.GetProperty("licensed").GetBoolean();

            var computer = ParseComputer(root.GetProperty("computer"));
            BayInfo bay = null;
            // TryGetProperty plus the Null check treats an absent bay and a JSON null bay the same
            // way: both leave the computer without a bay.
            if (root.TryGetProperty("bay", out var bayEl) && bayEl.ValueKind != JsonValueKind.Null)
                bay = ParseBay(bayEl);
            var facility = ParseFacility(root.GetProperty("facility"));

            // Token, names and the vault copy are written only after every required member has
            // parsed. A malformed success response therefore leaves the previous enrollment state
            // untouched.
            _accessToken = token;
            FacilityName = facility.Name;
            OperatorName = facility.OperatorName;
            BayName = bay?.Name;
            CredentialVaultService.SaveSubscriptionToken(token);

            return new EnrollmentResult(true, null, token, licensed, computer, bay, facility);
        }
        catch (Exception ex)
        {
            return new EnrollmentResult(false, $"Connection error: {ex.Message}");
        }
    }

    /// <summary>
    /// Posts the credentials and, on success, stores the returned token in the vault and in memory
    /// and remembers the email; the password is not kept. Failures and exceptions come back as a
    /// LoginResult with an error string instead of throwing.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string email, string password)
    {
        try
        {
            using var client = CreateClient();
            var payload = new Dictionary<string, object>
            {
                ["email"] = email,
                ["password"] = password,
            };

            var response = await PostJsonAsync(client, "/api/auth/login", payload);
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                var error = TryParseError(body) ?? FormatStatusError(response.StatusCode);
                return new LoginResult(false, error);
            }

            using var doc = JsonDocument.Parse(body);
            // A success body without a string token throws here and is reported through the catch
            // as a connection error, with nothing stored.
            var token = doc.RootElement.GetProperty("token").GetString();

            CredentialVaultService.SaveSubscriptionToken(token);
            _accessToken = token;
            Email = email;

            return new LoginResult(true, null);
        }
        catch (Exception ex)
        {
            return new LoginResult(false, $"Connection error: {ex.Message}");
        }
    }

    /// <summary>
    /// The logout POST goes first because CreateClient reads _accessToken; clearing the token
    /// beforehand would send the request without the bearer header. Whatever the request does, the
    /// email, names and token are then cleared locally.
    /// </summary>
    public async Task LogoutAsync()
    {
        try
        {
            using var client = CreateClient();
            await PostJsonAsync(client, "/api/auth/logout", new Dictionary<string, object>());
        }
        catch
        {
            // Best-effort — the token is dropped here whatever the server answers.
        }
        Email = null;
        ClearStoredToken();
    }

    /// <summary>
    /// Builds the body in a fixed order: version, settings hash, start time, display layout, then
    /// each provider block. Every block is guarded so that a failing one only logs. After the POST
    /// the method records the clock offset and maps 404 (when not a router miss), 401 and 403 to
    /// fixed error codes. It then parses the response into one HeartbeatResult. Blocks are marked
    /// delivered only after the command sections have parsed; any earlier return or exception skips
    /// that marking.
    /// </summary>
    public async Task<HeartbeatResult> HeartbeatAsync()
    {
        // Declared outside the try because the local functions at the end of the method capture
        // them. Those functions read the parsed heartbeat object and the pending_stream_probe
        // element.
        var heartbeat = default(JsonElement);
        var spProp = default(JsonElement);
        try
        {
            using var client = CreateClient();

            // BeginBody is called on every block before any Changed or Offer call of this
            // heartbeat. Delivered near the end closes the cycle only on success.
            foreach (var block in Blocks) block.BeginBody();

            var payload = new Dictionary<string, object>
            {
                ["app_version"] = WireVersion.Current
            };
            // settings_hash is left out of the body, not sent as null, until a hash has been
            // stored.
            if (LastSettingsHash != null)
                payload["settings_hash"] = LastSettingsHash;
            payload["app_started_at"] = AppStartedAtIso;

            // Push the display topology whenever it changes — unless the live enumeration came
            // back empty, or the topology changed too recently and is still settling.
            try
            {
                // hashKey joins each display's HashKey with '|', for example "A|B" for two
                // displays, so reordering or replacing a display changes the key. deactivatedKeys
                // are log lines describing what DisplayAdapterRules classified against the current
                // GPU inventory.
                var (bodyLayouts, hashKey, deactivatedKeys) = BuildDisplayLayoutWithHash();
                // Changed only compares the key. The key is recorded by the Offer call further
                // down, and that call runs only when the layout actually goes into the body.
                if (_displayLayoutBlock.Changed(hashKey))
                {
                    if (bodyLayouts.Count == 0)
                    {
                        // Sending [] would clobber the server's last good list.
                        App.Log("Heartbeat", "display_layout: live topology is empty — not sending (transient churn?)");
                    }
                    else
                    {
                        var lastEvent = LastDisplayEventProvider?.Invoke();
                        // lastAt is subtracted from UtcNow, so the provider's time is expected in
                        // UTC. An event 10 s old falls inside the 15 s window and defers the send;
                        // because Offer is not called, the same change is seen again next
                        // heartbeat.
                        if (lastEvent is { } lastAt && DateTime.UtcNow - lastAt < DisplayLayoutSettleWindow)
                        {
                            App.Log("Heartbeat", "display_layout changed but topology is settling — deferring to next heartbeat");
                        }
                        else
                        {
                            // The deactivated-adapter lines are logged only when the layout is
                            // actually sent. While the key is unchanged they are not repeated.
                            payload["display_layout"] = bodyLayouts;
                            _displayLayoutBlock.Offer(hashKey);
                            foreach (var line in deactivatedKeys)
                                App.Log("Display", line);
                        }
                    }
                }
            }
            catch (Exception displayEx)
            {
                // A failure while enumerating or classifying displays only drops display_layout
                // from this body; the rest of the heartbeat proceeds.
                App.Log("Heartbeat", $"display_layout build failed: {displayEx.Message}");
            }

            if (GsproStateProvider != null)
            {
                try
                {
                    // The scope lives until the end of this try. A result gathered while the scope
                    // reports Incomplete is discarded without calling Offer, so its key is not
                    // recorded.
                    using var simEvidence = SimulatorStatusReads.BeginBlock();
                    var (block, key) = GsproStateProvider();
                    if (!simEvidence.Incomplete && _gsproStateBlock.Offer(key))
                        payload["gspro_state"] = block;
                }
                catch (Exception ex)
                {
                    App.Log("Heartbeat", $"gspro_state build failed: {ex.Message}");
                }
            }

            if (BaySoftwareProvider != null)
            {
                try
                {
                    using var bsEvidence = SimulatorStatusReads.BeginBlock();
                    var (block, key) = BaySoftwareProvider();
                    // Same rule as gspro_state: an incomplete evidence scope withholds
                    // bay_software and leaves its key unrecorded.
                    if (!bsEvidence.Incomplete && _baySoftwareBlock.Offer(key))
                        payload["bay_software"] = block;
                }
                catch (Exception ex)
                {
                    App.Log("Heartbeat", $"bay_software build failed: {ex.Message}");
                }
            }

            if (UsbDevicesProvider != null)
            {
                try
                {
                    var (block, key) = UsbDevicesProvider();
                    // A null block is skipped before Offer, so its key is not recorded and a later
                    // non-null block with the same key can still be sent.
                    if (block != null && _usbDevicesBlock.Offer(key))
                        payload["usb_devices"] = block;
                }
                catch (Exception ex)
                {
                    App.Log("Heartbeat", $"usb_devices build failed: {ex.Message}");
                }
            }

            if (LaunchMonitorProvider != null)
            {
                try
                {
                    using var lmEvidence = SimulatorStatusReads.BeginBlock();
                    var (block, key) = LaunchMonitorProvider();
                    // launch_monitor needs both a non-null block and a complete evidence scope
                    // before its key is offered.
                    if (block != null && !lmEvidence.Incomplete && _launchMonitorBlock.Offer(key))
                        payload["launch_monitor"] = block;
                }
                catch (Exception ex)
                {
                    App.Log("Heartbeat", $"launch_monitor build failed: {ex.Message}");
                }
            }

            if (KioskProvider != null)
            {
                try
                {
                    var (block, key) = KioskProvider();
                    // From here on the remaining providers follow one pattern: call the provider,
                    // skip a null block, add the block under its fixed body key only when Offer
                    // accepts the key, and log any exception under that key's name.
                    if (block != null && _kioskBlock.Offer(key))
                        payload["kiosk"] = block;
                }
                catch (Exception ex)
                {
                    App.Log("Heartbeat", $"kiosk build failed: {ex.Message}");
                }
            }

            if (ProjectorStateProvider != null)
            {
                try
                {
                    var (block, key) = ProjectorStateProvider();
                    if (block != null && _projectorStateBlock.Offer(key))
                        payload["projector_state"] = block;
                }
                catch (Exception ex)
                {
                    App.Log("Heartbeat", $"projector_state build failed: {ex.Message}");
                }
            }

            if (HardwareProvider != null)
            {
                try
                {
                    var (block, key) = HardwareProvider();
                    if (block != null && _hardwareBlock.Offer(key))
                        payload["hardware"] = block;
                }
                catch (Exception ex)
                {
                    App.Log("Heartbeat", $"hardware build failed: {ex.Message}");
                }
            }

            if (DiskUsageProvider != null)
            {
                try
                {
                    var (block, key) = DiskUsageProvider();
                    if (block != null && _diskUsageBlock.Offer(key))
                        payload["disk_usage"] = block;
                }
                catch (Exception ex)
                {
                    App.Log("Heartbeat", $"disk_usage build failed: {ex.Message}");
                }
            }

            if (VendorUpdatesProvider != null)
            {
                try
                {
                    var (block, key) = VendorUpdatesProvider();
                    if (block != null && _vendorUpdatesBlock.Offer(key))
                        payload["vendor_updates"] = block;
                }
                catch (Exception ex)
                {
                    App.Log("Heartbeat", $"vendor_updates build failed: {ex.Message}");
                }
            }

            if (NetworkProvider != null)
            {
                try
                {
                    var (block, key) = NetworkProvider();
                    if (block != null && _networkBlock.Offer(key))
                        payload["network"] = block;
                }
                catch (Exception ex)
                {
                    App.Log("Heartbeat", $"network build failed: {ex.Message}");
                }
            }

            if (HotkeyStateProvider != null)
            {
                try
                {
                    var (block, key) = HotkeyStateProvider();
                    if (block != null && _hotkeyStateBlock.Offer(key))
                        payload["hotkey_state"] = block;
                }
                catch (Exception ex)
                {
                    App.Log("Heartbeat", $"hotkey_state build failed: {ex.Message}");
                }
            }

            if (VideoEncodersProvider != null)
            {
                try
                {
                    var (block, key) = VideoEncodersProvider();
                    if (block != null && _videoEncodersBlock.Offer(key))
                        payload["video_encoders"] = block;
                }
                catch (Exception ex)
                {
                    App.Log("Heartbeat", $"video_encoders build failed: {ex.Message}");
                }
            }

            if (BuildWorkerProvider != null)
            {
                try
                {
                    var (block, key) = BuildWorkerProvider();
                    if (block != null && _buildWorkerBlock.Offer(key))
                        payload["build_worker"] = block;
                }
                catch (Exception ex)
                {
                    App.Log("Heartbeat", $"build_worker build failed: {ex.Message}");
                }
            }

            if (BookingSyncProvider != null)
            {
                try
                {
                    var (block, key) = BookingSyncProvider();
                    if (block != null && _bookingSyncBlock.Offer(key))
                        payload["booking_sync"] = block;
                }
                catch (Exception ex)
                {
                    App.Log("Heartbeat", $"booking_sync build failed: {ex.Message}");
                }
            }

            // The POST goes out even when every optional block was withheld. The body then still
            // carries app_version, app_started_at and, when known, settings_hash.
            var response = await PostJsonAsync(client, "/api/computer/heartbeat", payload);
            var body = await response.Content.ReadAsStringAsync();

            // The Date header is the server's clock; read it ahead of the status handling below.
            if (response.Headers.Date is { } serverNow)
                ServerClockOffset = serverNow.UtcDateTime - DateTime.UtcNow;

            // Every non-success status is logged with its body before the checks below classify
            // it.
            if (!response.IsSuccessStatusCode)
                App.Log("Heartbeat", $"HTTP {(int)response.StatusCode} {response.StatusCode}: {body}");

            // A 404 that PlanGateService does not identify as a router miss means the server no
            // longer knows this computer. A router-level 404 falls through to the generic error
            // path instead.
            if (response.StatusCode == HttpStatusCode.NotFound &&
                !PlanGateService.IsRouterNotFound(404, body))
            {
                return new HeartbeatResult(false, false, "computer_not_found");
            }

            // Both 401 and 403 map to token_expired here, while CheckStatusAsync treats only 401
            // that way.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return new HeartbeatResult(false, false, "token_expired");
            }

            if (!response.IsSuccessStatusCode)
            {
                var error = TryParseError(body) ?? FormatStatusError(response.StatusCode);
                return new HeartbeatResult(false, false, error);
            }

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // heartbeat and its licensed boolean are required. If either is missing, the exception
            // reaches the catch at the end and the whole call fails with a connection-error
            // message.
            heartbeat = root.GetProperty("heartbeat");
            var licensed = heartbeat.GetProperty("licensed").GetBoolean();
            string bayName = null;
            if (heartbeat.TryGetProperty("bay", out var bayObj) &&
                bayObj.ValueKind == JsonValueKind.Object &&
                bayObj.TryGetProperty("name", out var bayNameProp) &&
                bayNameProp.ValueKind == JsonValueKind.String)
            {
                bayName = bayNameProp.GetString();
            }
            // Written before the rest of the response is parsed. A later exception still leaves
            // this new bay name in place even though the result reports failure.
            BayName = bayName;

            string settingsHash = null;
            if (heartbeat.TryGetProperty("settings_hash", out var hashProp) && hashProp.ValueKind == JsonValueKind.String)
            {
                settingsHash = hashProp.GetString();
            }

            // Only a literal true counts; a string "true" or the number 1 reads as false.
            var requiresUpdate = heartbeat.TryGetProperty("requires_update", out var reqUpdateProp) &&
                                 reqUpdateProp.ValueKind == JsonValueKind.True;

            string latestVersion = null;
            if (heartbeat.TryGetProperty("latest_app_version", out var latestProp) &&
                latestProp.ValueKind == JsonValueKind.String)
            {
                latestVersion = latestProp.GetString();
            }

            // Parse the full settings section if present
            HeartbeatSettingsPayload settingsPayload = null;
            // settings sits at the response root beside heartbeat, not inside it. A JSON null is
            // treated the same as an absent section.
            if (root.TryGetProperty("settings", out var settingsElement) && settingsElement.ValueKind != JsonValueKind.Null)
            {
                settingsPayload = ParseHeartbeatSettings(settingsElement);
            }

            int? spVersion = null;
            if (heartbeat.TryGetProperty("sponsored_holes_version", out var spVersionProp) &&
                spVersionProp.ValueKind == JsonValueKind.Number)
            {
                spVersion = spVersionProp.GetInt32();
            }

            int? hcpVersion = null;
            if (heartbeat.TryGetProperty("handicap_strokes_version", out var hcpVersionProp) &&
                hcpVersionProp.ValueKind == JsonValueKind.Number)
            {
                hcpVersion = hcpVersionProp.GetInt32();
            }

            // bookings_version is a counter that can outgrow int32.
            long? bookingsVersion = null;
            if (heartbeat.TryGetProperty("bookings_version", out var bkVersionProp) &&
                bkVersionProp.ValueKind == JsonValueKind.Number)
            {
                bookingsVersion = bkVersionProp.GetInt64();
            }

            BookingInfo currentBooking = null;
            if (heartbeat.TryGetProperty("current_booking", out var cbProp) &&
                cbProp.ValueKind == JsonValueKind.Object)
            {
                currentBooking = ParseBooking(cbProp);
            }

            // Stays null when upcoming_bookings is absent and becomes an empty list when it is
            // sent empty. Each entry goes through ParseBookingSummary, which requires a numeric
            // id.
            IReadOnlyList<BookingSummary> upcoming = null;
            if (heartbeat.TryGetProperty("upcoming_bookings", out var upProp) &&
                upProp.ValueKind == JsonValueKind.Array)
            {
                var list = new List<BookingSummary>();
                foreach (var el in upProp.EnumerateArray())
                    list.Add(ParseBookingSummary(el));
                upcoming = list;
            }

            string planStatus = null;
            DateTime? planExpiresAt = null;
            if (heartbeat.TryGetProperty("plan", out var planProp) && planProp.ValueKind == JsonValueKind.Object)
            {
                if (planProp.TryGetProperty("status", out var pStatus) && pStatus.ValueKind == JsonValueKind.String)
                    planStatus = pStatus.GetString();
                // A date string without an offset is read as UTC, and any offset is normalized;
                // for example, 14:00+02:00 becomes 12:00 UTC. An unparseable value leaves
                // planExpiresAt null instead of failing.
                if (planProp.TryGetProperty("expires_at", out var pExp) && pExp.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(pExp.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal, out var pExpDto))
                    planExpiresAt = pExpDto.UtcDateTime;
            }

            string pendingCaptureId = null;
            string pendingCaptureNote = null;
            // The note alone is not enough. PendingSupportCapture is built further down only when
            // request_id is a non-empty string.
            if (heartbeat.TryGetProperty("pending_support_capture", out var scProp) &&
                scProp.ValueKind == JsonValueKind.Object)
            {
                if (scProp.TryGetProperty("request_id", out var srProp) && srProp.ValueKind == JsonValueKind.String)
                    pendingCaptureId = srProp.GetString();
                if (scProp.TryGetProperty("note", out var snProp) && snProp.ValueKind == JsonValueKind.String)
                    pendingCaptureNote = snProp.GetString();
            }

            // Remote verbose logging — null when absent.
            IReadOnlyList<string> verboseCategories = null;
            DateTime? verboseExpiresAt = null;
            if (heartbeat.TryGetProperty("verbose_logging", out var vlProp) &&
                vlProp.ValueKind == JsonValueKind.Object)
            {
                // Non-string and null category entries are skipped. The section becomes a
                // RemoteVerboseLogging further down only when both the category array and a
                // parseable expires_at are present.
                if (vlProp.TryGetProperty("categories", out var vcProp) &&
                    vcProp.ValueKind == JsonValueKind.Array)
                {
                    var cats = new List<string>();
                    foreach (var c in vcProp.EnumerateArray())
                        if (c.ValueKind == JsonValueKind.String && c.GetString() != null)
                            cats.Add(c.GetString());
                    verboseCategories = cats;
                }
                if (vlProp.TryGetProperty("expires_at", out var vxProp) && vxProp.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(vxProp.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal, out var vxDto))
                    verboseExpiresAt = vxDto.UtcDateTime;
            }

            // Staff/admin PINs and regenerated-PIN deliveries.
            var managedPinStaff = ParseManagedPin("staff_pin");
            // ParseManagedPin and ParseDeliveries are local functions that read the captured
            // heartbeat element, so they must run after heartbeat has been assigned above.
            var managedPinAdmin = ParseManagedPin("admin_pin");
            var managedPinDelivery = ParseDeliveries();

            string pendingPcRequestId = null;
            string pendingPcTarget = null;
            string pendingPcAction = null;
            string pendingPcNote = null;
            // The singular command needs request_id, target and action all non-empty; note is
            // optional. It is returned alongside the plural list below, which is parsed
            // independently of it.
            if (heartbeat.TryGetProperty("pending_process_command", out var pcProp) &&
                pcProp.ValueKind == JsonValueKind.Object)
            {
                if (pcProp.TryGetProperty("request_id", out var pr) && pr.ValueKind == JsonValueKind.String)
                    pendingPcRequestId = pr.GetString();
                if (pcProp.TryGetProperty("target", out var pt) && pt.ValueKind == JsonValueKind.String)
                    pendingPcTarget = pt.GetString();
                if (pcProp.TryGetProperty("action", out var pa) && pa.ValueKind == JsonValueKind.String)
                    pendingPcAction = pa.GetString();
                if (pcProp.TryGetProperty("note", out var pn) && pn.ValueKind == JsonValueKind.String)
                    pendingPcNote = pn.GetString();
            }

            var bookings = new HeartbeatBookings(bookingsVersion, currentBooking, upcoming);
            var plan = new HeartbeatPlan(planStatus, planExpiresAt);
            // A missing or empty request id means there is no capture request this time.
            var supportCapture = string.IsNullOrEmpty(pendingCaptureId)
                ? null
                : new PendingSupportCapture(pendingCaptureId, pendingCaptureNote);
            // Both parts are needed. Categories without a parseable expiry, or an expiry without
            // categories, drop the whole section.
            var verboseLogging = verboseCategories != null && verboseExpiresAt is { } verboseUntil
                ? new RemoteVerboseLogging(verboseCategories, verboseUntil)
                : null;
            var pendingProcessCommand = string.IsNullOrEmpty(pendingPcRequestId) || string.IsNullOrEmpty(pendingPcTarget) ||
                                        string.IsNullOrEmpty(pendingPcAction)
                ? null
                : new PendingProcessCommand(pendingPcRequestId, pendingPcTarget, pendingPcAction, pendingPcNote);

            // Plural array: every open command this device has not acknowledged, bounded.
            List<PendingProcessCommand> pendingPcCommands = null;
            if (heartbeat.TryGetProperty("pending_process_commands", out var pcsProp) &&
                pcsProp.ValueKind == JsonValueKind.Array)
            {
                pendingPcCommands = new List<PendingProcessCommand>();
                foreach (var item in pcsProp.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    // The cap check runs before each object entry is parsed. Once 16 valid
                    // commands are held, the next object entry logs the notice and stops the loop,
                    // even if it would itself have been invalid.
                    if (pendingPcCommands.Count >= 16)
                    {
                        App.Log("Heartbeat", "pending_process_commands: more than 16 open commands; the rest wait for the next heartbeat");
                        break;
                    }
                    // An entry missing request_id, target or action is skipped silently and does
                    // not count toward the cap of 16.
                    var rid = item.TryGetProperty("request_id", out var rp) && rp.ValueKind == JsonValueKind.String ? rp.GetString() : null;
                    var tgt = item.TryGetProperty("target", out var tp) && tp.ValueKind == JsonValueKind.String ? tp.GetString() : null;
                    var act = item.TryGetProperty("action", out var ap) && ap.ValueKind == JsonValueKind.String ? ap.GetString() : null;
                    var note = item.TryGetProperty("note", out var np) && np.ValueKind == JsonValueKind.String ? np.GetString() : null;
                    if (!string.IsNullOrEmpty(rid) && !string.IsNullOrEmpty(tgt) && !string.IsNullOrEmpty(act))
                        pendingPcCommands.Add(new PendingProcessCommand(rid, tgt, act, note));
                }
            }

            string pendingEncoderBenchRequestId = null;
            // Only a non-empty request_id is needed; no other member of the benchmark object is
            // read.
            if (heartbeat.TryGetProperty("pending_encoder_benchmark", out var beProp) &&
                beProp.ValueKind == JsonValueKind.Object &&
                beProp.TryGetProperty("request_id", out var brp) && brp.ValueKind == JsonValueKind.String)
                pendingEncoderBenchRequestId = brp.GetString();
            var pendingEncoderBenchmark = string.IsNullOrEmpty(pendingEncoderBenchRequestId)
                ? null
                : new PendingEncoderBenchmark(pendingEncoderBenchRequestId);

            // Network diagnostics: one scan request, carrying the kinds to run.
            PendingNetworkScan pendingNetworkScan = null;
            if (heartbeat.TryGetProperty("pending_network_scan", out var nsProp) &&
                nsProp.ValueKind == JsonValueKind.Object &&
                nsProp.TryGetProperty("request_id", out var nsRid) && nsRid.ValueKind == JsonValueKind.String)
            {
                var requestId = nsRid.GetString();
                // An empty request id drops the scan request, even when kinds or probe paths were
                // sent.
                if (!string.IsNullOrEmpty(requestId))
                {
                    var kinds = new List<string>();
                    // Only non-empty string kinds are kept. An absent or malformed kinds array
                    // yields an empty list, not null.
                    if (nsProp.TryGetProperty("kinds", out var nsKinds) && nsKinds.ValueKind == JsonValueKind.Array)
                        foreach (var k in nsKinds.EnumerateArray())
                            if (k.ValueKind == JsonValueKind.String && k.GetString() is { Length: > 0 } name)
                                kinds.Add(name);
                    // Extra RTSP paths to probe: absolute paths only, capped.
                    var probePaths = new List<string>();
                    // "/" alone fails the length check and "stream1" fails the leading-slash
                    // check. Valid paths beyond the sixteenth are ignored while the loop keeps
                    // running.
                    if (nsProp.TryGetProperty("rtsp_probe_paths", out var nsProbe) && nsProbe.ValueKind == JsonValueKind.Array)
                        foreach (var p in nsProbe.EnumerateArray())
                            if (p.ValueKind == JsonValueKind.String && p.GetString() is { Length: > 1 } path
                                && path.StartsWith('/') && probePaths.Count < 16)
                                probePaths.Add(path);
                    pendingNetworkScan = new PendingNetworkScan(requestId, kinds, probePaths);
                }
            }

            PendingStreamProbe pendingStreamProbe = null;
            // Assigns the outer spProp, which ReadStringField and ReadRawField read. Those local
            // functions are only called inside this branch, where spProp holds the envelope
            // object.
            if (heartbeat.TryGetProperty("pending_stream_probe", out spProp) &&
                spProp.ValueKind == JsonValueKind.Object &&
                spProp.TryGetProperty("request_id", out var spRid) && spRid.ValueKind == JsonValueKind.String &&
                spRid.GetString() is { Length: > 0 } spRequestId)
            {
                // A port that is not a number fitting int32 becomes null instead of throwing.
                int? spPort = spProp.TryGetProperty("port", out var spPortProp) && spPortProp.ValueKind == JsonValueKind.Number &&
                              spPortProp.TryGetInt32(out var spPortValue)
                    ? spPortValue
                    : null;
                // snapshot defaults to true when absent; only an explicit false opts out.
                var spSnapshot = !spProp.TryGetProperty("snapshot", out var spSnapProp) || spSnapProp.ValueKind != JsonValueKind.False;
                // mode, username and password default to empty strings, while url, host and vendor
                // stay null. read, reader_profile and apply are passed through as raw JSON text of
                // whatever kind was sent.
                pendingStreamProbe = new PendingStreamProbe(spRequestId,
                    ReadStringField("mode") ?? "", ReadStringField("url"), ReadStringField("host"), spPort,
                    ReadStringField("username") ?? "", ReadStringField("password") ?? "", spSnapshot,
                    ReadStringField("vendor"), ReadRawField("read"), ReadRawField("reader_profile"), ReadRawField("apply"));
            }

            PendingProjectorLocalConfig pendingProjectorLocalConfig = null;
            if (heartbeat.TryGetProperty("pending_projector_local_config", out var plcProp) &&
                plcProp.ValueKind == JsonValueKind.Object &&
                plcProp.TryGetProperty("request_id", out var plcRid) && plcRid.ValueKind == JsonValueKind.String &&
                plcRid.GetString() is { Length: > 0 } plcRequestId)
            {
                // action defaults to an empty string. config is kept as raw JSON text only when it
                // is an object, and is null otherwise.
                var plcAction = plcProp.TryGetProperty("action", out var plcActProp) && plcActProp.ValueKind == JsonValueKind.String
                    ? plcActProp.GetString() ?? "" : "";
                var plcConfig = plcProp.TryGetProperty("config", out var plcConfigProp) && plcConfigProp.ValueKind == JsonValueKind.Object
                    ? plcConfigProp.GetRawText() : null;
                pendingProjectorLocalConfig = new PendingProjectorLocalConfig(plcRequestId, plcAction, plcConfig);
            }

            PendingDiskCleanup pendingDiskCleanup = null;
            // An empty action defaults to "" but still produces a request, as long as request_id
            // is non-empty.
            if (heartbeat.TryGetProperty("pending_disk_cleanup", out var dcProp) &&
                dcProp.ValueKind == JsonValueKind.Object &&
                dcProp.TryGetProperty("request_id", out var dcRid) && dcRid.ValueKind == JsonValueKind.String &&
                dcRid.GetString() is { Length: > 0 } dcRequestId)
            {
                var dcAction = dcProp.TryGetProperty("action", out var dcActProp) && dcActProp.ValueKind == JsonValueKind.String
                    ? dcActProp.GetString() ?? "" : "";
                var dcTargets = new List<DiskCleanupTargetRequest>();
                // Take(8) bounds the array entries examined, not the valid ones. An invalid entry
                // among the first eight is dropped, and valid entries after the eighth are never
                // read.
                if (dcProp.TryGetProperty("targets", out var dcTargetsProp) && dcTargetsProp.ValueKind == JsonValueKind.Array)
                    foreach (var t in dcTargetsProp.EnumerateArray().Take(8))
                        if (t.ValueKind == JsonValueKind.Object &&
                            t.TryGetProperty("key", out var tKey) && tKey.ValueKind == JsonValueKind.String &&
                            tKey.GetString() is { Length: > 0 } targetKey &&
                            t.TryGetProperty("retain_days", out var tDays) && tDays.ValueKind == JsonValueKind.Number &&
                            tDays.TryGetInt32(out var retainDays))
                            dcTargets.Add(new DiskCleanupTargetRequest(targetKey, retainDays));
                pendingDiskCleanup = new PendingDiskCleanup(dcRequestId, dcAction, dcTargets);
            }

            PendingGsproLicense pendingGsproLicense = null;
            // The request survives with an empty action or a null key; only a non-empty request_id
            // is required.
            if (heartbeat.TryGetProperty("pending_gspro_license", out var glProp) &&
                glProp.ValueKind == JsonValueKind.Object &&
                glProp.TryGetProperty("request_id", out var glRid) && glRid.ValueKind == JsonValueKind.String &&
                glRid.GetString() is { Length: > 0 } glRequestId)
            {
                var glAction = glProp.TryGetProperty("action", out var glActProp) && glActProp.ValueKind == JsonValueKind.String
                    ? glActProp.GetString() ?? "" : "";
                var glKey = glProp.TryGetProperty("key", out var glKeyProp) && glKeyProp.ValueKind == JsonValueKind.String
                    ? glKeyProp.GetString() : null;
                pendingGsproLicense = new PendingGsproLicense(glRequestId, glAction, glKey);
            }

            // Booking sync: server-armed relays, advertisements.
            PendingBookingSyncRelay pendingBookingRelay = null;
            // The relay needs a non-empty request_id. account_id defaults to 0 when absent or not
            // a number, and stop_on_error is true only for a literal true.
            if (heartbeat.TryGetProperty("pending_booking_sync_relay", out var bsrProp) &&
                bsrProp.ValueKind == JsonValueKind.Object &&
                bsrProp.TryGetProperty("request_id", out var bsrRidProp) &&
                bsrRidProp.ValueKind == JsonValueKind.String &&
                !string.IsNullOrEmpty(bsrRidProp.GetString()))
            {
                var bsrRequestId = bsrRidProp.GetString();
                var bsrAccountId = bsrProp.TryGetProperty("account_id", out var bsrAidProp) &&
                                   bsrAidProp.ValueKind == JsonValueKind.Number
                    ? bsrAidProp.GetInt32() : 0;
                string bsrTeamId = null;
                if (bsrProp.TryGetProperty("team_id", out var bsrTidProp) && bsrTidProp.ValueKind == JsonValueKind.String)
                    bsrTeamId = bsrTidProp.GetString();
                var bsrKind = bsrProp.TryGetProperty("kind", out var bsrKindProp) && bsrKindProp.ValueKind == JsonValueKind.String
                    ? bsrKindProp.GetString() ?? "" : "";
                var bsrStopOnError = bsrProp.TryGetProperty("stop_on_error", out var bsrStopProp) &&
                                     bsrStopProp.ValueKind == JsonValueKind.True;
                var bsrCalls = new List<BookingSyncRelayCall>();
                // Each call needs a non-empty key and method. A body that is not an object is
                // replaced by "{}", so every kept call carries JSON object text.
                if (bsrProp.TryGetProperty("calls", out var bsrCallsProp) && bsrCallsProp.ValueKind == JsonValueKind.Array)
                    foreach (var c in bsrCallsProp.EnumerateArray())
                    {
                        if (c.ValueKind != JsonValueKind.Object) continue;
                        var key = c.TryGetProperty("key", out var ck) && ck.ValueKind == JsonValueKind.String ? ck.GetString() : null;
                        var method = c.TryGetProperty("method", out var cm) && cm.ValueKind == JsonValueKind.String ? cm.GetString() : null;
                        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(method)) continue;
                        var callBody = c.TryGetProperty("body", out var cb) && cb.ValueKind == JsonValueKind.Object ? cb.GetRawText() : "{}";
                        bsrCalls.Add(new BookingSyncRelayCall(key, method, callBody));
                    }
                pendingBookingRelay = new PendingBookingSyncRelay(
                    bsrRequestId, bsrAccountId, bsrTeamId, bsrKind, bsrStopOnError, bsrCalls);
            }

            BuildWorkerAdvertisement buildWorker = null;
            // Enabled only for a literal true. tasks_available counts only as a number above zero:
            // 0 gives false and 3 gives true.
            if (heartbeat.TryGetProperty("build_worker", out var bwProp) && bwProp.ValueKind == JsonValueKind.Object)
            {
                var enabled = bwProp.TryGetProperty("enabled", out var bwEl) && bwEl.ValueKind == JsonValueKind.True;
                var available = bwProp.TryGetProperty("tasks_available", out var bwAv) &&
                                bwAv.ValueKind == JsonValueKind.Number && bwAv.GetInt32() > 0;
                buildWorker = new BuildWorkerAdvertisement(enabled, available);
            }

            BookingSyncAdvertisement bookingSync = null;
            if (heartbeat.TryGetProperty("booking_sync", out var bsProp) && bsProp.ValueKind == JsonValueKind.Object)
            {
                var enabled = bsProp.TryGetProperty("enabled", out var bsEl) && bsEl.ValueKind == JsonValueKind.True;
                var work = bsProp.TryGetProperty("work_available", out var bsWork) && bsWork.ValueKind == JsonValueKind.True;
                // poll_interval_seconds defaults to 90 and is raised to at least 30, so 10 becomes
                // 30 while 120 stays 120. ClaimBookingSyncAsync applies the same rule.
                var interval = bsProp.TryGetProperty("poll_interval_seconds", out var bsSec) &&
                               bsSec.ValueKind == JsonValueKind.Number ? bsSec.GetInt32() : 90;
                if (interval < 30) interval = 30;
                List<int> schedule = null;
                // schedule stays null when schedule_minutes is absent and becomes an empty list
                // when it is sent empty; non-number entries are skipped.
                if (bsProp.TryGetProperty("schedule_minutes", out var bsMin) && bsMin.ValueKind == JsonValueKind.Array)
                {
                    schedule = new List<int>();
                    foreach (var m in bsMin.EnumerateArray())
                        if (m.ValueKind == JsonValueKind.Number)
                            schedule.Add(m.GetInt32());
                }
                var pollNow = bsProp.TryGetProperty("poll_now", out var bsPn) && bsPn.ValueKind == JsonValueKind.True;
                // fetching is three-state: true, false, or null when the member is absent or not a
                // boolean.
                var fetching = bsProp.TryGetProperty("fetching", out var bsFt) &&
                               bsFt.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? bsFt.ValueKind == JsonValueKind.True
                    : (bool?)null;
                bookingSync = new BookingSyncAdvertisement(enabled, work, interval, schedule, pollNow, fetching);
            }

            BayEventsAdvertisement bayEvents = null;
            if (heartbeat.TryGetProperty("bay_events", out var beProp2) && beProp2.ValueKind == JsonValueKind.Object)
            {
                // Bay events stay enabled unless enabled is an explicit false; an absent member or
                // any other value counts as enabled.
                bayEvents = new BayEventsAdvertisement(
                    !beProp2.TryGetProperty("enabled", out var beEn) || beEn.ValueKind != JsonValueKind.False);
            }

            PendingLockCommand pendingLockCommand = null;
            if (heartbeat.TryGetProperty("pending_lock_command", out var lmcProp) &&
                lmcProp.ValueKind == JsonValueKind.Object)
            {
                // Actions and purpose are parsed before the required-field checks, so they are
                // read even when the command is dropped below for a missing request_id or action.
                var lockActions = HeartbeatBlockRules.ParseLockActions(lmcProp);
                var lockPurpose = HeartbeatBlockRules.ParsePurpose(lmcProp);
                string lockRequestId = null, lockAction = null, lockMessage = null;
                if (lmcProp.TryGetProperty("request_id", out var lmrProp) && lmrProp.ValueKind == JsonValueKind.String)
                    lockRequestId = lmrProp.GetString();
                if (lmcProp.TryGetProperty("action", out var lmaProp) && lmaProp.ValueKind == JsonValueKind.String)
                    lockAction = lmaProp.GetString();
                if (lmcProp.TryGetProperty("message", out var lmmProp) && lmmProp.ValueKind == JsonValueKind.String)
                    lockMessage = lmmProp.GetString();
                if (!string.IsNullOrEmpty(lockRequestId) && !string.IsNullOrEmpty(lockAction))
                    pendingLockCommand = new PendingLockCommand(lockRequestId, lockAction, lockMessage, lockActions, lockPurpose);
            }

            // Remote staff unlock — server holds this device unlocked until expiresAt.
            RemoteUnlockInfo remoteUnlock = null;
            // The whole remote unlock hinges on a parseable expires_at string. Without one, none
            // of its other members are read.
            if (heartbeat.TryGetProperty("remote_unlock", out var ruProp) &&
                ruProp.ValueKind == JsonValueKind.Object &&
                ruProp.TryGetProperty("expires_at", out var ruExpiryProp) &&
                ruExpiryProp.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(ruExpiryProp.GetString(), null,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var ruExpiryDto))
            {
                var until = ruProp.TryGetProperty("until_booking", out var uaProp)
                            && uaProp.ValueKind == JsonValueKind.True;
                DateTime? updatedAt = null;
                if (ruProp.TryGetProperty("updated_at", out var ruRevProp)
                    && ruRevProp.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(ruRevProp.GetString(), null,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var ruRevDto))
                    updatedAt = ruRevDto.UtcDateTime;
                RemoteUnlockActions au = null;
                if (ruProp.TryGetProperty("actions", out var rauProp)
                    && rauProp.ValueKind == JsonValueKind.Object)
                {
                    // The actions object is kept only when at least one of projector, simulator or
                    // launch_monitor is an explicit boolean. An object holding only other members
                    // leaves au null.
                    var parsed = new RemoteUnlockActions(
                        ReadActionBool(rauProp, "projector"),
                        ReadActionBool(rauProp, "simulator"),
                        ReadActionBool(rauProp, "launch_monitor"));
                    if (parsed.Projector != null || parsed.Simulator != null || parsed.LaunchMonitor != null)
                        au = parsed;
                }
                string purpose = null;
                if (ruProp.TryGetProperty("purpose", out var ruPurposeProp)
                    && ruPurposeProp.ValueKind == JsonValueKind.String)
                    purpose = ruPurposeProp.GetString();
                var throughBooking = ruProp.TryGetProperty("through_booking", out var tbProp)
                                     && tbProp.ValueKind == JsonValueKind.True;
                int? forBookingId = null;
                if (ruProp.TryGetProperty("for_booking_id", out var fbiProp)
                    && fbiProp.ValueKind == JsonValueKind.Number
                    && fbiProp.TryGetInt32(out var fbiVal))
                    forBookingId = fbiVal;
                var ruMode = HeartbeatBlockRules.ParseMode(ruProp);
                var ruYields = HeartbeatBlockRules.ParseYieldsToBooking(ruProp);
                var ruIfBooking = WindowModelRules.ParseIfBooking(ruProp);
                // A present if_booking value overrides the legacy flags. For example,
                // "takes_bay_let_in" with mode "set_time" gives until true, throughBooking true
                // and yields true. "keep_going" gives until false and throughBooking false. Any
                // mode other than set_time makes yields null.
                if (ruIfBooking != null)
                {
                    until = ruIfBooking != "keep_going";
                    throughBooking = ruIfBooking == "takes_bay_let_in";
                    ruYields = ruMode == "set_time" ? until : null;
                }
                remoteUnlock = new RemoteUnlockInfo(ruExpiryDto.UtcDateTime, until, updatedAt, au, purpose,
                    throughBooking, forBookingId,
                    HeartbeatBlockRules.ParseId(ruProp), ruMode, ruYields, ruIfBooking,
                    WindowModelRules.ParseState(ruProp));
            }

            RemoteLockInfo remoteLock = null;
            // Like remote_unlock, this section requires a parseable expires_at. A whitespace-only
            // message is dropped and any other message is trimmed, so "  Closed " becomes
            // "Closed".
            if (heartbeat.TryGetProperty("remote_lock", out var rlProp) &&
                rlProp.ValueKind == JsonValueKind.Object &&
                rlProp.TryGetProperty("expires_at", out var rlExpiryProp) &&
                rlExpiryProp.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(rlExpiryProp.GetString(), null,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var rlExpiryDto))
            {
                string rlMessage = null;
                if (rlProp.TryGetProperty("message", out var rlMsgProp)
                    && rlMsgProp.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(rlMsgProp.GetString()))
                    rlMessage = rlMsgProp.GetString().Trim();
                DateTime? updatedAt = null;
                if (rlProp.TryGetProperty("updated_at", out var rlRevProp)
                    && rlRevProp.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(rlRevProp.GetString(), null,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var rlRevDto))
                    updatedAt = rlRevDto.UtcDateTime;
                remoteLock = new RemoteLockInfo(rlExpiryDto.UtcDateTime, rlMessage, updatedAt,
                    HeartbeatBlockRules.ParseLockActions(rlProp),
                    HeartbeatBlockRules.ParsePurpose(rlProp),
                    HeartbeatBlockRules.ParseId(rlProp),
                    HeartbeatBlockRules.ParseMode(rlProp),
                    WindowModelRules.ParseState(rlProp));
            }

            // Operator projector toggle.
            ProjectorOverrideInfo projectorOverride = null;
            if (heartbeat.TryGetProperty("projector_override", out var poProp) &&
                poProp.ValueKind == JsonValueKind.Object &&
                poProp.TryGetProperty("expires_at", out var poExpiryProp) &&
                poExpiryProp.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(poExpiryProp.GetString(), null,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var poExpiryDto))
            {
                // until_booking counts only as a literal true. The override itself exists only
                // when expires_at parsed.
                var until = poProp.TryGetProperty("until_booking", out var upProp3)
                            && upProp3.ValueKind == JsonValueKind.True;
                DateTime? updatedAt = null;
                if (poProp.TryGetProperty("updated_at", out var poRevProp)
                    && poRevProp.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(poRevProp.GetString(), null,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var poRevDto))
                    updatedAt = poRevDto.UtcDateTime;
                projectorOverride = new ProjectorOverrideInfo(poExpiryDto.UtcDateTime, until, updatedAt,
                    HeartbeatBlockRules.ParseMode(poProp));
            }

            ManualPinBlock manualPinBlock = null;
            if (heartbeat.TryGetProperty("manual_pin", out var mcProp) &&
                mcProp.ValueKind == JsonValueKind.Object &&
                mcProp.TryGetProperty("pin", out var mcPinProp) &&
                mcPinProp.ValueKind == JsonValueKind.String)
            {
                var pin = mcPinProp.GetString();
                // An empty pin or a missing or unparseable expiry drops the manual PIN block
                // completely.
                if (!string.IsNullOrEmpty(pin) &&
                    mcProp.TryGetProperty("expires_at", out var mcExpiryProp) &&
                    mcExpiryProp.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(mcExpiryProp.GetString(), null,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var mcExpiryDto))
                {
                    var until = mcProp.TryGetProperty("until_booking", out var mcUntilProp)
                                && mcUntilProp.ValueKind == JsonValueKind.True;
                    // booking_pin_allowed defaults to true. Only an explicit false turns it off.
                    var bpAllowed = !mcProp.TryGetProperty("booking_pin_allowed", out var mcBpProp)
                                    || mcBpProp.ValueKind != JsonValueKind.False;
                    manualPinBlock = new ManualPinBlock(pin, mcExpiryDto.UtcDateTime, until, bpAllowed,
                        HeartbeatBlockRules.ParseId(mcProp), HeartbeatBlockRules.ParseMode(mcProp));
                }
            }

            PendingUpdateCommand pendingUpdateCommand = null;
            // The nested checks require request_id, action and target_version all to be non-empty
            // strings. deadline_at and note are optional and read only once those three have
            // passed.
            if (heartbeat.TryGetProperty("pending_update_command", out var ucProp) &&
                ucProp.ValueKind == JsonValueKind.Object &&
                ucProp.TryGetProperty("request_id", out var ucRidProp) && ucRidProp.ValueKind == JsonValueKind.String)
            {
                var ucReqId = ucRidProp.GetString();
                if (!string.IsNullOrEmpty(ucReqId) &&
                    ucProp.TryGetProperty("action", out var ucActProp) && ucActProp.ValueKind == JsonValueKind.String)
                {
                    var ucAct = ucActProp.GetString();
                    if (!string.IsNullOrEmpty(ucAct) &&
                        ucProp.TryGetProperty("target_version", out var ucTvProp) &&
                        ucTvProp.ValueKind == JsonValueKind.String)
                    {
                        var ucTv = ucTvProp.GetString();
                        if (!string.IsNullOrEmpty(ucTv))
                        {
                            DateTime? ucDeadline = null;
                            if (ucProp.TryGetProperty("deadline_at", out var ucDlProp) &&
                                ucDlProp.ValueKind == JsonValueKind.String &&
                                DateTimeOffset.TryParse(ucDlProp.GetString(), null,
                                    System.Globalization.DateTimeStyles.AssumeUniversal, out var ucDlDto))
                                ucDeadline = ucDlDto.UtcDateTime;
                            string ucNote = null;
                            if (ucProp.TryGetProperty("note", out var ucNoteProp) && ucNoteProp.ValueKind == JsonValueKind.String)
                                ucNote = ucNoteProp.GetString();
                            pendingUpdateCommand = new PendingUpdateCommand(ucReqId, ucAct, ucTv, ucDeadline, ucNote);
                        }
                    }
                }
            }

            // The operator's auto-update schedule.
            AutoUpdatePolicy autoUpdatePolicy = null;
            if (heartbeat.TryGetProperty("auto_update", out var auProp) &&
                auProp.ValueKind == JsonValueKind.Object)
            {
                // A present auto_update object always yields a policy, even with enabled false.
                // target_version, deadline_at and deadline_days are each optional.
                var auEnabled = auProp.TryGetProperty("enabled", out var auEnProp) &&
                                auEnProp.ValueKind == JsonValueKind.True;
                string auTargetVersion = null;
                if (auProp.TryGetProperty("target_version", out var auTvProp) &&
                    auTvProp.ValueKind == JsonValueKind.String)
                    auTargetVersion = auTvProp.GetString();
                DateTime? auDeadline = null;
                if (auProp.TryGetProperty("deadline_at", out var auDlProp) &&
                    auDlProp.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(auDlProp.GetString(), null,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var auDlDto))
                    auDeadline = auDlDto.UtcDateTime;
                int? auDeadlineDays = null;
                if (auProp.TryGetProperty("deadline_days", out var auDdProp) && auDdProp.ValueKind == JsonValueKind.Number)
                    auDeadlineDays = auDdProp.GetInt32();
                autoUpdatePolicy = new AutoUpdatePolicy(auEnabled, auTargetVersion, auDeadline, auDeadlineDays);
            }

            PendingVendorUpdate pendingVendorUpdate = null;
            // Needs a non-empty request_id, product and action, checked in that order. deadline_at
            // and note are optional.
            if (heartbeat.TryGetProperty("pending_vendor_update", out var vuProp) &&
                vuProp.ValueKind == JsonValueKind.Object &&
                vuProp.TryGetProperty("request_id", out var vuRidProp) && vuRidProp.ValueKind == JsonValueKind.String)
            {
                var vuReqId = vuRidProp.GetString();
                if (!string.IsNullOrEmpty(vuReqId) &&
                    vuProp.TryGetProperty("product", out var vuPrdProp) && vuPrdProp.ValueKind == JsonValueKind.String)
                {
                    var vuPrd = vuPrdProp.GetString();
                    if (!string.IsNullOrEmpty(vuPrd) &&
                        vuProp.TryGetProperty("action", out var vuActProp) && vuActProp.ValueKind == JsonValueKind.String)
                    {
                        var vuAct = vuActProp.GetString();
                        if (!string.IsNullOrEmpty(vuAct))
                        {
                            DateTime? deadlineAt = null;
                            if (vuProp.TryGetProperty("deadline_at", out var vuDlProp) &&
                                vuDlProp.ValueKind == JsonValueKind.String &&
                                DateTimeOffset.TryParse(vuDlProp.GetString(), null,
                                    System.Globalization.DateTimeStyles.AssumeUniversal, out var vuDlDto))
                                deadlineAt = vuDlDto.UtcDateTime;
                            string vuNote = null;
                            if (vuProp.TryGetProperty("note", out var vuNoteProp) && vuNoteProp.ValueKind == JsonValueKind.String)
                                vuNote = vuNoteProp.GetString();
                            pendingVendorUpdate = new PendingVendorUpdate(vuReqId, vuPrd, vuAct, deadlineAt, vuNote);
                        }
                    }
                }
            }

            VendorAutoUpdatePolicy pendingVendorAutoUpdate = null;
            if (heartbeat.TryGetProperty("vendor_auto_update", out var vaProp) &&
                vaProp.ValueKind == JsonValueKind.Object)
            {
                var vaEnabled = vaProp.TryGetProperty("enabled", out var vaEnProp) &&
                                vaEnProp.ValueKind == JsonValueKind.True;
                int? vaDeadlineDays = null;
                if (vaProp.TryGetProperty("deadline_days", out var vaDdProp) && vaDdProp.ValueKind == JsonValueKind.Number)
                    vaDeadlineDays = vaDdProp.GetInt32();
                List<string> vaProducts = null;
                // products stays null when absent and holds only non-empty strings otherwise. An
                // array of empty strings therefore yields an empty list.
                if (vaProp.TryGetProperty("products", out var vaPrProp) && vaPrProp.ValueKind == JsonValueKind.Array)
                {
                    vaProducts = new List<string>();
                    foreach (var p in vaPrProp.EnumerateArray())
                        if (p.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(p.GetString()))
                            vaProducts.Add(p.GetString());
                }

                pendingVendorAutoUpdate = new VendorAutoUpdatePolicy(vaEnabled, vaDeadlineDays, vaProducts);
            }

            // Reached only when the response has parsed this far. A failed status or an earlier
            // exception returns before this point, so blocks offered in this attempt are not
            // marked delivered. The parsing below this line runs after the marking.
            foreach (var block in Blocks) block.Delivered();

            // These sections are passed through as raw JSON text for other code to interpret. Each
            // is kept only when it is an object.
            var projectorDesired = heartbeat.TryGetProperty("projector_desired", out var pdProp)
                                   && pdProp.ValueKind == JsonValueKind.Object
                ? pdProp.GetRawText() : null;
            var appDesired = heartbeat.TryGetProperty("app_desired", out var adProp)
                             && adProp.ValueKind == JsonValueKind.Object
                ? adProp.GetRawText() : null;
            // Unlike its neighbours, desktop_window keeps any JSON kind except null, for example a
            // string or an array as well as an object.
            var desktopWindow = heartbeat.TryGetProperty("desktop_window", out var dwProp)
                                && dwProp.ValueKind != JsonValueKind.Null
                ? dwProp.GetRawText() : null;
            var appMode = heartbeat.TryGetProperty("app_mode", out var amProp) && amProp.ValueKind == JsonValueKind.Object
                ? amProp.GetRawText() : null;

            // HeartbeatResult takes these values by position, so a new section has to be inserted
            // at the matching parameter position.
            return new HeartbeatResult(true, licensed, null, settingsHash, settingsPayload, requiresUpdate, latestVersion,
                spVersion, bookings, plan, supportCapture, verboseLogging,
                managedPinStaff, managedPinAdmin, managedPinDelivery, pendingProcessCommand,
                pendingEncoderBenchmark, pendingNetworkScan,
                pendingStreamProbe, buildWorker, bookingSync, bayEvents,
                pendingLockCommand, remoteUnlock, manualPinBlock, pendingUpdateCommand, autoUpdatePolicy,
                hcpVersion, projectorOverride, pendingProjectorLocalConfig, pendingDiskCleanup,
                remoteLock, pendingGsproLicense,
                pendingBookingRelay, pendingVendorUpdate, pendingVendorAutoUpdate,
                pendingPcCommands,
                StandDownService.ParseBlock(heartbeat), bayName,
                projectorDesired, appDesired,
                WindowModelRules.ParseWindowModel(heartbeat),
                WindowModelRules.ParseLetIn(heartbeat),
                EndedBookingRules.Parse(heartbeat),
                ParseHeldBooking(heartbeat),
                desktopWindow,
                WindowModelRules.ParseWithdrawnLetIns(heartbeat),
                ParseAheadBooking(heartbeat),
                appMode);
        }
        catch (Exception ex)
        {
            // Network errors, timeouts, malformed JSON and missing required members all end here,
            // with licensed reported as false.
            return new HeartbeatResult(false, false, $"Connection error: {ex.Message}");
        }

        // Reads a heartbeat section's "pin" string ("staff_pin" / "admin_pin") — null when absent,
        // malformed, or the empty string.
        ManagedPinInfo ParseManagedPin(string field)
        {
            // updated_at is required too. A PIN without a parseable updated_at returns null just
            // like an absent section.
            if (heartbeat.TryGetProperty(field, out var sectionEl) &&
                sectionEl.ValueKind == JsonValueKind.Object &&
                sectionEl.TryGetProperty("pin", out var pinEl) &&
                pinEl.ValueKind == JsonValueKind.String &&
                sectionEl.TryGetProperty("updated_at", out var revEl) &&
                revEl.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(revEl.GetString(), null,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var revDto))
            {
                var pin = pinEl.GetString();
                if (!string.IsNullOrEmpty(pin))
                    return new ManagedPinInfo(pin, revDto.UtcDateTime);
            }
            return null;
        }

        // The regenerated-PIN deliveries; a malformed entry is logged and skipped.
        IReadOnlyList<ManagedPinDelivery> ParseDeliveries()
        {
            // Returns null when pins is absent and an empty list when it is present but holds no
            // valid entries.
            if (!heartbeat.TryGetProperty("pins", out var el) || el.ValueKind != JsonValueKind.Array)
                return null;

            var list = new List<ManagedPinDelivery>();
            foreach (var item in el.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                // An id that is not a number fitting int32 becomes null, and the entry is then
                // skipped below as malformed.
                int? id = item.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt32(out var n) ? n : (int?)null;
                var name = item.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String ? nameEl.GetString() : null;
                var pin = item.TryGetProperty("pin", out var pinEl) && pinEl.ValueKind == JsonValueKind.String ? pinEl.GetString() : null;
                DateTime? updatedAt = item.TryGetProperty("updated_at", out var revEl) && revEl.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(revEl.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal, out var revDto)
                    ? revDto.UtcDateTime : (DateTime?)null;
                DateTime? expiresAt = item.TryGetProperty("expires_at", out var expEl) && expEl.ValueKind == JsonValueKind.String &&
                    DateTimeOffset.TryParse(expEl.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal, out var expDto)
                    ? expDto.UtcDateTime : (DateTime?)null;
                var permissions = new List<string>();
                // Empty and non-string permission entries are dropped. An entry without a
                // permissions array gets an empty list.
                if (item.TryGetProperty("permissions", out var permEl) && permEl.ValueKind == JsonValueKind.Array)
                    foreach (var perm in permEl.EnumerateArray())
                        if (perm.ValueKind == JsonValueKind.String && perm.GetString() is { Length: > 0 } p)
                            permissions.Add(p);
                // All-or-nothing: id, name, pin and updated_at must all be present.
                if (id == null || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(pin) || updatedAt == null)
                {
                    App.Log("Heartbeat", $"pins: skipped a malformed entry (id={id?.ToString() ?? "?"})");
                    continue;
                }
                list.Add(new ManagedPinDelivery(id.Value, name, pin, permissions, expiresAt, updatedAt.Value));
            }
            return list;
        }

        // Reads a string / raw member of a pending_stream_probe envelope; a present JSON null reads as absent.
        string ReadStringField(string name) =>
            spProp.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

        // Unlike ReadStringField, this keeps any non-null kind as raw text. An object, an array or
        // a number is kept, and a string comes back with its quotes.
        string ReadRawField(string name)
        {
            bool present = spProp.TryGetProperty(name, out var el) && el.ValueKind != JsonValueKind.Null;
            return present ? el.GetRawText() : null;
        }

        // Reads a boolean field off an entry, tolerating absence.
        static bool? ReadActionBool(JsonElement entry, string name) =>
            entry.TryGetProperty(name, out var el) && el.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? el.ValueKind == JsonValueKind.True
                : null;
    }

    /// <summary>
    /// Only 401 maps to token_expired here. Other failures use the body error or the status text,
    /// and any exception becomes a connection-error result.
    /// </summary>
    public async Task<LicenseStatusResult> CheckStatusAsync()
    {
        try
        {
            using var client = CreateClient();
            var response = await client.GetAsync($"{ApiBaseUrl}/api/computer/status");
            var body = await response.Content.ReadAsStringAsync();

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new LicenseStatusResult(false, "token_expired");
            }

            if (!response.IsSuccessStatusCode)
            {
                var error = TryParseError(body) ?? FormatStatusError(response.StatusCode);
                return new LicenseStatusResult(false, error);
            }

            using var doc = JsonDocument.Parse(body);

            // Expected shape wraps the status in a `status` object, but the inner object may
            // also come back at the top level. Handle both.
            var root = doc.RootElement;
            var status = root.TryGetProperty("status", out var statusEl) && statusEl.ValueKind == JsonValueKind.Object
                ? statusEl
                : root;

            // licensed is required in whichever object was chosen; a missing value throws and is
            // reported through the catch.
            var licensed = status.GetProperty("licensed").GetBoolean();
            return new LicenseStatusResult(licensed);
        }
        catch (Exception ex)
        {
            return new LicenseStatusResult(false, $"Connection error: {ex.Message}");
        }
    }

    /// <summary>
    /// A paused plan short-circuits before any request is made. Whitespace-only arguments are left
    /// out of the payload instead of being sent empty.
    /// </summary>
    public async Task<GuestResult> FindOrCreateGuestAsync(string email, string phone, string sgtUsername, string sgtId, string name)
    {
        // Paused plan verdict first.
        if (PlanGateService.IsPaused(out var pausedNote))
            return new GuestResult(false, pausedNote);

        try
        {
            using var client = CreateClient();
            var payload = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(email)) payload["email"] = email;
            if (!string.IsNullOrWhiteSpace(phone)) payload["phone"] = phone;
            if (!string.IsNullOrWhiteSpace(sgtUsername)) payload["sgt_username"] = sgtUsername;
            if (!string.IsNullOrWhiteSpace(sgtId)) payload["sgt_id"] = sgtId;
            if (!string.IsNullOrWhiteSpace(name)) payload["name"] = name;

            var response = await PostJsonAsync(client, "/api/guests/find-or-create", payload);
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                App.Log("Guest", $"HTTP {(int)response.StatusCode}: {body}");
                // The denial is reported to PlanGateService before it is checked again. A response
                // that pauses the plan returns the pause note instead of the server error.
                PlanGateService.NotifyDenied((int)response.StatusCode, body);
                if (PlanGateService.IsPaused(out var pausedNote2))
                    return new GuestResult(false, pausedNote2);
                var error = TryParseError(body) ?? FormatStatusError(response.StatusCode);
                return new GuestResult(false, error);
            }

            // 201 Created marks a newly created guest; any other success status, such as 200,
            // means an existing guest was found.
            bool created = response.StatusCode == HttpStatusCode.Created;
            using var doc = JsonDocument.Parse(body);
            var guest = ParseGuest(doc.RootElement);

            return new GuestResult(true, null, guest, created);
        }
        catch (Exception ex)
        {
            return new GuestResult(false, $"Connection error: {ex.Message}");
        }
    }

    /// <summary>
    /// Each player slot becomes a slot, name and linked object. auto_assign and slot_base are sent
    /// only when autoAssign is true, and round_id only when given.
    /// </summary>
    public async Task<GuestQrCodeResult> GenerateGuestQrCodeAsync(
        IReadOnlyList<QrPlayerSlot> playerSlots, bool autoAssign = false, int slotBase = 0, int? roundId = null)
    {
        try
        {
            using var client = CreateClient();
            var payload = new Dictionary<string, object>
            {
                ["player_slots"] = playerSlots.Select(s => new Dictionary<string, object>
                {
                    ["slot"] = s.Slot,
                    ["name"] = s.Name,
                    ["linked"] = s.Linked,
                }).ToList(),
            };
            if (autoAssign)
            {
                payload["auto_assign"] = true;
                payload["slot_base"] = slotBase;
            }
            if (roundId != null)
                payload["round_id"] = roundId;

            var response = await PostJsonAsync(client, "/api/guests/qr-code", payload);
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                App.Log("Guest", $"QR code generation failed: HTTP {(int)response.StatusCode}: {body}");
                var error = TryParseError(body) ?? FormatStatusError(response.StatusCode);
                return new GuestQrCodeResult(false, error);
            }

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // code and url are required in a success body. expires_at is optional and is read as
            // UTC when it has no offset.
            var code = root.GetProperty("code").GetString();
            var url = root.GetProperty("url").GetString();
            DateTime? expiresAt = null;
            if (root.TryGetProperty("expires_at", out var expiresEl) && expiresEl.ValueKind == JsonValueKind.String)
                expiresAt = DateTimeOffset.Parse(expiresEl.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime;

            return new GuestQrCodeResult(true, null, code, url, expiresAt);
        }
        catch (Exception ex)
        {
            App.Log("Guest", $"QR code generation failed: {ex.Message}");
            return new GuestQrCodeResult(false, $"Connection error: {ex.Message}");
        }
    }

    /// <summary>
    /// Replaces the slot list on an existing code with a PUT. Only the success flag is returned;
    /// the response body is never read.
    /// </summary>
    public async Task<bool> UpdateGuestQrCodeSlotsAsync(string code, IReadOnlyList<QrPlayerSlot> playerSlots, int? roundId = null)
    {
        try
        {
            using var client = CreateClient();
            var payload = new Dictionary<string, object>
            {
                ["player_slots"] = playerSlots.Select(s => new Dictionary<string, object>
                {
                    ["slot"] = s.Slot,
                    ["name"] = s.Name,
                    ["linked"] = s.Linked,
                }).ToList(),
            };
            if (roundId != null)
                payload["round_id"] = roundId;
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await client.PutAsync($"{ApiBaseUrl}/api/guests/qr-code/{code}", content);
            if (!response.IsSuccessStatusCode) App.Log("Guest", $"QR slot update failed: HTTP {(int)response.StatusCode}");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            App.Log("Guest", $"QR slot update failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// guest_id is always sent, and slot only when given. A successful response names the slot that
    /// now holds the guest.
    /// </summary>
    public async Task<GuestQrClaimResult> ClaimGuestQrSlotAsync(string code, int guestId, int? slot = null)
    {
        try
        {
            using var client = CreateClient();
            var payload = new Dictionary<string, object> { ["guest_id"] = guestId };
            if (slot != null) payload["slot"] = slot.Value;
            var response = await PostJsonAsync(client, $"/api/guests/qr-code/{code}/claim", payload);
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                App.Log("Guest", $"QR slot claim failed: HTTP {(int)response.StatusCode}: {body}");
                PlanGateService.NotifyDenied((int)response.StatusCode, body);
                // 404 means the code expired or is unknown; 422 means the slot is taken.
                var expired = response.StatusCode == HttpStatusCode.NotFound && !PlanGateService.IsRouterNotFound(404, body);
                // An unknown or expired code and a taken slot are reported as separate flags, so
                // callers can react to each differently from a generic error.
                var conflict = response.StatusCode == HttpStatusCode.UnprocessableEntity;
                var error = TryParseError(body) ?? FormatStatusError(response.StatusCode);
                return new GuestQrClaimResult(false, error, Expired: expired, Conflict: conflict);
            }

            using var doc = JsonDocument.Parse(body);
            // The response names the slot that now holds the guest.
            var claimedSlot = doc.RootElement.GetProperty("slot").GetInt32();
            return new GuestQrClaimResult(true, null, claimedSlot);
        }
        catch (Exception ex)
        {
            App.Log("Guest", $"QR slot claim failed: {ex.Message}");
            return new GuestQrClaimResult(false, $"Connection error: {ex.Message}");
        }
    }

    /// <summary>
    /// A 404 that is not a router miss is reported as "QR code expired" without logging. Other
    /// failures are logged with their body.
    /// </summary>
    public async Task<GuestQrPollResult> PollGuestQrCodeAsync(string code)
    {
        try
        {
            using var client = CreateClient();
            var response = await client.GetAsync($"{ApiBaseUrl}/api/guests/qr-code/{code}");
            var body = await response.Content.ReadAsStringAsync();

            if (response.StatusCode == HttpStatusCode.NotFound && !PlanGateService.IsRouterNotFound(404, body))
            {
                return new GuestQrPollResult(false, "QR code expired");
            }

            if (!response.IsSuccessStatusCode)
            {
                App.Log("Guest", $"QR poll failed: HTTP {(int)response.StatusCode}: {body}");
                var error = TryParseError(body) ?? FormatStatusError(response.StatusCode);
                return new GuestQrPollResult(false, error);
            }

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Slot-indexed completion list; absent on older responses.
            List<GuestQrCompletion> completions = null;
            // completions stays null when the array is absent. Entries without a numeric slot or a
            // guest object are skipped, and a missing completion id defaults to 0.
            if (root.TryGetProperty("completions", out var compEl) && compEl.ValueKind == JsonValueKind.Array)
            {
                completions = new List<GuestQrCompletion>();
                foreach (var entry in compEl.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object) continue;
                    if (!entry.TryGetProperty("slot", out var slotEl) || slotEl.ValueKind != JsonValueKind.Number) continue;
                    if (!entry.TryGetProperty("guest", out var guestEl) || guestEl.ValueKind != JsonValueKind.Object) continue;
                    var completionId = entry.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt32() : 0;
                    completions.Add(new GuestQrCompletion(completionId, slotEl.GetInt32(), ParseGuest(guestEl)));
                }
            }

            return new GuestQrPollResult(true, null, completions);
        }
        catch (Exception ex)
        {
            return new GuestQrPollResult(false, $"Connection error: {ex.Message}");
        }
    }

    // ----- server-owned bookings -----

    // Current booking, or null. Sets ServerClockOffset from the response Date header.
    public async Task<BookingInfo> GetCurrentBookingAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = CreateClient();
            var response = await client.GetAsync($"{ApiBaseUrl}/api/computer/bookings/current", cancellationToken);
            // Only a successful response updates ServerClockOffset here, while HeartbeatAsync
            // records it before checking the status.
            if (!response.IsSuccessStatusCode)
            {
                App.Log("Bookings", $"GET current HTTP {(int)response.StatusCode}");
                return null;
            }
            if (response.Headers.Date is { } date) ServerClockOffset = date.UtcDateTime - DateTime.UtcNow;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var root = doc.RootElement;
            // A non-object root such as JSON null means there is no current booking.
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Either wrapped in `booking`, or a bare booking object.
            if (root.TryGetProperty("booking", out var bk) && bk.ValueKind == JsonValueKind.Object)
                return ParseBooking(bk);
            // A bare object counts as a booking only when it has an id; anything else returns
            // null.
            return root.TryGetProperty("id", out _) ? ParseBooking(root) : null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            App.Log("Bookings", $"GET current failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// id is required and throws when missing, so callers wrap this method in their own error
    /// handling. All other members fall back to defaults or null.
    /// </summary>
    private static BookingInfo ParseBooking(JsonElement el)
    {
        var players = new List<BookingPlayer>();
        if (el.TryGetProperty("players", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var p in arr.EnumerateArray())
            {
                // player_id wins over guest_id. An entry with neither numeric id gets 0.
                int pid = 0;
                if (p.TryGetProperty("player_id", out var idEl) && idEl.ValueKind == JsonValueKind.Number)
                    pid = idEl.GetInt32();
                else if (p.TryGetProperty("guest_id", out var gidEl) && gidEl.ValueKind == JsonValueKind.Number)
                    pid = gidEl.GetInt32();
                // name defaults to an empty string and role to "player"; the other player fields
                // stay null when missing or of the wrong kind.
                players.Add(new BookingPlayer(pid,
                    p.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : "",
                    p.TryGetProperty("email", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null,
                    p.TryGetProperty("phone", out var ph) && ph.ValueKind == JsonValueKind.String ? ph.GetString() : null,
                    p.TryGetProperty("role", out var rl) && rl.ValueKind == JsonValueKind.String ? rl.GetString() : "player",
                    p.TryGetProperty("sgt_id", out var sg) && sg.ValueKind == JsonValueKind.String ? sg.GetString() : null,
                    p.TryGetProperty("handicap", out var hc) && hc.ValueKind == JsonValueKind.Number ? hc.GetDecimal() : (decimal?)null,
                    p.TryGetProperty("tee", out var tee) && tee.ValueKind == JsonValueKind.String ? tee.GetString() : null,
                    p.TryGetProperty("handedness", out var hand) && hand.ValueKind == JsonValueKind.String ? hand.GetString() : null));
            }

        // Anything but an object leaves the extension null — not extendable.
        BookingExtensionOffer extension = null;
        if (el.TryGetProperty("extension", out var ext) && ext.ValueKind == JsonValueKind.Object)
            extension = ParseExtensionOffer(ext);

        BookingExtensionRequest pendingExtensionRequest = null;
        if (el.TryGetProperty("pending_extension_request", out var per) && per.ValueKind == JsonValueKind.Object)
            pendingExtensionRequest = ParseExtensionRequest(per);

        BookingExtensionOutcome lastExtensionOutcome = null;
        // The last outcome is kept only with a non-empty string id. status and mode default to
        // empty strings and minutes to 0.
        if (el.TryGetProperty("last_extension_outcome", out var leo) && leo.ValueKind == JsonValueKind.Object
            && leo.TryGetProperty("id", out var leoIdEl) && leoIdEl.ValueKind == JsonValueKind.String
            && (leoIdEl.GetString() is { Length: > 0 } leoId))
        {
            lastExtensionOutcome = new BookingExtensionOutcome(leoId,
                leo.TryGetProperty("status", out var sEl) && sEl.ValueKind == JsonValueKind.String ? sEl.GetString() : "",
                leo.TryGetProperty("mode", out var mEl) && mEl.ValueKind == JsonValueKind.String ? mEl.GetString() : "",
                leo.TryGetProperty("minutes", out var miEl) && miEl.ValueKind == JsonValueKind.Number ? miEl.GetInt32() : 0,
                leo.TryGetProperty("failure_reason", out var frEl) && frEl.ValueKind == JsonValueKind.String ? frEl.GetString() : null,
                leo.TryGetProperty("failure_code", out var fcEl) && fcEl.ValueKind == JsonValueKind.String ? fcEl.GetString() : null);
        }

        // Bookings and blocks in the same space overlapping this window.
        List<OverlappingBooking> overlapping = null;
        // Only entries with a numeric id are kept. Their start and end go through ParseUtc, so a
        // missing time reads as DateTime.MinValue.
        if (el.TryGetProperty("overlapping", out var ovr) && ovr.ValueKind == JsonValueKind.Array)
        {
            overlapping = new List<OverlappingBooking>();
            foreach (var o in ovr.EnumerateArray())
                if (o.ValueKind == JsonValueKind.Object && o.TryGetProperty("id", out var ovId) && ovId.ValueKind == JsonValueKind.Number)
                    overlapping.Add(new OverlappingBooking(ovId.GetInt32(),
                        o.TryGetProperty("booking_pin", out var opin) && opin.ValueKind == JsonValueKind.String ? opin.GetString() : null,
                        ParseUtc(o, "start_at"), ParseUtc(o, "end_at"),
                        o.TryGetProperty("kind", out var okind) && okind.ValueKind == JsonValueKind.String ? okind.GetString() : null,
                        o.TryGetProperty("title", out var otitle) && otitle.ValueKind == JsonValueKind.String ? otitle.GetString() : null,
                        o.TryGetProperty("player_count", out var opc) && opc.ValueKind == JsonValueKind.Number && opc.TryGetInt32(out var opcVal) ? opcVal : null));
        }

        // continues_booking_id stays null unless it is a number. session_end_at is null when
        // absent or unparseable.
        return new BookingInfo(el.GetProperty("id").GetInt32(),
            ParseUtc(el, "start_at"), ParseUtc(el, "end_at"),
            el.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : "",
            el.TryGetProperty("booking_pin", out var bpin) && bpin.ValueKind == JsonValueKind.String ? bpin.GetString() : null,
            el.TryGetProperty("notes", out var notes) && notes.ValueKind == JsonValueKind.String ? notes.GetString() : null,
            players, extension,
            pendingExtensionRequest,
            lastExtensionOutcome,
            // Null on a normal booking; the source booking id on a continuation.
            el.TryGetProperty("continues_booking_id", out var cbid) && cbid.ValueKind == JsonValueKind.Number
                ? cbid.GetInt32()
                : null,
            ParseUtcOrNull(el, "session_end_at"), overlapping);
    }

    /// <summary>
    /// Parses an extension offer object. increments keeps only number entries, and each options
    /// entry needs to be an object. A missing minutes becomes 0, and price_cents is read as a
    /// 64-bit value or null.
    /// </summary>
    private static BookingExtensionOffer ParseExtensionOffer(JsonElement el)
    {
        var increments = new List<int>();
        if (el.TryGetProperty("increments", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var iv in arr.EnumerateArray())
                if (iv.ValueKind == JsonValueKind.Number) increments.Add(iv.GetInt32());

        var options = new List<BookingExtensionOption>();
        if (el.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
            foreach (var o in opts.EnumerateArray())
            {
                if (o.ValueKind != JsonValueKind.Object) continue;
                options.Add(new BookingExtensionOption(
                    o.TryGetProperty("minutes", out var mEl) && mEl.ValueKind == JsonValueKind.Number ? mEl.GetInt32() : 0,
                    o.TryGetProperty("price_cents", out var pEl) && pEl.ValueKind == JsonValueKind.Number ? pEl.GetInt64() : null,
                    o.TryGetProperty("currency", out var cEl) && cEl.ValueKind == JsonValueKind.String ? cEl.GetString() : null,
                    o.TryGetProperty("label", out var lEl) && lEl.ValueKind == JsonValueKind.String ? lEl.GetString() : null));
            }

        // mode defaults to staff_grant when absent.
        var mode = el.TryGetProperty("mode", out var gmEl) && gmEl.ValueKind == JsonValueKind.String
            ? gmEl.GetString() : "staff_grant";

        // max_minutes defaults to 0 when absent.
        var maxMinutes = el.TryGetProperty("max_minutes", out var maxEl) && maxEl.ValueKind == JsonValueKind.Number ? maxEl.GetInt32() : 0;
        IReadOnlyList<int> extIncrements = increments;
        IReadOnlyList<BookingExtensionOption> extOptions = options;
        // Defaults to 15 when prompt_before_end_minutes is absent or not a number.
        var promptSec = el.TryGetProperty("prompt_before_end_minutes", out var pmEl) && pmEl.ValueKind == JsonValueKind.Number ? pmEl.GetInt32() : 15;
        // staff_grant_allowed and vendor_picks_length count only as literal true.
        var staffAllowed = el.TryGetProperty("staff_grant_allowed", out var sgEl) && sgEl.ValueKind == JsonValueKind.True;
        var expires = ParseUtcOrNull(el, "expires_at");
        var pickerEnabled = el.TryGetProperty("vendor_picks_length", out var pvEl) && pvEl.ValueKind == JsonValueKind.True;
        // card_on_file stays null when absent.
        var cardOnFile = el.TryGetProperty("card_on_file", out var coEl)
            && coEl.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? coEl.ValueKind == JsonValueKind.True
                : (bool?)null;
        return new BookingExtensionOffer(mode, maxMinutes, extIncrements, extOptions, promptSec, staffAllowed, expires, pickerEnabled, cardOnFile);
    }

    // A request without a non-empty id is dropped.
    private static BookingExtensionRequest ParseExtensionRequest(JsonElement el)
    {
        // The id check rejects a missing id, a non-string id and an empty string alike, and each
        // of them returns null.
        if (!el.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String
            || idEl.GetString() is not { Length: > 0 } id)
            return null;

        // status defaults to "pending" and mode to an empty string. checkout_url, expires_at and
        // the failure fields stay null when missing.
        return new BookingExtensionRequest(id,
            el.TryGetProperty("status", out var sEl) && sEl.ValueKind == JsonValueKind.String ? sEl.GetString() ?? "pending" : "pending",
            el.TryGetProperty("mode", out var mEl) && mEl.ValueKind == JsonValueKind.String ? mEl.GetString() ?? "" : "",
            el.TryGetProperty("minutes", out var miEl) && miEl.ValueKind == JsonValueKind.Number ? miEl.GetInt32() : 0,
            el.TryGetProperty("checkout_url", out var cuEl) && cuEl.ValueKind == JsonValueKind.String ? cuEl.GetString() : null,
            ParseUtcOrNull(el, "expires_at"),
            el.TryGetProperty("failure_code", out var fcEl) && fcEl.ValueKind == JsonValueKind.String ? fcEl.GetString() : null,
            el.TryGetProperty("failure_reason", out var frEl) && frEl.ValueKind == JsonValueKind.String ? frEl.GetString() : null);
    }

    /// <summary>
    /// Returns null both when the response has no extension object and when the request fails, so
    /// callers cannot tell "not extendable" from an error.
    /// </summary>
    public async Task<BookingExtensionOffer> GetBookingExtensionAsync(int bookingId, CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = CreateClient();
            var response = await client.GetAsync($"{ApiBaseUrl}/api/computer/bookings/{bookingId}/extension", cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                App.Log("Bookings", $"GET extension failed: HTTP {(int)response.StatusCode}");
                return null;
            }

            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("extension", out var ext) && ext.ValueKind == JsonValueKind.Object
                ? ParseExtensionOffer(ext)
                : null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            App.Log("Bookings", $"GET extension failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// staff_pin is sent only when non-empty. On success the parsed request may still be null when
    /// the response has no valid request object.
    /// </summary>
    public async Task<ExtensionRequestResult> CreateBookingExtensionRequestAsync(
        int bookingId, int minutes, string staffPin, CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = CreateClient();
            var payload = new Dictionary<string, object> { ["minutes"] = minutes };
            if (!string.IsNullOrEmpty(staffPin)) payload["staff_pin"] = staffPin;
            var response = await PostJsonAsync(client, $"/api/computer/bookings/{bookingId}/extension-requests", payload,
                cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(body);
                BookingExtensionRequest req = null;
                if (doc.RootElement.TryGetProperty("request", out var reqEl) && reqEl.ValueKind == JsonValueKind.Object)
                    req = ParseExtensionRequest(reqEl);
                return new ExtensionRequestResult(true, null, req);
            }

            var error = TryParseError(body) ?? FormatStatusError(response.StatusCode);
            // A refusal may carry its reason; surface it with the error.
            string policyReason = null;
            // A refusal body is parsed a second time to pull out reason. A body that is not JSON
            // just leaves policyReason null.
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("reason", out var rEl)
                    && rEl.ValueKind == JsonValueKind.String)
                    policyReason = rEl.GetString();
            }
            catch { }
            const string logCat = "Bookings";
            App.Log(logCat, $"POST extension-request failed: HTTP {(int)response.StatusCode} {error}{(policyReason != null ? $" ({policyReason})" : "")}");
            return new ExtensionRequestResult(false, error, null, policyReason);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new ExtensionRequestResult(false, $"Connection error: {ex.Message}");
        }
    }

    /// <summary>
    /// requestId is escaped for the URL path. The response is ignored and failures are only logged,
    /// so the caller gets no result either way.
    /// </summary>
    public async Task CancelBookingExtensionRequestAsync(string requestId, CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = CreateClient();
            await PostJsonAsync(client, $"/api/computer/bookings/extension-requests/{Uri.EscapeDataString(requestId)}/cancel", new Dictionary<string, object>(), cancellationToken);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            App.Log("Bookings", $"POST extension cancel failed: {ex.Message}");
        }
    }

    public async Task<ExtensionRequestResult> GetBookingExtensionRequestAsync(string requestId, CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = CreateClient();
            var response = await client.GetAsync($"{ApiBaseUrl}/api/computer/bookings/extension-requests/{Uri.EscapeDataString(requestId)}", cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(body);
                BookingExtensionRequest req = null;
                if (doc.RootElement.TryGetProperty("request", out var reqEl) && reqEl.ValueKind == JsonValueKind.Object)
                    req = ParseExtensionRequest(reqEl);
                // A successful status without a usable request object is reported as a failure
                // with "malformed_request_object".
                return req != null
                    ? new ExtensionRequestResult(true, null, req)
                    : new ExtensionRequestResult(false, "malformed_request_object");
            }
            var error = TryParseError(body) ?? FormatStatusError(response.StatusCode);
            return new ExtensionRequestResult(false, error);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new ExtensionRequestResult(false, $"Connection error: {ex.Message}");
        }
    }

    // The heartbeat's held_booking block. On any malformation the whole block is dropped.
    private static HeldBookingInfo ParseHeldBooking(JsonElement heartbeat)
    {
        // Requires an object with a booking object and a parseable takes_bay_at. If ParseBooking
        // throws, for example on a missing id, the whole block becomes null instead of failing the
        // heartbeat.
        try
        {
            if (!heartbeat.TryGetProperty("held_booking", out var hb) || hb.ValueKind != JsonValueKind.Object)
                return null;
            if (!hb.TryGetProperty("booking", out var hbBooking) || hbBooking.ValueKind != JsonValueKind.Object)
                return null;
            // takes_bay_at is parsed with the invariant culture, so its format does not depend on
            // the machine's locale.
            if (!hb.TryGetProperty("takes_bay_at", out var hbTake) || hbTake.ValueKind != JsonValueKind.String
                || !DateTimeOffset.TryParse(hbTake.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.AssumeUniversal, out var hbTakeDto))
                return null;
            var currentBooking = ParseBooking(hbBooking);
            // The grant entry id, absent on some responses.
            string hbEntryId;
            // entry_id is optional and is null when absent or not a string.
            if (!hb.TryGetProperty("entry_id", out var hbEntry) || hbEntry.ValueKind != JsonValueKind.String)
                hbEntryId = null;
            else hbEntryId = hbEntry.GetString();
            DeliveredLetIn delivered = null;
            // A let-in is delivered only with a non-empty string id. Its form defaults to
            // "at_its_time", and it takes the booking's id and the same takes_bay_at time.
            if (hbBooking.TryGetProperty("let_in", out var hbLetInEl) && hbLetInEl.ValueKind == JsonValueKind.Object
                && hbLetInEl.TryGetProperty("id", out var hbLetInIdEl) && hbLetInIdEl.ValueKind == JsonValueKind.String
                && (hbLetInIdEl.GetString() is { Length: > 0 } hbLetInId))
                delivered = new DeliveredLetIn(currentBooking.Id, hbLetInId, hbTakeDto.UtcDateTime,
                    hbLetInEl.TryGetProperty("form", out var hbFormEl) && hbFormEl.ValueKind == JsonValueKind.String
                        ? hbFormEl.GetString()
                        : "at_its_time");
            return new HeldBookingInfo(currentBooking, hbTakeDto.UtcDateTime, hbEntryId, delivered);
        }
        catch (Exception e)
        {
            App.Log("Booking", $"held_booking could not be read: {e.Message}");
            return null;
        }
    }

    // The heartbeat's ahead_booking block. On any malformation the whole block is dropped.
    private static AheadBookingInfo ParseAheadBooking(JsonElement heartbeat)
    {
        // Mirrors ParseHeldBooking, including the invariant-culture time and the let-in rule, but
        // reads no entry id.
        try
        {
            if (!heartbeat.TryGetProperty("ahead_booking", out var ab) || ab.ValueKind != JsonValueKind.Object)
                return null;
            if (!ab.TryGetProperty("booking", out var abBooking) || abBooking.ValueKind != JsonValueKind.Object)
                return null;
            if (!ab.TryGetProperty("takes_bay_at", out var abTake) || abTake.ValueKind != JsonValueKind.String
                || !DateTimeOffset.TryParse(abTake.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.AssumeUniversal, out var abTakeDto))
                return null;
            var currentBooking = ParseBooking(abBooking);
            DeliveredLetIn delivered = null;
            if (abBooking.TryGetProperty("let_in", out var abLetInEl) && abLetInEl.ValueKind == JsonValueKind.Object
                && abLetInEl.TryGetProperty("id", out var abLetInIdEl) && abLetInIdEl.ValueKind == JsonValueKind.String
                && (abLetInIdEl.GetString() is { Length: > 0 } abLetInId))
                delivered = new DeliveredLetIn(currentBooking.Id, abLetInId, abTakeDto.UtcDateTime,
                    abLetInEl.TryGetProperty("form", out var abFormEl) && abFormEl.ValueKind == JsonValueKind.String
                        ? abFormEl.GetString()
                        : "at_its_time");
            return new AheadBookingInfo(currentBooking, abTakeDto.UtcDateTime, delivered);
        }
        catch (Exception e)
        {
            App.Log("Booking", $"ahead_booking could not be read: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// id is required and throws when missing. player_count defaults to 0, and a missing start or
    /// end time becomes DateTime.MinValue.
    /// </summary>
    private static BookingSummary ParseBookingSummary(JsonElement el) =>
        new(el.GetProperty("id").GetInt32(),
            ParseUtc(el, "start_at"), ParseUtc(el, "end_at"),
            el.TryGetProperty("player_count", out var pc) && pc.ValueKind == JsonValueKind.Number ? pc.GetInt32() : 0);

    /// <summary>
    /// Returns DateTime.MinValue for an absent, non-string or empty value. A non-empty string that
    /// cannot be parsed throws, because Parse is used, not TryParse.
    /// </summary>
    private static DateTime ParseUtc(JsonElement parent, string prop)
    {
        if (!parent.TryGetProperty(prop, out var es) || es.ValueKind != JsonValueKind.String) return DateTime.MinValue;
        var es2 = es.GetString();
        return string.IsNullOrEmpty(es2) ? DateTime.MinValue
            : DateTimeOffset.Parse(es2, null, System.Globalization.DateTimeStyles.AssumeUniversal).UtcDateTime;
    }

    // Present-only twin of ParseUtc, UTC-normalized: null when absent, not a string, or unparseable.
    private static DateTime? ParseUtcOrNull(JsonElement parent, string prop)
    {
        // For example, "12:00" without an offset is read as 12:00 UTC, while "14:00+02:00" becomes
        // 12:00 UTC.
        if (!parent.TryGetProperty(prop, out var el) || el.ValueKind != JsonValueKind.String) return null;
        return DateTimeOffset.TryParse(el.GetString(), null,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d.UtcDateTime : (DateTime?)null;
    }

    /// <summary>
    /// id is required and throws when missing; every other field is null unless it is a string.
    /// </summary>
    private static GuestInfo ParseGuest(JsonElement el) => new(
        el.GetProperty("id").GetInt32(),
        el.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null,
        el.TryGetProperty("email", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null,
        el.TryGetProperty("phone", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null,
        el.TryGetProperty("sgt_username", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null,
        el.TryGetProperty("sgt_id", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null);

    // ---- Build worker tasks.

    /// <summary>Claim the next queued build. Cheap to call every tick: 204 is an ordinary "nothing to do".</summary>
    public async Task<WelmeTor.Models.BuildTaskResult> ClaimBuildTaskAsync(CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient();

            var response = await PostJsonAsync(client, "/api/build-tasks/claim",
                new Dictionary<string, object>(), ct);

            // 204 is a success with no task, so the caller simply sees nothing claimed. The body
            // is not read in that case.
            if (response.StatusCode == HttpStatusCode.NoContent)
                return new WelmeTor.Models.BuildTaskResult(true, null, null);

            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                return new WelmeTor.Models.BuildTaskResult(false, TryParseError(body) ?? FormatStatusError(response.StatusCode), null);

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var task = ParseBuildTask(root.GetProperty("task"));
            // Clone detaches the bundle from the JsonDocument, which is disposed when this method
            // returns. A missing bundle becomes a default element whose ValueKind is Undefined.
            JsonElement bundle = root.TryGetProperty("bundle", out var bundleEl) ? bundleEl.Clone() : default;
            return new WelmeTor.Models.BuildTaskResult(true, null, new WelmeTor.Models.ClaimedBuildTask(task, bundle));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new WelmeTor.Models.BuildTaskResult(false, $"Connection error: {ex.Message}", null);
        }
    }

    /// <summary>Extend the lease on a claimed build, optionally reporting a status.</summary>
    public async Task<WelmeTor.Models.BuildLeaseExtendResult> ExtendBuildTaskAsync(
        string id, string status = null, CancellationToken ct = default)
    {
        // Sends status only when it is non-empty. The result carries the HTTP status code, the
        // server's status string and whether a new lease expiry came back. After an exception the
        // code is null and the exception message takes the place of the error.
        try
        {
            using var client = CreateClient();
            var payload = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(status)) payload["status"] = status;

            var response = await PostJsonAsync(client, $"/api/build-tasks/{id}/extend", payload, ct);
            int http = (int)response.StatusCode;
            var body = await response.Content.ReadAsStringAsync(ct);
            // On failure the error is only what TryParseError finds and may be null; no
            // status-text fallback is used here.
            if (!response.IsSuccessStatusCode)
                return new WelmeTor.Models.BuildLeaseExtendResult(http, null, false, TryParseError(body));

            using var doc = JsonDocument.Parse(body);
            string parsedStatus = doc.RootElement.TryGetProperty("status", out var verdict) && verdict.ValueKind == JsonValueKind.String
                ? verdict.GetString() : null;
            // The lease counts as moved only when lease_expires_at is a non-empty string; its
            // value is not parsed.
            bool leaseMoved = doc.RootElement.TryGetProperty("lease_expires_at", out var moved)
                              && moved.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(moved.GetString());
            return new WelmeTor.Models.BuildLeaseExtendResult(http, parsedStatus, leaseMoved, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new WelmeTor.Models.BuildLeaseExtendResult(null, null, false, ex.Message); }
    }

    /// <summary>
    /// A null body is replaced by an empty JSON object. Only the success flag comes back, and any
    /// non-cancellation exception reads as false.
    /// </summary>
    public async Task<bool> CompleteBuildTaskAsync(
        string id, Dictionary<string, object> body = null, CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient();

            return (await PostJsonAsync(
                client, $"/api/build-tasks/{id}/complete", body ?? new Dictionary<string, object>(), ct)).IsSuccessStatusCode;
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// retry travels to the server as requeue. Only the success flag is returned.
    /// </summary>
    public async Task<bool> FailBuildTaskAsync(string id, string reason, bool retry = false, CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient();
            var body = new Dictionary<string, object> { ["reason"] = reason, ["requeue"] = retry };
            return (await PostJsonAsync(client, $"/api/build-tasks/{id}/fail", body, ct)).IsSuccessStatusCode;
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// Missing or wrong-kind strings become "", and missing numbers use the given default.
    /// facility_id and lease_expires_at stay null unless they are present and valid.
    /// </summary>
    private static WelmeTor.Models.BuildTask ParseBuildTask(JsonElement el)
    {
        string GetStr(string name) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        int GetInt(string name, int dflt) =>
            el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : dflt;

        int? facility = null;
        if (el.TryGetProperty("facility_id", out var fv) && fv.ValueKind == JsonValueKind.Number)
            facility = fv.GetInt32();

        DateTime? leaseExpires = null;
        if (el.TryGetProperty("lease_expires_at", out var lv) && lv.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(lv.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal, out var dto))
            leaseExpires = dto.UtcDateTime;

        return new WelmeTor.Models.BuildTask(
            GetStr("id"), GetStr("type"), GetStr("status"),
            GetInt("priority", 0), facility,
            GetInt("attempts", 0), GetInt("max_attempts", 0), leaseExpires);
    }

    // ---- Booking sync leases.

    public async Task<BookingSyncResult> ClaimBookingSyncAsync(CancellationToken ct = default)
    {
        // 204 means no lease is available and returns success with no claim. A success body is
        // read into a BookingSyncClaim with its account, lease expiry, poll interval and fetch
        // list.
        try
        {
            using var client = CreateClient();
            var response = await PostJsonAsync(client, "/api/booking-sync/claim",
                new Dictionary<string, object>(), ct);
            if (response.StatusCode == HttpStatusCode.NoContent)
                return new BookingSyncResult(true, null, null);

            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                return new BookingSyncResult(false, TryParseError(body) ?? FormatStatusError(response.StatusCode), null);

            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A missing or non-object account leaves a default element. hasAccount is then false,
            // so the id becomes 0, the vendor "" and the team null.
            var account = root.TryGetProperty("account", out var a) && a.ValueKind == JsonValueKind.Object ? a : default;
            var fetch = new List<BookingSyncFetchItem>();
            if (root.TryGetProperty("fetch", out var f) && f.ValueKind == JsonValueKind.Array)
                foreach (var p in f.EnumerateArray())
                {
                    // A fetch item needs both a non-empty vendor_project_id and a non-empty
                    // local_date; incomplete items are dropped.
                    var pid = p.TryGetProperty("vendor_project_id", out var pv) && pv.ValueKind == JsonValueKind.String
                        ? pv.GetString() : null;
                    var day = p.TryGetProperty("local_date", out var dv) && dv.ValueKind == JsonValueKind.String
                        ? dv.GetString() : null;
                    if (!string.IsNullOrEmpty(pid) && !string.IsNullOrEmpty(day))
                        fetch.Add(new BookingSyncFetchItem(pid, day));
                }

            // Same clamp as the heartbeat's booking_sync section: 90 by default and at least 30,
            // so 20 becomes 30.
            var interval = root.TryGetProperty("poll_interval_seconds", out var sv) && sv.ValueKind == JsonValueKind.Number
                ? sv.GetInt32() : 90;
            if (interval < 30) interval = 30;
            var hasAccount = account.ValueKind == JsonValueKind.Object;
            var accountId = hasAccount && account.TryGetProperty("id", out var idv) && idv.ValueKind == JsonValueKind.Number ? idv.GetInt32() : 0;
            var vendor = hasAccount && account.TryGetProperty("vendor", out var vv) && vv.ValueKind == JsonValueKind.String
                ? vv.GetString() : "";
            var teamId = hasAccount && account.TryGetProperty("team_id", out var tv) && tv.ValueKind == JsonValueKind.String
                ? tv.GetString() : null;
            return new BookingSyncResult(true, null, new BookingSyncClaim(
                accountId, vendor ?? "", teamId, ParseUtcOrNull(root, "lease_expires_at"), interval, fetch));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new BookingSyncResult(false, $"Connection error: {ex.Message}", null); }
    }

    /// <summary>
    /// reported_at is stamped at send time. projects are serialized as given, and failures are
    /// logged as errors and return false.
    /// </summary>
    public async Task<bool> ReportBookingSyncProjectsAsync(int accountId, IReadOnlyList<Dictionary<string, object>> projects, CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient();
            var payload = new Dictionary<string, object>
            {
                ["account_id"] = accountId,
                ["reported_at"] = WireTime.Iso(DateTime.UtcNow),
                ["projects"] = projects,
            };
            return (await PostJsonAsync(client, "/api/booking-sync/projects", payload, ct)).IsSuccessStatusCode;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { App.LogError("BookingSync", $"project report failed: {ex.Message}"); return false; }
    }

    /// <summary>
    /// The raw vendor body travels as a JSON string inside the envelope. The whole envelope is then
    /// gzip-compressed and sent with a gzip Content-Encoding.
    /// </summary>
    public async Task<bool> UploadBookingSyncPayloadAsync(int accountId, string vendorProjectId, string localDate,
        int page, bool finalPage, string rawBody, string contentHash, CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient();
            var envelope = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["account_id"] = accountId,
                ["vendor_project_id"] = vendorProjectId,
                ["local_date"] = localDate,
                ["page"] = page,
                ["final_page"] = finalPage,
                ["fetched_at"] = WireTime.Iso(DateTime.UtcNow),
                ["content_hash"] = contentHash,
                ["body"] = rawBody,
            });
            using var ms = new System.IO.MemoryStream();
            // leaveOpen keeps the memory stream usable after the gzip stream is disposed.
            // Disposing it at the end of this block writes the gzip trailer before ToArray copies
            // the bytes.
            using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            {
                var raw = Encoding.UTF8.GetBytes(envelope);
                await gz.WriteAsync(raw, ct);
            }
            ms.Position = 0;
            using var content = new ByteArrayContent(ms.ToArray());
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            content.Headers.ContentEncoding.Add("gzip");
            var response = await client.PostAsync($"{ApiBaseUrl}/api/booking-sync/payloads", content, ct);
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(ct);
                // Only the parsed error text is logged; when the body has none, "unknown" is
                // logged instead of the raw body.
                App.LogError("BookingSync", $"payload upload failed ({(int)response.StatusCode}): {TryParseError(error) ?? "unknown"}");
                return false;
            }
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { App.LogError("BookingSync", $"payload upload error: {ex.Message}"); return false; }
    }

    /// <summary>
    /// Returns the new lease expiry, or null on any failure, including a success response without a
    /// parseable lease_expires_at.
    /// </summary>
    public async Task<DateTime?> ExtendBookingSyncAsync(int accountId, string status = null, CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient();
            var payload = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(status)) payload["status"] = status;
            var response = await PostJsonAsync(client, $"/api/booking-sync/{accountId}/extend", payload, ct);
            if (!response.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return ParseUtcOrNull(doc.RootElement, "lease_expires_at");
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// kind and reason are both sent as given. Only the success flag comes back.
    /// </summary>
    public async Task<bool> FailBookingSyncAsync(int accountId, string kind, string reason, CancellationToken ct = default)
    {
        try
        {
            using var client = CreateClient();
            var payload = new Dictionary<string, object> { ["kind"] = kind, ["reason"] = reason };
            return (await PostJsonAsync(client, $"/api/booking-sync/{accountId}/fail", payload, ct)).IsSuccessStatusCode;
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// Registers this machine by hardware id, name and version. A refusal may carry max_licenses
    /// and active_count, which are returned so the caller can show the license usage.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = CreateClient();
            var payload = new Dictionary<string, object>
            {
                ["hardware_id"] = GetHardwareId(),
                ["computer_name"] = GetMachineName(),
                ["app_version"] = WireVersion.Current,
            };

            var response = await PostJsonAsync(client, "/api/computer/activate", payload, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);

            if (response.IsSuccessStatusCode)
                return new ActivationResult(true, null);

            var error = TryParseError(body) ?? FormatStatusError(response.StatusCode);
            // Both counts stay null unless the failure body is JSON with numeric members.
            int? maxLicenses = null, activeCount = null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("max_licenses", out var max) && max.ValueKind == JsonValueKind.Number)
                    maxLicenses = max.GetInt32();
                if (doc.RootElement.TryGetProperty("active_count", out var active) && active.ValueKind == JsonValueKind.Number)
                    activeCount = active.GetInt32();
            }
            catch (JsonException)
            {
                // Response body isn't JSON: the status text stands alone
            }
            return new ActivationResult(false, error, maxLicenses, activeCount);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new ActivationResult(false, $"Connection error: {ex.Message}");
        }
    }

    public async Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = CreateClient();
            var payload = new Dictionary<string, object>();

            await PostJsonAsync(client, "/api/computer/deactivate", payload, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Best-effort — the user may close the app before we get a response.
        }
    }

    // Bay event channel — one batched POST per flush.
    //   200 {accepted: [event_id], rejected: [{event_id, error}], paused: bool}
    // Non-200 returns an empty result; the pending file keeps the batch for
    // the next tick.
    public async Task<BayEventPostResult> PostBayEventsAsync(
        IReadOnlyList<BayEvent> events, CancellationToken cancellationToken = default)
    {
        try
        {
            // Optional fields go into the event only when set, and context only when it has at
            // least one entry. For example, an event with just an id and a name sends event_id,
            // name and occurred_at.
            var body = new Dictionary<string, object>
            {
                ["events"] = events.Select(e =>
                {
                    var d = new Dictionary<string, object>
                    {
                        ["event_id"] = e.EventId,
                        ["name"] = e.Name,
                        ["occurred_at"] = WireTime.Iso(e.OccurredAtUtc),
                    };
                    if (e.LockKind != null) d["lock_kind"] = e.LockKind;
                    if (e.Reason != null) d["reason"] = e.Reason;
                    if (e.Actor != null) d["actor"] = e.Actor;
                    if (e.Attempts is { } a) d["attempts"] = a;
                    if (e.BookingId is { } bid) d["booking_id"] = bid;
                    if (e.Context is { Count: > 0 }) d["context"] = e.Context;
                    return d;
                }).ToList()
            };

            using var client = CreateClient();
            var response = await PostJsonAsync(client, "/api/computer/bay-events", body, cancellationToken);
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
            // Any non-success status returns an empty, unsuccessful result. The events are neither
            // accepted nor rejected, so they remain pending for the caller.
            if (!response.IsSuccessStatusCode)
            {
                App.Log("BayEvents", $"POST bay-events HTTP {(int)response.StatusCode}: {responseBody}");
                return new BayEventPostResult(
                    false, Array.Empty<string>(), Array.Empty<(string, string)>(), false);
            }

            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;
            var accepted = new List<string>();
            // Accepted ids are kept only when they are strings; other entries are ignored.
            if (root.TryGetProperty("accepted", out var acceptedEl) && acceptedEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in acceptedEl.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String && item.GetString() is { } id)
                        accepted.Add(id);
            }
            var rejected = new List<(string, string)>();
            if (root.TryGetProperty("rejected", out var rejEl) && rejEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in rejEl.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    string eventId = null, error = null;
                    if (item.TryGetProperty("event_id", out var e) && e.ValueKind == JsonValueKind.String) eventId = e.GetString();
                    if (item.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String) error = er.GetString();
                    // A rejection without an event_id is dropped, and a missing error reads as
                    // "unknown".
                    if (eventId != null) rejected.Add((eventId, error ?? "unknown"));
                }
            }
            // paused is true only for a literal true.
            var paused = root.TryGetProperty("paused", out var pausedEl) && pausedEl.ValueKind == JsonValueKind.True;
            return new BayEventPostResult(true, accepted, rejected, paused);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            App.Log("BayEvents", $"POST bay-events failed: {ex.Message}");
            return new BayEventPostResult(
                false, Array.Empty<string>(), Array.Empty<(string, string)>(), false);
        }
    }

    /// <summary>
    /// Every request method gets its client here and disposes it with using. The Authorization
    /// header is added only while a token is held, so before enrollment or after ClearStoredToken
    /// requests go out without it.
    /// </summary>
    public HttpClient CreateClient()
    {
        var client = HttpClientFactory.Create();
        client.DefaultRequestHeaders.Add("Accept", "application/json");
        client.DefaultRequestHeaders.Add("User-Agent", $"WelmeTor/{AppConfigurationService.AppVersion}");

        if (!string.IsNullOrEmpty(_accessToken))
            client.DefaultRequestHeaders.Add("Authorization", $"Bearer {_accessToken}");

        return client;
    }

    /// <summary>
    /// Serializes the dictionary with default options, so keys are sent exactly as written, and
    /// posts it to ApiBaseUrl plus path. The caller reads and interprets the response.
    /// </summary>
    private async Task<HttpResponseMessage> PostJsonAsync(HttpClient client, string path, Dictionary<string, object> body, CancellationToken cancellationToken = default)
    {
        var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return await client.PostAsync(ApiBaseUrl + path, content, cancellationToken);
    }

    /// <summary>
    /// Reads the display layout once and derives the body list, the change key and the adapter log
    /// lines from that same snapshot, so all three always describe the same topology.
    /// </summary>
    private static (List<Dictionary<string, object>> layouts, string hashKey, List<string> deactivatedKeys)
        BuildDisplayLayoutWithHash()
    {
        var layouts = DisplayLayoutService.GetDisplayLayout();
        var hashKey = string.Join("|", layouts.Select(d => d.HashKey));
        var deactivatedKeys = DisplayAdapterRules
            .Classify(layouts, HardwareInventory.Current.Gpus)
            .Select(DisplayAdapterRules.Describe)
            .ToList();
        return (
            layouts.Select(ToLayoutDict).ToList(),
            hashKey,
            deactivatedKeys);
    }

    /// <summary>
    /// Used only by enrollment, which sends the layout with no change key and no settle check.
    /// </summary>
    private static List<Dictionary<string, object>> BuildDisplayLayout() =>
        DisplayLayoutService.GetDisplayLayout().Select(ToLayoutDict).ToList();

    /// <summary>
    /// The body shape for one display. adapter is null when the display has no adapter, and
    /// monitors lists each physical monitor's stable id and friendly name.
    /// </summary>
    private static Dictionary<string, object> ToLayoutDict(DisplayLayout d) => new()
    {
        ["device_name"] = d.DeviceName,
        ["x"] = d.X,
        ["y"] = d.Y,
        ["width"] = d.Width,
        ["height"] = d.Height,
        // Every identity the host can present, in priority order.
        ["stable_ids"] = d.StableIds,
        ["friendly_name"] = d.FriendlyName,
        ["adapter"] = d.Adapter?.ToDict(),
        ["scale"] = d.Scale,
        ["primary"] = d.Primary,
        // Physical monitors behind the logical rectangle.
        ["monitors"] = d.Monitors.Select(m => new Dictionary<string, object>
        {
            ["stable_id"] = m.StableId,
            ["friendly_name"] = m.FriendlyName,
        }).ToList(),
    };

    /// <summary>
    /// error is checked before message. A body that is not JSON, whose root is not an object, or
    /// whose member is not a string falls into the catch and returns null.
    /// </summary>
    private static string TryParseError(string responseBody)
    {
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            if (doc.RootElement.TryGetProperty("error", out var error))
                return error.GetString();
            if (doc.RootElement.TryGetProperty("message", out var message))
                return message.GetString();
        }
        catch
        {
            // Response body isn't JSON or doesn't have expected fields
        }
        return null;
    }

    /// <summary>
    /// Gives fixed user-facing texts for common statuses. Any other status gets a generic text with
    /// its number and name, so 500 becomes "Unexpected server error (500 InternalServerError)".
    /// </summary>
    private static string FormatStatusError(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Unauthorized => "Authentication failed. Please deactivate and re-enroll.",
        HttpStatusCode.Forbidden => "Access denied. Please deactivate and re-enroll.",
        HttpStatusCode.NotFound => "Server is not reachable. Please check your internet connection and try again.",
        HttpStatusCode.TooManyRequests => "Too many requests. Please wait a moment and try again.",
        HttpStatusCode.BadGateway => "Server is temporarily unavailable. Please try again later.",
        HttpStatusCode.ServiceUnavailable => "Server is temporarily unavailable. Please try again later.",
        HttpStatusCode.GatewayTimeout => "Server is not responding. Please check your internet connection and try again.",
        HttpStatusCode.RequestTimeout => "Request timed out. Please check your internet connection and try again.",
        _ => $"Unexpected server error ({(int)statusCode} {statusCode})"
    };

    /// <summary>
    /// settings stays null when config is absent, while the hash is read independently of it. The
    /// two come back together in one payload.
    /// </summary>
    private HeartbeatSettingsPayload ParseHeartbeatSettings(JsonElement settingsElement)
    {
        AppConfiguration settings = null;
        if (settingsElement.TryGetProperty("config", out var configEl))
            settings = ReadConfig(configEl);

        string settingsHash = null;
        if (settingsElement.TryGetProperty("settings_hash", out var hashEl) && hashEl.ValueKind == JsonValueKind.String)
            settingsHash = hashEl.GetString();

        return new HeartbeatSettingsPayload(settings, settingsHash);
    }

    /// <summary>
    /// Deserializes with the shared options and then lets SettingsKeyRenames.Fold process the
    /// result. Its notes are joined with "; " into one string.
    /// </summary>
    internal static AppConfiguration ReadConfig(JsonElement config)
    {
        var settings = config.Deserialize<AppConfiguration>(CloudSettingsJsonOptions);
        var renameNotes = string.Join("; ", SettingsKeyRenames.Fold(settings));
        // The notes are logged only when they differ from the last ones seen. When the notes
        // return to empty, the stored value resets silently, so a later reappearance is logged
        // again.
        if (renameNotes != _lastRenameNotes)
        {
            _lastRenameNotes = renameNotes;
            if (renameNotes.Length > 0)
                App.LogAlways("SubscriptionSettings", "Settings keys: " + renameNotes);
        }
        return settings;
    }

    /// <summary>
    /// id, name and status are required and throw when missing. hardware_id is optional and is null
    /// unless it is a string.
    /// </summary>
    private static ComputerInfo ParseComputer(JsonElement el) => new(
        el.GetProperty("id").GetInt32(),
        el.TryGetProperty("hardware_id", out var hw) && hw.ValueKind == JsonValueKind.String ? hw.GetString() : null,
        el.GetProperty("name").GetString(),
        el.GetProperty("status").GetString());

    /// <summary>
    /// id, name and is_licensed are all required. A missing one throws inside EnrollAsync's try and
    /// fails the enrollment.
    /// </summary>
    private static BayInfo ParseBay(JsonElement el) => new(
        el.GetProperty("id").GetInt32(),
        el.GetProperty("name").GetString(),
        el.GetProperty("is_licensed").GetBoolean());

    /// <summary>
    /// id, name and operator_name are all required. The name and operator name go into FacilityName
    /// and OperatorName once enrollment succeeds.
    /// </summary>
    private static FacilityInfo ParseFacility(JsonElement el) => new(
        el.GetProperty("id").GetInt32(),
        el.GetProperty("name").GetString(),
        el.GetProperty("operator_name").GetString());
}
