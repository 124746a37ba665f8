/*
 * Converts a shot's club metrics into a payload dictionary tagged with source "jallelia", keeping
 * only metrics with positive assurance, attaching a unit per key and capping assurance at 100. It
 * also keeps a table that pairs file keys with wire names.
 */
using System;
using System.Collections.Generic;

namespace SelraVik.Core;

public static class JalleliaClubData
{
    public const string Source = "jallelia";

    /// <summary>
    /// The Jallelia per-shot club block: a "source" entry plus one
    /// {value, unit, assurance} entry per metric with positive assurance.
    /// Null when there is nothing to send (no block, or every
    /// metric had zero assurance).
    /// </summary>
    public static Dictionary<string, object>? BuildPatchPayload(JalleliaShotInfo? shot)
    {
        var metrics = shot?.ClubMetrics;
        if (metrics is null || metrics.Count <= 0)
            return null;

        var payload = new Dictionary<string, object>(StringComparer.Ordinal) { ["source"] = Source };
        foreach (var (key, metric) in metrics)
        {
            if (metric.Assurance <= 0)
                continue;
            payload[key] = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["value"] = metric.Value,
                ["unit"] = UnitByWireName.TryGetValue(key, out var unit) ? unit : "unknown",
                ["assurance"] = Math.Min(metric.Assurance, 100),
            };
        }
        // "source" is always present, so a count of 1 means no metric survived and null is
        // returned.
        return payload.Count > 1 ? payload : null;
    }

    public static readonly IReadOnlyList<(string FileKey, string WireName)> FileKeyToWireName = new (string, string)[]
    {
        ("clubspeed", "club_speed"),
        ("clubpath", "club_path"),
        ("clubfaceangle", "face_angle"),
        ("clubattackangle", "attack_angle"),
        ("clubloftangle", "loft_angle"),
        ("clublieangle", "lie_angle"),
        ("clubfaceimpactLateral", "face_impact_lateral"),
        ("clubfaceimpactVertical", "face_impact_vertical"),
    };

    private static readonly Dictionary<string, string> UnitByWireName = new(StringComparer.Ordinal)
    {
        ["club_speed"] = "m/s",
        ["club_path"] = "deg",
        ["face_angle"] = "deg",
        ["attack_angle"] = "deg",
        ["loft_angle"] = "deg",
        ["lie_angle"] = "deg",
        ["face_impact_lateral"] = "unknown",
        ["face_impact_vertical"] = "unknown",
    };
}
