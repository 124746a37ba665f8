using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace WelmeTor.Services;

/// <summary>
/// Evaluates bay_sponsored_hole_rules client-side against the current course.
///
/// Trigger is the RULE VERSION, not the course: OnVersionChanged pulls the rules and clears the
/// per-course cache; the next round, GetPopupsForCourseAsync re-evaluates lazily.
/// </summary>
public sealed class SponsoredHoleService
{
    public static SponsoredHoleService? Current { get; private set; }

    public SponsoredHoleService()
    {
        Current = this;
    }

    private readonly Dictionary<string, List<HolePopup>> _cache
        = new(StringComparer.OrdinalIgnoreCase);

    private List<SponsoredHoleRuleDto> _rules = new();

    private int? _lastVersion;
    private DateTime? _lastFetchUtc;
    private string? _lastFetchError;

    // How many times the rule set has been loaded.
    public int RulesEpoch { get; private set; }

    /// <summary>
    /// Rule-keys of the sponsor images the CURRENT round has fired. The diagnostics report
    /// prints these alongside the candidate list.
    /// </summary>
    public Func<IReadOnlyCollection<string>>? FiredKeysProvider { get; set; }

    public Task InitializeAsync() => TryRefreshRulesAsync();

    /// <summary>
    /// Returns popups for the given course. Each hole's copy and banner come from its OWN
    /// matching rule (message/image_url per rule, not one shared version content).
    /// </summary>
    public async Task<List<HolePopup>> GetPopupsForCourseAsync(string courseName)
    {
        if (_cache.TryGetValue(courseName, out var cached))
            return cached;

        var epoch = RulesEpoch;
        var popups = await BuildRulePopupsForCourseAsync(courseName);
        if (epoch == RulesEpoch)
            _cache[courseName] = popups;
        return popups;
    }

    /// <summary>
    /// Called with the rule version delivered on a heartbeat. A change pulls the rules and drops
    /// the per-course cache so the next round re-evaluates. Same version = nothing, and crucially
    /// NO network call. _lastVersion is committed only after a successful RULES fetch, so a
    /// failed fetch is retried on every subsequent call.
    /// </summary>
    public async Task OnVersionChanged(int newVersion)
    {
        if (newVersion == _lastVersion)
            return;

        if (await TryRefreshRulesAsync())
            _lastVersion = newVersion;
    }

    private async Task<bool> TryRefreshRulesAsync()
    {
        try
        {
            var sub = ((App)Application.Current).SubscriptionService;
            if (sub?.IsSubscriptionLicensed != true)
                return false;

            using var client = sub.CreateClient();

            var rulesResp = await client.GetAsync(
                $"{sub.ApiBaseUrl}/api/sponsored-holes/rules");
            if (!rulesResp.IsSuccessStatusCode)
            {
                _lastFetchError = $"HTTP {(int)rulesResp.StatusCode}";
                return false;
            }

            var json = await rulesResp.Content.ReadAsStringAsync();
            var apiResp = JsonSerializer.Deserialize<SponsoredHolesRulesApiResponse>(json);

            _rules = apiResp?.Rules ?? new List<SponsoredHoleRuleDto>();
            _cache.Clear();
            RulesEpoch++;
            _lastFetchUtc = DateTime.UtcNow;
            _lastFetchError = null;
            App.Log("SponsoredHoles",
                $"Loaded {_rules.Count} sponsorship rule(s) via /rules (v{apiResp?.Version})");
            foreach (var r in _rules)
                App.Log("SponsoredHoles",
                    $"  rule {r.Id} {DescribeMatch(r.Match)} priority={r.Priority} " +
                    $"banner={(string.IsNullOrEmpty(r.ImageUrl) ? "none" : r.ImageUrl)}");

            return true;
        }
        catch (Exception ex)
        {
            _lastFetchError = ex.Message;
            App.Log("SponsoredHoles", $"rules fetch failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Builds one popup per hole that has at least one matching rule. When several rules
    /// match the same hole (e.g. global rule + a specific course/hole rule), only the
    /// highest-priority one wins — that's the rule's whole point.
    /// </summary>
    private async Task<List<HolePopup>> BuildRulePopupsForCourseAsync(string courseName)
    {
        var perHole = _rules
            .Where(r => r.Match != null && CourseApplies(r.Match, courseName))
            .GroupBy(r => r.Match.Hole)
            .Select(g => g.OrderByDescending(r => r.Priority)
                           .ThenBy(r => r.Id)
                           .First())
            .ToList();

        var result = new List<HolePopup>(perHole.Count);
        foreach (var rule in perHole)
        {
            int holeNumber = rule.Match.Hole;

            // Per-hole copy and banner from THIS rule.
            string? imagePath =
                await BannerService.DownloadBannerAsync(rule.ImageUrl, courseName, holeNumber);

            result.Add(new HolePopup(courseName, holeNumber, rule.Message, imagePath));
        }

        return result;
    }

    /// <summary>
    /// One-line state for the diagnostics report — a failed refresh is named, never omitted.
    /// </summary>
    public string DescribeRuleState()
    {
        if (_lastFetchUtc == null)
            return _lastFetchError != null ? $"fetch failed ({_lastFetchError})" : "no rules fetched yet";

        string fetched = _lastFetchUtc.Value.ToLocalTime().ToString("HH:mm");
        string version = _lastVersion?.ToString() ?? "?";
        string failure = _lastFetchError == null ? "" : $", last refresh failed ({_lastFetchError})";
        return $"{_rules.Count} rule(s), v{version}, fetched {fetched}{failure}";
    }

    // Diagnostics (read-only): what the backend holds, what was fetched, which rules the
    // evaluated courses matched, and which banner images those produce.
    public string BuildDiagnosticsReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Sponsored holes");
        sb.AppendLine("===============");
        sb.AppendLine($"last delivered version : {_lastVersion?.ToString() ?? "(none — heartbeat has not carried one)"}");
        sb.AppendLine($"rules epoch            : {RulesEpoch}");
        sb.AppendLine($"last successful fetch  : {_lastFetchUtc?.ToString("u") ?? "(never)"}");
        sb.AppendLine($"last fetch error       : {_lastFetchError ?? "(none)"}");
        sb.AppendLine($"rules held             : {_rules.Count}");
        sb.AppendLine();

        // The candidate set. Each line is one thing that CAN fire — its match, its priority, and
        // the message and banner it would produce.
        foreach (var r in _rules)
        {
            sb.AppendLine($"  rule {r.Id}  priority={r.Priority}  {DescribeMatch(r.Match)}");
            sb.AppendLine($"      message : {r.Message}");
            sb.AppendLine($"      banner  : {(string.IsNullOrEmpty(r.ImageUrl) ? "(none)" : r.ImageUrl)}");
        }

        if (_rules.Count > 0) sb.AppendLine();

        // What each evaluated course produced. One line per hole, because the win rule
        // (highest priority, then lowest id, per hole) is the difference between three
        // candidates on a hole and one popup on it.
        sb.AppendLine($"evaluated courses      : {_cache.Count}");
        foreach (var (course, popups) in _cache)
        {
            sb.AppendLine($"  \"{course}\" → {popups.Count} popup(s)");
            foreach (var p in popups.OrderBy(p => p.HoleNumber))
                sb.AppendLine($"      hole {p.HoleNumber}: banner={p.ImagePath ?? "(text only)"}");
        }

        sb.AppendLine();
        // What the round actually fired.
        var fired = FiredKeysProvider?.Invoke();
        sb.AppendLine(fired == null
            ? "fired this round       : (no round service attached)"
            : "fired this round       : " + (fired.Count == 0 ? "(none)" : string.Join(", ", fired)));

        sb.AppendLine();
        // The banner cache directory and its files; filenames carry the hole, so read them
        // against the rules above.
        sb.AppendLine($"banner cache dir       : {BannerService.BannerDir}");
        try
        {
            foreach (var f in Directory.EnumerateFiles(BannerService.BannerDir)
                                       .OrderBy(f => f))
                sb.AppendLine($"  {Path.GetFileName(f)}  {new FileInfo(f).Length} B  {File.GetLastWriteTimeUtc(f):u}");
        }
        catch (Exception e) { sb.AppendLine($"  (unreadable: {e.Message})"); }

        return sb.ToString();
    }

    /// <summary>
    /// A human-readable reading of a match, for the diagnostics block. Unknown TYPES are named
    /// rather than rendered as a blank.
    /// </summary>
    private static string DescribeMatch(RuleMatchDto? match) => match == null
        ? "match=(none)"
        : match.Type switch
        {
            "exact"          => $"exact \"{match.Course}\" hole {match.Hole}",
            "course_subset"  => $"course_subset [{string.Join(", ", match.Courses ?? new())}] hole {match.Hole}",
            "every_course"   => $"every_course hole {match.Hole}",
            _                => $"unknown type \"{match.Type}\" hole {match.Hole}",
        };

    private static bool CourseApplies(RuleMatchDto match, string courseName) => match.Type switch
    {
        "exact"         => string.Equals(match.Course, courseName, StringComparison.OrdinalIgnoreCase),
        "course_subset" => match.Courses?.Any(c => string.Equals(c, courseName, StringComparison.OrdinalIgnoreCase)) == true,
        "every_course"  => true,
        _ => false,
    };
}
