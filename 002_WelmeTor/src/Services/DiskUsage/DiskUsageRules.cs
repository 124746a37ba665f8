/*
 * Pure helpers decide which items under a cleanup root may be deleted, alongside string constants
 * used as rule keys, triggers and statuses in replies. Select sorts items oldest first and picks
 * by age, then optionally keeps picking to meet a byte quota, with both passes stopped by the
 * 24-hour Floor. IsDirectChild limits paths to the root's immediate children, and EnabledRules
 * yields the enabled rules from options. MaxBytes turns a GB quota into bytes, and OlderThanBytes
 * builds a cumulative age histogram. No method keeps state, and the caller always supplies nowUtc.
 */
using WelmeTor.Models;

namespace WelmeTor.Services.DiskUsage;

/// <summary>
/// 純函式：年齡門檻 + 配額鐵則。週期 enqueue 與手動 request 都走這裡，
/// 控制台「清理現在」也不能繞開 retainDays。
/// <list type="bullet">
///   <item>非 24h 絕不刪（Floor 閘：cutoff 與 maxBytes 兩段選取共用）</item>
///   <item>非根目錄直接子項整體拒絕（IsDirectChild 逐條過濾）</item>
/// </list>
/// </summary>
public static class DiskUsageRules
{
    public const int MinRetainDays = 1;
    /// <summary>10 年安全上限。</summary>
    public const int MaxRetainDays = 3650;
    /// <summary>
    /// Decimal gigabytes (10^9, not 2^30): a quota of 5 becomes 5,000,000,000 bytes.
    /// </summary>
    public const long BytesPerGb = 1_000_000_000;

    // ── per-rule 子把手 key（對外契約；reply.rules[] 也回這些 key）
    public const string KeyJalleliaShotData = "jallelia_shotdata";
    public const string KeyJalleliaLocalData = "jallelia_localdata";
    public const string KeyGspConnectLogs = "gspconnect_logs";

    public const string KeyGsProLocalData = "gspro_localdata";
    public const string KeyGsProCourses = "gspro_courses";
    public const string KeyWelmeTor = "welmetor";

    // ── reply.trigger（對外契約）
    public const string TriggerStartup = "startup";
    public const string TriggerSchedule = "schedule";
    public const string TriggerRequest = "request";
    public const string TriggerAfterCleanup = "after_cleanup";
    public const string TriggerThreshold = "threshold";

    // ── per-rule status / reason / skipReason（對外用字）
    public const string StatusOk = "ok";
    public const string StatusAccessDenied = "access_denied";
    public const string StatusPartial = "partial";
    public const string StatusError = "error";
    public const string StatusSkipped = "skipped";
    public const string StatusInterrupted = "interrupted"; // 迴合中斷，partial，下一輪續跑
    public const string SkipViewRunning = "view_running";
    public const string SkipAccessDenied = "access_denied";
    public const string SkipNotCleanable = "not_cleanable";
    public const string SkipBayBusy = "bay_busy";

    /// <summary>天數 clamp：1..10 年，避免極端值讓 TimeSpan 溢位。</summary>
    public static int ClampRetainDays(int days) => Math.Clamp(days, MinRetainDays, MaxRetainDays);

    /// <summary>「啟用哪幾把」唯一真實來源：收集器註冊與設定投影都呼這裡，避免兩套啟用集合語意。</summary>
    public static IEnumerable<(string Key, DiskCleanupRule Rule)> EnabledRules(DiskCleanupOptions? options)
    {
        // Only these two rules are ever yielded, in this order; the property pattern matches only
        // a non-null rule with Enabled true, so null options yield nothing.
        if (options?.JalleliaShotData is { Enabled: true } shot) yield return (KeyJalleliaShotData, shot);
        if (options?.GspConnectLogs is { Enabled: true } logs) yield return (KeyGspConnectLogs, logs);
    }

    /// <summary>上限 clamp（1..100000 GB）→ 位元組。null（無配額）原樣。</summary>
    public static long? MaxBytes(int? maxGb) => maxGb is { } gb ? Math.Clamp(gb, 1, 100000) * BytesPerGb : null;

    /// <summary>摸底快照用：各門檻（HistogramDays）以上的累計位元組。
    /// 純函式、呼叫端給 nowUtc；key 以 InvariantCulture 格式化。</summary>
    public static Dictionary<string, long> OlderThanBytes(IEnumerable<DiskItem> items, DateTime nowUtc)
    {
        // Every threshold key starts at 0, so empty input still returns all six keys.
        var result = HistogramDays.ToDictionary(d => d.ToString(System.Globalization.CultureInfo.InvariantCulture), _ => 0L);
        foreach (var item in items)
        {
            // A timestamp in the future gives a negative age and counts toward no bucket.
            var age = nowUtc - item.LastWriteUtc;
            // The buckets are cumulative and strictly greater-than: a 40-day-old, 100-byte item
            // adds 100 to "1", "7" and "30" but not to "90".
            foreach (var d in HistogramDays)
                if (age > TimeSpan.FromDays(d)) result[d.ToString(System.Globalization.CultureInfo.InvariantCulture)] += item.Bytes;
        }
        return result;
    }

    // 摸底快照的天數門檻鍵。
    public static readonly int[] HistogramDays = { 1, 7, 30, 90, 180, 365 };

    /// <summary>24h 硬安全下限：LastWriteUtc 新於（now − 24h）的項目永不被選取。
    /// maxBytes 超額補選時同樣尊重此線。</summary>
    public static readonly TimeSpan Floor = TimeSpan.FromHours(24);

    /// <summary>純決策（Service 只負責取 items、算 TreeBytes、刪檔與記錄）。
    /// maxBytes 為 null 即無配額；retainDays 先 clamp 1..3650。
    ///
    /// 兩段皆由舊到新掃描，掃到新鮮項（新於 cutoff 或 24h 內）即 break：
    /// 先依年齡選取，有配額時再補選直到剩餘量不超過上限。
    /// </summary>
    public static Selection Select(
        IReadOnlyList<DiskItem> items, long treeBytes, DateTime nowUtc, int retainDays, long? maxBytes)
    {
        // The clamp turns 0 into 1 day and 5000 into 3650 days, which also keeps TimeSpan.FromDays
        // in range.
        var cutoff = nowUtc - TimeSpan.FromDays(ClampRetainDays(retainDays));
        var minAge = nowUtc - Floor;
        // Oldest first, with ties broken by path case-insensitively, so the selection is
        // deterministic and both passes can stop at the first new-enough item.
        var ordered = items.OrderBy(i => i.LastWriteUtc).ThenBy(i => i.Path, StringComparer.OrdinalIgnoreCase).ToList();
        var selected = new List<DiskItem>();
        long total = 0;

        foreach (var item in ordered) // Pass 1：時間
        {
            // Break instead of skip: every item after this one in the sorted list is at least as
            // new.
            if (item.LastWriteUtc >= cutoff) break;
            if (item.LastWriteUtc >= minAge) break; // 24h 下限
            selected.Add(item);
            total += item.Bytes;
        }

        // Set only if the quota pass adds at least one item.
        var byThreshold = false;
        if (maxBytes is { } cap)
            foreach (var item in ordered.Skip(selected.Count))
            {
                // Example: with treeBytes of 12 GB, a 10 GB cap and 1 GB picked by age, 11 GB
                // remain, so the oldest leftover items are taken until 10 GB or less remain.
                if (treeBytes - total <= cap) break;
                // Items newer than 24 hours are never taken, so the tree can stay over the cap.
                if (item.LastWriteUtc >= minAge) break; // 同一條線：上限清理絕不碰 24h 內
                selected.Add(item);
                total += item.Bytes;
                byThreshold = true;
            }
        // Bytes is the sum of the selected items only; treeBytes comes from the caller and may
        // include more than items.
        return new Selection(selected, total, byThreshold);
    }

    /// <summary>子目錄守門：清理只接受根目錄的直接子項，永不遞迴。
    /// false = 路徑不是根目錄的直接子項或無法解析。</summary>
    public static bool IsDirectChild(string root, string path)
    {
        // Any exception while resolving either path returns false, so an unresolvable path is
        // rejected.
        try
        {
            // Trimming a trailing separator first keeps "root\a\" as a child of root; root\a\b
            // gives parent root\a and fails, and the root itself fails too.
            var parent = Path.GetDirectoryName(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar));
            return parent is not null && string.Equals(
                Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),
                parent.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Keeps only the first max characters (500 by default); null passes through unchanged.
    /// </summary>
    public static string? Clip(string? text, int max = 500) => text is null ? null : text.Length <= max ? text : text[..max];

    /// <param name="ByThreshold">本回合是否由上限線觸發。</param>
    public sealed record Selection(IReadOnlyList<DiskItem> Items, long Bytes, bool ByThreshold);
}
