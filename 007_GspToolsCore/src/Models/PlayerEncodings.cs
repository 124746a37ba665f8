using System.Globalization;
using GspTools.Core.Models.Round;

namespace GspTools.Core.Models;

/// <summary>
/// How the sim stores a player's uid, name, handicap, tee and hand in <see cref="PlayerData"/>.
/// </summary>
public static class PlayerEncodings
{
    /// <summary>The uid the sim gives a player that has no online id.</summary>
    public const long PlaceholderUid = 1234567891234567;

    /// <summary>A real online id: positive and not the sim's placeholder.</summary>
    public static bool IsValidSgtUid(long uid) => uid > 0 && uid != PlaceholderUid;

    /// <summary>The uid in an id string, or null when it holds none or only the placeholder.</summary>
    public static long? ParseSgtUid(string? text) =>
        long.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var uid) && IsValidSgtUid(uid)
            ? uid
            : null;

    /// <summary>Name key for matching: trimmed, inner whitespace collapsed, case-folded.</summary>
    public static string NormalizeName(string? name) =>
        string.Join(' ', (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    /// <summary>The sim keeps whole strokes; plus handicaps are negative.</summary>
    public static int EncodeHandicap(decimal handicap) =>
        (int)Math.Round(handicap, MidpointRounding.AwayFromZero);

    /// <summary>The handicap a stored value stands for (callers judge its range).</summary>
    public static int? DecodeHandicap(int stored) => stored;

    /// <summary>The prefTee number of a tee colour ("Blue", "par3"), or null for an unknown label.</summary>
    public static int? TeeLabelToPrefTee(string? label)
    {
        foreach (var (index, name) in RoundLabels.TeeTypeLabels)
            if (string.Equals(name, label?.Trim(), StringComparison.OrdinalIgnoreCase))
                return index;
        return null;
    }

    /// <summary>The hand flag (true = right-handed) of "right"/"left" (or "R"/"L"), else null.</summary>
    public static bool? HandednessToHand(string? handedness) =>
        (handedness ?? "").Trim().ToLowerInvariant() switch
        {
            "right" or "r" or "rh" => true,
            "left" or "l" or "lh" => false,
            _ => null,
        };

    public static string HandToHandedness(bool hand) => hand ? "right" : "left";
}
