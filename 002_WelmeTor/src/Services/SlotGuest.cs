namespace WelmeTor.Services;

/// <summary>
/// What one slot asserts about its guest for the round sync body.
/// Unknown writes nothing, Cleared writes a null guest id, Linked writes
/// the guest's id.
/// </summary>
public readonly record struct SlotGuest(bool Asserted, int? GuestId)
{
    /// <summary>Not asserted — emit nothing.</summary>
    public static SlotGuest Unknown => default;

    /// <summary>Asserted: no guest on this slot. The guest_id: null tells receivers to clear theirs.</summary>
    public static SlotGuest Cleared => new(true, null);

    public static SlotGuest Linked(int guestId) => new(true, guestId);

    /// <summary>
    /// Writes guest_id into the player dictionary, or nothing when unasserted.
    /// </summary>
    public void WriteTo(Dictionary<string, object> player)
    {
        if (Asserted)
            player["guest_id"] = GuestId;
    }
}
