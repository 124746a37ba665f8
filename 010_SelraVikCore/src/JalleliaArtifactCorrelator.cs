/*
 * Holds observed sessions with rendered images in a bounded, lock-guarded pool and hands each one
 * to at most one shot. Sessions enter through Offer, and each shot calls TryClaim with its own
 * event time. TryClaim rates every pending session by how long before the shot it was observed and
 * removes the newest eligible one. Claimed shot ids are remembered so a repeated read of the same
 * shot claims nothing. ExpireOlderThanWindow and DrainAll empty the pool by age or entirely, using
 * the injected clock, and return what they removed to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelraVik.Core;

/// <summary>A rendered image belonging to an observed session.</summary>
public sealed record RenderedArtifact(string Path, int Width, int Height);

/// <summary>
/// One observed Jallelia session whose rendered image is readable. Base: Guid, ObservedUtc,
/// Plan. Bound: the <see cref="JalleliaShotInfo"/> of the shot it was attributed to (null if none).
/// </summary>
public sealed record PendingJalleliaArtifact(
    string Guid,
    DateTime ObservedUtc,
    string StagingDir,
    JalleliaArtifactPlan Plan,
    JalleliaShotInfo? Shot = null)
{
    /// <summary>
    /// Keys are compared ordinally, so they are case-sensitive; nothing in the correlator reads or
    /// writes this map.
    /// </summary>
    public Dictionary<string, RenderedArtifact> RenderedPaths { get; } =
        new(StringComparer.Ordinal);
}

/// <summary>Why a session pool claim resolved the way it did — for the capture log.</summary>
public enum JalleliaClaimOutcome
{
    Bound,             // a session was attributed to the shot
    ShotAlreadyBound,  // that shot already produced artifacts (repeated read) — do nothing
    NoCandidates,      // no session has rendered yet (the common window: image still writing)
    /// <summary>
    /// In every outcome but the first, no session leaves the pool.
    /// </summary>
    NoneInWindow,      // sessions exist but none is ball-hit-over-shot and unclaimed
}

/// <summary>Result of one claim attempt. <see cref="Artifact"/> is non-null only when <see cref="Outcome"/> is Bound.</summary>
public sealed record JalleliaClaimResult(
    JalleliaClaimOutcome Outcome,
    PendingJalleliaArtifact? Artifact,
    IReadOnlyList<string> CandidateTrace);

/// <summary>
/// Attributes Jallelia rendered images to the shot they depict.
///
/// The capture sequence fires the moment the speedshow shot arrives (`SHOT TEST`), i.e. BEFORE
/// the ball hit, so a session's image is not on disk yet. Instead each observed ball-hit session
/// is offered here, and the next shot CLAIMS the best session: ball-hit timestamp earlier than
/// the shot, but not by more than a window — and not already claimed. Closest wins.
///
/// That closeness is what replaced the v1 time-of-capture tolerance (50s), which passed equally
/// for the shot 12s before and the one 25s after. Claim-exclusivity replaced v1's Action-order
/// tie-break (the shot-2 inheritance defect).
/// </summary>
public sealed class JalleliaArtifactCorrelator
{
    /// <summary>
    /// Default maximum ball-hit→shot lag: 30 seconds, roughly the waggle-to-impact window.
    /// Pool entries must survive at least this long, hence <see cref="Retention"/>.
    ///
    /// This is a HEURISTIC CAP, not a structural bound — we have no knowledge of what the player
    /// is doing between the two timestamps. The default was chosen in one sitting and is
    /// unmeasured. The capture log records every shot's offset-from-ball-hit: once real sessions
    /// exist, widen or narrow this from that data rather than from anxiety about false attribution.
    /// </summary>
    public static readonly TimeSpan DefaultMaxOffset = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Default pool retention. It must be at least <see cref="MaxOffset"/>, plus <see cref="ClaimDelayAllowance"/>
    /// of slack for the PC being asleep/slow when the frames arrive: 30s + 15s = 45s, rounded to
    /// 50s for a little headroom and v1 continuity.
    /// </summary>
    public static readonly TimeSpan DefaultRetention = TimeSpan.FromSeconds(50);

    /// <summary>
    /// Allowance for slow claim delay (PC asleep/slow when the frames arrive) that retention must
    /// bridge beyond <see cref="MaxOffset"/>. 30s + 15s = 45s, rounded to <see cref="DefaultRetention"/> = 50s.
    /// </summary>
    public static readonly TimeSpan ClaimDelayAllowance = TimeSpan.FromSeconds(15);

    /// <summary>Default lower bound. 1 second is safely under any real club-through-impact lag.</summary>
    public static readonly TimeSpan DefaultMinOffset = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Even after the player raises the ceiling via <see cref="MaxOffset"/> (bridge mode), anything
    /// later than this is still rejected as a clock jump. A deliberately distinct, larger layer
    /// (not "worse border than too-old"): it draws the line between "player is slow" and "the PC
    /// slept / a clock resynced". Kept out of the claim UI.
    /// </summary>
    private static readonly TimeSpan SaneOffsetCeiling = TimeSpan.FromSeconds(120);

    /// <summary>
    /// How long a shot id is remembered as already-attributed. Long enough to dedup re-reads
    /// and to tell "shot 2 repeated" from "shot 3 still waiting" — not the pool metric.
    /// </summary>
    private const int BoundShotHistory = 512;

    /// <summary>
    /// Guards the pool and both bound-shot collections; every public member that touches them takes
    /// it.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<PendingJalleliaArtifact> _pending = [];
    /// <summary>
    /// The set and the queue below always hold the same ids: the set gives fast lookup and the
    /// queue gives eviction order.
    /// </summary>
    private readonly HashSet<string> _boundShotIds = new(StringComparer.Ordinal);
    private readonly Queue<string> _boundShotOrder = new();
    /// <summary>
    /// Read only by ExpireOlderThanWindow; claims measure against the shot time their caller passes
    /// in.
    /// </summary>
    private readonly Func<DateTime> _nowUtc;
    private readonly int _capacity;

    // Init-settable so hosts can apply persisted thresholds once on startup and keep
    // Core free of any settings dependency. Defaults = constructor defaults.
    public TimeSpan MaxOffset { get; init; } = DefaultMaxOffset;
    /// <summary>
    /// The window bounds that Verdict checks; with the defaults, a session must precede its shot by
    /// 1 to 30 seconds.
    /// </summary>
    public TimeSpan MinOffset { get; init; } = DefaultMinOffset;
    /// <summary>
    /// Default age limit for expiry, and the lowest value RetentionFor returns.
    /// </summary>
    public TimeSpan Retention { get; init; } = DefaultRetention;

    /// <summary>
    /// Capacity defaults to 20 pending sessions; Offer enforces it.
    /// </summary>
    public JalleliaArtifactCorrelator(Func<DateTime> nowUtc, int capacity = 20)
    {
        _nowUtc = nowUtc;
        _capacity = capacity;
    }

    /// <summary>
    /// Retention is DERIVED from the effective window, never independent: a widened
    /// <see cref="MaxOffset"/> is only usable if pool entries survive at least that long plus the
    /// claim-delay allowance (15s for slow PC). Host calls this with its effective window (which
    /// bridge mode raises) whenever the window changes. Never shrinks below
    /// <see cref="Retention"/> — widening is the only thing that can extend the need.
    /// </summary>
    public TimeSpan RetentionFor(TimeSpan postRoll)
    {
        // A negative post-roll is treated as zero, so it can never shorten the result below
        // MaxOffset plus the allowance.
        if (postRoll < TimeSpan.Zero) postRoll = TimeSpan.Zero;
        // With the defaults and a 10s post-roll, 30 + 10 + 15 = 55s exceeds 50s and is returned;
        // with zero post-roll, 45s is below 50s, so 50s is returned.
        var needed = MaxOffset + postRoll + ClaimDelayAllowance;
        return needed > Retention ? needed : Retention;
    }

    public int PendingCount
    {
        // Only a snapshot; another thread may change the pool right after the lock is released.
        get { lock (_lock) return _pending.Count; }
    }

    // observed ball-hit session → pool. An artifact whose session is already pending is not
    // added and is returned as rejected. If the pool overflows, returns the oldest evicted entry
    // so the host can drain its already-staged frames — pure capacity insurance.
    public PendingJalleliaArtifact? Offer(PendingJalleliaArtifact artifact)
    {
        lock (_lock)
        {
            // Guids are compared ordinally. The offered instance itself is returned, so a caller
            // can tell a rejected duplicate from an eviction by reference.
            if (_pending.Any(p => p.Guid == artifact.Guid)) return artifact;
            _pending.Add(artifact);
            // Entries stay in insertion order, so once the 21st offer exceeds the default
            // capacity, the entry removed is the one offered earliest, whatever its ObservedUtc.
            if (_pending.Count <= _capacity) return null;
            var oldest = _pending[0];
            _pending.RemoveAt(0);
            return oldest;
        }
    }

    /// <summary>
    /// Claims the rendered session that best matches the shot. At most one session per shot,
    /// so the newest in-window entry wins and is removed; everything else stays pending for the
    /// next shot. Outcomes let the caller log WHY nothing was claimed, never claiming silently.
    /// </summary>
    public JalleliaClaimResult TryClaim(string shotId, DateTime shotEventUtc)
    {
        lock (_lock)
        {
            // Also handles a repeated identical payload before the speedshow shot id arrives.
            if (!string.IsNullOrEmpty(shotId) && _boundShotIds.Contains(shotId))
                return new JalleliaClaimResult(JalleliaClaimOutcome.ShotAlreadyBound, null, []);

            // An empty pool yields an empty trace, since there is nothing to rate.
            if (_pending.Count == 0)
                return new JalleliaClaimResult(JalleliaClaimOutcome.NoCandidates, null, []);

            // The whole pool is examined, not just the in-window part, so a wrong-distance or
            // clock-jump candidate is logged rather than vanishing without trace.
            var trace = new List<string>();
            PendingJalleliaArtifact? winner = null;
            foreach (var p in _pending)
            {
                // Positive when the session came first: a session observed at t=2s and a shot at
                // t=10s give 8s, which is eligible under the defaults.
                var offset = shotEventUtc - p.ObservedUtc;
                var verdict = Verdict(offset);
                // Each trace line holds the first eight characters of the Guid, the offset to two
                // decimals, and the verdict.
                trace.Add($"{p.Guid[..8]} offset={offset.TotalSeconds:F2}s {verdict}");
                if (verdict != "eligible") continue;
                // Newest in-window candidate wins.
                if (winner is null || p.ObservedUtc > winner.ObservedUtc) winner = p;
            }

            if (winner is null)
                return new JalleliaClaimResult(JalleliaClaimOutcome.NoneInWindow, null, trace);

            // Removing the winner is what makes a claim exclusive; a later shot can no longer see
            // it.
            _pending.Remove(winner);
            // An empty shot id is not recorded, so repeated calls with no id get no duplicate
            // protection.
            RecordBound(shotId);
            return new JalleliaClaimResult(JalleliaClaimOutcome.Bound, winner, trace);
        }
    }

    /// <summary>
    /// Clock direction matters: a session that completed after the shot is impossible for the
    /// real sequence, so it means clock drift — rejected, and logged as such rather than folded
    /// into the same opaque miss as "too old".
    /// </summary>
    private string Verdict(TimeSpan offset)
    {
        // Checks run in order: -2s gives after-shot, 0.5s too-recent, 150s clock-jump, 45s
        // too-old.
        if (offset < TimeSpan.Zero) return "after-shot";
        if (offset < MinOffset) return "too-recent";
        // Past the window but not clock-jump territory → it's the old-miss case (too-old).
        if (offset > SaneOffsetCeiling) return "clock-jump";
        if (offset > MaxOffset) return "too-old";
        return "eligible";
    }

    /// <summary>
    /// Callers may pass the result of RetentionFor as maxAge; when it is omitted, Retention
    /// applies.
    /// </summary>
    public IReadOnlyList<PendingJalleliaArtifact> ExpireOlderThanWindow(TimeSpan? maxAge = null)
    {
        DateTime now;
        var cutoffAge = maxAge ?? Retention;
        lock (_lock)
        {
            now = _nowUtc();
            var expired = _pending
                .Where(p => now - p.ObservedUtc > cutoffAge)
                .ToList();
            foreach (var e in expired) _pending.Remove(e);
            return expired;
        }
    }

    /// <summary>
    /// Empties the pool and returns every entry, but leaves the bound-shot history untouched.
    /// </summary>
    public IReadOnlyList<PendingJalleliaArtifact> DrainAll()
    {
        lock (_lock)
        {
            var all = _pending.ToList();
            _pending.Clear();
            return all;
        }
    }

    private void RecordBound(string shotId)
    {
        if (string.IsNullOrEmpty(shotId)) return;
        // A duplicate id returns here, so it is never queued twice and the queue count matches the
        // set.
        if (!_boundShotIds.Add(shotId)) return;
        _boundShotOrder.Enqueue(shotId);
        // Keeps at most 512 ids: the 513th recorded id evicts the oldest, which could then be
        // claimed again.
        while (_boundShotOrder.Count > BoundShotHistory)
            _boundShotIds.Remove(_boundShotOrder.Dequeue());
    }
}
