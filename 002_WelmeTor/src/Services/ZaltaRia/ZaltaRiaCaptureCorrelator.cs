using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeTor.Services.ZaltaRia;

/// <summary>
/// Binds a frozen spool generation to the launch-monitor shot it belongs to.
/// Pure over injected time — no timers in here, so the clock is something tests pin down.
/// </summary>
public sealed class ZaltaRiaCaptureCorrelator
{
    /// <summary>Ceiling by age for a capture that predates the shot event.</summary>
    public static readonly TimeSpan DefaultMaxOffset = TimeSpan.FromSeconds(40);

    /// <summary>
    /// How far the frozen capture may postdate the shot event. A loose sanity ceiling,
    /// not a measured value.
    /// </summary>
    public static readonly TimeSpan DefaultMaxAfterOffset = TimeSpan.FromSeconds(20);

    /// <summary>How long an unbound capture is held before it is expired.</summary>
    public static readonly TimeSpan DefaultRetention = TimeSpan.FromSeconds(120);

    public TimeSpan MaxOffset { get; init; } = DefaultMaxOffset;
    public TimeSpan MaxAfterOffset { get; init; } = DefaultMaxAfterOffset;
    public TimeSpan Retention { get; init; } = DefaultRetention;

    /// <summary>
    /// Relative tolerance for speed agreement, so the test is a tolerance, not equality.
    /// </summary>
    private const float SpeedTolerance = 0.001f;

    private readonly List<PendingZaltaRiaCapture> _pending = [];
    private readonly object _lock = new();
    private readonly Func<DateTime> _nowUtc;
    private readonly int _capacity;

    // shot_ids already bound, so a redelivered event cannot claim a second capture.
    private const int BoundShotHistory = 512;
    private readonly HashSet<string> _boundShotIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<string> _boundShotOrder = new();

    /// <summary>
    /// Session|ShotSeq keys already claimed, bounded the same way as the shot_id
    /// set. Closes the holdover-race window: once a shot has been claimed, a late
    /// holdover reconcile that re-materializes its row in a second generation will
    /// not re-open pending for the same shot.
    /// </summary>
    private readonly HashSet<(string Session, int ShotSeq)> _claimedKeys = new();
    private readonly Queue<(string Session, int ShotSeq)> _claimedOrder = new();

    public ZaltaRiaCaptureCorrelator(Func<DateTime> nowUtc, int capacity = 24) { _nowUtc = nowUtc; _capacity = capacity; }

    public int PendingCount { get { lock (_lock) return _pending.Count; } }

    /// <summary>
    /// Returns the active pending capture for <paramref name="shotSeq"/> within
    /// <paramref name="session"/>, creating it on first observation. A capture
    /// already claimed — or whose key is held in _claimedKeys — is not revived:
    /// null is returned so a late holdover generation cannot open a second live
    /// pending for the same shot.
    /// </summary>
    public PendingZaltaRiaCapture? GetOrCreate(string session, int shotSeq, DateTime observedUtc,
        string stagingDir, out PendingZaltaRiaCapture? evicted)
    {
        evicted = null;
        lock (_lock)
        {
            var existing = _pending.FirstOrDefault(p => p.ShotSeq == shotSeq
                                                     && p.Session == session);
            if (existing is not null)
                return existing.Claimed ? null : existing;

            // The shot was already claimed — do not re-open pending for it. A late
            // holdover reconcile would otherwise reseed this key.
            if (_claimedKeys.Contains((session, shotSeq)))
                return null;

            var fresh = new PendingZaltaRiaCapture(session, shotSeq, observedUtc)
            {
                StagingDir = stagingDir,
            };
            _pending.Add(fresh);
            if (_pending.Count > _capacity)
            {
                evicted = _pending[0];   // oldest goes; its files are still readable
                _pending.RemoveAt(0);
            }
            return fresh;
        }
    }

    /// <summary>
    /// Record a (Session, ShotSeq) key as claimed. Idempotent — a second call for the
    /// same key is ignored.
    /// </summary>
    private void RecordClaimedKey(PendingZaltaRiaCapture capture)
    {
        var key = (capture.Session, capture.ShotSeq);
        if (!_claimedKeys.Add(key)) return;
        _claimedOrder.Enqueue(key);
        while (_claimedOrder.Count > BoundShotHistory)
            _claimedKeys.Remove(_claimedOrder.Dequeue());
    }

    public ZaltaRiaClaimResult TryClaim(string? shotId, DateTime shotEventUtc,
        float? ballSpeedMps, float? clubSpeedMps)
    {
        lock (_lock)
        {
            if (!string.IsNullOrEmpty(shotId) && _boundShotIds.Contains(shotId))
                return new ZaltaRiaClaimResult(ZaltaRiaClaimOutcome.ShotAlreadyBound, null, Array.Empty<string>());

            if (_pending.Count == 0)
                return new ZaltaRiaClaimResult(ZaltaRiaClaimOutcome.NoCandidates, null, Array.Empty<string>());

            var trace = new List<string>();
            var candidates = new List<(PendingZaltaRiaCapture P, TimeSpan Offset, bool ValueMatch)>();
            foreach (var p in _pending)
            {
                var offset = shotEventUtc - p.ObservedUtc;
                var verdict = Verdict(p, offset);
                var value = verdict == "eligible" && Matches(p, ballSpeedMps, clubSpeedMps);
                trace.Add($"{p.Tag} offset={offset.TotalSeconds:F2}s {verdict}{(value ? " value-match" : "")}");
                if (verdict == "eligible")
                    candidates.Add((p, offset, value));
            }
            if (candidates.Count == 0)
                return new ZaltaRiaClaimResult(ZaltaRiaClaimOutcome.NoneInWindow, null, trace);

            // Value-agreeing candidates are preferred when there are any; within the
            // chosen set the closest offset wins.
            var valueMatching = candidates.Where(c => c.ValueMatch).ToList();
            var pick = (valueMatching.Count > 0 ? valueMatching : candidates)
                .OrderBy(c => c.Offset.Duration()).First();

            pick.P.Claimed = true;
            _pending.Remove(pick.P);
            RecordBound(shotId);
            RecordClaimedKey(pick.P);
            return new ZaltaRiaClaimResult(ZaltaRiaClaimOutcome.Bound, pick.P, trace);
        }
    }

    /// <summary>Which gate a capture fails, or "eligible".</summary>
    private string Verdict(PendingZaltaRiaCapture p, TimeSpan offset)
    {
        if (p.Claimed) return "claimed";
        if (p.Rendered.Count == 0) return "nothing-encoded";
        // Checked before the signed-offset tests so a backward jump reads as one, not
        // as whichever neighbouring gate it happens to clear.
        if (offset.Duration() > SaneOffsetCeiling) return "clock-jump";
        if (offset < -MaxAfterOffset) return "after-shot";
        if (offset > MaxOffset) return "too-old";
        return "eligible";
    }

    /// <summary>
    /// DAT carries both speeds and the shot event carries them too; agreement on
    /// either is identity evidence.
    /// </summary>
    private static bool Matches(PendingZaltaRiaCapture p, float? ballSpeedMps, float? clubSpeedMps)
        => Agrees(p.BallSpeedMps, ballSpeedMps) || Agrees(p.ClubSpeedMps, clubSpeedMps);

    private static bool Agrees(float? a, float? b)
    {
        if (a is not { } x || b is not { } y || x <= 0f || y <= 0f) return false;
        return Math.Abs(x - y) <= SpeedTolerance * Math.Max(Math.Abs(x), Math.Abs(y));
    }

    /// <summary>Drop and return anything held past the retention window.</summary>
    public IReadOnlyList<PendingZaltaRiaCapture> ExpireOlderThanWindow(TimeSpan? maxAge = null)
    {
        lock (_lock)
        {
            var now = _nowUtc();
            var cutoff = maxAge ?? Retention;
            var dead = _pending.Where(p => now - p.ObservedUtc > cutoff).ToList();
            foreach (var p in dead) _pending.Remove(p);
            return dead;
        }
    }

    /// <summary>
    /// Hand back every held capture for an orderly shutdown, so their frozen generations
    /// can be deleted rather than orphaned.
    /// </summary>
    public IReadOnlyList<PendingZaltaRiaCapture> DrainAll()
    {
        lock (_lock)
        {
            var all = _pending.ToList();
            _pending.Clear();
            return all;
        }
    }

    private void RecordBound(string? shotId)
    {
        if (string.IsNullOrEmpty(shotId)) return; // no-identity shots do not enter the suppression set
        if (!_boundShotIds.Add(shotId)) return;   // already recorded — keep the original age
        _boundShotOrder.Enqueue(shotId);
        while (_boundShotOrder.Count > BoundShotHistory)
            _boundShotIds.Remove(_boundShotOrder.Dequeue());
    }

    /// <summary>
    /// An offset larger than this in either direction is taken as a host-clock jump.
    /// </summary>
    private static readonly TimeSpan SaneOffsetCeiling = TimeSpan.FromSeconds(300);
}

/// <summary>The outcome of a claim attempt, plus a line per candidate for the log.</summary>
public sealed record ZaltaRiaClaimResult(ZaltaRiaClaimOutcome Outcome, PendingZaltaRiaCapture? Capture, IReadOnlyList<string> CandidateTrace);
