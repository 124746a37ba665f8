/*
 * Flattens one normalized shot into a string-keyed dictionary for the GSP upload body, copying
 * most fields across unchanged. Keys for positions and trajectory are added only when that data
 * exists. The round order is computed by RoundOrder.ForGsp from the shot counter, the global shot
 * number and the optional resume base.
 */
using GspTools.Core.Models.Round;

namespace WelmeTor.Services.Sharing.Api;

internal static class GspShotMapper
{
    /// <summary>
    /// Build the per-shot dictionary.
    /// </summary>
    internal static Dictionary<string, object> BuildShotBody(NormalizedShot s, int? resumeBase)
    {
        // For carry, GameCarry is used when it is non-null; otherwise Carry is converted from
        // yards by 0.9144, so 150 becomes 137.16.
        var body = new Dictionary<string, object>
        {
            ["source_round_id"] = s.RoundId.ToString(),
            ["shot_id"] = s.ShotId,
            ["global_shot"] = s.GlobalShot,
            ["round_order"] = RoundOrder.ForGsp(s.ShotCounter, s.GlobalShot, resumeBase),
            ["hole"] = s.Hole,
            ["hole_shot"] = s.HoleShot,
            ["player"] = s.Player,
            ["player_slot"] = s.UnambiguousPlayerIndex,
            ["is_mulligan"] = s.IsMulligan,
            ["is_putt"] = s.IsPutt,
            ["is_holed"] = s.IsHoled,
            ["is_gimme"] = s.IsGimme,
            ["water_hit"] = s.WaterHit,
            ["leaves_hit"] = s.LeavesHit,
            ["hit_flag"] = s.HitFlag,
            ["is_mouse"] = s.IsMouse,
            ["shot_result"] = s.ShotResult,
            ["club_index"] = s.ClubIndex,
            ["starting_surface"] = s.StartingSurface,
            ["ending_surface"] = s.EndingSurface,
            ["ending_surface_label"] = s.EndingSurfaceLabel,
            ["material_hit"] = s.MaterialHit,
            ["total_distance"] = s.TotalDistance,
            ["distance_to_pin"] = s.DistanceToPin,
            ["to_pin"] = s.ToPin,
            ["skill_score"] = s.SkillScore,
            ["strokes_gained"] = s.StrokesGained,
            ["ball_speed"] = s.BallSpeed,
            ["carry"] = s.GameCarry ?? (s.Carry * 0.9144), // yards -> meters
            ["launch_angle"] = s.LaunchAngle,
            ["total_spin"] = s.TotalSpin,
            ["spin_axis"] = s.SpinAxis,
            ["azimuth"] = s.Azimuth,
            ["lm_ball_speed"] = s.LmBallSpeed,
            ["lm_carry"] = s.LmCarry,
            ["lm_launch_angle"] = s.LmLaunchAngle,
            ["lm_total_spin"] = s.LmTotalSpin,
            ["lm_back_spin"] = s.LmBackSpin,
            ["lm_side_spin"] = s.LmSideSpin,
            ["lm_spin_axis"] = s.LmSpinAxis,
            ["time_to_touchdown"] = s.TimeToTouchdown,
            ["time_to_rest"] = s.TimeToRest,
        };
        // When a position is null its key is left out of the body rather than set to null; present
        // positions become anonymous objects with lowercase x, y and z.
        if (s.StartPos != null)
            body["start_pos"] = new { x = s.StartPos.X, y = s.StartPos.Y, z = s.StartPos.Z };
        if (s.EndPos != null)
            body["end_pos"] = new { x = s.EndPos.X, y = s.EndPos.Y, z = s.EndPos.Z };
        // The `is { } traj` pattern adds the trajectory key only when DocumentForGspro returns a
        // non-null value.
        if (ShotTrajectory.DocumentForGspro(s) is { } traj)
            body["trajectory"] = traj;
        return body;
    }
}
