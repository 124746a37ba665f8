/*
 * Keeps a JSON marker file for the running process in the settings directory so that the next
 * launch can tell how this one ended. Startup reads the old marker, emits app.started, writes a
 * fresh marker and starts a timer that refreshes its last-alive time each minute. A managed crash
 * or the end of the Windows session stamps an exit kind into the marker and leaves it; a clean
 * exit or the installer deletes it. The next start judges a leftover marker on a background task:
 * a session end is only logged and emitted, while anything else is spooled as a report folder
 * under crash-reports and zipped when the rules allow. Zipped reports are uploaded as support
 * tickets, oldest first, at startup and every tenth tick, and each folder is deleted after its
 * upload; one lock serialises every marker read and write across the timer, the crash handlers and
 * startup.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelmeTor.Services;

/// <summary>
/// Crash reporting.
///
/// A JSON session marker in the settings dir records this process while it runs and is
/// refreshed once a minute. A clean exit (OnExit) deletes it. A managed crash or the end of
/// the Windows session writes an exit kind into the marker and leaves it in place. The next
/// start reads the marker, judges the previous session with <see cref="CrashReportRules"/>,
/// spools a report and uploads it.
/// </summary>
public static class CrashReporter
{
    /// <summary>
    /// Serves as both the first delay and the repeat period of the liveness timer, so LastAliveAt
    /// trails the real last moment of life by up to about one interval.
    /// </summary>
    static readonly TimeSpan AliveInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// All names are relative to the settings directory. A marker still present at startup is what
    /// signals that the previous session did not finish through OnCleanExit or the installer.
    /// </summary>
    const string MarkerFileName = "session.json";
    const string HistoryFileName = "crash-history.json";
    const string UploadsFileName = "crash-uploads.json";
    const string RestartHistoryFileName = "restart-history.json";
    const string SpoolDirName = "crash-reports";
    const string RecordFileName = "crash-report.json";
    const string LogSource = "CrashReport";
    /// <summary>
    /// Once crash-history.json holds more entries than this, AppendHistory drops the oldest ones.
    /// </summary>
    const int MaxHistoryEntries = 20;
    /// <summary>
    /// Only the newest times up to this count are written back, so the rate check never sees older
    /// uploads.
    /// </summary>
    const int MaxUploadTimesKept = 50;
    /// <summary>
    /// Caps the stack text kept in the marker and copied into the report record.
    /// </summary>
    const int MaxStackChars = 8192;
    /// <summary>
    /// Compared against _aliveTicks with a modulo, so with a 60 s tick a retry happens on ticks 10,
    /// 20, 30 and so on.
    /// </summary>
    const int UploadRetryEveryTicks = 10; // 10 min
    /// <summary>
    /// Unlike the marker, this record survives a clean exit, which lets the next start judge the
    /// previous session when no marker is left.
    /// </summary>
    const string LastStartFileName = "last-start.json";

    /// <summary>
    /// Guards every read-modify-write of the marker so the timer callback, the crash recorders and
    /// startup never interleave.
    /// </summary>
    static readonly object _markerLock = new();
    /// <summary>
    /// StopAliveTimer swaps this to null atomically, so only one caller disposes the timer.
    /// </summary>
    static System.Threading.Timer? _aliveTimer;
    static int _aliveTicks;
    /// <summary>
    /// Set only after this process's marker was written; the exit recorders return early while it
    /// is false.
    /// </summary>
    static bool _sessionActive;
    /// <summary>
    /// Captured at startup. Bundle and upload decisions read enrollment from it, and null counts as
    /// not enrolled.
    /// </summary>
    static SubscriptionService? _subscription;
    /// <summary>
    /// Holds 0 or 1 and works as a try-lock through Interlocked.Exchange, so only one upload pass
    /// runs at a time.
    /// </summary>
    static int _uploadInFlight;

    // ---------------------------------------------------------- marker model

    sealed class SessionMarker
    {
        /// <summary>
        /// Every writer compares this with Environment.ProcessId, so a process never changes a
        /// marker that another instance wrote.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("pid")]
        public int Pid { get; set; }
        /// <summary>
        /// If this cannot be parsed as ISO UTC at the next start, the previous session is not
        /// reported at all.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("started_at")]
        public string? StartedAt { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string? Version { get; set; }
        /// <summary>
        /// The restart reason that OnAppStartup received for that instance.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("restart_reason")]
        public string? RestartReason { get; set; }
        /// <summary>
        /// Refreshed by each alive tick until an exit kind is written. It is reported as the
        /// last-alive time and is the second fallback for a session end time.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("last_alive_at")]
        public string? LastAliveAt { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("os_version")]
        public string? OsVersion { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("dotnet_version")]
        public string? DotnetVersion { get; set; }

        // ---- how the session ended, written by this process ----------------
        /// <summary>managed_crash | session_ended. Null = still running, or nobody wrote one.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("exit_kind")]
        public string? ExitKind { get; set; }
        /// <summary>
        /// Written only together with managed_crash.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("crashed_at")]
        public string? CrashedAt { get; set; }
        /// <summary>
        /// Written only together with session_ended; both the session-end report and EmitStarted
        /// prefer it as the end time.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("ended_at")]
        public string? EndedAt { get; set; }
        /// <summary>
        /// The reason text passed to RecordSessionEnding.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("session_end")]
        public string? SessionEnd { get; set; }
        /// <summary>
        /// Which of App's handlers caught the exception, as passed to RecordManagedCrash.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("source")]
        public string? Source { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("exception_type")]
        public string? ExceptionType { get; set; }
        /// <summary>
        /// Truncated to 500 characters when recorded.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("exception_message")]
        public string? ExceptionMessage { get; set; }
        /// <summary>
        /// ex.ToString() truncated to MaxStackChars, later copied into crash-report.json.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("stack")]
        public string? Stack { get; set; }
    }

    /// <summary>
    /// Because null properties are omitted, a running session's marker carries no exit fields and
    /// ExitKind reads back as null. The same options serve the last-start record.
    /// </summary>
    static readonly JsonSerializerOptions MarkerJson = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    /// <summary>
    /// Each path is recomputed on every access, so all of them follow the current SettingsDir.
    /// </summary>
    static string SettingsDir => AppConfigurationService.SettingsDir;
    static string MarkerPath => Path.Combine(SettingsDir, MarkerFileName);
    static string HistoryPath => Path.Combine(SettingsDir, HistoryFileName);
    static string UploadsPath => Path.Combine(SettingsDir, UploadsFileName);
    static string SpoolDir => Path.Combine(SettingsDir, SpoolDirName);

    // ---------------------------------------------------------------- start

    /// <summary>
    /// Call once, right after the data dir is initialised.
    /// Reads the previous instance's outcome, writes this instance's marker, starts the
    /// liveness timer, and kicks any pending report upload.
    /// </summary>
    public static void OnAppStartup(string? restartReason, SubscriptionService? subscription)
    {
        // Stored before the try, so the background report and later uploads still have it when
        // marker setup throws.
        _subscription = subscription;
        // Declared outside the try so the background task gets whatever was read, even if a later
        // step throws.
        SessionMarker? previous = null;
        try
        {
            // The old marker is read and replaced under one lock, so no tick or recorder can see
            // or write the file in between.
            lock (_markerLock)
            {
                previous = ReadMarker();
                // Must run before the marker is overwritten, because its verdict on the previous
                // session needs the old marker.
                EmitStarted(previous, restartReason);

                var now = DateTime.UtcNow;
                // Replaces the previous instance's marker. From here until an exit is recorded, a
                // leftover file means this process did not end cleanly.
                WriteMarker(new SessionMarker
                {
                    Pid = Environment.ProcessId,
                    StartedAt = WireTime.Iso(now),
                    Version = AppConfigurationService.AppVersion,
                    RestartReason = restartReason,
                    LastAliveAt = WireTime.Iso(now),
                    OsVersion = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                    DotnetVersion = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
                });
                // Reached only if the write succeeded, so a failed setup leaves every exit
                // recorder as a no-op.
                _sessionActive = true;
            }
            // The first tick comes after one interval, since the marker was stamped a moment ago.
            _aliveTimer = new System.Threading.Timer(OnAliveTick, null, AliveInterval, AliveInterval);
        }
        catch (Exception ex)
        {
            App.LogError(LogSource, $"session marker setup failed: {ex.Message}");
        }

        // Runs even when setup failed; with previous null it only prunes and retries uploads. It
        // runs off the calling thread because it reads event logs, copies files, zips and uploads.
        _ = Task.Run(() => ReportPreviousAsync(previous, restartReason));
    }

    // ------------------------------------------------------ recording exits

    /// <summary>An exception caught by one of App's handlers reached this process.</summary>
    public static void RecordManagedCrash(Exception ex, string? source)
    {
        try
        {
            // Nothing to record if startup never wrote a marker or the session has already ended.
            if (!_sessionActive) return;
            // Stopped before the lock is taken; a tick already running does no harm because it
            // skips a marker that carries an exit kind.
            StopAliveTimer();
            lock (_markerLock)
            {
                var marker = ReadMarker();
                // A missing marker, or one owned by another process, is left alone.
                if (marker == null || marker.Pid != Environment.ProcessId) return;
                marker.ExitKind = "managed_crash";
                marker.CrashedAt = WireTime.Iso(DateTime.UtcNow);
                marker.Source = source;
                marker.ExceptionType = ex.GetType().FullName;
                // Both texts are capped to keep the marker small: 500 characters for the message,
                // MaxStackChars for the full exception text.
                marker.ExceptionMessage = CrashReportRules.Truncate(ex.Message, 500);
                marker.Stack = CrashReportRules.Truncate(ex.ToString(), MaxStackChars);
                WriteMarker(marker);
            }
        }
        catch { }
    }

    /// <summary>The Windows session is ending. The OS will not wait: this writes the reason
    /// and returns at once, leaving the verdict to the next start.</summary>
    public static void RecordSessionEnding(string reason)
    {
        try
        {
            // Same guard as for crashes: without an active session there is no marker of ours to
            // stamp.
            if (!_sessionActive) return;
            StopAliveTimer();
            lock (_markerLock)
            {
                // Cleared before the pid check, so even a foreign marker leaves OnCleanExit and
                // later recorders as no-ops that cannot delete or overwrite the session_ended
                // marker.
                _sessionActive = false;
                var marker = ReadMarker();
                if (marker == null || marker.Pid != Environment.ProcessId) return;
                // At the next start this exit kind routes the session to ReportSessionEnd instead
                // of a spooled crash report.
                marker.ExitKind = "session_ended";
                marker.EndedAt = WireTime.Iso(DateTime.UtcNow);
                marker.SessionEnd = reason;
                WriteMarker(marker);
            }
        }
        catch { }
    }

    /// <summary>OnExit ran, so the exit was deliberate: delete the marker, which is how a
    /// clean session is told apart from the next one.</summary>
    public static void OnCleanExit()
    {
        try
        {
            // After a session end has been recorded this returns at once, keeping that marker for
            // the next start.
            if (!_sessionActive) return;
            StopAliveTimer();
            lock (_markerLock)
            {
                var marker = ReadMarker();
                // Only this process's marker is deleted; one written by another pid stays in
                // place.
                if (marker != null && marker.Pid == Environment.ProcessId)
                {
                    File.Delete(MarkerPath);
                    // Runs under the lock and only after the delete, so ended_at in the last-start
                    // record means this start ended cleanly.
                    StampLastStartEnded();
                }
                // Cleared whether or not the marker was ours, so every later exit recorder does
                // nothing.
                _sessionActive = false;
            }
        }
        catch { }
    }

    /// <summary>The installer is terminating this process: remove the marker so the next
    /// start does not report it as a crash.</summary>
    public static void MarkTerminatedByInstaller()
    {
        try
        {
            // No pid check, lock or timer stop: any marker present is removed. A later tick then
            // finds no marker and stops the timer itself.
            if (File.Exists(MarkerPath)) File.Delete(MarkerPath);
        }
        catch { }
    }

    static void StopAliveTimer()
    {
        // The swap makes stopping idempotent: concurrent callers receive the timer at most once
        // and the rest get null.
        var t = System.Threading.Interlocked.Exchange(ref _aliveTimer, null);
        t?.Dispose();
    }

    /// <summary>
    /// Timer callback on a thread-pool thread, once every AliveInterval.
    /// </summary>
    static void OnAliveTick(object? _)
    {
        try
        {
            lock (_markerLock)
            {
                var marker = ReadMarker();
                // The marker was deleted or taken over by another instance, so this session no
                // longer owns it and ticking stops for good.
                if (marker == null || marker.Pid != Environment.ProcessId)
                {
                    StopAliveTimer();
                    return;
                }
                // An exit kind already on the marker records how this session ended;
                // refreshing LastAliveAt after it would move the time that gets reported.
                if (marker.ExitKind == null)
                {
                    marker.LastAliveAt = WireTime.Iso(DateTime.UtcNow);
                    WriteMarker(marker);
                }
            }

            // Retry pending uploads every tenth tick: an earlier upload may have failed.
            if (System.Threading.Interlocked.Increment(ref _aliveTicks) % UploadRetryEveryTicks == 0
                && HasPendingZips())
            {
                // Fire-and-forget; if a pass is already running, the _uploadInFlight guard makes
                // this one return at once.
                _ = TryUploadPendingAsync();
            }
        }
        catch (Exception ex)
        {
            // Logged at normal level; the timer keeps running and the next tick tries again.
            App.Log(LogSource, $"alive tick failed: {ex.Message}");
        }
    }

    // ------------------------------------------------ reporting the previous

    static async Task ReportPreviousAsync(SessionMarker? previous, string? restartReason)
    {
        // Each stage has its own try, so a failed report still lets the prune and the upload pass
        // run.
        try { if (previous != null) ReportPrevious(previous, restartReason); }
        catch (Exception ex) { App.LogError(LogSource, $"reporting the previous instance failed: {ex.Message}"); }

        // Pruning runs before the upload pass, so folders the rules drop are never uploaded.
        try { PruneSpool(); } catch (Exception ex) { App.Log(LogSource, $"spool prune failed: {ex.Message}"); }

        // Also picks up bundles left by earlier sessions whose upload failed.
        await TryUploadPendingAsync().ConfigureAwait(false);
    }

    static void ReportPrevious(SessionMarker previous, string? restartReason)
    {
        var now = DateTime.UtcNow;
        var started = CrashReportRules.ParseIsoUtc(previous.StartedAt);
        // Without a start time neither the crash window nor the event lookback can be computed.
        // The marker has already been overwritten, so this session is logged and dropped.
        if (started == null)
        {
            App.LogError(LogSource, "previous session marker had no readable started_at; not reported");
            return;
        }
        var startedAt = started.Value;
        // A session end is not treated as a crash: no folder, bundle or history entry is created
        // for it.
        if (previous.ExitKind == "session_ended")
        {
            ReportSessionEnd(previous, startedAt);
            return;
        }
        var lastAlive = CrashReportRules.ParseIsoUtc(previous.LastAliveAt);
        // A fresh GUID names the spool folder and ties together the record, the history entry, the
        // log line and the event context.
        var reportId = Guid.NewGuid().ToString();
        var reportDir = Path.Combine(SpoolDir, reportId);
        Directory.CreateDirectory(reportDir);

        // Both sources may be open for writing, and this process may already be appending to
        // app.log; TryCopy shares access and skips missing files.
        TryCopy(Path.Combine(SettingsDir, "app.log"), Path.Combine(reportDir, "app.log"));
        TryCopy(Path.Combine(SettingsDir, RestartHistoryFileName), Path.Combine(reportDir, RestartHistoryFileName));

        // Events are read from five minutes before the previous start; for a start at 10:00 the
        // window opens at 09:55.
        var lookback = startedAt.AddMinutes(-5);
        var events = WindowsEventDiagnostics.ReadCrashEvidence(lookback);
        // Computed now from the tick count, so it is this machine's current boot and lets the
        // rules tell whether a reboot came after the previous start.
        var boot = MachineBootUtc();
        // Crash details come from the marker only when that process recorded a managed crash.
        // Otherwise the classification rests on the Windows events and the boot time.
        var marker = previous.ExitKind == "managed_crash"
            ? new ManagedCrashInfo(previous.Source, previous.ExceptionType, previous.ExceptionMessage, CrashReportRules.ParseIsoUtc(previous.CrashedAt))
            : null;
        var classification = CrashReportRules.Classify(marker, events, boot, startedAt);

        // A missing or unreadable restart-history file counts as an empty list here.
        var restartsInWindow = CrashReportRules.RestartsInWindow(LoadRestartHistory(), now);
        // The content is built inside TryWrite, so a failure to read the events is logged like a
        // write failure instead of aborting the report.
        TryWrite(Path.Combine(reportDir, "diagnostics", "windows-events.txt"),
            () => WindowsEventDiagnostics.BuildReport(lookback, true));

        // A null subscription counts as not enrolled.
        var enrolled = _subscription?.IsSubscriptionEnrolled == true;
        var uploads = LoadUploadTimes();
        // Enrollment is checked before the rate limit, so an unenrolled machine always reads
        // skipped_unenrolled. Nothing is added to the upload times here; only a successful upload
        // counts against the limit.
        var bundle = !enrolled
            ? "skipped_unenrolled"
            : !CrashReportRules.ShouldSpoolBundle(uploads, now)
                ? "skipped_rate_limit"
                : "spooled";
        var context = CrashReportRules.BuildContext(
            classification, reportId, previous.Version, startedAt, lastAlive,
            previous.RestartReason, restartReason == "crash",
            restartsInWindow, bundle);
        // Written before zipping, so crash-report.json goes into the bundle.
        WriteRecord(reportDir, context, now, boot, previous);

        // If zipping fails, the state becomes "failed" and the record is rewritten so it no longer
        // claims a spooled bundle.
        if (bundle == "spooled" && !TryBuildZip(reportDir))
        {
            bundle = "failed";
            context["bundle"] = bundle;
            WriteRecord(reportDir, context, now, boot, previous);
        }
        // Any outcome other than spooled keeps only the record. PendingReportFiles still lists
        // such a folder, while PendingReportDirs ignores it because it holds no zip.
        if (bundle != "spooled") TrimToRecord(reportDir);

        // Takes the final bundle state, including a possible "failed".
        AppendHistory(reportId, now, classification, previous.Version, startedAt, bundle);

        // Logged as an error, since the previous instance ended without OnExit.
        App.LogError(LogSource,
            $"previous instance ({previous.Version ?? "?"}, started {previous.StartedAt}, last alive {previous.LastAliveAt ?? "?"}) " +
            $"ended without OnExit: {classification.Kind}" +
            (classification.ExceptionType != null ? $" {classification.ExceptionType}" : "") +
            (classification.FaultingModule != null ? $" in {classification.FaultingModule}" : "") +
            (classification.ExceptionCode != null ? $" ({classification.ExceptionCode})" : "") +
            $"; event ids [{string.Join(",", classification.EventIds)}]; restarts in window {restartsInWindow}; " +
            $"bundle {bundle}; report {reportId}");

        // Same context dictionary as the record, carrying the final bundle state.
        BayEventOutbox.Emit("app.unexpected_exit", context: context);
    }

    /// <summary>
    /// The previous instance did not crash: the Windows session ended under it.
    /// </summary>
    static void ReportSessionEnd(SessionMarker previous, DateTime startedAt)
    {
        // The end time falls back from ended_at to last_alive_at to the start time, so the
        // lookback always has an anchor.
        var endedAt = CrashReportRules.ParseIsoUtc(previous.EndedAt)
                      ?? CrashReportRules.ParseIsoUtc(previous.LastAliveAt)
                      ?? startedAt;
        // The lookback width comes from the rules, not from the five minutes used for crashes.
        var events = WindowsEventDiagnostics.ReadCrashEvidence(endedAt - CrashReportRules.SessionEndLookback);
        var classification = CrashReportRules.ClassifySessionEnd(previous.SessionEnd, events, endedAt);
        var context = CrashReportRules.BuildSessionEndContext(
            classification, previous.Version, startedAt, endedAt, previous.RestartReason);

        // Logged at normal level rather than as an error, because this is not an unexpected exit.
        App.Log(LogSource,
            $"previous instance ({previous.Version ?? "?"}, started {previous.StartedAt}) ended with the Windows session " +
            $"at {previous.EndedAt ?? "?"}: {classification.Kind}" +
            (classification.Action != null ? $", {classification.Action}" : "") +
            (classification.InitiatingProcess != null ? $" by {classification.InitiatingProcess}" : "") +
            (classification.ShutdownReason != null ? $" ({classification.ShutdownReason})" : "") +
            $"; event ids [{string.Join(",", classification.EventIds)}]");

        BayEventOutbox.Emit("app.session_ended", context: context);
    }

    // ------------------------------------------------------------ the bundle

    static void WriteRecord(string reportDir, Dictionary<string, object?> context, DateTime detectedAt, DateTime? bootUtc, SessionMarker previous)
    {
        try
        {
            // A copy, so detected_at, the version fields, RAM and stack never reach the context
            // that is emitted as the event.
            var record = new Dictionary<string, object?>(context)
            {
                ["detected_at"] = WireTime.Iso(detectedAt),
                ["machine_boot_at"] = WireTime.Iso(bootUtc),
            };
            // Versions of the previous instance and of this one.
            foreach (var (key, value) in CrashReportRules.VersionFields(
                         previous.OsVersion, previous.DotnetVersion,
                         System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                         System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription))
                record[key] = value;
            // installed_ram_mb is added only when the query returns a value.
            if (SystemMemoryInfo.InstalledMb() is { } ram)
                record["installed_ram_mb"] = ram;
            // Present only for managed crashes, since only RecordManagedCrash sets Stack.
            if (previous.Stack != null)
                record["stack"] = previous.Stack;
            // A failure is only logged; the zip and the history entry still go ahead without the
            // record.
            File.WriteAllText(Path.Combine(reportDir, RecordFileName),
                JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            App.Log(LogSource, $"crash-report.json write failed: {ex.Message}");
        }
    }

    /// <summary>Zip the spooled report. Returns false when it could not; the caller then
    /// records the failure and trims the folder.</summary>
    static bool TryBuildZip(string reportDir)
    {
        try
        {
            string hwShort;
            // Any failure to get or normalise the hardware id falls back to "unknown", so the zip
            // is still built.
            try { hwShort = SupportBundleBuilder.NormalizeHardwareIdShort(SubscriptionService.GetHardwareId()); }
            catch { hwShort = "unknown"; }

            // The UTC timestamp to the second is part of the name, and later the upload pass picks
            // the first zip in ordinal name order.
            var zipName = $"crash-report-{hwShort}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip";
            var zipPath = Path.Combine(reportDir, zipName);
            // Written under a .tmp name and moved into place, so a half-written archive never ends
            // in .zip and is never taken as pending.
            var tempPath = zipPath + ".tmp";
            using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: false))
            {
                // The archive is built inside reportDir itself, so .zip and .tmp files are skipped
                // to keep the temp archive, and any earlier zip, out of it.
                foreach (var file in Directory.EnumerateFiles(reportDir, "*", SearchOption.AllDirectories))
                {
                    var ext = Path.GetExtension(file);
                    if (ext.Equals(".zip", StringComparison.OrdinalIgnoreCase)
                        || ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Entry names are relative and use forward slashes;
                    // diagnostics\windows-events.txt becomes diagnostics/windows-events.txt.
                    var entryName = Path.GetRelativePath(reportDir, file).Replace('\\', '/');
                    zip.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal);
                }
            }
            // Runs after both using blocks have closed, so the archive is complete before it gets
            // its .zip name.
            File.Move(tempPath, zipPath, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            App.LogError(LogSource, $"crash bundle build failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Keep only crash-report.json when the bundle is not spooled.
    /// </summary>
    static void TrimToRecord(string reportDir)
    {
        try
        {
            // The list is built before deleting, so no enumeration runs over files being removed.
            // Every file not named crash-report.json, in any subfolder, is deleted.
            foreach (var file in Directory.EnumerateFiles(reportDir, "*", SearchOption.AllDirectories).ToList())
            {
                if (!Path.GetFileName(file).Equals(RecordFileName, StringComparison.OrdinalIgnoreCase))
                    File.Delete(file);
            }
            var diag = Path.Combine(reportDir, "diagnostics");
            // Then the diagnostics folder, now empty, is removed.
            if (Directory.Exists(diag)) Directory.Delete(diag, recursive: true);
        }
        catch (Exception ex)
        {
            App.Log(LogSource, $"trim of report dir failed: {ex.Message}");
        }
    }

    // ----------------------------------------------------------------- upload

    /// <summary>Uploads the pending spooled crash reports through the support-ticket API
    /// (file part), one at a time, oldest first. Leaves the report in place on failure.</summary>
    public static async Task TryUploadPendingAsync()
    {
        // Read once, so the whole pass works with the same subscription.
        var subscription = _subscription;
        // With no subscription or no enrollment nothing is uploaded, and spooled zips stay for a
        // later pass.
        if (subscription is not { IsSubscriptionEnrolled: true }) return;
        // Returns before the try, so the finally only clears the flag for the pass that actually
        // set it.
        if (System.Threading.Interlocked.Exchange(ref _uploadInFlight, 1) == 1) return;

        try
        {
            // Oldest folder first, by creation time.
            foreach (var dir in PendingReportDirs())
            {
                // If a folder holds several zips, only the first by ordinal name is sent.
                var zipPath = Directory.EnumerateFiles(dir, "*.zip")
                    .OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
                if (zipPath == null) continue;

                // Reloaded for each report, so every upload made earlier in this pass counts
                // against the limit.
                var uploads = LoadUploadTimes();
                var now = DateTime.UtcNow;
                // Ends the whole pass, not just this report; all remaining folders wait for a
                // later tick.
                if (!CrashReportRules.ShouldSpoolBundle(uploads, now))
                {
                    App.Log(LogSource, "pending crash bundles held: rate limit reached for this 24 h");
                    return;
                }

                var reportId = Path.GetFileName(dir);
                // An unreadable record gives nulls, and kind is then sent as "unknown".
                var (kind, exceptionType, module) = ReadRecordSummary(Path.Combine(dir, RecordFileName));
                var description = CrashReportRules.BuildDescription(reportId, kind ?? "unknown", exceptionType, module);

                var result = await new SupportTicketService(subscription)
                    .SubmitAsync(description,
                        [new SupportTicketFileInput(Path.GetFileName(zipPath), "application/zip", zipPath)],
                        null, default, null, "crash_report")
                    .ConfigureAwait(false);

                // The pass stops at the first failure, so later reports wait for the next retry
                // and the oldest-first order holds.
                if (!result.Success)
                {
                    App.LogError(LogSource, $"upload of crash report {reportId} failed: {result.Error} — will retry");
                    return;
                }

                // Recorded only after success, so failed attempts do not use up the limit.
                uploads.Add(now);
                SaveUploadTimes(uploads);
                App.LogAlways(LogSource, $"uploaded ticket {result.TicketId} for crash report {reportId} ({kind ?? "unknown"})");
                // Deleted only after the upload time is saved; a failed delete is only logged.
                try { Directory.Delete(dir, recursive: true); }
                catch (Exception ex) { App.Log(LogSource, $"could not remove uploaded report {reportId}: {ex.Message}"); }
            }
        }
        catch (Exception ex)
        {
            App.LogError(LogSource, $"pending upload pass failed: {ex.Message}");
        }
        finally
        {
            System.Threading.Interlocked.Exchange(ref _uploadInFlight, 0);
        }
    }

    /// <summary>
    /// The record of every spooled report, under crash-reports/{report id}/, and the
    /// crash-history.json under the diagnostics folder, each with its entry name.
    /// </summary>
    public static IReadOnlyList<(string Entry, string Path)> PendingReportFiles()
    {
        // Entry names are forward-slash paths. Only records are listed, never zips, and that
        // covers both zipped and trimmed reports.
        var files = new List<(string Entry, string Path)>();
        try
        {
            if (Directory.Exists(SpoolDir))
            {
                // Ordered by folder name, which is the report GUID, not by creation time.
                foreach (var dir in Directory.EnumerateDirectories(SpoolDir).OrderBy(d => d, StringComparer.Ordinal))
                {
                    var record = Path.Combine(dir, RecordFileName);
                    if (File.Exists(record))
                        files.Add(("crash-reports/" + Path.GetFileName(dir) + "/" + RecordFileName, record));
                }
            }
            if (File.Exists(HistoryPath))
                files.Add(("diagnostics/" + HistoryFileName, HistoryPath));
        }
        catch (Exception ex)
        {
            App.Log(LogSource, $"listing pending reports failed: {ex.Message}");
        }
        // On an error the files found so far are still returned.
        return files;
    }

    /// <summary>
    /// Only folders holding a zip count as pending, so record-only folders are never uploaded;
    /// ordering by creation time gives oldest first.
    /// </summary>
    static List<string> PendingReportDirs() =>
        Directory.Exists(SpoolDir)
            ? Directory.EnumerateDirectories(SpoolDir)
                .Where(d => Directory.EnumerateFiles(d, "*.zip").Any())
                .OrderBy(Directory.GetCreationTimeUtc)
                .ToList()
            : new List<string>();

    /// <summary>
    /// Any IO error is treated as no pending work.
    /// </summary>
    static bool HasPendingZips()
    {
        try { return PendingReportDirs().Count > 0; }
        catch { return false; }
    }

    /// <summary>Deletes the spooled reports the rules mark for pruning. Uploaded reports
    /// never reach here: a successful upload deletes its folder.</summary>
    static void PruneSpool()
    {
        // Each folder is passed to the rules by name, which is its report id, together with its
        // creation time; the rules return the ids to delete.
        if (!Directory.Exists(SpoolDir)) return;
        var entries = Directory.EnumerateDirectories(SpoolDir)
            .Select(d => (Id: Path.GetFileName(d), Created: Directory.GetCreationTimeUtc(d)))
            .ToList();
        foreach (var id in CrashReportRules.PruneSpool(entries, DateTime.UtcNow))
        {
            // Each delete is tried on its own, so one locked folder does not stop the rest.
            try
            {
                Directory.Delete(Path.Combine(SpoolDir, id), recursive: true);
                App.Log(LogSource, $"pruned spooled crash report {id}");
            }
            catch (Exception ex)
            {
                App.Log(LogSource, $"prune of {id} failed: {ex.Message}");
            }
        }
    }

    // ------------------------------------------------------------ payloads

    static string LastStartPath => Path.Combine(SettingsDir, LastStartFileName);

    /// <summary>
    /// Stores this process's version and start time; ended_at is added only by a clean exit.
    /// </summary>
    sealed class LastStart
    {
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string? Version { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("started_at")]
        public string? StartedAt { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("ended_at")]
        public string? EndedAt { get; set; }
    }

    /// <summary>
    /// One app.started per launch: version, relaunch reason, and how the previous session
    /// ended. Best effort: a broken record must not stop the start.
    /// </summary>
    static void EmitStarted(SessionMarker? previous, string? restartReason)
    {
        try
        {
            LastStart? lastStart = null;
            // An unreadable last-start file is logged and treated as absent.
            try
            {
                if (File.Exists(LastStartPath))
                    lastStart = JsonSerializer.Deserialize<LastStart>(File.ReadAllText(LastStartPath), MarkerJson);
            }
            catch (Exception ex) { App.Log(LogSource, $"last-start record unreadable: {ex.Message}"); }

            var version = AppConfigurationService.AppVersion;
            // This start time is written to the last-start record, and StampLastStartEnded later
            // matches on the same string.
            var startedAt = SubscriptionService.AppStartedAt;
            // The verdict is built from whether a marker existed and its exit kind, whether a
            // last-start record existed and its version against this one, whether the app ran here
            // before, and the session-end reason.
            var verdict = CrashReportRules.PreviousSession(
                previous != null, previous?.ExitKind,
                lastStart != null, lastStart?.Version, version,
                RanBeforeThisStart(startedAt), previous?.SessionEnd);
            // With a marker, the end time is ended_at, else crashed_at. Without one, it is the
            // ended_at that a clean exit stamped on the last-start record.
            var endedAt = previous != null
                ? CrashReportRules.ParseIsoUtc(previous.EndedAt) ?? CrashReportRules.ParseIsoUtc(previous.CrashedAt)
                : CrashReportRules.ParseIsoUtc(lastStart?.EndedAt);
            var context = CrashReportRules.BuildStartedContext(
                startedAt, version, previous?.Version ?? lastStart?.Version, verdict,
                endedAt, restartReason, MachineBootUtc());

            App.Log(LogSource,
                $"started {version} at {startedAt}; previous session: {verdict}" +
                (restartReason != null ? $"; relaunched by: {restartReason}" : ""));
            BayEventOutbox.Emit("app.started", context: context);

            // The directory is created first, because this runs before WriteMarker would create
            // it.
            Directory.CreateDirectory(SettingsDir);
            // Overwrites the record with this start. EndedAt is null and so omitted, until a clean
            // exit stamps it.
            File.WriteAllText(LastStartPath, JsonSerializer.Serialize(
                new LastStart { Version = version, StartedAt = startedAt }, MarkerJson));
        }
        catch (Exception ex)
        {
            App.Log(LogSource, $"app.started could not be reported: {ex.Message}");
        }
    }

    /// <summary>True when app.log in the settings dir was created more than a minute before
    /// this start, so the app has run here before.</summary>
    static bool RanBeforeThisStart(string startedAtIso)
    {
        // For a start at 10:00:00, a log created at 09:58:30 gives true, while one created at
        // 09:59:30 gives false. A start time that cannot be parsed also gives false.
        try
        {
            var log = Path.Combine(SettingsDir, "app.log");
            if (!File.Exists(log)) return false;
            var start = CrashReportRules.ParseIsoUtc(startedAtIso);
            return start != null && File.GetCreationTimeUtc(log) < start.Value.AddMinutes(-1);
        }
        catch { return false; }
    }

    /// <summary>Stamps ended_at on the record of THIS process's start, so the last-start
    /// record can tell a clean end from a stall once the marker is deleted.</summary>
    static void StampLastStartEnded()
    {
        try
        {
            // Nothing to stamp when the record is missing.
            if (!File.Exists(LastStartPath)) return;
            var last = JsonSerializer.Deserialize<LastStart>(File.ReadAllText(LastStartPath), MarkerJson);
            // Stamps only when the record still belongs to this process's start, matched by the
            // exact start time string.
            if (last == null || last.StartedAt != SubscriptionService.AppStartedAt) return;
            last.EndedAt = WireTime.Iso(DateTime.UtcNow);
            File.WriteAllText(LastStartPath, JsonSerializer.Serialize(last, MarkerJson));
        }
        catch { }
    }

    /// <summary>
    /// Callers read null as "no marker", so a corrupt file is neither reported nor owned by anyone.
    /// </summary>
    static SessionMarker? ReadMarker()
    {
        try
        {
            if (!File.Exists(MarkerPath)) return null;
            return JsonSerializer.Deserialize<SessionMarker>(File.ReadAllText(MarkerPath), MarkerJson);
        }
        catch (Exception ex)
        {
            App.Log(LogSource, $"session marker unreadable: {ex.Message}");
            return null;
        }
    }

    static void WriteMarker(SessionMarker marker)
    {
        // Creates the directory in case the settings folder does not exist yet.
        Directory.CreateDirectory(SettingsDir);
        // Write-then-move so a reader never sees a half-written marker.
        var temp = MarkerPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(marker, MarkerJson));
        // The temp file sits in the same directory, and overwrite replaces the previous marker in
        // one move.
        File.Move(temp, MarkerPath, overwrite: true);
    }

    /// <summary>
    /// Reads kind, exception_type and faulting_module from the record. A missing record or any
    /// parse failure yields three nulls.
    /// </summary>
    static (string? Kind, string? ExceptionType, string? Module) ReadRecordSummary(string recordPath)
    {
        try
        {
            if (!File.Exists(recordPath)) return (null, null, null);
            using var doc = JsonDocument.Parse(File.ReadAllText(recordPath));
            var root = doc.RootElement;
            return (ReadString(root, "kind"), ReadString(root, "exception_type"), ReadString(root, "faulting_module"));
        }
        catch { return (null, null, null); }
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string, such as a number or null.
    /// </summary>
    static string? ReadString(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static void AppendHistory(string reportId, DateTime detectedAt, CrashClassification c, string? previousVersion, DateTime startedAt, string bundle)
    {
        try
        {
            JsonArray array;
            // A missing file starts from "[]", and a file that does not parse or is not an array
            // restarts as an empty array.
            try { array = JsonNode.Parse(File.Exists(HistoryPath) ? File.ReadAllText(HistoryPath) : "[]") as JsonArray ?? new JsonArray(); }
            catch { array = new JsonArray(); }

            array.Add(new JsonObject
            {
                ["report_id"] = reportId,
                ["detected_at"] = WireTime.Iso(detectedAt),
                ["kind"] = c.Kind,
                ["previous_version"] = previousVersion,
                ["started_at"] = WireTime.Iso(startedAt),
                ["ended_at"] = WireTime.Iso(c.EndedAtUtc),
                ["exception_type"] = c.ExceptionType,
                ["faulting_module"] = c.FaultingModule,
                ["exception_code"] = c.ExceptionCode,
                ["event_ids"] = string.Join(",", c.EventIds),
                ["bundle"] = bundle,
            });
            while (array.Count > MaxHistoryEntries) array.RemoveAt(0);

            Directory.CreateDirectory(SettingsDir);
            File.WriteAllText(HistoryPath, array.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            App.Log(LogSource, $"crash-history.json append failed: {ex.Message}");
        }
    }

    static List<DateTime> LoadUploadTimes()
    {
        try
        {
            if (!File.Exists(UploadsPath)) return new List<DateTime>();
            // Stored as ISO strings. Entries that fail to parse are dropped, and any failure gives
            // an empty list, which the rate check then sees as no uploads.
            var arr = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(UploadsPath)) ?? new List<string>();
            return arr.Select(CrashReportRules.ParseIsoUtc).Where(t => t.HasValue).Select(t => t!.Value).ToList();
        }
        catch { return new List<DateTime>(); }
    }

    static void SaveUploadTimes(List<DateTime> times)
    {
        try
        {
            // Sorted ascending before the newest MaxUploadTimesKept are taken; of 51 times, the
            // oldest one is dropped.
            var kept = times.OrderBy(t => t).TakeLast(MaxUploadTimesKept).Select(t => WireTime.Iso(t)).ToList();
            Directory.CreateDirectory(SettingsDir);
            File.WriteAllText(UploadsPath, JsonSerializer.Serialize(kept));
        }
        catch (Exception ex)
        {
            App.Log(LogSource, $"crash-uploads.json write failed: {ex.Message}");
        }
    }

    static List<DateTime> LoadRestartHistory()
    {
        try
        {
            var path = Path.Combine(SettingsDir, RestartHistoryFileName);
            if (!File.Exists(path)) return new List<DateTime>();
            // Stored as DateTime values. Any kind other than Utc goes through ToUniversalTime,
            // which treats Unspecified as local time.
            var arr = JsonSerializer.Deserialize<List<DateTime>>(File.ReadAllText(path)) ?? new List<DateTime>();
            return arr.Select(t => t.Kind == DateTimeKind.Utc ? t : t.ToUniversalTime()).ToList();
        }
        catch { return new List<DateTime>(); }
    }

    /// <summary>Machine boot time (UTC) for correlating unexpected reboots; null when unreadable.</summary>
    static DateTime? MachineBootUtc()
    {
        // Boot time is now minus the milliseconds since boot; an uptime of 3,600,000 ms gives now
        // minus one hour.
        try { return DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64); }
        catch { return null; }
    }

    /// <summary>
    /// Best-effort snapshot of a file that the app may hold open for writing.
    /// Opens it with FileShare.ReadWrite | Delete so the open writer does not block the copy.
    /// </summary>
    static void TryCopy(string source, string dest)
    {
        try
        {
            if (!File.Exists(source)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            using var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // FileMode.Create overwrites any existing copy at the destination.
            using var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
            src.CopyTo(dst);
        }
        catch (Exception ex)
        {
            App.Log(LogSource, $"snapshot of {Path.GetFileName(source)} failed: {ex.Message}");
        }
    }

    static void TryWrite(string path, Func<string> content)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The content delegate runs only after the directory exists, and an exception thrown
            // while building it is caught and logged like a write error.
            File.WriteAllText(path, content());
        }
        catch (Exception ex)
        {
            App.Log(LogSource, $"write of {Path.GetFileName(path)} failed: {ex.Message}");
        }
    }
}
