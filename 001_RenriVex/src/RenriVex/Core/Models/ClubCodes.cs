using RenriVex.Core.Models.Round;

namespace RenriVex.Core.Models;

/// <summary>
/// The vendor's club numbers: driver 101, woods 2xx, utilities 3xx,
/// irons 4xx, wedges 5xx and putter 601.
/// </summary>
public static class ClubCodes
{
    /// <summary>The vendor number for a club; throws for a club without one.</summary>
    public static int NumberFor(ClubId club) => Numbers.TryGetValue(club, out var n)
        ? n : throw new ArgumentOutOfRangeException(nameof(club), club, "no vendor club number");

    /// <summary>The inverse of <see cref="NumberFor"/>; null for a code we don't know.</summary>
    public static ClubId? FromNumber(int number) => ById.TryGetValue(number, out var c) ? c : null;

    public static bool IsPutter(ClubId club) => club == ClubId.PT;

    // --- layout ----------------------------------------------------------

    private static readonly IReadOnlyDictionary<ClubId, int> Numbers =
        new Dictionary<ClubId, int>
        {
            [ClubId.DR] = 101,
            [ClubId.W2] = 202, [ClubId.W3] = 203, [ClubId.W4] = 204, [ClubId.W5] = 205,
                [ClubId.W6] = 206, [ClubId.W7] = 207, [ClubId.W8] = 208,
            [ClubId.U3] = 303, [ClubId.U4] = 304, [ClubId.U5] = 305, [ClubId.U6] = 306, [ClubId.U7] = 307,
            [ClubId.I1] = 401, [ClubId.I2] = 402, [ClubId.I3] = 403, [ClubId.I4] = 404, [ClubId.I5] = 405,
                [ClubId.I6] = 406, [ClubId.I7] = 407, [ClubId.I8] = 408, [ClubId.I9] = 409,
            [ClubId.PW] = 501, [ClubId.GW] = 502, [ClubId.AW] = 503, [ClubId.PS] = 504,
                [ClubId.FW] = 505, [ClubId.DW] = 506, [ClubId.TW] = 507, [ClubId.SW] = 508,
                [ClubId.LW] = 509,
            [ClubId.PT] = 601,
        };

    /// <summary>Clubs in ascending vendor-number order.</summary>
    public static IReadOnlyList<ClubId> Ordered { get; }

    static ClubCodes()
    {
        // Throws on a duplicate number, so the table stays injective.
        ById = Numbers.ToDictionary(kv => kv.Value, kv => kv.Key);

        Ordered = [.. Numbers.OrderBy(kv => kv.Value).Select(kv => kv.Key)];
    }

    private static readonly IReadOnlyDictionary<int, ClubId> ById;
}
