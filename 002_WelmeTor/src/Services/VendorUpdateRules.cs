using WelmeTor.Models;

namespace WelmeTor.Services;

/// Thresholds and decision rules from scheduleContract. No UI dependencies.
public static class VendorUpdateRules
{
    public const int MaxAttempts = 3;

    /// The deadline a command that omits `deadline_at` arms (scheduleWireContract search: deadline-default).
    public static readonly TimeSpan DefaultDeadline = TimeSpan.FromDays(7);

    /// What a wire reason SAYS to the listing/prompt layer; scheduleWireContract search: two-vocabularies.
    public static readonly IReadOnlyList<string> TerminalReasons =
        ["unsupported_action", "unknown_product", "not_installed", "service_unavailable",
         "apply_unsupported", "track_mismatch"];

    /// Which GSPro token governs THIS machine: the SETTING decides the
    /// release row outright — a Stable-track machine reads the stable row and
    /// a PublicBeta machine reads the beta row; otherwise (`auto` or unset)
    /// the INSTALLED build's own generation decides.
    public static string EffectiveGsproToken(string? trackSetting, bool installedIsBeta) => trackSetting?.Trim() switch
    {
        "Stable" => VendorProductWire.Gspro,
        "PublicBeta" => VendorProductWire.GsproBeta,
        _ => installedIsBeta ? VendorProductWire.GsproBeta : VendorProductWire.Gspro,
    };

    /// Whether THIS session keeps checking periodically (role
    /// scheduleContract, producer responsibility): the one of the session's
    /// tokens the machine's TRACK governs — and every non-GSPro token, which
    /// the track never applies to.
    public static bool ChecksPeriodically(string product, string effectiveGsproToken) =>
        !VendorProductWire.IsGspro(product) || product == effectiveGsproToken;

    /// How long to wait before the next periodic check. After a failure it backs off exponentially
    /// from `firstRetry` (doubling per consecutive failure), capped at the normal check interval —
    /// so a transient hiccup is retried in minutes rather than waiting a full day, while a dead
    /// releases host isn't hammered. With no failures it is the full interval.
    public static TimeSpan PeriodicCheckWait(int consecutiveFailures, TimeSpan interval, TimeSpan firstRetry)
    {
        if (consecutiveFailures <= 0) return interval;
        var backoff = firstRetry * Math.Pow(2, Math.Min(consecutiveFailures - 1, 16));
        return backoff < interval ? backoff : interval;
    }

    /// Whether a plain (unarmed) status row disarms a remembered schedule: a canceled row does,
    /// except WHILE `applying` — the work order being carried out outlives the quit that queued it.
    public static bool RowStatusDisarms(string? rowStatus, bool applying) =>
        !applying && (rowStatus is "canceled" or "cancelled");

    /// A listing is stale when the status has settled and the installed build is already at the
    /// available version — the page must not re-open about the build already on this machine.
    public static bool AvailableIsStale(VendorUpdateStatus status) =>
        !IsTransient(status.State) && status.IsAt(status.Available);

    /// A transient STATE — `checking`, `staging` or `applying` — is one slice of work still in
    /// progress, not a settled answer.
    public static bool IsTransient(string? state) => state is "checking" or "staging" or "applying";

    /// Whether the sweep must RE-READ the status file this tick. An ARMED product must refresh so the window's
    /// live detail tracks the check as its slices resolve; a REMEMBERED state that is transient (carried over
    /// from a sweep that read mid-check) must refresh to settle; one fresher than the cadence need not.
    public static bool NeedsStatusRefresh(bool armed, string? rememberedState, TimeSpan? age, TimeSpan interval) =>
        armed || rememberedState == null || age == null || IsTransient(rememberedState) || age.Value >= interval;

    /// Whether the machine's effective track governs a DIFFERENT GSPro
    /// montage than this one, so the status surfaces report the mismatch
    /// rather than acting. Only the two GSPro tokens own tracks — the
    /// other products ignore the setting. `Auto` never mismatches: it
    /// reads the installed build's own montage, so every answer is honest.
    public static bool TrackMismatch(string product, string? trackSetting)
    {
        if (!VendorProductWire.IsGspro(product)) return false;
        return trackSetting?.Trim() switch
        {
            "Stable" => product != VendorProductWire.Gspro,
            "PublicBeta" => product != VendorProductWire.GsproBeta,
            _ => false, // Auto or unset: never a mismatch
        };
    }

    /// The deadline a command may carry (scheduleWireContract: deadlines).
    /// An explicit deadline wins; otherwise `days` (zero meaning now) or the default.
    /// A `due` still in the future only ever pulls it earlier.
    public static DateTime Deadline(DateTime nowUtc, DateTime? commandDeadlineUtc, int? days, string? due)
    {
        var deadline = commandDeadlineUtc ?? nowUtc + (days is { } d && d > 0 ? TimeSpan.FromDays(d)
            : days == 0 ? TimeSpan.Zero : DefaultDeadline);
        if (due != null && DateTimeOffset.TryParse(due, null,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
        {
            var dueUtc = parsed.UtcDateTime;
            if (dueUtc > nowUtc && dueUtc < deadline) deadline = dueUtc; // due < deadline wins, never later
        }
        return deadline;
    }

    /// Command supersedes everything the producer chose (role search:
    /// wins-everything). `RequestId` is the joint key; the deadline only ever
    /// tightens — the earlier of the armed one and the command's.
    public static VendorUpdateSchedule AdoptCommand(
        VendorUpdateSchedule current, string requestId, DateTime commandDeadlineUtc) =>
        current with
        {
            RequestId = requestId,
            Source = VendorUpdateTrigger.Command,
            DeadlineUtc = current.DeadlineUtc < commandDeadlineUtc ? current.DeadlineUtc : commandDeadlineUtc,
            Acked = false,
        };

    /// vendorUpdateGovernance t1: the consent boundary for a listing the
    /// outside world armed before this machine consented. A `command` already
    /// carries its own consent (the wire outranks the toggle), so this is only
    /// the POLICY door.
    public static bool PolicyCovers(VendorAutoUpdatePolicy policy, string product) =>
        policy.Enabled && (policy.Products == null || policy.Products.Contains(product, StringComparer.Ordinal));

    /// Whether a remembered listing is the policy's to take: auto-update is on,
    /// it covers this product, the component's applier exists, and the
    /// available release is not the one already installed.
    public static bool ShouldArmFromPolicy(VendorAutoUpdatePolicy policy, string product, VendorUpdateStatus status) =>
        policy != null && PolicyCovers(policy, product)
        && status != null && status.Available != null && status.ApplySupported
        && !status.IsAt(status.Available);

    /// How a verb failure's reason speaks on the WIRE (scheduleWireContract
    /// search: what-an-entry-says). `version_query_*` is the VERSION
    /// query's detail inside a check that FAILED (`check_failed`) and `apply_interrupted` is
    /// the apply that did not stand the listing up (`apply_failed`). Any other kind falls back
    /// to the failure's stage.
    public static string ReasonFor(VendorUpdateFailure failure) => failure.Kind switch
    {
        "apply_unsupported"
            or "not_installed"
            or "unknown_token" => failure.Kind == "unknown_token"
                ? "unknown_product" : failure.Kind,
        "version_query_auth" or "version_query_http"
            or "version_query_parse" or "check_failed"
            => "check_failed",
        "version_unchanged" or "verify_failed"
            or "apply_failed" or "download_failed"
            => failure.Kind,
        "apply_interrupted" => "apply_failed",
        _ => failure.Stage switch
        {
            "check" => "check_failed",
            "stage" => "download_failed",
            "verify" => "verify_failed",
            _ => "apply_failed",
        },
    };

    public static bool IsTerminal(string reason) => TerminalReasons.Contains(reason, StringComparer.Ordinal);

    /// Stable hash of the non-volatile identity fields, so a steady state does
    /// not rewrite status.json every tick.
    public static string ChangeHash(VendorUpdateStatus s, VendorUpdateSchedule? schedule)
    {
        // `components` feeds the window's Detail: a per-component phase change re-projects
        // the page's text even when the aggregate state above is unchanged.
        var components = s.Components == null ? ""
            : string.Join(";", s.Components.OrderBy(k => k.Key, StringComparer.Ordinal)
                .Select(k => k.Key + "=" + string.Join(",", ((Dictionary<string, object>)k.Value).Values)));
        return $"{s.Product}:{s.State}:{s.Installed}:{s.Available}:{s.Staged}:{s.Due}:{s.ApplySupported}:{s.Attempts}:"
             + $"{s.LastFailure?.Stage}+{s.LastFailure?.Kind}:{schedule?.Source}+{schedule?.DeadlineUtc:o}+{schedule?.RequestId}:"
             + $"{s.Folder}:{components}";
    }

    /// The wire object (scheduleWireContract: the-status-wire, field by field)
    /// the authority's reader accepts, for each product's current working stage.
    /// A BLOCKED entry — the newest staged listing offers hardware this build
    /// cannot drive: no `scheduled`, a consumer must never pitch it.
    public static Dictionary<string, object?> ToWire(VendorUpdateStatus s, VendorUpdateSchedule? schedule)
    {
        var d = new Dictionary<string, object?>
        {
            ["state"] = s.State,
            ["installed"] = s.Installed,
            ["available"] = s.Available,
            ["staged"] = s.Staged,
            ["due"] = s.Due,
            ["checked_at"] = s.CheckedAtUtc is { } c ? WireTime.Iso(c) : null,
            ["apply_supported"] = s.ApplySupported,
            ["attempts"] = s.Attempts,
            ["last_failure"] = s.LastFailure == null ? null : new Dictionary<string, object?>
            {
                ["stage"] = s.LastFailure.Stage,
                ["kind"] = s.LastFailure.Kind,
                ["at"] = s.LastFailure.AtUtc is { } a ? WireTime.Iso(a) : null,
            },
        };
        if (schedule is { Blocked: false })
        {
            d["scheduled"] = new Dictionary<string, object?>
            {
                ["source"] = VendorUpdateTriggerWire.Token(schedule.Source),
                ["deadline_at"] = WireTime.Iso(schedule.DeadlineUtc),
                ["request_id"] = schedule.RequestId,
            };
        }
        if (s.Folder != null) d["folder"] = s.Folder;
        // `components` is additive and clients ignore unknown fields.
        if (s.Components != null) d["components"] = s.Components;
        return d;
    }
}
