using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;

namespace WelmeTor.Services;

public sealed class AppUpdateService : IDisposable
{
    public enum UpdateState { None, Downloading, Ready, Failed }

    private const string DownloadUrl = "https://updates.example/downloads/WelmeTor.msi";
    private const string HashUrl = "https://updates.example/downloads/WelmeTor.msi.sha256";
    private static readonly string DownloadDir = Path.Combine(Path.GetTempPath(), "WelmeTor");
    private static readonly string MsiPath = Path.Combine(DownloadDir, "WelmeTor-update.msi");
    private static readonly TimeSpan DismissCooldown = TimeSpan.FromHours(1);
    // An automatic update must not redial a download that keeps failing (bad
    // cert, no network) on every heartbeat.
    private static readonly TimeSpan RetryBackoff = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    private UpdateState _state = UpdateState.None;
    private DateTime? _dismissedAt;
    private DateTime? _lastFailedAt;
    private CancellationTokenSource? _downloadCts;
    // One download, however it starts (manual button or heartbeat), owns this
    // number. Work finishing for an older one must not touch the state another
    // owns — without this, a Fail from a superseded download's catch would
    // flip a newer Ready back to Failed.
    private int _downloadGeneration;
    // True when the update service, not this process, handles the download.
    private bool _readyViaService;
    private bool _lastRequiresUpdate;
    // The newest failure's stage and reason, read and written under _gate.
    private UpdateFailureStage _failureStage = UpdateFailureStage.Download;
    private string? _failureReason;

    public UpdateState CurrentState { get { lock (_gate) return _state; } }

    /// <summary>
    /// The update notice's failure text — null unless the update failed.
    /// </summary>
    public string? FailureText
    {
        get
        {
            lock (_gate)
                return _state == UpdateState.Failed
                    ? UpdateFailureRules.Describe(_failureStage, _failureReason)
                    : null;
        }
    }

    /// <summary>
    /// Records a failure: state, stage and reason under one lock, then the log
    /// line and the event. With <paramref name="generation"/>, a superseded
    /// download records nothing. Returns whether the failure was recorded.
    /// </summary>
    private bool Fail(int? generation, UpdateFailureStage stage,
        string? reason, string logLine)
    {
        lock (_gate)
        {
            if (generation is { } g && g != _downloadGeneration)
                return false;
            _state = UpdateState.Failed;
            _failureStage = stage;
            _failureReason = reason;
            _lastFailedAt = DateTime.UtcNow;
        }
        App.LogError("Update", logLine);
        StateChanged?.Invoke(UpdateState.Failed);
        return true;
    }

    /// <summary>
    /// The failure reason in a service reply: the text after FAILED, or the
    /// unexpected reply itself; null when there was no reply.
    /// </summary>
    private static string? ReasonOf(string? reply)
    {
        if (reply is null) return null;
        if (reply.StartsWith("FAILED", StringComparison.Ordinal))
            return reply["FAILED".Length..].Trim();
        return $"unexpected reply from the update service: {reply}";
    }


    private void SetState(UpdateState value)
    {
        lock (_gate)
        {
            if (_state == value) return;
            _state = value;
        }
        StateChanged?.Invoke(value);
    }

    // Only set a state if this download is still the one in charge — see
    // _downloadGeneration.
    private bool SetStateIfCurrent(int generation, UpdateState value)
    {
        lock (_gate)
        {
            if (generation != _downloadGeneration) return false;
            if (_state == value) return true;
            _state = value;
        }
        StateChanged?.Invoke(value);
        return true;
    }

    // Whether this download is still the one in charge.
    private bool IsCurrent(int generation)
    {
        lock (_gate) return generation == _downloadGeneration;
    }

    public event Action<UpdateState>? StateChanged;
    public event Action? UpdateReady;

    /// <summary>
    /// Fires when the update service has started its silent install and the app
    /// must exit so the installer can replace files.
    /// </summary>
    public event Action? InstallStarting;

    /// <summary>
    /// Called by the heartbeat after each check with whether the server
    /// advertises an update. Starts a download when none is under way, retries
    /// a failed one after a backoff, and re-announces a ready one once a
    /// dismissal has cooled down.
    /// </summary>
    public void OnHeartbeatResult(bool requiresUpdate)
    {
        // Log only the rising edge, not every repeated answer.
        if (requiresUpdate && !_lastRequiresUpdate)
        {
            var advertised = typeof(AppUpdateService).Assembly.GetName().Version?.ToString() ?? "unknown";
            App.Log("Update", $"server signaled update available (current {advertised})");
        }
        _lastRequiresUpdate = requiresUpdate;
        if (!requiresUpdate) return;

        switch (_state)
        {
            case UpdateState.None:
                StartDownload();
                break;
            case UpdateState.Failed:
                // Retry, but keep the spacing between attempts.
                if (_lastFailedAt is not { } failedAt
                    || DateTime.UtcNow - failedAt >= RetryBackoff)
                    StartDownload();
                break;
            case UpdateState.Ready:
                // Respect a recent "Later" dismissal — the server re-asserts
                // every heartbeat, which would defeat it.
                if (_dismissedAt is not { } dismissed
                    || DateTime.UtcNow - dismissed >= DismissCooldown)
                    UpdateReady?.Invoke();
                break;
            // Downloading: nothing to do.
        }
    }

    /// <summary>
    /// The running assembly's version, three parts.
    /// </summary>
    public static string InstalledVersion =>
        typeof(AppUpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static bool IsNewerVersion(string? latest, string current)
    {
        if (string.IsNullOrEmpty(latest) ||
            !Version.TryParse(latest, out var l) ||
            !Version.TryParse(current, out var c))
            return false;
        return l > c;
    }

    private const int UserDecline = 1223;

    public bool IsReadyViaService
    {
        get { lock (_gate) return _state == UpdateState.Ready && _readyViaService; }
    }


    /// <summary>
    /// Starts a download if none is under way and waits until it is ready
    /// (true), or it failed or timed out (false).
    /// </summary>
    public async Task<bool> EnsureDownloadedAsync(CancellationToken ct = default)
    {
        bool start;
        lock (_gate)
        {
            if (_state == UpdateState.Ready) return true;
            start = _state != UpdateState.Downloading;
        }
        if (start) StartDownload();

        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        StateChanged += OnState;
        try
        {
            // Re-check after subscribing — the state may have landed between the
            // lock above and the handler being attached.
            lock (_gate)
            {
                if (_state == UpdateState.Ready) return true;
                if (_state == UpdateState.Failed) return false;
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ServicePollTimeout);
            using var _ = timeout.Token.Register(() => done.TrySetResult(false));
            return await done.Task;
        }
        finally
        {
            StateChanged -= OnState;
        }

        void OnState(UpdateState s)
        {
            if (s == UpdateState.Ready) done.TrySetResult(true);
            else if (s == UpdateState.Failed) done.TrySetResult(false);
        }
    }

    // How often and how long the app polls the update service.
    private static readonly TimeSpan ServicePollInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ServicePollTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Installs the downloaded MSI silently via the update service. Returns null
    /// when the install started and the app must exit immediately, or the
    /// reason it could not start ("not_ready", "no_update_service",
    /// "no_reply", "install_failed").
    /// </summary>
    public async Task<string?> TryBeginSilentInstallAsync()
    {
        if (!IsReadyViaService)
        {
            // no_update_service: ready, but downloaded in-process, so only the
            // elevated installer can install it.
            return CurrentState == UpdateState.Ready ? "no_update_service" : "not_ready";
        }

        var reply = await UpdateServiceClient.SendAsync("INSTALL");
        if (reply == "INSTALLING")
        {
            App.Log("Update", "update service is installing (automatic) — exiting so the installer can replace files");
            InstallStarting?.Invoke();
            return null;
        }

        if (reply is null)
        {
            App.Log("Update", "automatic install: no reply from the update service — asking again next tick");
            return "no_reply";
        }

        Fail(null, UpdateFailureStage.Install, ReasonOf(reply),
            $"automatic install refused by update service — {reply}");
        return "install_failed";
    }

    // True while a download that ends in an install is in flight; keeps
    // DownloadAndInstallAsync from running twice.
    private bool _installWhenDownloaded;
    public bool InstallsWhenDownloaded
    {
        get { lock (_gate) return _installWhenDownloaded; }
    }

    /// <summary>
    /// Downloads the update if needed, then launches the install. Returns false
    /// when another such call is running or the download did not become ready.
    /// </summary>
    public async Task<bool> DownloadAndInstallAsync()
    {
        lock (_gate)
        {
            if (_installWhenDownloaded) return false;
            _installWhenDownloaded = true;
        }

        bool ready;
        try
        {
            StateChanged?.Invoke(CurrentState);
            ready = await EnsureDownloadedAsync();
        }
        finally
        {
            lock (_gate) _installWhenDownloaded = false;
        }

        if (!ready)
        {
            StateChanged?.Invoke(CurrentState);
            return false;
        }

        App.Log("Update", "download and install: the installer is down, installing");
        LaunchInstallerAndExit();
        return true;
    }

    /// <summary>
    /// Label and enabled state of the update notice's one button.
    /// </summary>
    public static (string Text, bool Enabled) OneStepButton(string? latest, string installed,
        UpdateState state, bool installsWhenDownloaded)
    {
        if (!IsNewerVersion(latest, installed))
            return ("Up to date", false);
        if (installsWhenDownloaded)
            return (state == UpdateState.Ready
                ? "Installing update…" : "Downloading, then installing…", false);
        return state switch
        {
            UpdateState.Downloading => ("Install when downloaded", true),
            UpdateState.Ready => ($"Install update {latest}", true),
            UpdateState.Failed => ("Download failed. Try again", true),
            _ => ($"Download and install {latest}", true),
        };
    }

    /// <summary>The update notice's one button. See OneStepButton.</summary>
    public void LaunchUpdate()
    {
        switch (_state)
        {
            case UpdateState.Downloading:
                break;
            case UpdateState.Ready: LaunchInstallerAndExit(); break;
            default: StartDownload(); break;
        }
    }

    public void LaunchInstallerAndExit()
    {
        if (_state != UpdateState.Ready) return;

        if (_readyViaService)
        {
            _ = Task.Run(InstallViaServiceAsync);
            return;
        }

        if (!File.Exists(MsiPath)) return;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "msiexec",
                Arguments = $"/i \"{MsiPath}\" /passive /norestart",
                UseShellExecute = true,
                Verb = "runas"
            });
            InstallStarting?.Invoke();
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == UserDecline)
        {
            App.Log("Update", "user declined UAC prompt — installer not launched");
        }
        catch (Exception ex)
        {
            App.Log("Update", $"failed to launch installer — {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes the downloaded MSI once an install is on the machine.
    /// </summary>
    public static void CleanupOldDownloads()
    {
        try { if (File.Exists(MsiPath)) File.Delete(MsiPath); }
        catch { /* in use or locked — the next update overwrites it anyway */ }
    }

    // Starts a new download generation: the update service downloads when it
    // answers, otherwise this process downloads the MSI itself.
    private void StartDownload()
    {
        int generation;
        CancellationTokenSource? previous;
        var cts = new CancellationTokenSource();
        lock (_gate)
        {
            generation = ++_downloadGeneration;
            previous = _downloadCts;
            _downloadCts = cts;
        }
        previous?.Cancel();
        SetStateIfCurrent(generation, UpdateState.Downloading);

        var ct = cts.Token;
        _ = Task.Run(async () =>
        {
            var reply = await UpdateServiceClient.SendAsync("DOWNLOAD");
            if (!IsCurrent(generation)) return;
            if (reply is not null)
            {
                _readyViaService = true;
                await PollServiceDownloadAsync(generation, ct);
            }
            else
            {
                _readyViaService = false;
                await DownloadMsiAsync(generation, ct);
            }
        }, CancellationToken.None);
    }

    private async Task PollServiceDownloadAsync(int generation, CancellationToken ct)
    {
        try
        {
            var deadline = DateTime.UtcNow + ServicePollTimeout;
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(ServicePollInterval, ct);
                var status = await UpdateServiceClient.SendAsync("STATUS");
                if (!IsCurrent(generation)) return;

                switch (status?.Split(' ')[0])
                {
                    case "READY":
                        if (!SetStateIfCurrent(generation, UpdateState.Ready)) return;
                        _dismissedAt = null;
                        App.Log("Update", "update service downloaded MSI, update ready");
                        UpdateReady?.Invoke();
                        return;
                    case "IDLE":
                        await UpdateServiceClient.SendAsync("DOWNLOAD");
                        break;
                    case "DOWNLOADING":
                    case "INSTALLING":
                        break;
                    default:
                        Fail(generation, UpdateFailureStage.Download, ReasonOf(status),
                            $"update service download failed — {status ?? "no response"}");
                        return;
                }
            }
            Fail(generation, UpdateFailureStage.Download,
                $"timed out after {ServicePollTimeout.TotalMinutes:0} minutes",
                "update service download timed out");
        }
        catch (OperationCanceledException)
        {
            // Superseded download — whoever started the new one owns the state.
        }
    }

    // Asks the update service to install, waiting while it still downloads.
    private async Task InstallViaServiceAsync()
    {
        var reply = await UpdateServiceClient.SendAsync("INSTALL");
        var deadline = DateTime.UtcNow + ServicePollTimeout;
        while (DateTime.UtcNow < deadline)
        {
            if (reply == "INSTALLING")
            {
                App.Log("Update", "update service is installing — exiting so the installer can replace files");
                InstallStarting?.Invoke();
                return;
            }
            if (reply == "READY")
            {
                reply = await UpdateServiceClient.SendAsync("INSTALL");
            }
            else if (reply == "DOWNLOADING")
            {
                await Task.Delay(ServicePollInterval);
                reply = await UpdateServiceClient.SendAsync("STATUS");
            }
            else
            {
                break;
            }
        }
        Fail(null, UpdateFailureStage.Install, ReasonOf(reply),
            $"update service install failed — {reply ?? "no response"}");
    }

    private async Task DownloadMsiAsync(int generation, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(DownloadDir);

            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            var tmpPath = MsiPath + ".tmp";
            using (var response = await client.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                var expectedLength = response.Content.Headers.ContentLength;
                await using (var stream = await response.Content.ReadAsStreamAsync(ct))
                await using (var file = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await stream.CopyToAsync(file, ct);
                }

                // Never stage a partial file.
                var actualLength = new FileInfo(tmpPath).Length;
                if (expectedLength is { } fullLength && actualLength != fullLength)
                    throw new IOException($"truncated download ({actualLength} of {fullLength} bytes)");
            }

            await VerifyHashAsync(client, tmpPath, ct);

            File.Move(tmpPath, MsiPath, overwrite: true);

            if (!SetStateIfCurrent(generation, UpdateState.Ready)) return;
            _dismissedAt = null;
            App.Log("Update", "MSI downloaded, update ready");
            UpdateReady?.Invoke();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Superseded download — whoever started the new one owns the state.
        }
        catch (Exception ex)
        {
            var reason = $"{ex.GetType().Name}: {ex.Message}";
            Fail(generation, UpdateFailureStage.Download, reason,
                $"Download failed — {reason}");
        }
    }

    private static async Task VerifyHashAsync(HttpClient client, string filePath, CancellationToken ct)
    {
        string expected;
        // Without a digest the MSI cannot be verified, so it is not staged:
        // the download counts as failed and is retried after the backoff.
        // The reason names the hash file, not the MSI.
        using (var response = await client.GetAsync(HashUrl, ct))
        {
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"hash file unavailable (HTTP {(int)response.StatusCode})");
            var raw = await response.Content.ReadAsStringAsync(ct);
            expected = raw.Trim().Split(' ')[0].ToLowerInvariant();
        }

        // The hash arrived but is malformed — it names no digest to compare
        // against, so the MSI cannot be verified either.
        if (expected.Length != 64 || !expected.All(Uri.IsHexDigit))
            throw new InvalidDataException("hash file content is not a SHA-256 hex digest");

        // A hash that *was* obtained but does not match means the downloaded
        // MSI is corrupt or tampered with — refuse to stage it.
        await using var fs = File.OpenRead(filePath);
        var actualHash = await SHA256.HashDataAsync(fs, ct);
        var actual = Convert.ToHexString(actualHash).ToLowerInvariant();
        if (actual != expected)
            throw new InvalidOperationException($"SHA-256 mismatch (expected {expected}, got {actual})");

        App.Log("Update", "SHA-256 verified");
    }

    public void Dispose()
    {
        _downloadCts?.Cancel();
        _downloadCts?.Dispose();
    }
}
