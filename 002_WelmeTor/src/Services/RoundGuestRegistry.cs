using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Round-scoped guest linkage: maps player slots to checked-in guests for the
/// bound round, and remembers slots that were deliberately unlinked. Nothing
/// is persisted.
/// </summary>
public sealed class RoundGuestRegistry
{
    private readonly object _lock = new();
    private readonly Dictionary<int, GuestInfo> _mappings = new();
    private readonly HashSet<int> _unlinked = new();
    private string? _currentRoundId;

    public event EventHandler? MappingsChanged;

    /// <summary>Live round id, or null when none is bound.</summary>
    public string? CurrentRoundId
    {
        get { lock (_lock) return _currentRoundId; }
    }

    // ---------------------------------------------------------------------
    // Raw map access (used by the QR check-in session, which decides for
    // itself whether a completion applies).
    // ---------------------------------------------------------------------

    public IReadOnlyDictionary<int, GuestInfo> Snapshot()
    {
        lock (_lock)
            return new Dictionary<int, GuestInfo>(_mappings);
    }

    public bool TryGetGuest(int slot, out GuestInfo? guest)
    {
        lock (_lock)
        {
            if (_mappings.TryGetValue(slot, out var found))
            {
                guest = found;
                return true;
            }
            guest = null;
            return false;
        }
    }

    /// <summary>
    /// Maps a slot to a guest. Re-setting an existing slot overwrites it and
    /// forgets any remembered unlink of that slot.
    /// </summary>
    public void SetGuest(int slot, GuestInfo guest)
    {
        lock (_lock)
        {
            _mappings[slot] = guest;
            _unlinked.Remove(slot);
        }
        MappingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removes a slot's guest association, letting the guest check in again.
    /// The slot is remembered as deliberately unlinked, so <see cref="GuestFor"/>
    /// asserts that it has no guest. MappingsChanged is raised only when a
    /// guest was actually removed.
    /// </summary>
    public void Unlink(int slot)
    {
        bool removed;
        lock (_lock)
        {
            removed = _mappings.Remove(slot);
            _unlinked.Add(slot);
        }
        if (removed)
            MappingsChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---------------------------------------------------------------------
    // Round-scoped API.
    // ---------------------------------------------------------------------

    /// <summary>
    /// This registry's opinion of a slot in the current round. Unknown when
    /// nothing is bound, the id does not match, or the slot was never decided.
    /// </summary>
    public SlotGuest GuestFor(string? roundId, int slot)
    {
        lock (_lock)
        {
            if (roundId == null || _currentRoundId != roundId)
                return SlotGuest.Unknown;
            if (_mappings.TryGetValue(slot, out var guest))
                return SlotGuest.Linked(guest.Id);
            // Remembered deliberate unlink asserts "no guest";
            // a slot the registry never decided anything about stays Unknown.
            return _unlinked.Contains(slot) ? SlotGuest.Cleared : SlotGuest.Unknown;
        }
    }

    /// <summary>
    /// Binds this registry to a round and clears its mappings. Re-binding
    /// with the same id is a no-op so check-ins are not wiped.
    /// </summary>
    public void BeginRound(string roundId)
    {
        bool changed = false;
        lock (_lock)
        {
            if (_currentRoundId != roundId)
            {
                _mappings.Clear();
                _unlinked.Clear();
                _currentRoundId = roundId;
                changed = true;
            }
        }
        if (changed)
            MappingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Ends the round binding and clears all mappings. No notification when
    /// idle and already empty.
    /// </summary>
    public void EndRound()
    {
        bool changed;
        lock (_lock)
        {
            changed = _mappings.Count > 0 || _currentRoundId != null;
            _mappings.Clear();
            _unlinked.Clear();
            _currentRoundId = null;
        }
        if (changed)
            MappingsChanged?.Invoke(this, EventArgs.Empty);
    }

    public List<int> GetAllGuestIds()
    {
        lock (_lock)
            return _mappings.Values.Select(g => g.Id).Distinct().ToList();
    }
}
