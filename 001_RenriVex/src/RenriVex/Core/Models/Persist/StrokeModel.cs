using RenriVex.Core.Wire;

namespace RenriVex.Core.Models.Persist;

/// <summary>
/// A recorded stroke — start point, end point, which club, which terrain the ball came from and went to,
/// and the shot that produced it.
/// </summary>
/// <remarks>
/// Presence is tracked, so the caller can tell a field the message never named from one it named as zero.
/// </remarks>
public sealed class StrokeModel
{
    /// <summary>Scalar 1: the stroke's identifier, empty when the bytes named none.</summary>
    public string Id { get; private set; } = "";
    /// <summary>Scalar 2: the player the stroke is recorded against, empty when the bytes named none.</summary>
    public string PlayerId { get; private set; } = "";
    /// <summary>Scalar 3: where the ball was struck from.</summary>
    public Vector3 StartPosition { get; private set; }
    /// <summary>Scalar 4: where the ball came to rest.</summary>
    public Vector3 EndPosition { get; private set; }
    /// <summary>Scalar 5: the club.</summary>
    public ClubId ClubId { get; private set; }
    /// <summary>Scalar 6: the terrain the stroke started from.</summary>
    public BallLandingTerrain StartedTerrain { get; private set; }
    /// <summary>Scalar 7: the terrain the stroke ended on.</summary>
    public BallLandingTerrain EndedTerrain { get; private set; }
    private readonly List<StrokeType> _strokeTypes = [];
    /// <summary>Scalar 8: every type the stroke carried — a penalty, a mulligan — repeated in the message.</summary>
    public IReadOnlyList<StrokeType> StrokeTypes => _strokeTypes;
    /// <summary>Scalar 9: the shot report behind the stroke.</summary>
    public ShotInfo? ShotInfo { get; private set; }
    /// <summary>Scalar 10: the ball's start angle.</summary>
    public float StartAngle { get; private set; }
    /// <summary>Scalar 11: whether the drop zone carried no penalty.</summary>
    public bool IsDropzoneWithNoPenalty { get; private set; }
    /// <summary>Scalar 12: whether the ball was holed out.</summary>
    public bool HoleOut { get; private set; }
    /// <summary>Scalar 13: whether the ball was holed.</summary>
    public bool HoleIn { get; private set; }
    /// <summary>Scalar 14: whether a shot report came with the stroke.</summary>
    public bool HasShotInfo { get; private set; }
    /// <summary>Scalar 15: whether the stroke carried a hit.</summary>
    public bool HitFlag { get; private set; }
    /// <summary>Scalar 16: the shot's number.</summary>
    public int ShotNumber { get; private set; }
    /// <summary>Scalar 17: the shot's index.</summary>
    public int ShotIndex { get; private set; }
    /// <summary>Scalar 18: the hole the stroke was played on.</summary>
    public int HoleNumber { get; private set; }
    /// <summary>Scalar 19: when the stroke was recorded, in Unix milliseconds.</summary>
    public long CreatedAt { get; private set; }
    /// <summary>When the stroke was recorded, for anything that wants a clock.</summary>
    public DateTimeOffset CreatedAtUtc => DateTimeOffset.FromUnixTimeMilliseconds(CreatedAt);

    /// <summary>Which fields the bytes actually named, bit n for field n —
    /// never "nonzero", which would conflate a stroke that genuinely carries zero with
    /// one that named none.</summary>
    public uint PresentFields { get; private set; }

    /// <summary>Whether field <paramref name="field"/> (1–31) was present in the message.</summary>
    public bool Has(int field) => (PresentFields & (1u << field)) != 0;

    /// <summary>Whether the stroke carried a mulligan.</summary>
    public bool IsMulligan => _strokeTypes.Contains(StrokeType.MULLIGAN);
    /// <summary>Whether the stroke carried a concede.</summary>
    public bool IsConcede => _strokeTypes.Contains(StrokeType.CONCEDE);
    /// <summary>Whether the stroke carried a penalty.</summary>
    public bool IsPenalty => _strokeTypes.Contains(StrokeType.PENALTY);
    /// <summary>Whether the stroke was filler.</summary>
    public bool IsFiller => _strokeTypes.Contains(StrokeType.FILLER);
    /// <summary>Whether the stroke was removed from the round.</summary>
    public bool IsRemoved => _strokeTypes.Contains(StrokeType.REMOVED);

    /// <summary>Parses a stroke's bytes; absent scalars are simply never set.</summary>
    public static StrokeModel Read(ReadOnlySpan<byte> message)
    {
        var result = new StrokeModel();
        XgaReader reader = new(message);
        while (reader.Next())
        {
            int element = reader.Field;
            if (element is >= 1 and <= 31)
            {
                result.PresentFields |= 1u << element;
            }

            switch (element)
            {
                case 1:
                    result.Id = reader.String();
                    break;
                case 2:
                    result.PlayerId = reader.String();
                    break;
                case 3:
                    result.StartPosition = Vector3.Read(reader.Bytes());
                    break;
                case 4:
                    result.EndPosition = Vector3.Read(reader.Bytes());
                    break;
                case 5:
                    result.ClubId = (ClubId)reader.Int32();
                    break;
                case 6:
                    result.StartedTerrain = (BallLandingTerrain)reader.Int32();
                    break;
                case 7:
                    result.EndedTerrain = (BallLandingTerrain)reader.Int32();
                    break;
                case 8:
                    // Repeated enum: either packed, or one to a tag.
                    if (reader.WireType == WireType.LengthDelimited)
                    {
                        result._strokeTypes.AddRange(ReadPackedInts(reader.Bytes()).Select(v => (StrokeType)v));
                    }
                    else
                    {
                        result._strokeTypes.Add((StrokeType)reader.Int32());
                    }
                    break;
                case 9:
                    result.ShotInfo = RenriVex.Core.Models.Persist.ShotInfo.Read(reader.Bytes());
                    break;
                case 10:
                    result.StartAngle = reader.Float();
                    break;
                case 11:
                    result.IsDropzoneWithNoPenalty = reader.Bool();
                    break;
                case 12:
                    result.HoleOut = reader.Bool();
                    break;
                case 13:
                    result.HoleIn = reader.Bool();
                    break;
                case 14:
                    result.HasShotInfo = reader.Bool();
                    break;
                case 15:
                    result.HitFlag = reader.Bool();
                    break;
                case 16:
                    result.ShotNumber = reader.Int32();
                    break;
                case 17:
                    result.ShotIndex = reader.Int32();
                    break;
                case 18:
                    result.HoleNumber = reader.Int32();
                    break;
                case 19:
                    result.CreatedAt = reader.Int64();
                    break;
                default:
                    reader.Skip();
                    break;
            }
        }
        return result;
    }

    private static IEnumerable<int> ReadPackedInts(ReadOnlySpan<byte> packed)
    {
        List<int> result = [];
        int position = 0;
        while (position < packed.Length)
        {
            long value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = packed[position++];
                value |= (long)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    break;
                }
            }
            result.Add((int)value);
        }
        return result;
    }
}
