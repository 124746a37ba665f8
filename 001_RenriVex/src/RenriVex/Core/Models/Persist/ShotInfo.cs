using RenriVex.Core.Wire;

namespace RenriVex.Core.Models.Persist;

/// <summary>The shot report as one-based numbered slots.</summary>
/// <remarks>
/// Presence is tracked, so a report that omits a slot differs from one that reports it as zero.
/// </remarks>
public sealed class ShotInfo
{
    // ---- typed accessors ----------------------------------------------------

    /// <summary>Slot 1: ball speed, metres per second.</summary>
    public float BallSpeedMps { get; private set; }
    /// <summary>Slot 2: club speed, metres per second.</summary>
    public float ClubSpeedMps { get; private set; }
    /// <summary>Slot 3: ball direction, degrees.</summary>
    public float BallDirectionDeg { get; private set; }
    /// <summary>Slot 4: launch angle, degrees.</summary>
    public float LaunchAngleDeg { get; private set; }
    /// <summary>Slot 5: impact angle, degrees.</summary>
    public float ImpactAngleDeg { get; private set; }
    /// <summary>Slot 6: back spin, revolutions per minute.</summary>
    public float BackSpinRpm { get; private set; }
    /// <summary>Slot 7: side spin, revolutions per minute.</summary>
    public float SideSpinRpm { get; private set; }
    /// <summary>Slot 8: rifle spin, revolutions per minute.</summary>
    public float RifleSpinRpm { get; private set; }
    /// <summary>Slot 9: tee height, millimetres.</summary>
    public float TeeHeightMm { get; private set; }
    /// <summary>Slot 10.</summary>
    public float Res1 { get; private set; }
    /// <summary>Slot 11: distance, metres.</summary>
    public float DistanceM { get; private set; }
    /// <summary>Slot 12: carry, metres.</summary>
    public float CarryM { get; private set; }
    /// <summary>Slot 13: apex height, metres.</summary>
    public float MaxHeightM { get; private set; }
    /// <summary>Slot 14: distance at apex, metres.</summary>
    public float DistToMaxHeightM { get; private set; }
    /// <summary>Slot 15: diff distance, metres.</summary>
    public float DiffDistM { get; private set; }
    /// <summary>Slot 16: flight time, seconds.</summary>
    public float FlyTimeSec { get; private set; }
    /// <summary>Slot 17.</summary>
    public float Res2_1 { get; private set; }
    /// <summary>Slot 18.</summary>
    public float Res2_2 { get; private set; }
    /// <summary>Slot 19.</summary>
    public float Res2_3 { get; private set; }
    /// <summary>Slot 20.</summary>
    public float Res2_4 { get; private set; }
    /// <summary>Slot 21: meet ratio.</summary>
    public float MeetRatio { get; private set; }
    /// <summary>Slot 22: spin ratio.</summary>
    public float RatioRpm { get; private set; }
    /// <summary>Slot 23: speed ratio.</summary>
    public float RatioSpd { get; private set; }
    /// <summary>Slot 24: real back spin, revolutions per minute.</summary>
    public float BackSpinRpmReal { get; private set; }
    /// <summary>Slot 25: real side spin, revolutions per minute.</summary>
    public float SideSpinRpmReal { get; private set; }
    /// <summary>Slot 26.</summary>
    public float Res3_1 { get; private set; }
    /// <summary>Slot 27.</summary>
    public float Res3_2 { get; private set; }
    /// <summary>Slot 28.</summary>
    public float Res3_3 { get; private set; }
    /// <summary>Slot 29.</summary>
    public float Res3_4 { get; private set; }
    /// <summary>Slot 30.</summary>
    public float Res3_5 { get; private set; }

    /// <summary>Slot 31: entry distance, millimetres.</summary>
    public int EntryDistMm { get; private set; }

    /// <summary>Slot 32: impulse detection.</summary>
    public int ImpulseDetected { get; private set; }
    /// <summary>Slot 33: the first impulse channel.</summary>
    public int ImpFirstCh { get; private set; }
    /// <summary>Slot 34: the impulse start index.</summary>
    public int ImpStartIdx { get; private set; }
    /// <summary>Slot 35: the number of channels on at the impulse.</summary>
    public int ImpOnChCnt { get; private set; }
    /// <summary>Slot 36: the trajectory speed count.</summary>
    public int TrajSpdNum { get; private set; }
    /// <summary>Slot 37: launch type.</summary>
    public LaunchType LaunchType { get; private set; }
    /// <summary>Slot 38.</summary>
    public int Res4_1 { get; private set; }
    /// <summary>Slot 39.</summary>
    public int Res4_2 { get; private set; }
    /// <summary>Slot 40.</summary>
    public int Res4_3 { get; private set; }
    /// <summary>Slot 41: whether this is a debug shot.</summary>
    public bool IsDebugShot { get; private set; }

    /// <summary>Which slots the bytes actually named, bit n for slot n —
    /// never "nonzero", which would conflate a shot that genuinely measured zero with one that carried none.</summary>
    public ulong PresentSlots { get; private set; }

    /// <summary>Whether slot <paramref name="slot"/> (1–41) was present in the report.</summary>
    public bool Has(int slot) => (PresentSlots & (1UL << slot)) != 0;

    /// <summary>Parses a <c>ShotInfo</c> report; absent slots are simply never set.</summary>
    public static ShotInfo Read(ReadOnlySpan<byte> message)
    {
        var result = new ShotInfo();
        var reader = new XgaReader(message);
        while (reader.Next())
        {
            int element = reader.Field;
            if (element is >= 1 and <= 41)
            {
                result.PresentSlots |= 1UL << element;
            }

            switch (element)
            {
                case 1: result.BallSpeedMps = reader.Float(); break;
                case 2: result.ClubSpeedMps = reader.Float(); break;
                case 3: result.BallDirectionDeg = reader.Float(); break;
                case 4: result.LaunchAngleDeg = reader.Float(); break;
                case 5: result.ImpactAngleDeg = reader.Float(); break;
                case 6: result.BackSpinRpm = reader.Float(); break;
                case 7: result.SideSpinRpm = reader.Float(); break;
                case 8: result.RifleSpinRpm = reader.Float(); break;
                case 9: result.TeeHeightMm = reader.Float(); break;
                case 10: result.Res1 = reader.Float(); break;
                case 11: result.DistanceM = reader.Float(); break;
                case 12: result.CarryM = reader.Float(); break;
                case 13: result.MaxHeightM = reader.Float(); break;
                case 14: result.DistToMaxHeightM = reader.Float(); break;
                case 15: result.DiffDistM = reader.Float(); break;
                case 16: result.FlyTimeSec = reader.Float(); break;
                case 17: result.Res2_1 = reader.Float(); break;
                case 18: result.Res2_2 = reader.Float(); break;
                case 19: result.Res2_3 = reader.Float(); break;
                case 20: result.Res2_4 = reader.Float(); break;
                case 21: result.MeetRatio = reader.Float(); break;
                case 22: result.RatioRpm = reader.Float(); break;
                case 23: result.RatioSpd = reader.Float(); break;
                case 24: result.BackSpinRpmReal = reader.Float(); break;
                case 25: result.SideSpinRpmReal = reader.Float(); break;
                case 26: result.Res3_1 = reader.Float(); break;
                case 27: result.Res3_2 = reader.Float(); break;
                case 28: result.Res3_3 = reader.Float(); break;
                case 29: result.Res3_4 = reader.Float(); break;
                case 30: result.Res3_5 = reader.Float(); break;
                case 31: result.EntryDistMm = reader.Int32(); break;
                case 32: result.ImpulseDetected = reader.Int32(); break;
                case 33: result.ImpFirstCh = reader.Int32(); break;
                case 34: result.ImpStartIdx = reader.Int32(); break;
                case 35: result.ImpOnChCnt = reader.Int32(); break;
                case 36: result.TrajSpdNum = reader.Int32(); break;
                case 37: result.LaunchType = (LaunchType)reader.Int32(); break;
                case 38: result.Res4_1 = reader.Int32(); break;
                case 39: result.Res4_2 = reader.Int32(); break;
                case 40: result.Res4_3 = reader.Int32(); break;
                case 41: result.IsDebugShot = reader.Bool(); break;
                default: reader.Skip(); break;
            }
        }
        return result;
    }
    /// <summary>Slot <paramref name="n"/> as a number, for anything walking the vector.</summary>
    public object Slot(int n) => n switch
    {
        1 => BallSpeedMps, 2 => ClubSpeedMps, 3 => BallDirectionDeg, 4 => LaunchAngleDeg,
        5 => ImpactAngleDeg, 6 => BackSpinRpm, 7 => SideSpinRpm, 8 => RifleSpinRpm,
        9 => TeeHeightMm, 10 => Res1, 11 => DistanceM, 12 => CarryM, 13 => MaxHeightM,
        14 => DistToMaxHeightM, 15 => DiffDistM, 16 => FlyTimeSec,
        17 => Res2_1, 18 => Res2_2, 19 => Res2_3, 20 => Res2_4,
        21 => MeetRatio, 22 => RatioRpm, 23 => RatioSpd, 24 => BackSpinRpmReal, 25 => SideSpinRpmReal,
        26 => Res3_1, 27 => Res3_2, 28 => Res3_3, 29 => Res3_4, 30 => Res3_5,
        31 => EntryDistMm, 32 => ImpulseDetected, 33 => ImpFirstCh, 34 => ImpStartIdx,
        35 => ImpOnChCnt, 36 => TrajSpdNum, 37 => (int)LaunchType,
        38 => Res4_1, 39 => Res4_2, 40 => Res4_3,
        41 => IsDebugShot ? 1 : 0,
        _ => throw new ArgumentOutOfRangeException(nameof(n)),
    };
}
