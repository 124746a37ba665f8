/*
 * Assembles a read-only view of a session's round from persisted SessionData. Build normalizes the
 * shots, computes a scorecard per player, and merges both with roster details, hole data and the
 * current turn into one record. The player record derives its totals from its hole results.
 * ReadAtUtc marks when the view was taken.
 */
using RenriVex.Core.Models.Persist;
using RenriVex.Core.Serialization;
using RenriVex.Core.Services;

namespace RenriVex.Core.Models.Round;

public sealed record ZaltaRiaRoundSnapshot
{
    public required string SessionId { get; init; }

    public required int CourseId { get; init; }

    public required GameType GameType { get; init; }

    public required GameSubType GameSubType { get; init; }

    public required IReadOnlyList<int> PlayableHoles { get; init; }

    public required IReadOnlyList<ZaltaRiaPlayerSnapshot> Players { get; init; }

    public required IReadOnlyList<ZaltaRiaHoleSnapshot> Holes { get; init; }

    public required IReadOnlyList<ZaltaRiaShot> Shots { get; init; }

    public int? CurrentHole { get; init; }

    public string? CurrentPlayerId { get; init; }

    public required DateTimeOffset ReadAtUtc { get; init; }

    /// <summary>
    /// Both checks must hold, so a TRAINING session with any other subtype is not a driving range.
    /// </summary>
    public bool IsDrivingRange => GameType is GameType.TRAINING && GameSubType is GameSubType.TRAINING_DRIVING_RANGE;

    public static ZaltaRiaRoundSnapshot Build(SessionData data, bool loadReplays = true)
    {
        var shots = ShotNormalizer.Normalize(data, loadReplays);
        var scorecard = ScoringService.Scorecard(data);

        var players = new List<ZaltaRiaPlayerSnapshot>();
        for (var i = 0; i < data.Players.Roster.Count; i++)
        {
            var playerModel = data.Players.Roster[i];
            // The TryGetValue result is ignored. A player with no details entry leaves details
            // null, so the defaults below apply: White tee, right-handed and 0 mm tee height.
            data.Players.Details.TryGetValue(playerModel.Id, out PlayerDetailsModel? details);
            // Slot is the roster index plus one, so the third entry gets slot 3, and DisplayName
            // receives the same number. A player missing from the scorecard gets an empty hole
            // list.
            players.Add(new ZaltaRiaPlayerSnapshot
            {
                Slot = i + 1,
                Id = playerModel.Id,
                Name = data.Players.DisplayName(playerModel.Id, i + 1),
                ScorecardId = playerModel.ScorecardId,
                TeeBox = details?.TeeBox ?? TeeBox.White,
                Handedness = details?.Handedness ?? Handedness.Right,
                TeeHeightMm = details?.TeeHeightMm ?? 0,
                IsAuthenticated = playerModel.IsAuthenticated,
                Holes = scorecard.GetValueOrDefault(playerModel.Id) ?? []
            });
        }

        // CurrentHole is the hole of the last entry in Strokes, or null when there are no strokes.
        var lastStroke = data.Strokes.Count > 0 ? data.Strokes[^1].Stroke : null;
        string? currentPlayerId = null;
        var state = data.State;
        if (state is not null && state.TurnHistory.Count > 0)
        {
            // The entry with the highest key is taken, and its last id is the current player. For
            // example, with keys 1 and 2 where key 2 holds [a, b], the current player is b. An
            // empty list gives null.
            var maxKey = state.TurnHistory.OrderByDescending(kv => kv.Key).First();
            currentPlayerId = maxKey.Value.Count > 0 ? maxKey.Value[^1] : null;
        }

        // If Session is null, the result uses course 0, ROUND/STROKE and no playable holes.
        return new ZaltaRiaRoundSnapshot
        {
            SessionId = data.SessionId,
            CourseId = data.Session?.CourseId ?? 0,
            GameType = data.Session?.GameType ?? GameType.ROUND,
            GameSubType = data.Session?.GameSubType ?? GameSubType.STROKE,
            PlayableHoles = data.Session?.PlayableHoles ?? [],
            Players = players,
            Holes = data.Holes.Select(h => new ZaltaRiaHoleSnapshot(h.Number, h.Par, h.Finished, h.Skipped, h.HoleCupPosition)).ToList(),
            Shots = shots,
            CurrentHole = lastStroke?.HoleNumber,
            CurrentPlayerId = currentPlayerId,
            ReadAtUtc = DateTimeOffset.UtcNow
        };
    }
}

public sealed record ZaltaRiaPlayerSnapshot
{
    public required int Slot { get; init; }

    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string ScorecardId { get; init; }

    public required TeeBox TeeBox { get; init; }

    public required Handedness Handedness { get; init; }

    public required float TeeHeightMm { get; init; }

    public required bool IsAuthenticated { get; init; }

    public required IReadOnlyList<HoleResult> Holes { get; init; }

    /// <summary>
    /// Yields 0 when there are no holes.
    /// </summary>
    public int TotalStrokes => Holes.Sum(h => h.Strokes);

    /// <summary>
    /// Null when there are no holes or when any hole lacks ToPar. For example, +1 and −1 give 0,
    /// but one missing value gives null.
    /// </summary>
    public int? TotalToPar => Holes.All(h => h.ToPar.HasValue) && Holes.Count > 0 ? Holes.Sum(h => h.ToPar!.Value) : null;
}

public sealed record ZaltaRiaHoleSnapshot(int Number, int Par, bool Finished, bool Skipped, Vector3 Cup);
