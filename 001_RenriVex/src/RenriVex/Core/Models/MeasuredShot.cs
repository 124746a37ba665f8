using System;
using RenriVex.Core.Models.Round;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Models;

/// <summary>
/// One 3-vector (launch direction, a wind vector), read from a tagged message whose
/// fields 1, 2 and 3 hold X, Y and Z as floats.
/// </summary>
public readonly record struct Vector3(float X, float Y, float Z)
{
    public static Vector3 Read(ReadOnlySpan<byte> message)
    {
        float x = 0, y = 0, z = 0;
        var r = new XgaReader(message);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 1: x = r.Float(); break;
                case 2: y = r.Float(); break;
                case 3: z = r.Float(); break;
                default: r.Skip(); break;
            }
        }
        return new Vector3(x, y, z);
    }
}

/// <summary>
/// One measured strike: speeds m/s, angles deg, spins rpm (signed), carry m.
/// </summary>
public sealed record MeasuredShot
{
    public required float BallSpeedMps { get; init; }
    public required float LaunchAngleDeg { get; init; }
    public required float DirectionDeg { get; init; }        // signed + right
    public required float BackSpinRpm { get; init; }         // possibly SUBSTITUTED (SpinWasSubstituted)
    public required float SideSpinRpm { get; init; }         // possibly SUBSTITUTED
    public required float BackSpinRpmMeasured { get; init; } // pre-substitution
    public required float SideSpinRpmMeasured { get; init; }
    public bool SpinWasSubstituted => BackSpinRpmMeasured == 0f && BackSpinRpm != 0f;

    public required float CarryM { get; init; }
    public float? TotalM { get; init; }
    public float? ApexM { get; init; }

    // Clubhead data — 0 on putts.
    public float ClubSpeedMps { get; init; }
    public float MeetRatio { get; init; }              // from SmashFactor
    public float? ImpactAngleDeg { get; init; }

    // Provenance.
    public required LaunchType LaunchType { get; init; }
    public ClubId? Club { get; init; }
    public float RatioSpd { get; init; } = 1f;
    public float RatioRpm { get; init; } = 1f;
    public string? SourceId { get; init; }

    public bool IsPutt => LaunchType == LaunchType.PUTTING;
    public bool HasClubData => !IsPutt && ClubSpeedMps > 0;

    /// <summary>Project a measured shot. Returns null for shots that are not measured
    /// or have no ball flight.</summary>
    public static MeasuredShot? FromShot(ZaltaRiaShot shot)
    {
        ArgumentNullException.ThrowIfNull(shot);
        if (!shot.IsMeasured || shot.Ball is null) return null;
        var ball = shot.Ball;
        return new MeasuredShot
        {
            BallSpeedMps = ball.BallSpeedMps,
            LaunchAngleDeg = ball.LaunchAngleDeg,
            DirectionDeg = ball.DirectionDeg,
            BackSpinRpm = ball.BackSpinRpm,
            SideSpinRpm = ball.SideSpinRpm,
            BackSpinRpmMeasured = ball.BackSpinRpmMeasured,
            SideSpinRpmMeasured = ball.SideSpinRpmMeasured,
            CarryM = ball.CarryM,
            TotalM = ball.TotalDistanceM,
            ApexM = ball.MaxHeightM,

            ClubSpeedMps = shot.ClubData?.ClubSpeedMps ?? 0f,
            MeetRatio = shot.ClubData?.SmashFactor ?? 0f,
            ImpactAngleDeg = shot.ClubData?.ImpactAngleDeg,

            LaunchType = shot.LaunchType,
            Club = shot.Club,
            RatioSpd = shot.Raw.RatioSpd,
            RatioRpm = shot.Raw.RatioRpm,
            SourceId = shot.Id,
        };
    }
}
