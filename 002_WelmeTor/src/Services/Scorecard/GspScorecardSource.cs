using GspTools.Core.Models.Round;
using GspTools.Host;
using WelmeTor.Models;

namespace WelmeTor.Services.Scorecard;

/// <summary>
/// <see cref="IScorecardSource"/> over the GSPro round session — the
/// <see cref="GspTools.Host.IRoundSession"/> GspTools already owns, so nothing
/// is opened here. The snapshot is re-seated onto a fixed 18-slot card keyed
/// by the hole's index.
/// </summary>
public sealed class GspScorecardSource : IScorecardSource, IAsyncDisposable
{
    private readonly IRoundSession _session;
    private long _issued;

    public GspScorecardSource(IRoundSession session) => _session = session;

    public string Source => "gspro";
    public bool IsAvailable => _session.IsRunning;

    public event Action<ScorecardCard?>? CardChanged;
    public event Action<ScorecardHoleCompletion>? HoleCompleted;
    public event Action? RoundStarted;

    /// <summary>Subscribes to the session; it assumes the session was opened
    /// before this source starts.</summary>
    public void Start()
    {
        _session.SnapshotChanged += OnSnapshotChanged;
        _session.EventOccurred += OnEventOccurred;
    }

    private void OnSnapshotChanged(object? sender, RoundSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            Interlocked.Increment(ref _issued);
            CardChanged?.Invoke(null);
            return;
        }
        // Last-shot text costs a read per snapshot, so the merge lands out of
        // band, in completion order; the issue guard drops a landing a newer
        // snapshot already superseded.
        long issue = Interlocked.Increment(ref _issued);
        _ = Task.Run(async () =>
        {
            var lastShots = await LastShotTextsAsync();
            if (Interlocked.Read(ref _issued) != issue) return;
            CardChanged?.Invoke(Build(snapshot, lastShots));
        });
    }

    private void OnEventOccurred(object? sender, RoundSessionEventArgs args)
    {
        RoundEvent e = args.Event;
        if (e.Type == RoundEventType.NewRound)
        {
            RoundStarted?.Invoke();
            return;
        }
        // A score event completes a hole only when player, hole, strokes,
        // par, score against par and result are all present.
        if (e.Type == RoundEventType.HoleComplete &&
            e.Player is { } p &&
            e.Hole is { } hole && e.Score is { } strokes && e.Par is { } par &&
            e.VsPar is { } vsPar && e.Result is { } result)
        {
            HoleCompleted?.Invoke(new ScorecardHoleCompletion(p, hole, strokes, par, vsPar, result));
        }
    }

    /// <summary>
    /// Each player's newest shot as a short text: total distance, carry and
    /// ball speed (carry and speed are skipped for mouse shots). Players with
    /// nothing to show get no entry. A failed read returns an empty
    /// dictionary, never a throw.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> LastShotTextsAsync()
    {
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        if (RecordingStandDown.Held) return texts;
        try
        {
            foreach (var (name, shots) in await _session.Reader.GetShotsGroupedAsync(false, true, true, 1))
            {
                if (shots.Count == 0) continue;
                var shot = shots[0];
                var parts = new List<string>();
                if (shot.TotalDistance > 0) parts.Add($"{shot.TotalDistance:F0}yd");
                if (shot.Carry > 0 && !shot.IsMouse) parts.Add($"carry {shot.Carry:F0}");
                if (shot.BallSpeed > 0 && !shot.IsMouse) parts.Add($"{shot.BallSpeed:F0}mph");
                if (parts.Count > 0) texts[name] = string.Join(" ", parts);
            }
        }
        catch
        {
            // A card without last-shot text beats no card.
        }
        return texts;
    }

    /// <summary>
    /// Pure re-seat of a snapshot onto the fixed card, with the last-shot
    /// texts passed in; static and internal so the tests pin it without a
    /// session or a database.
    /// </summary>
    internal static ScorecardCard Build(RoundSnapshot snap, IReadOnlyDictionary<string, string> lastShots)
    {
        var holes = new List<ScorecardHole>();
        var byIndex = snap.Holes.ToDictionary(h => h.Index);
        for (int i = 0; i < 18; i++)
        {
            int par = snap.Pars.TryGetValue(i, out int p) ? p : 0;
            _ = byIndex.TryGetValue(i, out var meta);
            holes.Add(new ScorecardHole(i, par, meta?.StrokeIndex ?? 0, meta?.Distance));
        }

        var players = new List<ScorecardPlayerCard>();
        foreach (var p in snap.Players)
        {
            var scores = p.HoleScores.Select(h => new ScorecardHoleScore(
                h.Hole, h.Strokes, h.Par, h.VsPar, h.Completed)).ToList();
            var mulligans = snap.Mulligans.TryGetValue(p.Name, out var mg)
                ? mg.ToDictionary(kv => kv.Key, kv => kv.Value)
                : new Dictionary<int, int>();
            players.Add(new ScorecardPlayerCard(
                p.Index, p.Name, scores, mulligans,
                p.Stats is { } st
                    ? new ScorecardPlayerStats(st.HolesInOne, st.Albatrosses, st.Eagles, st.Birdies, st.Bogeys,
                        st.DoubleBogeys, st.TotalPutts, st.FairwaysHit, st.FairwayAttempts, st.Gir)
                    : null,
                new ScorecardPlayerState(
                    p.IsActive, p.ShotInProgress, p.CurrentHoleComplete, p.CurrentHoleStrokes,
                    p.DistanceToPin, p.SurfaceLabel,
                    lastShots.GetValueOrDefault(p.Name))));
        }

        var s = snap.Settings;
        var settings = s is null ? null
            : new ScorecardSettings(s.GameMode, s.TeesLabel, s.Wind, s.Stimp, s.Putting, s.Pins,
                s.FairwayFirmness, s.GreenFirmness, s.Gimmies, s.Elevation);

        return new ScorecardCard(
            snap.CourseName, snap.GameType, snap.Status, snap.CurrentHole,
            snap.IsPractice, snap.IsDrivingRange, snap.ShotCount,
            holes, players, settings);
    }

    public ValueTask DisposeAsync()
    {
        _session.SnapshotChanged -= OnSnapshotChanged;
        _session.EventOccurred -= OnEventOccurred;
        return ValueTask.CompletedTask;
    }
}
