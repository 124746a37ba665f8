/*
 * Turns a shot's captured club data into a club_data PATCH body, tagging the source and wrapping
 * each metric as a value and unit pair; a null shot or null club data yields null.
 */
namespace WelmeTor.Services.Sharing.Api;

using System.Collections.Generic;

using RenriVex.Core.Models.Round;

/// <summary>
/// Builds the club_data PATCH body from RenriVex-captured delivery data.
/// </summary>
internal static class ZaltaRiaClubData
{
    public const string Source = "x-golf";

    public static Dictionary<string, object> BuildPatchPayload(ZaltaRiaShot shot)
    {
        var data = shot?.ClubData;
        if (data is null) return null;

        var payload = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["source"] = Source,
            ["club_speed"] = Metric(data.ClubSpeedMps, "m/s"),
            ["smash_factor"] = Metric(data.SmashFactor, "ratio"),
        };
        // Impact angle is nullable, so its key is left out entirely rather than sent as null.
        if (data.ImpactAngleDeg is { } impact)
            payload["impact_angle"] = Metric(impact, "deg");
        return payload;
    }

    /// <summary>
    /// Builds one metric entry, for example 42.5 with "m/s" becomes value 42.5 and unit "m/s".
    /// </summary>
    static Dictionary<string, object> Metric(float value, string unit) => new(StringComparer.Ordinal)
    {
        ["value"] = value,
        ["unit"] = unit,
    };
}
