/*
 * Turns one X-Golf shot record into the dictionary that is uploaded as that shot's wire object,
 * along with the enum-to-string lookups and the spin calculation it relies on. BuildShotBody fills
 * the fixed fields first, then adds ball metrics, time to rest and positions only when they are
 * present. Each unit goes into a units map beside its value. BuildSourceData nests the
 * source-specific extras. TerrainLabel and ClubToken throw for values they do not map, so one such
 * shot makes the whole body build throw.
 */
using RenriVex.Core.Models;
using RenriVex.Core.Models.Round;
namespace WelmeTor.Services.Sharing.Api;
/// <summary>
/// Stateless, so the upload source can call it for each shot from any worker.
/// </summary>
internal static class ZaltaRiaShotMapper
{
    /// <summary>
    /// Basic ground surface an X-Golf shot starts or ends on, or null for a
    /// terrain without one.
    /// </summary>
    internal static string? SurfaceKey(BallLandingTerrain t) => t switch
    {
        BallLandingTerrain.TeeingGround => "tee",
        BallLandingTerrain.Fairway => "fairway",
        BallLandingTerrain.Rough => "rough",
        BallLandingTerrain.Green or BallLandingTerrain.GreenRight => "green",
        BallLandingTerrain.Fringe or BallLandingTerrain.FringeRight => "fringe",
        BallLandingTerrain.Bunker => "bunker",
        BallLandingTerrain.Water or BallLandingTerrain.WaterHazard => "water",
        BallLandingTerrain.Hazard => "hazard",
        BallLandingTerrain.OB => "ob",
        BallLandingTerrain.Road => "road",
        BallLandingTerrain.HoleCup => "hole",
        _ => null,
    };

    /// <summary>Dashed GUID form of the shot id; ids that are not GUIDs pass
    /// through unchanged.</summary>
    internal static string WireShotId(string id)
        => Guid.TryParse(id, out var g) ? g.ToString("D") : id;

    /// <summary>Surface description as X-Golf names it.</summary>
    internal static string TerrainLabel(BallLandingTerrain t) => t switch
    {
        BallLandingTerrain.Green => "Green",
        BallLandingTerrain.GreenRight => "GreenRight",
        BallLandingTerrain.Fairway => "Fairway",
        BallLandingTerrain.Rough => "Rough",
        BallLandingTerrain.OB => "OB",
        BallLandingTerrain.Hazard => "Hazard",
        BallLandingTerrain.Bunker => "Bunker",
        BallLandingTerrain.Road => "Road",
        BallLandingTerrain.Water => "Water",
        BallLandingTerrain.TeeingGround => "TeeingGround",
        BallLandingTerrain.Fringe => "Fringe",
        BallLandingTerrain.FringeRight => "FringeRight",
        BallLandingTerrain.HoleCup => "HoleCup",
        BallLandingTerrain.WaterHazard => "WaterHazard",
        BallLandingTerrain.None => "None",
        _ => throw new ArgumentOutOfRangeException(nameof(t), t, "No wire label for this X-Golf terrain."),
    };

    /// <summary>X-Golf's short club token per <see cref="ClubId"/>.</summary>
    internal static string ClubToken(ClubId club) => club switch
    {
        ClubId.DR => "DR",
        ClubId.W3 => "W3",
        ClubId.W5 => "W5",
        ClubId.W7 => "W7",
        ClubId.I3 => "I3",
        ClubId.I4 => "I4",
        ClubId.I5 => "I5",
        ClubId.I6 => "I6",
        ClubId.I7 => "I7",
        ClubId.I8 => "I8",
        ClubId.I9 => "I9",
        ClubId.PW => "PW",
        ClubId.SW => "SW",
        ClubId.LW => "LW",
        ClubId.PT => "PT",
        ClubId.W2 => "W2",
        ClubId.W4 => "W4",
        ClubId.W6 => "W6",
        ClubId.W8 => "W8",
        ClubId.I1 => "I1",
        ClubId.I2 => "I2",
        ClubId.U3 => "U3",
        ClubId.U4 => "U4",
        ClubId.U5 => "U5",
        ClubId.U6 => "U6",
        ClubId.U7 => "U7",
        ClubId.AW => "AW",
        ClubId.FW => "FW",
        ClubId.GW => "GW",
        ClubId.PS => "PS",
        ClubId.DW => "DW",
        ClubId.TW => "TW",
        _ => throw new ArgumentOutOfRangeException(nameof(club), club, "No wire token for this X-Golf club."),
    };

    /// <summary>
    /// The wire object for one X-Golf shot. <c>units</c> is a plain
    /// string->string map for every value unit supplied; positions at the
    /// origin are left out.
    /// </summary>
    public static Dictionary<string, object?> BuildShotBody(ZaltaRiaShot s, string sourceRoundId, int globalShot, bool isDrivingRange = false)
    {
        // These keys are always present. starting_surface_key and ending_surface_key can hold
        // null, for example for a None terrain. is_holed is true when either the HoleOut or the
        // HoleIn flag is set.
        var body = new Dictionary<string, object?>
        {
            ["source_round_id"] = sourceRoundId,
            ["shot_id"] = WireShotId(s.Id),
            ["global_shot"] = globalShot,
            ["round_order"] = RoundOrder.ForZaltaRia(globalShot),
            // Driving-range shots always carry hole 0.
            ["hole"] = isDrivingRange ? 0 : s.HoleNumber,
            ["hole_shot"] = s.ShotNumber,
            ["player"] = s.PlayerName,
            ["player_slot"] = s.PlayerSlot,
            ["is_mulligan"] = s.IsMulligan,
            ["is_putt"] = s.IsPutt,
            ["is_holed"] = s.HoleOut || s.HoleIn,
            ["is_gimme"] = s.IsConcede,
            ["ending_surface_label"] = TerrainLabel(s.EndedTerrain),
            ["starting_surface_key"] = SurfaceKey(s.StartedTerrain),
            ["ending_surface_key"] = SurfaceKey(s.EndedTerrain),
            ["launch_at"] = WireTime.Iso(s.LaunchAtUtc),
            ["source_data"] = BuildSourceData(s),
        };

        // Only the measurements added below get a unit entry, so this map always describes exactly
        // the optional values that were written.
        var units = new Dictionary<string, string>();
        if (s.IsPutt)
        {
            // Only putts carry club_key, so non-putts have no such key at all. The club token goes
            // into source_data instead.
            body["club_key"] = "putter";
        }

        // Without ball data, none of the six flight values or the two spin values are written.
        if (s.Ball is { } ball)
        {
            body["ball_speed"] = ball.BallSpeedMps;
            units["ball_speed"] = "m/s";
            body["carry"] = ball.CarryM;
            units["carry"] = "m";
            body["total_distance"] = ball.TotalDistanceM;
            units["total_distance"] = "m";
            body["launch_angle"] = ball.LaunchAngleDeg;
            units["launch_angle"] = "deg";
            body["azimuth"] = ball.DirectionDeg;
            units["azimuth"] = "deg";
            body["time_to_touchdown"] = ball.FlyTimeSec;
            units["time_to_touchdown"] = "s";

            // The back-spin and side-spin rates are combined into a magnitude and a tilt. For
            // example, back spin 3000 and side spin 4000 give a total of 5000 rpm and an axis of
            // about 53.13 degrees.
            var (totalSpin, spinAxis) = SpinVector(ball.BackSpinRpm, ball.SideSpinRpm);
            body["total_spin"] = totalSpin;
            units["total_spin"] = "rpm";
            body["spin_axis"] = spinAxis;
            units["spin_axis"] = "deg";
        }

        // This check is independent of the ball data, so units can end up holding time_to_rest
        // alone.
        if (s.TimeToRestSec is { } rest)
        {
            body["time_to_rest"] = rest;
            units["time_to_rest"] = "s";
        }

        // A position at the origin is treated as unknown and left out.
        if (!IsOrigin(s.Start))
        {
            body["start_pos"] = Position(s.Start);
        }

        // Start and end are checked separately, so a body can carry one position without the
        // other.
        if (!IsOrigin(s.End))
        {
            body["end_pos"] = Position(s.End);
        }

        // When there is no ball data and no rest time, the units key is left out rather than sent
        // as an empty map.
        if (units.Count > 0)
        {
            body["units"] = units;
        }

        return body;
    }

    /// <summary>
    /// Always returns a dictionary. At minimum it holds launch_type, which may be null, and the
    /// club token.
    /// </summary>
    private static Dictionary<string, object?> BuildSourceData(ZaltaRiaShot s)
    {
        var sd = new Dictionary<string, object?>();

        // Tee shots, swings and putts get fixed labels. Any other launch type becomes "concede"
        // for a conceded shot and null otherwise.
        sd["launch_type"] = s.LaunchType switch
        {
            LaunchType.TEE_SHOT => "tee",
            LaunchType.SWING => "swing",
            LaunchType.PUTTING => "putt",
            // Any other launch type is only labelled when the shot was conceded.
            _ => s.IsConcede ? "concede" : null,
        };

        // This throws for an unmapped club, which aborts BuildShotBody for this shot.
        sd["club_id_recommended"] = ClubToken(s.Club);

        if (s.Ball is { } ball)
        {
            sd["tee_height_mm"] = ball.TeeHeightMm;
            sd["back_spin_rpm_real"] = ball.BackSpinRpmMeasured;
            sd["side_spin_rpm_real"] = ball.SideSpinRpmMeasured;
            // The two ratios are read from the raw record, but they are only written when ball
            // data exists.
            sd["ratio_rpm"] = s.Raw.RatioRpm;
            sd["ratio_spd"] = s.Raw.RatioSpd;
            sd["spin_substituted"] = ball.SpinWasSubstituted;
        }

        // Set only when club data exists but has no impact angle. With no club data at all,
        // nothing is written.
        if (s.ClubData?.ImpactAngleDeg is null && s.ClubData is not null)
        {
            sd["impact_angle_unmeasured"] = true;
        }

        return sd;
    }

    /// <summary>Total spin magnitude (rpm) and spin axis (deg) from the
    /// back/side spin rates. The axis is 0 when there is no spin.</summary>
    internal static (double TotalSpin, double SpinAxis) SpinVector(float backSpinRpm, float sideSpinRpm)
    {
        // Both rates are widened to double before squaring, so the sum is computed in double
        // precision rather than float.
        double total = Math.Sqrt((double)backSpinRpm * backSpinRpm + (double)sideSpinRpm * sideSpinRpm);
        // With both rates at zero, the axis is set to 0 directly. Otherwise it lies between -180
        // and 180 degrees, and it is positive when the side spin is positive.
        double axis = total == 0 ? 0 : Math.Atan2(sideSpinRpm, backSpinRpm) * 180 / Math.PI;
        return (total, axis);
    }

    /// <summary>
    /// All three components must be exactly zero. A point merely close to the origin still counts
    /// as a real position.
    /// </summary>
    private static bool IsOrigin(Vector3 v) => v.X == 0f && v.Y == 0f && v.Z == 0f;

    /// <summary>
    /// An anonymous object whose members are named x, y and z, so the serialized position uses
    /// those lowercase names.
    /// </summary>
    private static object Position(Vector3 v) => new { x = v.X, y = v.Y, z = v.Z };
}
