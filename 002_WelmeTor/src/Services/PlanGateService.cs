using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace WelmeTor.Services;

public static class PlanGateService
{
    public enum PauseKind
    {
        None,
        PlanExpired,
        LimitReached,
        StorageFull,
        ServerDenied,
        ServerUnavailable
    }

    private static readonly object Lock = new();
    private static PauseKind _kind = PauseKind.None;
    private static string? _reason;
    private static DateTime _nextProbeUtc;
    private static bool _authDenied;

    // ── ServerUnavailable escalation ─────────────────────────────────────────
    // Transport failures (5xx / socket / timeout) escalate through a probe
    // ladder; each re-pause lengthens the next gap until the cap. Sustained
    // downtime keys off _unavailableSinceUtc, which survives the
    // pause→probe→fail re-pause cycles.
    private const string UnavailableReason = "Uploads paused — the WelmeTor server is temporarily unreachable. Work is queued and will upload automatically.";
    private static readonly TimeSpan FallbackCooldown    = TimeSpan.FromMinutes(20);
    private static readonly TimeSpan StorageProbeInterval = TimeSpan.FromMinutes(30);

    // Transport-failure recovery ladder. After a fresh pause we wait UnavailableProbeLadder[0]
    // (15s); when that probe fails we advance one rung and re-pause, etc., capping at the last rung.
    // A resume resets back to the bottom.
    private static readonly TimeSpan[] UnavailableProbeLadder =
    {
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(120),
        TimeSpan.FromSeconds(300),
    };

    // Plan ended upstream: re-probe interval.
    private static readonly TimeSpan PlanExpiredProbeInterval = TimeSpan.FromMinutes(30);

    // Monthly cap: re-probe interval when the parsed resets_at is not in the future.
    private static readonly TimeSpan LimitReProbeInterval = TimeSpan.FromHours(1);

    private static int _unavailableStreak;          // consecutive unavailable pauses; index into the ladder
    private static DateTime _unavailableSinceUtc;   // start of the current continuous-unavailable run
    public static event Action<string?, PauseKind>? StateChanged;

    public static PauseKind Kind
    {
        get { lock (Lock) return _kind; }
    }

    /// <summary>
    /// Time the server has been continuously unavailable. UtcNow-based, so sleep/wake
    /// gaps count as downtime too.
    /// </summary>
    public static TimeSpan UnavailableFor
    {
        get
        {
            lock (Lock)
            {
                return _kind == PauseKind.ServerUnavailable && _unavailableSinceUtc != default
                    ? DateTime.UtcNow - _unavailableSinceUtc
                    : TimeSpan.Zero;
            }
        }
    }

    public static bool IsPaused(out string? reason)
    {
        lock (Lock)
        {
            if (_kind != PauseKind.None && DateTime.UtcNow < _nextProbeUtc)
            {
                reason = _reason;
                return true;
            }
            reason = null;
            return false;
        }
    }

    public static bool IsRouterNotFound(int statusCode, string? responseBody)
    {
        if (statusCode != 404 || responseBody is null)
            return false;
        var trimmed = responseBody.TrimStart();
        return trimmed.StartsWith("404 page not found", StringComparison.OrdinalIgnoreCase);
    }

    public static void NotifyDenied(int statusCode, string? responseBody)
    {
        // Bare "404 page not found" is the router's reply — the instance has no such
        // route, so no number of probing retries will ever fix it. Treat it as
        // a hard-down instance: pause with the ladder.
        if (statusCode >= 500 || IsRouterNotFound(statusCode, responseBody))
        {
            PauseUnavailable($"HTTP {statusCode}");
            return;
        }

        if (statusCode != 402 && statusCode != 403)
            return;

        string? error = null;
        string? dimension = null;
        string? resetsAt = null;
        try
        {
            using var doc = JsonDocument.Parse(responseBody ?? "");
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String)
                error = errEl.GetString();
            if (root.TryGetProperty("dimension", out var dimEl) && dimEl.ValueKind == JsonValueKind.String)
                dimension = dimEl.GetString();
            if (root.TryGetProperty("resets_at", out var resetEl) && resetEl.ValueKind == JsonValueKind.String)
                resetsAt = resetEl.GetString();
        }
        catch
        {
            if (statusCode == 403)
                return;
        }

        if (statusCode == 402)
        {
            switch (error)
            {
                case "plan_expired":
                    Pause(PauseKind.PlanExpired, "Uploads paused — facility plan expired. Renew the plan on the portal to resume.", PlanExpiredProbeInterval, authDenied: false);
                    return;
                case "limit_reached" when dimension == "storage":
                    Pause(PauseKind.StorageFull, "Uploads paused — storage limit reached. Delete media or upgrade the plan to resume.", StorageProbeInterval, authDenied: false);
                    return;
                case "limit_reached" when TryParseResetsAt(resetsAt, out var resumeAtUtc):
                    Pause(PauseKind.LimitReached, $"Uploads paused — monthly {DimensionLabel(dimension)} limit reached (resets {resumeAtUtc:MMM d}).",
                        LimitReProbeInterval, authDenied: false, resumeAtUtc: resumeAtUtc);
                    return;
                default:
                    Pause(PauseKind.ServerDenied, $"Uploads paused — plan limit reached. Retrying every {FallbackCooldown.TotalMinutes:F0} minutes.",
                        FallbackCooldown, authDenied: false);
                    return;
            }
        }

        string? authReason = error switch
        {
            "computer_not_assigned" => "Uploads paused — this computer is not assigned to a bay. Assign it on the portal to resume.",
            "Insufficient permissions." => "Uploads paused — the server rejected this computer's permissions. Re-enrolling may be required.",
            "computer_deactivated" => "Uploads paused — this computer has been deactivated on the portal.",
            "account_disabled" => "Uploads paused — the account is disabled on the portal.",
            _ => null
        };
        if (authReason is not null)
            Pause(PauseKind.ServerDenied, authReason, FallbackCooldown, authDenied: true);
    }

    public static bool IsTransportFailure(Exception ex) =>
        ex is HttpRequestException { StatusCode: null } ||
        (ex is TaskCanceledException tce && tce.InnerException is TimeoutException);

    public static bool NotifyFailure(Exception ex)
    {
        if (!IsTransportFailure(ex))
            return false;
        PauseUnavailable($"{ex.GetType().Name}: {ex.Message}");
        return true;
    }

    private static void PauseUnavailable(string cause)
    {
        TimeSpan interval;
        lock (Lock)
        {
            if (_kind != PauseKind.None && _kind != PauseKind.ServerUnavailable)
                return;

            if (_kind == PauseKind.ServerUnavailable)
            {
                // Still unavailable — escalate one rung.
                _unavailableStreak = Math.Min(_unavailableStreak + 1, UnavailableProbeLadder.Length - 1);
            }
            else
            {
                // First pause of a fresh run.
                _unavailableStreak = 0;
                _unavailableSinceUtc = DateTime.UtcNow;
            }
            interval = UnavailableProbeLadder[_unavailableStreak];
        }

        Pause(PauseKind.ServerUnavailable, UnavailableReason, interval, authDenied: false);
        App.Log("PlanGate", $"server unavailable ({cause}) — next probe in {interval.TotalSeconds:F0}s " +
                            $"(streak {_unavailableStreak + 1}, down {UnavailableFor.TotalSeconds:F0}s)");
    }

    /// <summary>
    /// A successful heartbeat proves the server is reachable, so it clears a ServerUnavailable pause.
    /// </summary>
    public static void NotifyServerReachable()
    {
        lock (Lock)
        {
            if (_kind != PauseKind.ServerUnavailable)
                return;
        }
        Resume("heartbeat reached the server");
    }

    /// <summary>
    /// Same idea, for a successful upload.
    /// </summary>
    public static void NotifySuccess() => Resume("a successful upload");

    /// <summary>
    /// Heartbeat plan status: <c>status: "expired"</c> pauses uploads as
    /// <see cref="PauseKind.PlanExpired"/>. <c>active</c>/<c>none</c> only clear that kind.
    /// </summary>
    public static void ApplyHeartbeatPlan(string status, DateTime? expiresAtUtc)
    {
        if (status == "expired")
        {
            var when = expiresAtUtc is { } d ? $" (expired {d:MMM d})" : "";
            Pause(PauseKind.PlanExpired,
                $"Uploads paused — facility plan expired{when}. Renew the plan on the portal to resume.",
                PlanExpiredProbeInterval, authDenied: false);
            return;
        }

        // Server confirmed a live plan — clear a stale expired pause. Storage/auth denies still apply.
        if (status != "active" && status != "none")
            return;

        lock (Lock)
        {
            if (_kind != PauseKind.PlanExpired)
                return;
        }

        Resume("heartbeat plan.status \"" + status + "\"");
    }

    /// <summary>
    /// Call on every successful heartbeat. Only auth-class pauses
    /// (<see cref="PauseKind.ServerDenied"/> with <c>_authDenied</c>) are cleared here;
    /// cap / expired / storage use their own probes and upload-success rules.
    /// </summary>
    public static void NotifyLicenseRestored()
    {
        lock (Lock)
        {
            if (_kind != PauseKind.ServerDenied || !_authDenied)
                return;
        }
        Resume("heartbeat license restored");
    }

    // resumeAtUtc: for LimitReached, the server's resets_at — probe once the cap rolls
    // instead of re-earning the 402.
    private static void Pause(PauseKind kind, string reason, TimeSpan probeInterval, bool authDenied, DateTime? resumeAtUtc = null)
    {
        // Park the next probe at the parsed resets_at when it lies in the future, else after the caller interval.
        var probeAt = DateTime.UtcNow + probeInterval;
        var nextProbe = resumeAtUtc is { } resume && resume > DateTime.UtcNow ? resume : probeAt;

        bool changed;
        DateTime nextProbeAt;
        lock (Lock)
        {
            changed = _kind != kind || _reason != reason;
            _kind = kind;
            _reason = reason;
            _authDenied = authDenied;
            nextProbeAt = _nextProbeUtc = nextProbe;
        }
        if (!changed)
            return;
        App.Log("PlanGate", $"paused kind={kind} nextProbeUtc={nextProbeAt:yyyy-MM-ddTHH:mm:ssZ}: {reason}");
        StateChanged?.Invoke(reason, kind);
    }

    private static void Resume(string trigger)
    {
        PauseKind wasKind;
        TimeSpan downFor;
        lock (Lock)
        {
            if (_kind == PauseKind.None)
                return;
            wasKind = _kind;
            downFor = _kind == PauseKind.ServerUnavailable && _unavailableSinceUtc != default
                ? DateTime.UtcNow - _unavailableSinceUtc
                : TimeSpan.Zero;
            _kind = PauseKind.None;
            _reason = null;
            _authDenied = false;
            _unavailableStreak = 0;
            _unavailableSinceUtc = default;
        }
        WelmeTor.Services.Sharing.Api.ApiSharingService.NotifyGateResumedForReporting();

        var downtime = downFor > TimeSpan.Zero ? $" after {downFor.TotalSeconds:F0}s unreachable" : "";
        App.Log("PlanGate", $"resumed ({trigger}){downtime}");
        StateChanged?.Invoke(null, wasKind);
    }

    private static bool TryParseResetsAt(string? resetsAt, out DateTime resumeAtUtc)
    {
        resumeAtUtc = default;
        if (string.IsNullOrEmpty(resetsAt))
            return false;
        if (!DateTime.TryParse(resetsAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            return false;
        resumeAtUtc = DateTime.SpecifyKind(parsed.Date.AddDays(1), DateTimeKind.Utc);
        return true;
    }

    private static string DimensionLabel(string? dimension) => dimension switch
    {
        "recordings" => "capture",
        "video_minutes" => "video minutes",
        "share_links" => "share link",
        "guests" => "guest",
        "emails" => "email",
        _ => "usage"
    };
}
