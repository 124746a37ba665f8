namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// Checks <c>player_slot</c> against the round roster before it is sent.
/// </summary>
internal static class PlayerSlotGuard
{
    /// <summary>
    /// Returns the slot unchanged when it is null, when the roster is empty,
    /// or when it is present in <paramref name="roster"/>. Otherwise repairs
    /// it to the roster slot whose name matches <paramref name="playerName"/>
    /// when exactly one entry matches, and only sends the out-of-roster slot
    /// as-is when no unique name match exists.
    /// </summary>
    public static int? Resolve(
        int? slot, string? playerName, IReadOnlyList<RoundPlayerSlot> roster, string context)
    {
        if (slot is not int s)
        {
            return null;
        }
        if (roster.Count == 0)
        {
            // No roster to check against — never invent a slot.
            return slot;
        }
        if (roster.Any(r => r.Slot == s))
        {
            return slot;
        }

        var byName = string.IsNullOrWhiteSpace(playerName)
            ? new List<RoundPlayerSlot>()
            : roster.Where(r => string.Equals(
                r.Name.Trim(), playerName.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        if (byName.Count == 1)
        {
            App.LogError(
                "ApiSharing",
                $"player_slot {s} is not in the round roster — repairing to slot {byName[0].Slot} " +
                $"via unique name match ({context}; {DescribeRoster(roster)})");
            return byName[0].Slot;
        }

        App.LogError(
            "ApiSharing",
            $"player_slot {s} is not in the round roster and \"{playerName}\" matches {byName.Count} " +
            $"roster entries — sending it anyway so the server quarantines and flags it ({context}; " +
            $"{DescribeRoster(roster)})");
        return slot;
    }

    private static string DescribeRoster(IReadOnlyList<RoundPlayerSlot> roster) =>
        "roster: " + string.Join(", ", roster.Select(r => $"{r.Slot}:{r.Name}"));
}
