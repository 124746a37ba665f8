/*
 * Adapts an X-Golf round session to the driver-neutral scorecard. Start attaches the two handlers,
 * and DisposeAsync detaches the same two. Each snapshot change is rebuilt synchronously by Build
 * into a fixed 18-slot card and raised through CardChanged; a null snapshot is passed on as a null
 * card. A new-round event raises RoundStarted. Build takes everything from the snapshot's own shot
 * list, converting metres to yards and metres per second to mph, except the course name, which
 * comes from the session's last discovery.
 */
using RenriVex.Core.Models;
using RenriVex.Core.Models.Round;
using RenriVex.Core.Services;
using RenriVex.Host;
using WelmeTor.Models;
using WelmeTor.Services.Sharing.Api;

namespace WelmeTor.Services.Scorecard;

/// <summary>
/// <see cref="IScorecardSource"/> over the X-Golf round session — the
/// <see cref="RenriVex.Host.ZaltaRiaRoundSession"/> RenriVex already owns.
/// The snapshot carries the shots itself, so no separate read is needed.
/// </summary>
public sealed class ZaltaRiaScorecardSource : IScorecardSource, IAsyncDisposable
{
    /// <summary>
    /// 100 m of total distance shows as "109yd", and 50 m/s of ball speed as "112mph" (111.847
    /// rounded by F0).
    /// </summary>
    private const double YardsPerMetre = 1.09361;
    private const double MphPerMps = 2.23694;

    private readonly ZaltaRiaRoundSession _session;

    public ZaltaRiaScorecardSource(ZaltaRiaRoundSession session) => _session = session;

    public string Source => "x-golf";
    /// <summary>
    /// True once the session holds any snapshot at all.
    /// </summary>
    public bool IsAvailable => _session.Snapshot is not null;

    public event Action<ScorecardCard?>? CardChanged;
    public event Action? RoundStarted;
    // Required by the interface; this source never raises it.
    public event Action<ScorecardHoleCompletion>? HoleCompleted;

    public void Start()
    {
        _session.SnapshotChanged += OnSnapshotChanged;
        _session.EventOccurred += OnEventOccurred;
    }

    /// <summary>
    /// The course name is re-read on every change, so the card shows "" until a discovery with an
    /// app-state row exists.
    /// </summary>
    private void OnSnapshotChanged(object? sender, ZaltaRiaRoundSnapshot? snapshot) =>
        CardChanged?.Invoke(snapshot is null ? null : Build(snapshot, CourseName()));

    private void OnEventOccurred(object? sender, ZaltaRiaRoundEventArgs e)
    {
        if (e.Type == ZaltaRiaRoundEventType.OpenNewRound)
            RoundStarted?.Invoke();
    }

    /// <summary>The discovery snapshot's app-state row — the lobby's course name.</summary>
    private string CourseName() => _session.LastDiscovery?.AppState?.Course ?? "";

    /// <summary>
    /// Pure re-seat of a session snapshot onto the fixed 18-slot card — static
    /// and internal so the tests pin it without a session.
    /// </summary>
    internal static ScorecardCard Build(ZaltaRiaRoundSnapshot snap, string courseName)
    {
        var holes = new List<ScorecardHole>();
        // Hole numbers are 1-based and slots are 0-based, so hole 1's par lands in slot 0.
        // Duplicate hole numbers would make ToDictionary throw. Empty slots get par 0, and every
        // slot gets stroke index 0 and no distance.
        var parByIndex = snap.Holes.ToDictionary(h => h.Number - 1, h => h.Par);
        for (int i = 0; i < 18; i++)
            holes.Add(new ScorecardHole(i, parByIndex.GetValueOrDefault(i), 0, null));

        // Last scoring shot per player.
        var lastShotByPlayer = snap.Shots.Where(s => s.CountsForScore)
            .GroupBy(s => s.PlayerId).ToDictionary(g => g.Key, g => g.Last());
        // Counts mulligans per player and 0-based hole: two mulligan shots on hole 3 give {2: 2}.
        // The last-shot lookup above takes the final scoring shot in list order.
        var mulligansByPlayer = snap.Shots.Where(s => s.IsMulligan)
            .GroupBy(s => s.PlayerId)
            .ToDictionary(g => g.Key,
                g => (IReadOnlyDictionary<int, int>)g.GroupBy(s => s.HoleNumber - 1)
                    .ToDictionary(h => h.Key, h => h.Count()));
        string? activePlayerId = ActivePlayerId(snap);

        var players = new List<ScorecardPlayerCard>();
        // Cards follow slot order. Players with a blank name get no card.
        foreach (var p in snap.Players.OrderBy(p => p.Slot))
        {
            if (string.IsNullOrWhiteSpace(p.Name)) continue;
            // Score against par is kept only once the hole is holed out, and is null before that.
            var scores = p.Holes.OrderBy(h => h.HoleNumber).Select(h => new ScorecardHoleScore(
                h.HoleNumber, h.Strokes, h.Par ?? 0, h.HoledOut ? h.ToPar : null, h.HoledOut)).ToList();
            // A null CurrentHole is compared as 0. With no matching hole, the state reads not
            // complete with 0 strokes.
            var current = p.Holes.FirstOrDefault(h => h.HoleNumber == (snap.CurrentHole ?? 0));
            var last = lastShotByPlayer.GetValueOrDefault(p.Id);
            players.Add(new ScorecardPlayerCard(
                p.Slot, p.Name, scores,
                mulligansByPlayer.GetValueOrDefault(p.Id) ?? new Dictionary<int, int>(),
                null,
                new ScorecardPlayerState(
                    p.Id == activePlayerId,
                    ShotInProgress: false,            // no signal for it
                    CurrentHoleComplete: current?.HoledOut ?? false,
                    CurrentHoleStrokes: current?.Strokes ?? 0,
                    DistanceToPinYards: DistanceToPinYards(snap, last),
                    SurfaceLabel: last is null ? "" : Surface(last.EndedTerrain),
                    LastShotText: LastShotText(last))));
        }

        // Shot count is given only on the driving range, and counts only scoring shots.
        return new ScorecardCard(
            courseName,
            ZaltaRiaRoundMapper.GameTypeLabel(snap.GameType, snap.GameSubType),
            "in_progress",                            // no closed signal
            snap.CurrentHole ?? 0,
            ZaltaRiaRoundMapper.IsPractice(snap.GameType, snap.GameSubType),
            ZaltaRiaRoundMapper.IsDrivingRange(snap.GameType, snap.GameSubType),
            snap.IsDrivingRange ? snap.Shots.Count(s => s.CountsForScore) : null,
            holes, players,
            Settings: null);                          // not exposed by the contract
    }

    /// <summary>
    /// The active player: the explicit signal, else the newest shot's.
    /// </summary>
    private static string? ActivePlayerId(ZaltaRiaRoundSnapshot snap)
    {
        if (!string.IsNullOrEmpty(snap.CurrentPlayerId)) return snap.CurrentPlayerId;
        // Falls back to the player of the last shot in list order, or null when there are no
        // shots.
        return snap.Shots.Count > 0 ? snap.Shots[^1].PlayerId : null;
    }

    /// <summary>Pin minus the ball's last end, yards — 0 when either is unknown.</summary>
    private static double DistanceToPinYards(ZaltaRiaRoundSnapshot snap, ZaltaRiaShot? last)
    {
        // Reads 0 when there is no last shot or no cup for that shot's hole.
        if (last is null || ZaltaRiaShotRules.CupFor(snap, last.HoleNumber) is not { } cup)
            return 0;
        // The horizontal distance is scaled by YardsPerMetre, so 20 becomes about 21.9 yards.
        return ZaltaRiaShotRules.Horizontal(last.End, cup) * YardsPerMetre;
    }

    /// <summary>
    /// The terrain's enum name is used as the label.
    /// </summary>
    private static string Surface(BallLandingTerrain terrain) => terrain.ToString();

    private static string? LastShotText(ZaltaRiaShot? shot)
    {
        BallFlight? flight = shot?.Ball;
        // Null when there is no shot or no ball flight. It is also null when every metric is zero
        // or below.
        if (flight is null) return null;
        var parts = new List<string>();
        if (flight.TotalDistanceM > 0) parts.Add($"{flight.TotalDistanceM * YardsPerMetre:F0}yd");
        if (flight.CarryM > 0) parts.Add($"carry {flight.CarryM * YardsPerMetre:F0}");
        if (flight.BallSpeedMps > 0) parts.Add($"{flight.BallSpeedMps * MphPerMps:F0}mph");
        return parts.Count > 0 ? string.Join(" ", parts) : null;
    }

    public ValueTask DisposeAsync()
    {
        // Detaches the same handlers Start attached, so a disposed source raises nothing further.
        _session.SnapshotChanged -= OnSnapshotChanged;
        _session.EventOccurred -= OnEventOccurred;
        return ValueTask.CompletedTask;
    }
}
