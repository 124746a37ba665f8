/*
 * Builds a plain-text diagnostic report and a list of crash-evidence rows from the Windows event
 * logs. BuildReport writes a header, the session, GPU and driver details from WMI and the TDR
 * registry values, then one section per event-log XPath query. All sections share one time window
 * in milliseconds. ReadCrashEvidence runs the same application-crash and power queries but returns
 * structured rows instead of text. Each probe catches its own failures, so a failed source becomes
 * a note or log line and the rest still runs.
 */
using System.Diagnostics.Eventing.Reader;
using System.Management;
using Microsoft.Win32;

namespace WelmeTor.Services;

/// <summary>
/// Collects Windows Event Log evidence into one timestamped report:
///   • GPU driver crash / TDR  → System: nvlddmkm / Display 4101 / 14 days
///   • encoder/process crash   → Application: Application Error 1000 / .NET 1026
///   • machine lost power      → System: Kernel-Power 41 / EventLog 6008
/// Needed because ffmpeg is a child process: when it dies there's no exit code,
/// no stderr and nothing in app.log — the OS log is the only record left.
///
/// Pure function of the machine. Every query here runs against channels that
/// exist on every Windows install, so an empty result is a real finding.
/// </summary>
public static class WindowsEventDiagnostics
{
    /// <summary>
    /// Same as the full overload with no start time, so it uses the 14-day window and leaves out
    /// power and shutdown events.
    /// </summary>
    public static string BuildReport()
        => BuildReport(null, includePowerEvents: false);

    private const int LookbackDays = 14;
    private const int MaxEventsPerSection = 200;
    /// <summary>
    /// 14 × 24 × 3600 × 1000 = 1,209,600,000 ms. The 24L keeps the product in long arithmetic.
    /// </summary>
    private static long LookbackMs => LookbackDays * 24L * 3600 * 1000;

    /// <summary>
    /// Milliseconds since <paramref name="sinceUtc"/>, at least one second, for
    /// the Event Log XPath timediff filter.
    /// </summary>
    private static long MsSince(DateTime sinceUtc) =>
        Math.Max(1000, (long)(DateTime.UtcNow - sinceUtc).TotalMilliseconds);

    /// <summary>
    /// Report over the window since <paramref name="sinceUtc"/>, or the last
    /// 14 days when it is null; power and shutdown events only on request.
    /// </summary>
    public static string BuildReport(DateTime? sinceUtc, bool includePowerEvents)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("===== WelmeTor Windows event diagnostics =====");
        sb.AppendLine($"Generated : {DateTime.Now:yyyy-MM-dd HH:mm:ss} (local)");
        sb.AppendLine($"Computer  : {Environment.MachineName}");
        sb.AppendLine($"Window    : {(sinceUtc.HasValue ? $"since {sinceUtc.Value:yyyy-MM-dd HH:mm:ss} UTC" : $"last {LookbackDays} days")}");
        AppendSession(sb);
        sb.AppendLine();
        AppendGpuInfo(sb);
        AppendTdrRegistry(sb);

        // One value feeds every section, so all queries cover the same window. For a start 30
        // seconds ago it is 30000. A start in the future gives a negative difference, which
        // MsSince raises to 1000.
        long ms = sinceUtc.HasValue ? MsSince(sinceUtc.Value) : LookbackMs;

        AppendSection(sb,
            "GPU driver crashes / resets (System log: nvlddmkm, Display 4101 TDR)",
            "System",
            $"*[System[(Provider[@Name='nvlddmkm'] or Provider[@Name='amdkmdag'] or Provider[@Name='igfxn'] " +
            $"or (Provider[@Name='Display'] and (EventID=4101 or EventID=4103))) and TimeCreated[timediff(@SystemTime) <= {ms}]]]");

        // Only crashes that name WelmeTor.exe or ffmpeg.exe.
        AppendSection(sb,
            "App / ffmpeg process crashes (Application log: Application Error, .NET Runtime, WER)",
            "Application",
            $"*[System[{ApplicationCrashIds} and TimeCreated[timediff(@SystemTime) <= {ms}]]]",
            m => m.Contains("WelmeTor.exe", StringComparison.OrdinalIgnoreCase)
                 || m.Contains("ffmpeg.exe", StringComparison.OrdinalIgnoreCase));

        // Power and shutdown events are skipped unless requested, so the plain BuildReport()
        // output has only the GPU and crash sections.
        if (includePowerEvents)
        {
            AppendSection(sb,
                "Power loss / shutdown (System log: Kernel-Power 41, EventLog 6008/6006, User32 1074)",
                "System",
                $"*[System[{PowerAndShutdownProviders} and TimeCreated[timediff(@SystemTime) <= {ms}]]]");
        }

        return sb.ToString();
    }

    /// <summary>
    /// These filters are shared by BuildReport and ReadCrashEvidence, so the text report and the
    /// evidence rows select the same event IDs and providers.
    /// </summary>
    const string ApplicationCrashIds = "(EventID=1000 or EventID=1026 or EventID=1001)";
    const string PowerAndShutdownProviders =
        "((Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41) " +
        "or (Provider[@Name='EventLog'] and (EventID=6008 or EventID=6006)) " +
        "or (Provider[@Name='User32'] and EventID=1074))";

    /// <summary>
    /// Crash evidence since <paramref name="sinceUtc"/>: application crash
    /// events filtered by <c>CrashReportRules.NamesWelmeTor</c>, followed by
    /// the power-loss and shutdown events from the System log.
    /// </summary>
    public static IReadOnlyList<CrashEventRow> ReadCrashEvidence(DateTime sinceUtc)
    {
        long ms = MsSince(sinceUtc);
        var rows = new List<CrashEventRow>();
        // Application crash rows come first, then System power rows. Each log is read newest first
        // and capped at 200 kept rows, so the result holds at most 400 rows.
        ReadRows(rows, "Application", $"*[System[{ApplicationCrashIds} and TimeCreated[timediff(@SystemTime) <= {ms}]]]", CrashReportRules.NamesWelmeTor);
        ReadRows(rows, "System", $"*[System[{PowerAndShutdownProviders} and TimeCreated[timediff(@SystemTime) <= {ms}]]]", null);
        return rows;
    }

    private static void ReadRows(
        List<CrashEventRow> rows,
        string logName,
        string xPathQuery,
        Func<string, bool>? messageFilter)
    {
        try
        {
            // ReverseDirection returns the newest events first, so when the cap is reached the
            // oldest matches are the ones dropped.
            var query = new EventLogQuery(logName, PathType.LogName, xPathQuery)
            {
                ReverseDirection = true,
            };
            using var reader = new EventLogReader(query);
            int kept = 0;
            // The cap counts only rows actually added. Events rejected by the filter or lacking a
            // timestamp do not use it up.
            for (var ev = reader.ReadEvent(); ev != null && kept < MaxEventsPerSection; ev = reader.ReadEvent())
            {
                // Each EventRecord is disposed here, including on the continue paths below.
                using (ev)
                {
                    string msg;
                    // If the provider's message cannot be formatted, msg is empty. An empty
                    // message then fails any name filter, so such events are dropped from filtered
                    // queries.
                    try { msg = ev.FormatDescription() ?? ""; } catch { msg = ""; }
                    if (messageFilter != null && !messageFilter(msg))
                        continue;
                    // Rows without a creation time are skipped here. AppendSection instead prints
                    // a placeholder timestamp for them.
                    if (ev.TimeCreated is not { } when)
                        continue;
                    if (msg.Length > MaxEvidenceMessageChars)
                        msg = msg[..MaxEvidenceMessageChars];
                    rows.Add(new CrashEventRow(logName, ev.Id, when.ToUniversalTime(), msg));
                    kept++;
                }
            }
        }
        catch (Exception ex)
        {
            // The failure is logged and not rethrown. Any rows added before the exception stay in
            // the list.
            App.Log("CrashReport", $"{logName} log unreadable: {ex.Message}");
        }
    }

    private const int MaxEvidenceMessageChars = 8192;

    private static void AppendSession(System.Text.StringBuilder sb)
    {
        var session = Environment.GetEnvironmentVariable("SESSIONNAME");
        // When SESSIONNAME starts with "RDP", a note about the virtual display is added. A missing
        // variable prints "(unknown)".
        var note = session != null && session.StartsWith("RDP", StringComparison.OrdinalIgnoreCase)
            ? $"{session} — RDP/remote: ddagrab captures the virtual display, not the physical console"
            : session ?? "(unknown)";
        sb.AppendLine($"Session   : {note}");
    }

    private static void AppendGpuInfo(System.Text.StringBuilder sb)
    {
        sb.AppendLine("----- GPUs / driver versions -----");
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, DriverVersion, DriverDate FROM Win32_VideoController");
            bool any = false;
            // Each video controller returned by WMI gets three lines. If the query yields none,
            // the fallback line below is printed instead.
            foreach (ManagementObject mo in searcher.Get())
            {
                any = true;
                var name = (mo["Name"] as string)?.Trim();
                var driverVer = mo["DriverVersion"] as string;
                var driverDate = mo["DriverDate"] as string;
                sb.AppendLine($"  {name}");
                sb.AppendLine($"     DriverVersion : {driverVer}");
                sb.AppendLine($"     DriverDate    : {FormatWmiDate(driverDate)}");
            }
            if (!any) sb.AppendLine("  (no video controllers reported)");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  (WMI unavailable: {ex.Message})");
        }
        sb.AppendLine();
    }

    private static void AppendTdrRegistry(System.Text.StringBuilder sb)
    {
        sb.AppendLine(@"----- TDR registry (HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers) -----");
        try
        {
            // If the key is missing, key is null and every value prints as "(default)". A present
            // value prints through its ToString.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers");
            foreach (var name in new[] { "TdrDelay", "TdrDdiDelay", "TdrLevel", "TdrLimitCount", "TdrLimitTime" })
            {
                var v = key?.GetValue(name);
                sb.AppendLine($"  {name} = {(v == null ? "(default)" : v)}");
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  (registry read failed: {ex.Message})");
        }
        sb.AppendLine();
    }

    private static void AppendSection(
        System.Text.StringBuilder sb,
        string title,
        string logName,
        string xPathQuery,
        Func<string, bool>? messageFilter = null)
    {
        sb.AppendLine($"----- {title} -----");
        try
        {
            var query = new EventLogQuery(logName, PathType.LogName, xPathQuery)
            {
                ReverseDirection = true,
            };
            using var reader = new EventLogReader(query);
            var lines = new List<string>();
            // The loop stops once 200 lines are collected, so older matching events are never
            // read.
            for (var ev = reader.ReadEvent(); ev != null && lines.Count < MaxEventsPerSection; ev = reader.ReadEvent())
            {
                using (ev)
                {
                    string msg;
                    // An empty description is kept and shown with the "provider message DLL
                    // absent" text rather than being dropped. This happens unless a filter rejects
                    // it.
                    try { msg = ev.FormatDescription() ?? ""; }
                    catch { msg = ""; }
                    if (messageFilter != null && !messageFilter(msg))
                        continue;
                    var when = ev.TimeCreated.HasValue ? ev.TimeCreated.Value.ToString("yyyy-MM-dd HH:mm:ss") : "????-??-?? ??:??:??";
                    // Newlines and runs of spaces are flattened, so each event stays on one report
                    // line before the 600-character cut.
                    var flat = msg.Length == 0 ? "(no description — provider message DLL absent)" : CollapseWhitespace(msg);
                    if (flat.Length > 600) flat = flat[..600] + "…(truncated)";
                    var provider = ev.ProviderName;
                    lines.Add($"  [{when}] {provider} (Id={ev.Id}): {flat}");
                }
            }
            // "capped" appears only when the line limit was reached. More matching events may
            // exist beyond what is shown.
            sb.AppendLine($"  count: {lines.Count}{(lines.Count >= MaxEventsPerSection ? $" (capped at {MaxEventsPerSection})" : "")}");
            foreach (var line in lines)
                sb.AppendLine(line);
        }
        catch (UnauthorizedAccessException)
        {
            // This catch comes before the general one, so permission errors get their own message.
            sb.AppendLine("  (access denied reading this log)");
        }
        catch (Exception ex)
        {
            sb.AppendLine($"  (query failed: {ex.Message})");
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Any run of whitespace, including CR/LF and tabs, becomes one space, and the ends are
    /// trimmed. For example, "a \r\n  b " becomes "a b".
    /// </summary>
    private static string CollapseWhitespace(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        bool lastWasSpace = false;
        foreach (var c in s)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasSpace) sb.Append(' ');
                lastWasSpace = true;
            }
            else
            {
                sb.Append(c);
                lastWasSpace = false;
            }
        }
        return sb.ToString().Trim();
    }

    private static string FormatWmiDate(string? wmiDate)
    {
        // Strings shorter than eight characters cannot hold the year, month and day digits, so
        // they print as "(unknown)".
        if (string.IsNullOrEmpty(wmiDate) || wmiDate.Length < 8) return "(unknown)";
        // WMI dates look like 20240312000000.000000-000.
        try
        {
            // The first four characters are taken as the year, the next two as the month, and the
            // two after that as the day. The time and offset parts are dropped.
            return $"{wmiDate[..4]}-{wmiDate[4..6]}-{wmiDate[6..8]}";
        }
        catch
        {
            return wmiDate;
        }
    }
}
