/*
 * Measures the disk usage of discovered target trees and fixed drives, deletes old or over-cap
 * items under configured rules or on request, and keeps a short history of cleanup results. A
 * scheduler calls OnTick, which only starts background tasks. The first is a measurement five
 * minutes after construction and then every six hours, followed by a policy run that cleans each
 * enabled rule's trees unless the bay is busy or a stand-down holds it. PerformRequestAsync serves
 * client measure and clean actions. All of these share the single-slot _work gate, so one measure,
 * clean or policy run executes at a time, and they publish state under _lock for BuildBlock to
 * copy into a heartbeat.
 */
using System.IO;
using System.Text.Json;
using WelmeTor.Models;

namespace WelmeTor.Services.DiskUsage;

public sealed class DiskCleanupService
{
    /// <summary>
    /// The constructor reads the cleanup history from this JSON array of DiskCleanupResult in the
    /// user's application data folder, and Record rewrites it.
    /// </summary>
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WelmeTor", "disk-cleanups.json");

    private const string Log = "DiskCleanup";
    public static readonly TimeSpan FirstMeasureDelay = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan MeasureInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// The probes are delegates, so each run reads the current options and host state instead of
    /// values captured at construction.
    /// </summary>
    private readonly Func<DiskCleanupOptions> _options;
    /// <summary>
    /// Returns null when the bay is idle and a reason string otherwise; that string becomes the log
    /// detail of a bay_busy skip.
    /// </summary>
    private readonly Func<string?> _busyReason;
    private readonly Func<bool> _isViewRunning;
    private readonly Func<bool> _standDownStanding;
    private readonly HoldNotice _standDownNotice = new();
    /// <summary>
    /// Measurement, policy and request work share this one slot. Scheduled tasks try it with zero
    /// timeout and give up, while requests wait for it.
    /// </summary>
    private readonly SemaphoreSlim _work = new(1, 1);
    /// <summary>
    /// Guards _measurement, _measuredAtUtc, _policyDue, _cleanups and _skipReportedThisCycle, which
    /// worker tasks write and BuildBlock reads.
    /// </summary>
    private readonly object _lock = new();

    private DateTime _nextMeasureUtc = DateTime.UtcNow + FirstMeasureDelay;
    private bool _firstMeasureDone;
    private Dictionary<string, object?>? _measurement;
    private DateTime? _measuredAtUtc;
    /// <summary>
    /// Set after each measurement when any rule is enabled, and kept true when a tree was deferred,
    /// so later ticks retry the policy run without measuring again.
    /// </summary>
    private bool _policyDue;
    /// <summary>
    /// Holds the newest result per key and path, case-insensitive, and Record caps it at 32
    /// entries.
    /// </summary>
    private readonly Dictionary<string, DiskCleanupResult> _cleanups =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the dedupe keys of skip rows already reported. Each scheduled measurement clears it,
    /// so a condition that blocks all day yields one row per cycle.
    /// </summary>
    private readonly HashSet<string> _skipReportedThisCycle = new(StringComparer.OrdinalIgnoreCase);

    public DiskCleanupService(Func<DiskCleanupOptions> options, Func<string?> busyReason,
                              Func<bool>? isViewRunning = null, Func<bool>? standDownStanding = null)
    {
        _options = options;
        _busyReason = busyReason;
        // By default, the stand-down probe reads the static StandDownService flag and the VIEW
        // probe checks for a running process of that name.
        _standDownStanding = standDownStanding ?? (() => StandDownService.HoldsMaintenance);
        _isViewRunning = isViewRunning ?? (() => IsProcessRunning("VIEW"));
        LoadCleanups();
    }

    // ---- scheduler-thread hooks: no file IO here, ever -----------------------

    /// <summary>
    /// One scheduler tick. Starts the measurement/policy task when one is due;
    /// never awaits.
    /// </summary>
    public void OnTick()
    {
        // The started tasks still take the slot with zero timeout, so a task that loses it simply
        // returns.
        if (_work.CurrentCount == 0) return;
        var now = DateTime.UtcNow;
        // While SimulatorStatusReads.Held is set the measurement is not rescheduled, so it runs on
        // the first tick after the hold clears; meanwhile a due policy run can still start.
        if (now >= _nextMeasureUtc && !SimulatorStatusReads.Held)
        {
            _nextMeasureUtc = now + MeasureInterval;
            var trigger = _firstMeasureDone ? "schedule" : "startup";
            _firstMeasureDone = true;
            // Returns before the policy check because MeasureThenPolicyAsync runs the policy
            // itself after measuring.
            _ = Task.Run(() => MeasureThenPolicyAsync(trigger));
            return;
        }
        bool due;
        lock (_lock) due = _policyDue;
        // Starts a policy-only retry for trees deferred earlier by busy, stand-down or interrupted
        // runs.
        if (due) _ = Task.Run(RunPolicyAsync);
    }

    /// <summary>The <c>disk_usage</c> heartbeat block plus its change key, or null
    /// when nothing has been measured yet (the block is then omitted).</summary>
    public (Dictionary<string, object?>? Block, string Key) BuildBlock()
    {
        lock (_lock)
        {
            if (_measurement == null) return (null, "");
            // A new Dictionary: the measured block itself is never mutated after
            // it lands here.
            var block = new Dictionary<string, object?>(_measurement)
            {
                ["cleanups"] = _cleanups.Values
                    .OrderBy(c => c.AtUtc)
                    .Select(c => c.ToBody()).ToList()
            };
            // The key changes with each measurement and each recorded cleanup.
            var key = $"{_measuredAtUtc:O}|{_cleanups.Count}|"
                      + $"{(_cleanups.Count == 0 ? "" : _cleanups.Values.Max(c => c.AtUtc).ToString("O"))}";
            // Example: with three recorded cleanups the key is the measurement time, then 3, then
            // the newest cleanup time, all in round-trip format. With none it ends in |0|. A new
            // measurement, a new row or a newer replacement row changes it.
            return (block, key);
        }
    }

    // ---- request-watch actions (worker thread, own task) --------------------

    public async Task<(Dictionary<string, object?>? Body, string? Error)> PerformRequestAsync(
        PendingDiskCleanup request)
    {
        // Normalises case and whitespace, so " Clean " is accepted, while a null action becomes
        // empty and is rejected.
        var action = (request.Action ?? "").Trim().ToLowerInvariant();
        if (action is not ("measure" or "clean"))
            return (null, "unsupported_action");
        // Validation runs before the gate, so rejected requests never wait behind running work.
        if (action == "clean" && request.Targets.Count == 0)
            return (null, "invalid_request");
        // Waits with no timeout, so a request queues behind a running measurement or policy run
        // instead of being dropped.
        await _work.WaitAsync().ConfigureAwait(false);
        try
        {
            var results = new List<DiskCleanupResult>();
            if (action == "clean")
            {
                var specs = DiskTargetCatalog.Discover(_isViewRunning);
                // Duplicate keys in one request are cleaned once, using the RetainDays of the
                // first occurrence.
                foreach (var target in request.Targets.DistinctBy(
                             t => t.Key, StringComparer.OrdinalIgnoreCase))
                {
                    var retain = DiskUsageRules.ClampRetainDays(target.RetainDays);
                    var matching = specs.Where(s => s.Key.Equals(target.Key,
                        StringComparison.OrdinalIgnoreCase)).ToList();
                    if (matching.Count == 0)
                    {
                        // An unknown key gives a skipped row with null root and profile, which
                        // Record stores under the key followed by a bare "|".
                        results.Add(DiskCleanupResult.Skipped(target.Key, null, null,
                            DateTime.UtcNow, "request", "not_cleanable",
                            retain, null));
                        continue;
                    }
                    // A client cannot widen a target: only the host's own
                    // discovered, bounded specs for this key are used.
                    foreach (var spec in matching)
                        results.Add(CleanTree(spec, retain, null, "request",
                            shouldStop: () => false));
                }
                // Skipped rows also enter history. The cleans above pass no size cap and a
                // shouldStop that never fires, so a requested clean is not cut short when the bay
                // turns busy.
                Record(results);
            }
            // Every request ends with a fresh measurement, so the returned block shows sizes after
            // deletion and carries the rows just recorded.
            Measure(action == "clean" ? "after_cleanup" : "request");
            var block = BuildBlock().Block;
            return (new Dictionary<string, object?>
            {
                ["action"] = action,
                ["results"] = results.Select(r => r.ToBody()).ToList(),
                ["disk_usage"] = block
            }, null);
        }
        finally { _work.Release(); }
    }

    // ---- the shared run phase (worker thread, own task) ---------------------

    private async Task MeasureThenPolicyAsync(string trigger)
    {
        // A zero-timeout take: if a request holds the slot, this scheduled measurement is dropped
        // until the next interval.
        if (!await _work.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            Measure(trigger);
            lock (_lock)
            {
                // Options are read under the lock so that _policyDue and the cleared skip set
                // change together.
                var o = _options();
                _policyDue = DiskUsageRules.EnabledRules(o).Any();
                _skipReportedThisCycle.Clear();
            }
        }
        catch (Exception ex) { App.Log(Log, "measurement failed: " + ex.Message); }
        finally { _work.Release(); }
        // The slot is released before the policy run takes it again, so a request can slip in
        // between. The policy run then returns at once, _policyDue stays as set, and a later tick
        // retries.
        await RunPolicyAsync().ConfigureAwait(false);
    }

    private async Task RunPolicyAsync()
    {
        if (!await _work.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            // A return here still passes through finally, which releases the slot.
            lock (_lock) { if (!_policyDue) return; }
            var enabled = DiskUsageRules.EnabledRules(_options()).ToList();
            if (enabled.Count == 0)
            {
                // With no enabled rules the run stops being due until the next measurement
                // recomputes it.
                lock (_lock) _policyDue = false;
                return;
            }
            // A standing stand-down owns the host: nothing is deleted alongside it.
            if (PolicyHeldByStandDown()) return;
            var specs = DiskTargetCatalog.Discover(_isViewRunning);
            var results = new List<DiskCleanupResult>();
            var overBudget = false;
            // Only cleanable specs whose key matches the rule key exactly, with ordinal
            // comparison, are visited.
            foreach (var (key, rule) in enabled)
            {
                var retain = DiskUsageRules.ClampRetainDays(rule.RetainDays);
                foreach (var spec in specs.Where(s => s.Key == key && s.Cleanable))
                {
                    // Re-checked per tree: a stand-down can land mid-run, and the
                    // trees not yet cleaned wait for the next idle gap.
                    if (_standDownStanding())
                    {
                        // Deferred without a result row; overBudget keeps the run due.
                        overBudget = true;
                        continue;
                    }
                    var busy = _busyReason();
                    if (busy != null)
                    {
                        overBudget = true;
                        ReportSkipOnce(results, spec, "bay_busy", retain, rule.MaxGb, busy);
                        continue;
                    }
                    // shouldStop lets deletion end mid-tree when the bay turns busy.
                    // onlyIfSelected makes CleanTree return null when nothing qualifies.
                    var r = CleanTree(spec, retain, rule.MaxGb, "schedule",
                                      shouldStop: () => _busyReason() != null,
                                      onlyIfSelected: true);
                    if (r == null) continue;                      // nothing old, nothing over cap
                    // Skipped and interrupted trees keep the run due. An error status falls
                    // through and is recorded like a success, without keeping the run due.
                    if (r.Status is "skipped" or "interrupted")
                    {
                        overBudget = true;
                        if (r.Status == "skipped")
                            ReportSkipOnce(results, spec, r.SkippedReason, retain, rule.MaxGb, null);
                        else results.Add(r);                      // partial progress already counts
                        continue;
                    }
                    results.Add(r);
                }
            }
            // Stays due for the next gap only when a tree was deferred.
            lock (_lock) _policyDue = overBudget;
            // If the run only deferred silently or found nothing, it writes no history and does
            // not measure again.
            if (results.Count == 0) return;
            Record(results);
            Measure("after_cleanup");
        }
        catch (Exception ex) { App.Log(Log, "policy run failed: " + ex.Message); }
        finally { _work.Release(); }
    }

    /// <summary>A standing registered stand-down owns the host: skip the run, log
    /// the edge once, and leave it due so it is made when the slot closes.</summary>
    private bool PolicyHeldByStandDown()
    {
        var holding = _standDownStanding();
        // Observe reports the edges of the holding flag, so the start and the end of a hold are
        // each logged once while every call returns the current state.
        switch (_standDownNotice.Observe(holding, ""))
        {
            case HoldEdge.Began:
                App.LogAlways(Log, "policy run held: a stand-down is standing on this bay, " +
                                   "so nothing is deleted; the run stays due and is made when " +
                                   "the stand-down ends");
                break;
            case HoldEdge.Ended:
                App.LogAlways(Log, "policy run no longer held by a stand-down; carrying on");
                break;
        }
        // When this returns true the caller returns early, leaving _policyDue set for a later
        // tick.
        return holding;
    }

    /// <summary>One row per key+root+reason per run cycle: a run deferred by one
    /// condition all day must not write identical rows.</summary>
    private void ReportSkipOnce(List<DiskCleanupResult> results, DiskTargetSpec spec, string reason,
                      int retain, int? maxGb, string? detail)
    {
        // Example: two roots of one key get separate rows, but the same tree blocked by bay_busy
        // twice in one cycle gets only one row.
        var dedupe = $"{spec.Key}|{spec.Root}|{reason}";
        lock (_lock) { if (!_skipReportedThisCycle.Add(dedupe)) return; }
        App.Log(Log,
            $"{spec.Key} at {spec.Root}: policy run deferred ({reason}{(detail != null ? ": " + detail : "")})");
        results.Add(DiskCleanupResult.Skipped(spec.Key, spec.Root, spec.Profile,
            DateTime.UtcNow, "schedule", reason, retain, maxGb));
    }

    // ---- scan + delete pipeline (worker thread, under _work) ----------------

    /// <summary>Scans one discovered tree, selects age work plus the size-cap backstop
    /// when <paramref name="maxGb"/> is set, and deletes it. Returns null when
    /// <paramref name="onlyIfSelected"/> is set and nothing qualifies.</summary>
    private DiskCleanupResult? CleanTree(DiskTargetSpec spec, int retainDays, int? maxGb,
                                         string trigger, Func<bool> shouldStop,
                                         bool onlyIfSelected = false)
    {
        var now = DateTime.UtcNow;
        // Specs that are not cleanable are reported without scanning, and the access-denied flag
        // chooses the reason.
        if (!spec.Cleanable)
            return DiskCleanupResult.Skipped(spec.Key, spec.Root, spec.Profile, now, trigger,
                spec.AccessDenied ? "access_denied" : "not_cleanable",
                retainDays, maxGb);
        var scan = DiskTreeScanner.Scan(spec);
        if (scan.Status == "access_denied")
            return DiskCleanupResult.Skipped(spec.Key, spec.Root, spec.Profile, now, trigger,
                "access_denied", retainDays, maxGb);
        // A scan error yields an error row with zero counts and the scan's message.
        if (scan.Status == "error")
            return new DiskCleanupResult(spec.Key, spec.Root, spec.Profile, now, trigger,
                "error", null, scan.Error, retainDays, maxGb, 0, 0, 0, 0L);

        var selection = DiskUsageRules.Select(scan.Items!, scan.Bytes ?? 0, now, retainDays, DiskUsageRules.MaxBytes(maxGb));
        // Without onlyIfSelected, an empty selection still goes through Delete and produces a
        // result row.
        if (onlyIfSelected && selection.Items.Count == 0) return null;

        // shotdata is VIEW's live store: nothing is deleted from it while VIEW
        // is running.
        if (spec.Key == "jallelia_shotdata" && selection.Items.Count > 0 && _isViewRunning())
            return DiskCleanupResult.Skipped(spec.Key, spec.Root, spec.Profile, now, trigger,
                "view_running", retainDays, maxGb);

        App.Log(Log, $"{spec.Key} at {spec.Root}: deleting {selection.Items.Count} item(s), " +
                     $"{selection.Bytes:N0} bytes (retain {retainDays} d" +
                     $"{(maxGb is { } g ? $", cap {g} GB" : "")}, {trigger})");
        // The cutoff is computed once as now minus DiskUsageRules.Floor, and shouldStop is passed
        // through so deletion can end early.
        var outcome = DiskTreeScanner.Delete(spec.Root, selection.Items,
            now - DiskUsageRules.Floor, shouldStop);
        // Interrupted takes precedence over partial: a stopped run with failures reports
        // interrupted and the bay_busy reason, and FirstError is still kept.
        var status = outcome.Interrupted ? "interrupted"
                     : outcome.FailedFiles > 0 ? "partial"
                     : "ok";
        // A scheduled run whose selection has ByThreshold set is reported with the threshold
        // trigger; request runs keep the request trigger.
        var reportedTrigger = trigger == "schedule" && selection.ByThreshold ? "threshold" : trigger;
        App.Log(Log, $"{spec.Key} at {spec.Root}: {status}, {outcome.DeletedItems} item(s) / " +
                     $"{outcome.DeletedFiles} file(s) deleted, {outcome.FreedBytes:N0} bytes freed, " +
                     $"{outcome.FailedFiles} failed" +
                     $"{(outcome.FirstError != null ? " (first: " + outcome.FirstError + ")" : "")}");
        // The row is stamped at completion, so BuildBlock ordering and the 32-row cap follow
        // finish times.
        return new DiskCleanupResult(spec.Key, spec.Root, spec.Profile, DateTime.UtcNow,
            reportedTrigger, status,
            outcome.Interrupted ? "bay_busy" : null,
            outcome.FailedFiles > 0 ? outcome.FirstError : null,
            retainDays, maxGb, outcome.DeletedItems, outcome.DeletedFiles,
            outcome.FailedFiles, outcome.FreedBytes);
    }

    // ---- measurement (worker thread, under _work) ---------------------------

    private void Measure(string trigger)
    {
        // started is also the reference time for older_than_bytes, so every target is judged
        // against the same instant.
        var started = DateTime.UtcNow;
        // At most 32 specs are scanned per measurement, and any beyond that are left out of the
        // block.
        const int maxMeasuredEntries = 32;
        var specs = DiskTargetCatalog.Discover(_isViewRunning);
        var targets = new List<Dictionary<string, object?>>();
        foreach (var spec in specs.Take(maxMeasuredEntries))
        {
            var scan = DiskTreeScanner.Scan(spec);
            // A target that could not be fully enumerated publishes no item count,
            // ages, or older-than bytes.
            var complete = spec.IsItem != null && scan.Bytes != null;
            // Only ok and partial scans call the detail provider and can be published as
            // cleanable.
            var measured = scan.Status is "ok" or "partial";
            Dictionary<string, object?>? detail = null;
            if (measured)
            {
                // Contained: a failing detail provider must not blank the tree's
                // size row.
                try { detail = spec.Detail?.Invoke(); }
                catch (Exception ex) { App.Log(Log, spec.Key + " detail failed: " + ex.Message); }
            }
            // Example: a scan that has bytes but a spec with null IsItem publishes bytes and
            // files, while items, ages and older_than_bytes stay null.
            targets.Add(new Dictionary<string, object?>
            {
                ["key"] = spec.Key,
                ["path"] = spec.Root,
                ["profile"] = spec.Profile,
                ["status"] = scan.Status,
                ["error"] = scan.Error,
                ["bytes"] = scan.Bytes,
                ["files"] = scan.Files,
                ["items"] = complete ? scan.Items!.Count : null,
                ["oldest_at"] = complete && scan.Items!.Count > 0
                    ? scan.Items.Min(i => i.LastWriteUtc).ToString("O") : null,
                ["newest_at"] = complete && scan.Items!.Count > 0
                    ? scan.Items.Max(i => i.LastWriteUtc).ToString("O") : null,
                ["older_than_bytes"] = spec.Cleanable && complete
                    ? DiskUsageRules.OlderThanBytes(scan.Items!, started) : null,
                ["cleanable"] = spec.Cleanable && measured,
                ["detail"] = detail
            });
        }
        var completed = DateTime.UtcNow;
        var block = new Dictionary<string, object?>
        {
            ["measured_at"] = completed.ToString("O"),
            ["trigger"] = trigger,
            ["duration_ms"] = (long)(completed - started).TotalMilliseconds,
            ["drives"] = Drives(),
            ["targets"] = targets
        };
        // The whole block is swapped in under the lock, and BuildBlock copies it, so readers never
        // see a half-built block.
        lock (_lock) { _measurement = block; _measuredAtUtc = completed; }
        // Sizes are logged in decimal megabytes: 2,500,000,000 bytes shows as 2,500 MB. A target
        // without a long byte count shows its status instead.
        App.Log(Log, $"measured {targets.Count} tree(s) in {(completed - started).TotalMilliseconds:N0} ms " +
                     $"({trigger}): " + string.Join(", ", targets.Select(t =>
                         $"{t["key"]}={(t["bytes"] is long b ? $"{b / 1_000_000:N0} MB" : t["status"])}")));
    }

    private static List<Dictionary<string, object?>> Drives()
    {
        // The system flag compares each drive root with the root of the system directory, ignoring
        // case.
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
        var list = new List<Dictionary<string, object?>>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                // Only fixed, ready drives are listed, and a drive whose properties throw is
                // dropped alone.
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                list.Add(new Dictionary<string, object?>
                {
                    ["root"] = d.RootDirectory.FullName,
                    ["label"] = string.IsNullOrEmpty(d.VolumeLabel) ? null : d.VolumeLabel,
                    ["format"] = d.DriveFormat,
                    ["total_bytes"] = d.TotalSize,
                    ["free_bytes"] = d.AvailableFreeSpace,
                    ["system"] = string.Equals(d.RootDirectory.FullName, systemRoot,
                                               StringComparison.OrdinalIgnoreCase)
                });
            }
            catch { /* unreadable drive: absent from the block */ }
            // The list stops once it holds 26 drives.
            if (list.Count >= 26) break;
        }
        return list;
    }

    // ---- persistence ---------------------------------------------------------

    private void Record(IEnumerable<DiskCleanupResult> results)
    {
        lock (_lock)
        {
            // A new result replaces the earlier one for the same key and path, so history holds
            // the latest outcome per tree.
            foreach (var r in results) _cleanups[r.Key + "|" + r.Path] = r;
            // Keep only the newest 32 rows, in memory and on disk.
            foreach (var stale in _cleanups.OrderByDescending(kv => kv.Value.AtUtc)
                                           .Skip(32).Select(kv => kv.Key).ToList())
                _cleanups.Remove(stale);
            // The file is written under the lock, keeping memory and disk in step when calls
            // overlap.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                File.WriteAllText(StorePath,
                    JsonSerializer.Serialize(_cleanups.Values.ToList()));
            }
            catch (Exception ex) { App.Log(Log, "could not persist cleanup results: " + ex.Message); }
        }
    }

    private void LoadCleanups()
    {
        try
        {
            if (!File.Exists(StorePath)) return;
            var list = JsonSerializer.Deserialize<List<DiskCleanupResult>>(File.ReadAllText(StorePath));
            if (list == null) return;
            // Rows are not trimmed on load, so the 32-row cap applies at the next Record; later
            // rows with the same key overwrite earlier ones.
            foreach (var r in list) _cleanups[r.Key + "|" + r.Path] = r;
        }
        catch (Exception ex) { App.Log(Log, "cleanup history unreadable, starting empty: " + ex.Message); }
    }

    // ---- small probes (contained: neither may take the tick down) -----------

    private static bool IsProcessRunning(string name)
    {
        try
        {
            // Each Process handle is disposed once the count is read, and any failure counts as
            // not running.
            var procs = System.Diagnostics.Process.GetProcessesByName(name);
            try { return procs.Length > 0; }
            finally { foreach (var p in procs) p.Dispose(); }
        }
        catch { return false; }
    }
}
