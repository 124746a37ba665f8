/*
 * Lookup tables that turn GSP's numeric codes for surfaces, round settings, game types, player
 * states and scores into display text, plus helpers for score-to-par strings. Each table is built
 * once in the static initializer and frozen read-only. GetLabel falls back to the number itself,
 * so codes missing from a table still render.
 */
using System.Collections.Frozen;

namespace GspTools.Core.Models.Round;

public static class RoundLabels
{
    /// <summary>
    /// TryGetValue avoids throwing on unknown codes, so GetLabel(WindLabels, 9) returns "9".
    /// </summary>
    public static string GetLabel(FrozenDictionary<int, string> labels, int value)
    {
        return labels.TryGetValue(value, out string? label) ? label : value.ToString();
    }

    /// <summary>
    /// Keys 14 and 22 both read "Wood", so a label does not identify a single code; entry order
    /// does not affect lookups.
    /// </summary>
    public static readonly FrozenDictionary<int, string> SurfaceLabels = new Dictionary<int, string>
    {
        { 0, "Ball" }, { 1, "Rough" }, { 2, "Fairway" }, { 3, "Deep Rough" },
        { 5, "Green" }, { 6, "Earth" }, { 7, "Drop Zone" }, { 8, "Hole Cup" },
        { 9, "Hole Lip" }, { 10, "Pin" }, { 11, "Sand" }, { 12, "Semi Rough" },
        { 13, "Stone" }, { 14, "Wood" }, { 15, "Water" }, { 16, "Pine Straw" }, { 17, "Leaves" },
        { 4, "Concrete" }, { 18, "Tee" }, { 19, "None" }, { 20, "Tee Marker" },
        { 21, "Tree" }, { 22, "Wood" },
    }.ToFrozenDictionary();

    public static readonly FrozenDictionary<int, string> WindLabels = new Dictionary<int, string>
    {
        { 0, "Off" }, { 1, "Calm" }, { 2, "Breezy" },
        { 3, "Gusty" }, { 4, "Turbulent" }, { 5, "Brutal" },
        { 6, "All Over" },
    }.ToFrozenDictionary();

    public static readonly FrozenDictionary<int, string> StimpLabels = new Dictionary<int, string>
    {
        { 0, "Stimp 6" }, { 1, "Stimp 7" }, { 2, "Stimp 8" },
        { 3, "Stimp 9" }, { 4, "Stimp 10" }, { 5, "Stimp 11" },
        { 6, "Stimp 12" }, { 7, "Stimp 13" }, { 8, "Stimp 14" },
    }.ToFrozenDictionary();

    public static readonly FrozenDictionary<int, string> PuttingLabels = new Dictionary<int, string>
    {
        { 0, "Easy" }, { 1, "Medium" }, { 2, "Hard" },
    }.ToFrozenDictionary();

    public static readonly FrozenDictionary<int, string> FirmnessLabels = new Dictionary<int, string>
    {
        { 0, "Normal" }, { 1, "Firm" }, { 2, "Hard" }, { 3, "Links" }, { 4, "Soft" },
    }.ToFrozenDictionary();

    /// <summary>
    /// Indices 10 to 13 name the putting modes that RoundSettingsInfo.IsComputerPutting counts as
    /// computer putting.
    /// </summary>
    public static readonly FrozenDictionary<int, string> GimmieLabels = new Dictionary<int, string>
    {
        { 0, "2ft" }, { 1, "4ft" }, { 2, "5ft" }, { 3, "6ft" },
        { 4, "8ft" }, { 5, "10ft" }, { 6, "12ft" }, { 7, "16ft" },
        { 8, "18ft" }, { 9, "20ft" },
        { 10, "AutoPutt Fixed" }, { 11, "AutoPutt Random" },
        { 12, "Pick Your Putt" }, { 13, "AutoPutt Fixed w/Chip" },
    }.ToFrozenDictionary();

    public static readonly FrozenDictionary<int, string> PinLabels = new Dictionary<int, string>
    {
        { 0, "Thursday" }, { 1, "Friday" }, { 2, "Saturday" }, { 3, "Sunday" },
    }.ToFrozenDictionary();

    public static readonly FrozenDictionary<int, string> TeeTypeLabels = new Dictionary<int, string>
    {
        { 0, "Black" }, { 1, "Blue" }, { 2, "White" }, { 3, "Yellow" },
        { 4, "Green" }, { 5, "Red" }, { 6, "Junior" }, { 7, "Par3" },
    }.ToFrozenDictionary();

    /// <summary>
    /// Codes 7 and 8 share one label, and codes absent here, such as 240, fall back to the bare
    /// number through GetLabel.
    /// </summary>
    public static readonly FrozenDictionary<int, string> ActiveGameTypeLabels = new Dictionary<int, string>
    {
        { 0, "Regular" }, { 7, "Custom Round" }, { 8, "Custom Round" }, { 252, "Long Drive" },
        { 253, "Skills Test" }, { 254, "On-Course Practice" },
        { 255, "Driving Range" },
    }.ToFrozenDictionary();

    /// <summary>
    /// Index 2 is one of the settings game types that RoundKinds.IsStrokeScored excludes from
    /// stroke scoring.
    /// </summary>
    public static readonly FrozenDictionary<int, string> GameModeLabels = new Dictionary<int, string>
    {
        { 0, "Stroke Play" }, { 1, "Scramble" }, { 2, "Match Play" },
        { 3, "Alt Shot" }, { 4, "Best Ball" }, { 5, "Stableford" },
        { 6, "Shamble" }, { 7, "Operation 36" },
    }.ToFrozenDictionary();

    public static readonly FrozenDictionary<int, string> ScoreNames = new Dictionary<int, string>
    {
        { -4, "Condor" }, { -3, "Albatross" }, { -2, "Eagle" }, { -1, "Birdie" },
        { 0, "Par" }, { 1, "Bogey" }, { 2, "Double Bogey" }, { 3, "Triple Bogey" },
    }.ToFrozenDictionary();

    /// <summary>
    /// Only states 1, 2, 3 and 7 have labels; any other state renders as its number through
    /// GetLabel.
    /// </summary>
    public static readonly FrozenDictionary<int, string> StateLabels = new Dictionary<int, string>
    {
        { 1, "on tee (start)" }, { 2, "on tee" }, { 3, "shot taken" }, { 7, "holed out" },
    }.ToFrozenDictionary();

    /// <remarks>E for even, +n / -n otherwise.</remarks>
    public static string FormatVsPar(int n)
    {
        // Even par reads "E"; 3 gives "+3" and -2 gives "-2", with the minus sign coming from
        // ToString.
        return n == 0 ? "E" : n > 0 ? $"+{n}" : n.ToString();
    }

    public static string ScoreName(int diff)
    {
        if (ScoreNames.TryGetValue(diff, out string? name))
        {
            return name;
        }
        // Differences outside -4 to 3 get a numeric form, so 5 gives "+5" and -5 gives "-5".
        return diff > 3 ? $"+{diff}" : $"{diff}";
    }
}
