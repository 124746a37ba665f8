using RenriVex.Core.Models;
using RenriVex.Core.Models.Persist;
using RenriVex.Core.Models.Round;
using RenriVex.Core.Serialization;

namespace RenriVex.Core.Services;

/// <summary>
/// Turns the session's strokes into one normalized shot shape: slot numbering
/// by roster order, and nullable ball and club data where nothing was measured.
/// </summary>
public static class ShotNormalizer
{
    /// <summary>
    /// Every stroke in the session, in wire order.
    /// <paramref name="loadReplays"/> costs one file open per replayed shot;
    /// without it the time to rest is left empty.
    /// </summary>
    public static List<ZaltaRiaShot> Normalize(SessionData data, bool loadReplays = true)
    {
        Dictionary<string, int> slotOf = new(StringComparer.Ordinal);
        for (int i = 0; i < data.Players.Roster.Count; i++)
            slotOf[data.Players.Roster[i].Id] = i + 1;

        var shots = new List<ZaltaRiaShot>(data.Strokes.Count);
        foreach (var (_, stroke) in data.Strokes)
        {
            bool hasReplay = data.ReplayIds.Contains(stroke.Id);
            float? timeToRest = null;
            if (hasReplay && loadReplays
                && File.Exists(data.ReplayPath(stroke.Id)))
            {
                timeToRest = ReplayFile.Read(data.ReplayPath(stroke.Id)).TimeToRest;
            }

            shots.Add(Normalize(
                stroke,
                slot: slotOf.GetValueOrDefault(stroke.PlayerId),
                data.Players,
                hasReplay, timeToRest,
                hasReplay ? data.ReplayPath(stroke.Id) : null));
        }
        return shots;
    }

    /// <summary>One stroke. Takes the roster rather than the whole session so
    /// fixtures can call it without assembling one.</summary>
    public static ZaltaRiaShot Normalize(
        StrokeModel s, int slot, PlayersFileContent players,
        bool hasReplay, float? timeToRest, string? replayPath = null)
    {
        ShotInfo f = s.ShotInfo ?? ShotInfo.Read(ReadOnlySpan<byte>.Empty);
        bool measured = s.HasShotInfo;
        bool clubData = measured && f.LaunchType is
            LaunchType.TEE_SHOT
            or LaunchType.SWING;

        return new ZaltaRiaShot
        {
            Id = s.Id,
            PlayerId = s.PlayerId,
            PlayerSlot = slot,
            PlayerName = players.DisplayName(s.PlayerId, slot),
            HoleNumber = s.HoleNumber,
            ShotNumber = s.ShotNumber,
            ShotIndex = s.ShotIndex,
            Club = s.ClubId,
            StartedTerrain = s.StartedTerrain,
            EndedTerrain = s.EndedTerrain,
            Start = s.StartPosition,
            End = s.EndPosition,
            StartAngleDeg = s.StartAngle,
            StrokeTypes = s.StrokeTypes,
            HoleOut = s.HoleOut,
            HoleIn = s.HoleIn,
            IsDropzoneWithNoPenalty = s.IsDropzoneWithNoPenalty,
            CreatedAtUtc = s.CreatedAtUtc,
            IsMeasured = measured,
            LaunchType = f.LaunchType,
            Ball = !measured ? null : new()
            {
                BallSpeedMps = f.BallSpeedMps,
                DirectionDeg = f.BallDirectionDeg,
                LaunchAngleDeg = f.LaunchAngleDeg,
                BackSpinRpm = f.BackSpinRpm,
                SideSpinRpm = f.SideSpinRpm,
                BackSpinRpmMeasured = f.BackSpinRpmReal,
                SideSpinRpmMeasured = f.SideSpinRpmReal,
                CarryM = f.CarryM,
                TotalDistanceM = f.DistanceM,
                MaxHeightM = f.MaxHeightM,
                DistToMaxHeightM = f.DistToMaxHeightM,
                FlyTimeSec = f.FlyTimeSec,
                TeeHeightMm = f.TeeHeightMm,
            },
            ClubData = !clubData ? null : new()
            {
                ClubSpeedMps = f.ClubSpeedMps,
                SmashFactor = f.MeetRatio,
                // Zero is the sentinel — show nothing rather than a zero angle.
                ImpactAngleDeg = f.ImpactAngleDeg == 0f ? null : f.ImpactAngleDeg,
            },

            Raw = f,
            HasReplay = hasReplay,
            ReplayPath = replayPath,
            TimeToRestSec = timeToRest,

            // Ball at rest, estimated from the replay's time to rest.
            RestAtUtc = timeToRest is { } r
                ? ShotTiming.RestAt(s.CreatedAtUtc, r) : null,
        };
    }
}
