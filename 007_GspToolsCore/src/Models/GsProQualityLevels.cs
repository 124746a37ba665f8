/*
 * Maps quality names to their positions in Stable and back. Names match case-insensitively after
 * trimming, and blank, unknown or out-of-range input gives null.
 */
namespace GspTools.Core.Models;

// The levels the "gfxQuality" integer counts, in order.
public static class GsProQualityLevels
{
    public static readonly global::System.Collections.Generic.IReadOnlyList<string> Stable =
        ["GSPro Lite", "Low", "Medium", "High", "Very High", "Ultra"];

    /// <summary>
    /// For example, " very high " matches index 4. When nothing matches, the default tuple's null
    /// name fails the pattern, giving null.
    /// </summary>
    public static int? IndexOf(string name) =>
        string.IsNullOrWhiteSpace(name)
            ? null
            : Stable.Select((n, i) => (n, i))
                .FirstOrDefault(p => string.Equals(p.n, name.Trim(), StringComparison.OrdinalIgnoreCase))
                is { n: not null } hit ? hit.i : null;

    public static string NameOf(int? index) =>
        index is { } i && i >= 0 && i < Stable.Count ? Stable[i] : null;
}
