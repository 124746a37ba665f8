using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelmeTor.Services;

/// <summary>
/// Pure classification and rate-limiting rules for the crash reporter (spec 056). Only crashes
/// attributed to WelmeTor are reported. The classifier stays pure by taking a machine-boot
/// marker rather than consulting last-boot state itself.
/// </summary>
public static class CrashReportRules
{
    // Crash kinds — the three enumerated in the spec, written verbatim to crash_reports.kind.
    public const string KindManagedCrash = "managed_crash";
    public const string KindNativeCrash = "native_crash";
    public const string KindPowerLoss = "power_loss";
    // Cause-aware kinds (specs 058/059) — a non-crash previous session we can still explain.
    public const string KindSystemShutdown = "system_shutdown";
    public const string KindKilled = "killed";

    /// <summary>
    /// <c>session.ended</c> kind (spec 059). A clean end caused by Windows — shutdown, restart or
    /// logoff — recorded under its own kind so it can be queried directly.
    /// </summary>
    public const string KindSessionEnded = "session_ended";

    /// <summary>Which boundary <c>session.ended</c> names in its context.</summary>
    public const string SessionEndShutdown = "shutdown";
    public const string SessionEndLogoff = "logoff";
    public const string SessionEndUnknown = "unknown";

    /// <summary>Cap on the shutdown reason copied into context.</summary>
    public const int MaxShutdownReasonChars = 200;

    // Bundle states written to the context's <c>bundle</c> field.
    /// <summary>The bundle was spooled for upload.</summary>
    public const string BundleSpooled = "spooled";
    /// <summary>The crash was reported, but the bundle was skipped by the 24-hour cap.</summary>
    public const string BundleSkippedRateLimit = "skipped_rate_limit";
    /// <summary>The crash was reported, but the bundle was skipped because the machine is not enrolled.</summary>
    public const string BundleSkippedUnenrolled = "skipped_unenrolled";
    /// <summary>The crash was reported, but the bundle could not be sent.</summary>
    public const string BundleFailed = "failed";

    public const int MaxContextBytes = 8192;
    public const int MaxExceptionMessageChars = 500;
    public const int MaxExceptionTypeChars = 200;
    public const int MaxFaultingModuleChars = 200;
    public const int MaxSourceChars = 64;

    /// <summary>At most 5 bundles per rolling 24 hours.</summary>
    public static readonly TimeSpan BundleRateWindow = TimeSpan.FromHours(24);
    public const int MaxBundlesPerWindow = 5;

    /// <summary>Restarts within this window of now count towards a restart loop.</summary>
    public static readonly TimeSpan RestartLoopWindow = TimeSpan.FromMinutes(5);

    /// <summary>"What happened last time" summary values (spec 058): how the previous session ended.</summary>
    public const string PreviousCleanExit = "clean_exit";
    public const string PreviousUpdate = "update";
    public const string PreviousWindowsShutdown = "windows_shutdown";
    public const string PreviousWindowsSignOut = "windows_signout";
    public const string PreviousUnexpectedExit = "unexpected_exit";
    public const string PreviousFirstRun = "first_run";
    public const string PreviousUnknown = "unknown";

    public static readonly TimeSpan PendingReportMaxAge = TimeSpan.FromDays(7);
    public const int MaxPendingReports = 10;

    /// <summary>Application-log Event IDs that mean "this app crashed" (spec 056).</summary>
    public static readonly IReadOnlyList<int> ApplicationCrashEventIds = [1000, 1026, 1001];

    /// <summary>"Faulting module name:" and "Exception code:" fields of an Application Error event.</summary>
    private static readonly Regex FaultingModuleRegex = new(
        @"Faulting module name:\s*([^,\r\n]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex ExceptionCodeRegex = new(
        @"Exception code:\s*(0x[0-9A-Fa-f]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>System-log Event IDs for an unexpected shutdown (spec 057).</summary>
    public static readonly IReadOnlyList<int> PowerLossEventIds = [41, 6008];

    /// <summary>
    /// System-log Event IDs that mean "Windows brought the machine down cleanly" (spec 059): 1074
    /// names the process that requested it, 6006 means the Event Log service stopped.
    /// </summary>
    public static readonly IReadOnlyList<int> SystemShutdownEventIds = [1074, 6006];

    /// <summary>
    /// The requesting process and the action from an Event 1074 message
    /// ("The process X (machine) has initiated the restart of computer …").
    /// </summary>
    private static readonly Regex ShutdownRequestRegex = new(
        @"The process\s+(?<process>.+?)\s+(?:\(\S+\)\s+)?has initiated the " +
        @"(?<action>restart|shutdown|power off)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The rest of the line after "for the following reason:" in an Event 1074 message.</summary>
    private static readonly Regex ShutdownReasonRegex = new(
        @"for the following reason:\s*([^\r\n]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>How far before the session end a shutdown event may fall and still describe it.</summary>
    public static readonly TimeSpan SessionEndLookback = TimeSpan.FromMinutes(5);

    /// <summary>
    /// An absolute path as one unit — drive root or UNC root, then every backslash segment.
    /// </summary>
    private static readonly Regex WindowsPathRegex = new(
        @"(?:[A-Za-z]:|\\\\[^\\\r\n'""<>|]+)\\(?:[^\\\r\n'""<>|]+\\)*[^\\\s'""<>|]*",
        RegexOptions.CultureInvariant);

    private static readonly Regex ExceptionInfoRegex = new(
        @"Exception Info:\s*([^\s:]+)(?::\s*([^\r\n]*))?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // A "Message:" line, as written for a fail-fast without an "Exception Info:" line.
    private static readonly Regex FailFastMessageRegex = new(
        @"^\s*Message:\s*([^\r\n]*)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>True when an Event Viewer message names WelmeTor.exe as the module involved.</summary>
    public static bool NamesWelmeTor(string? message) =>
        message is not null && message.Contains("WelmeTor.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Classifies how the previous session ended. A managed crash wins over an application crash
    /// event, which wins over power loss, then a clean system shutdown, then a boot after the
    /// session started; anything else counts as killed.
    /// </summary>
    public static CrashClassification? Classify(
        ManagedCrashInfo? managed,
        IReadOnlyList<CrashEventRow> rows,
        DateTime? machineBootUtc,
        DateTime previousStartedAtUtc)
    {
        var relevant = rows
            .Where(r => r.TimeCreatedUtc >= previousStartedAtUtc && IsRelevant(r))
            .OrderBy(r => r.TimeCreatedUtc)
            .ToList();

        var appCrash = relevant.Where(IsApplicationCrashRow).ToList();
        var lastBoot = relevant.Where(r => IsSystemRow(r) && PowerLossEventIds.Contains(r.EventId)).ToList();
        var systemShutdown = relevant
            .Where(r => IsSystemRow(r) && SystemShutdownEventIds.Contains(r.EventId)).ToList();

        var eventIds = relevant.Select(r => r.EventId).Distinct().OrderBy(id => id).ToList();

        string? faultingModule = null, exceptionCode = null;
        string? exceptionType = null, exceptionMessage = null;

        foreach (var row in appCrash)
        {
            if (row.EventId == 1000 && faultingModule is null && exceptionCode is null)
            {
                (faultingModule, exceptionCode) = ParseApplicationError(row.Message);
            }
            else if (row.EventId == 1026 && exceptionType is null && exceptionMessage is null)
            {
                (exceptionType, exceptionMessage) = ParseDotNetRuntime(row.Message);
            }
        }

        if (managed is not null)
        {
            return new CrashClassification(
                KindManagedCrash, managed.CrashedAtUtc, managed.Source,
                managed.ExceptionType ?? exceptionType,
                managed.ExceptionMessage ?? exceptionMessage,
                faultingModule, exceptionCode, eventIds);
        }

        if (appCrash.Count > 0)
        {
            return new CrashClassification(
                KindNativeCrash, appCrash[0].TimeCreatedUtc, null, exceptionType, exceptionMessage,
                faultingModule, exceptionCode, eventIds);
        }

        if (lastBoot.Count > 0)
        {
            return new CrashClassification(
                KindPowerLoss, null, null, null, null, null, null, eventIds);
        }

        // A clean OS shutdown is reported as such rather than as a crash.
        if (systemShutdown.Count > 0)
        {
            return new CrashClassification(
                KindSystemShutdown, systemShutdown[0].TimeCreatedUtc, null, null, null, null, null, eventIds);
        }

        if (machineBootUtc.HasValue && machineBootUtc.Value > previousStartedAtUtc)
        {
            return new CrashClassification(KindPowerLoss, null, null, null, null, null, null, eventIds);
        }

        // Nothing explains the end of the session: the process was killed.
        return new CrashClassification(KindKilled, null, null, null, null, null, null, eventIds);
    }

    private static bool IsRelevant(CrashEventRow row) =>
        IsApplicationCrashRow(row)
        || (IsSystemRow(row)
            && (PowerLossEventIds.Contains(row.EventId) || SystemShutdownEventIds.Contains(row.EventId)));

    /// <summary>
    /// An Application-log row is a crash record only when its message names
    /// <c>WelmeTor.exe</c> — Windows reports other products' crashes in the same log.
    /// </summary>
    private static bool IsApplicationCrashRow(CrashEventRow row) =>
        string.Equals(row.Log, "Application", StringComparison.OrdinalIgnoreCase)
        && ApplicationCrashEventIds.Contains(row.EventId)
        && NamesWelmeTor(row.Message);

    private static bool IsSystemRow(CrashEventRow row) =>
        string.Equals(row.Log, "System", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Faulting module and exception code from an Application Error (1000) event. Tolerant of
    /// missing fields.
    /// </summary>
    public static (string? FaultingModule, string? ExceptionCode) ParseApplicationError(string? message)
    {
        if (string.IsNullOrEmpty(message)) { return (null, null); }

        var moduleMatch = FaultingModuleRegex.Match(message);
        var codeMatch = ExceptionCodeRegex.Match(message);
        return (moduleMatch.Success ? Truncate(moduleMatch.Groups[1].Value.Trim(), MaxFaultingModuleChars) : null,
            codeMatch.Success ? codeMatch.Groups[1].Value.ToLowerInvariant() : null);
    }

    /// <summary>
    /// Exception type and message from a .NET Runtime (1026) event: the "Exception Info:" line
    /// when present, otherwise the text of a "Message:" line.
    /// </summary>
    public static (string? ExceptionType, string? ExceptionMessage) ParseDotNetRuntime(string? message)
    {
        if (string.IsNullOrEmpty(message)) { return (null, null); }

        var infoMatch = ExceptionInfoRegex.Match(message);
        if (infoMatch.Success)
        {
            var type = Truncate(infoMatch.Groups[1].Value.Trim(), MaxExceptionTypeChars);
            var rawMessage = infoMatch.Groups[2].Success ? infoMatch.Groups[2].Value.Trim() : string.Empty;
            return (type, rawMessage.Length > 0 ? Truncate(rawMessage, MaxExceptionMessageChars) : null);
        }

        var failFastMatch = FailFastMessageRegex.Match(message);
        if (failFastMatch.Success && failFastMatch.Groups[1].Value.Trim().Length > 0)
        {
            return (null, Truncate(failFastMatch.Groups[1].Value.Trim(), MaxExceptionMessageChars));
        }

        return (null, null);
    }

    /// <summary>
    /// Action, process, and reason from a "process initiated a shutdown" Event 1074 message.
    /// </summary>
    /// <example>restart / Explorer.EXE / Operating System: Upgrade (Planned)</example>
    public static (string? Action, string? Process, string? Reason) ParseShutdownRequest(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return (null, null, null);
        }

        string? action = null, process = null;
        var request = ShutdownRequestRegex.Match(message);
        if (request.Success)
        {
            action = request.Groups["action"].Value.ToLowerInvariant().Replace(' ', '_');
            var raw = request.Groups["process"].Value.Trim();
            var slash = raw.LastIndexOfAny(['\\', '/']);
            process = slash >= 0 ? raw[(slash + 1)..] : raw;
            if (process.Length == 0)
            {
                process = null;
            }
        }

        var reasonMatch = ShutdownReasonRegex.Match(message);
        var reason = reasonMatch.Success ? reasonMatch.Groups[1].Value.Trim() : string.Empty;

        return (action, process, reason.Length > 0 ? Truncate(reason, MaxShutdownReasonChars) : null);
    }

    /// <summary>
    /// Classifies a session that ended cleanly because Windows ended it (spec 059), from the
    /// system events logged since shortly before the end.
    /// </summary>
    public static SessionEndClassification ClassifySessionEnd(
        string kind,
        IReadOnlyList<CrashEventRow> rows,
        DateTime endedAtUtc)
    {
        var floor = endedAtUtc - SessionEndLookback;
        var relevant = rows
            .Where(r => r.TimeCreatedUtc >= floor && IsSystemRow(r)
                        && (SystemShutdownEventIds.Contains(r.EventId)
                            || PowerLossEventIds.Contains(r.EventId)))
            .OrderBy(r => r.TimeCreatedUtc)
            .ToList();

        // 6006 never carries the reason, so the last 1074 in the window is the one to read.
        var request = ParseShutdownRequest(relevant.LastOrDefault(r => r.EventId == 1074)?.Message);

        var session = string.IsNullOrEmpty(kind) ? "unknown" : kind;
        var eventIds = relevant.Select(r => r.EventId).Distinct().OrderBy(id => id).ToList();
        return new SessionEndClassification(session, request.Action, request.Process, request.Reason, eventIds);
    }

    /// <summary>
    /// The previous session as one of the <c>Previous*</c> values (spec 058): an open marker means
    /// the session ended unexpectedly unless Windows ended it; otherwise a version change means an
    /// update.
    /// </summary>
    public static string PreviousSession(
        bool markerPresent,
        string? markerExitKind,
        bool lastStartKnown,
        string? lastVersion,
        string currentVersion,
        bool ranBefore,
        string? markerSessionEnd = null)
    {
        if (markerPresent)
        {
            if (markerExitKind != KindSessionEnded)
            {
                return PreviousUnexpectedExit;
            }
            return markerSessionEnd switch
            {
                SessionEndLogoff => PreviousWindowsSignOut,
                _ => PreviousWindowsShutdown,
            };
        }
        if (lastStartKnown)
        {
            return !string.Equals(lastVersion, currentVersion, StringComparison.OrdinalIgnoreCase)
                ? PreviousUpdate
                : PreviousCleanExit;
        }
        return ranBefore ? PreviousUnknown : PreviousFirstRun;
    }

    /// <summary>
    /// Context sent for every session start (spec 060). <paramref name="previousSession"/> and
    /// <paramref name="previousEndedAtUtc"/> describe the previous session.
    /// </summary>
    public static Dictionary<string, object?> BuildStartedContext(
        string startedAt,
        string version,
        string? previousVersion,
        string previousSession,
        DateTime? previousEndedAtUtc,
        string? relaunchedBy,
        DateTime? osStartedAtUtc)
    {
        var context = new Dictionary<string, object?> { ["started_at"] = startedAt };
        Put(context, "version", version);

        // Only when it differs from this launch.
        if (!string.IsNullOrWhiteSpace(previousVersion)
            && !string.Equals(previousVersion, version, StringComparison.OrdinalIgnoreCase))
        {
            context["previous_version"] = previousVersion;
        }
        context["previous_session"] = previousSession;
        if (previousEndedAtUtc is { } ended)
        {
            context["previous_ended_at"] = WireTime.Iso(ended);
        }
        Put(context, "relaunched_by", string.IsNullOrWhiteSpace(relaunchedBy) ? null : relaunchedBy);
        if (osStartedAtUtc is { } booted)
        {
            context["os_started_at"] = WireTime.Iso(booted);
        }
        return context;
    }

    /// <summary>
    /// Context for the <c>session.ended</c> record (spec 059): when and how the previous session
    /// ended, and what Windows logged about it.
    /// </summary>
    public static Dictionary<string, object?> BuildSessionEndContext(
        SessionEndClassification classification,
        string? previousVersion,
        DateTime startedAtUtc,
        DateTime endedAtUtc,
        string? previousRestartReason)
    {
        var context = new Dictionary<string, object?> { ["kind"] = classification.Kind };
        Put(context, "previous_version", previousVersion);
        context["started_at"] = WireTime.Iso(startedAtUtc);
        context["ended_at"] = WireTime.Iso(endedAtUtc);
        context["uptime_s"] = (long)Math.Max(0, (endedAtUtc - startedAtUtc).TotalSeconds);
        Put(context, "previous_restart_reason", previousRestartReason);

        Put(context, "action", classification.Action);
        Put(context, "initiated_by", classification.InitiatingProcess);
        Put(context, "shutdown_reason", ScrubPaths(classification.ShutdownReason));
        context["event_ids"] = classification.EventIds.ToList();
        return context;
    }

    /// <summary>
    /// Assembles the crash row's free-form <c>context</c> object (spec 056), scrubbing and
    /// truncating free-form text, then keeping it within the 8 KB cap. <paramref name="bundle"/>
    /// is one of this class's <c>Bundle*</c> values.
    /// </summary>
    public static Dictionary<string, object?> BuildContext(
        CrashClassification classification,
        string reportId,
        string? previousVersion,
        DateTime startedAtUtc,
        DateTime? lastAliveAtUtc,
        string? previousRestartReason,
        bool relaunched,
        int restartsInWindow,
        string bundle)
    {
        var context = new Dictionary<string, object?>
        {
            ["kind"] = classification.Kind,
            ["report_id"] = reportId,
        };
        Put(context, "previous_version", previousVersion);
        context["started_at"] = WireTime.Iso(startedAtUtc);
        Put(context, "last_alive_at", WireTime.Iso(lastAliveAtUtc));
        Put(context, "ended_at", WireTime.Iso(classification.EndedAtUtc));
        Put(context, "uptime_s", classification.UptimeSeconds(startedAtUtc));
        Put(context, "previous_restart_reason", previousRestartReason);
        context["relaunched"] = relaunched;
        context["restarts_in_window"] = restartsInWindow;
        Put(context, "source", Truncate(classification.Source, MaxSourceChars));
        Put(context, "exception_type", Truncate(classification.ExceptionType, MaxExceptionTypeChars));
        Put(context, "exception_message",
            Truncate(ScrubPaths(classification.ExceptionMessage), MaxExceptionMessageChars));
        Put(context, "faulting_module", Truncate(classification.FaultingModule, MaxFaultingModuleChars));
        Put(context, "exception_code", classification.ExceptionCode);
        context["event_ids"] = classification.EventIds.ToList();
        context["bundle"] = bundle;

        FitWithinLimit(context);
        return context;
    }

    /// <summary>
    /// Version identity for a report: the crashed run's OS and .NET versions when known, and the
    /// reporting run's versions always.
    /// </summary>
    public static Dictionary<string, object?> VersionFields(
        string? crashedOsVersion, string? crashedDotnetVersion,
        string reporterOsVersion, string reporterDotnetVersion)
    {
        var version = new Dictionary<string, object?>();
        Put(version, "os_version", crashedOsVersion);
        Put(version, "dotnet_version", crashedDotnetVersion);
        version["reporter_os_version"] = reporterOsVersion;
        version["reporter_dotnet_version"] = reporterDotnetVersion;
        return version;
    }

    private static void Put(Dictionary<string, object?> context, string key, object? value)
    {
        if (value is not null)
        {
            context[key] = value;
        }
    }

    public static int SerializedBytes(Dictionary<string, object?> context) =>
        System.Text.Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(context));

    private static void FitWithinLimit(Dictionary<string, object?> context)
    {
        foreach (var key in new[] { "exception_message", "faulting_module", "exception_type", "source" })
        {
            if (SerializedBytes(context) <= MaxContextBytes) { return; }
            context.Remove(key);
        }
    }

    /// <summary>Replaces every absolute Windows path in free-form text with "&lt;path&gt;".</summary>
    public static string? ScrubPaths(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        return WindowsPathRegex.Replace(text, "<path>");
    }

    /// <summary>Short description of a report: its id, kind, and exception type or faulting module.</summary>
    public static string BuildDescription(string reportId, string kind, string? exceptionType, string? faultingModule) =>
        (exceptionType ?? faultingModule) is { } detail
            ? $"Automatic crash report {reportId}: {kind} — {detail}"
            : $"Automatic crash report {reportId}: {kind}";

    /// <summary>Bundle-upload policy check: 5 per rolling 24 hours (spec 056).</summary>
    public static bool ShouldSpoolBundle(IEnumerable<DateTime> recentUploadTimesUtc, DateTime nowUtc)
    {
        var floor = nowUtc - BundleRateWindow;
        return recentUploadTimesUtc.Count(t => t > floor && t <= nowUtc) < MaxBundlesPerWindow;
    }

    /// <summary>
    /// Which spooled records to discard: anything older than 7 days, then the oldest records until
    /// at most 10 remain (spec 056). Input order is irrelevant; the result lists stems to delete.
    /// </summary>
    public static IReadOnlyList<string> PruneSpool(
        IReadOnlyList<(string Stem, DateTime TimestampUtc)> entries, DateTime nowUtc)
    {
        var ageFloor = nowUtc - PendingReportMaxAge;
        var newestFirst = entries.OrderBy(e => e.TimestampUtc).ToList();
        var expired = new List<string>();
        var survivors = new List<(string Stem, DateTime TimestampUtc)>();
        foreach (var entry in newestFirst)
        {
            if (entry.TimestampUtc < ageFloor)
            {
                expired.Add(entry.Stem);
            }
            else
            {
                survivors.Add(entry);
            }
        }
        var overflow = survivors.Count - MaxPendingReports;
        for (var i = 0; i < overflow; i++)
        {
            expired.Add(survivors[i].Stem);
        }
        return expired;
    }

    /// <summary>How many of the stored restart timestamps fall in the last five minutes.</summary>
    public static int RestartsInWindow(IEnumerable<DateTime> restartHistoryUtc, DateTime nowUtc)
    {
        var floor = nowUtc - RestartLoopWindow;
        return restartHistoryUtc.Count(t => t >= floor && t <= nowUtc);
    }

    public static string? Truncate(string? s, int max)
    {
        if (s is null || s.Length <= max)
        {
            return s;
        }
        return max > 1 ? s[..(max - 1)] + "…" : s[..max];
    }

    /// <summary>Parses a stored ISO instant (written by <see cref="WireTime"/>) as UTC.</summary>
    public static DateTime? ParseIsoUtc(string? s) =>
        string.IsNullOrWhiteSpace(s)
        || !DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)
            ? null
            : value.UtcDateTime;
}
