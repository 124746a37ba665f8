using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// The shared in-app-practice selection state (PRD US-002/003): selected
/// player, selected club, selected category, and the per-player current
/// club that is remembered across player switches and round-roster syncs.
///
/// Mutations happen from the WPF UI thread; <see cref="Current"/> is read
/// from the capture pipeline's worker thread (each shot's tags + category
/// are snapshotted at fire time, PRD US-005), so state lives behind a
/// lock and <see cref="Current"/> publishes an immutable snapshot.
/// </summary>
public sealed class PracticeSelectionService
{
    private readonly object _lock = new();

    /// <summary>Per-player current club — while a player is selected,
    /// this is the club their shots are recorded with (US-003 point 3).
    /// Keyed by the round roster slot (stable within a round).</summary>
    private readonly Dictionary<int, string> _clubKeyBySlot = new();

    private volatile PracticeSelection _current = PracticeSelection.Empty;

    public PracticeSelection Current => _current;

    public event EventHandler? Changed;

    /// <summary>
    /// Jump to a player (US-003): their remembered club when they have
    /// one in the catalog, else the default. Repeated taps are no-ops.
    /// </summary>
    public void SelectPlayer(int slot, string name)
    {
        lock (_lock)
        {
            var cur = _current;
            if (cur.PlayerSlot == slot && cur.PlayerName == name)
            {
                return;
            }

            var club = _clubKeyBySlot.TryGetValue(slot, out var key)
                ? ClubCatalog.Find(key)
                : null;

            _current = new PracticeSelection(slot, name, club, club?.Category);
        }

        Raise();
    }

    /// <summary>
    /// Select a club directly, or a whole category with no club chosen
    /// (US-003 point 4: "Any · Mid Irons" drives the mid-iron cascade;
    /// single-club categories pick through).
    /// </summary>
    public void SelectCategory(ClubCategory? category)
    {
        lock (_lock)
        {
            var cur = _current;

            ClubDefinition? club = category is { } cat
                ? ClubCatalog.InCategory(cat) is [var only] ? only : null
                : null;

            if (cur.Category == category && (club is null || cur.Club == club))
            {
                return;
            }

            var resolved = club
                ?? (category is not null && cur.Club?.Category == category ? cur.Club : null);

            if (cur.PlayerSlot is { } slot && resolved is not null)
            {
                _clubKeyBySlot[slot] = resolved.Key;
            }
            else if (cur.PlayerSlot is { } slot2 && resolved is null)
            {
                _clubKeyBySlot.Remove(slot2);
            }

            _current = cur with { Category = category, Club = resolved };
        }

        Raise();
    }

    /// <summary>Select a club, remembering it for the selected player.</summary>
    public void SelectClub(ClubDefinition club)
    {
        lock (_lock)
        {
            var cur = _current;
            if (cur.Club == club)
            {
                return;
            }

            if (cur.PlayerSlot is { } slot)
            {
                _clubKeyBySlot[slot] = club.Key;
            }

            _current = cur with { Club = club, Category = club.Category };
        }

        Raise();
    }

    /// <summary>
    /// Reconcile the selection when the live round roster changes
    /// (rejoin, Done): keep the selected player if still in the round,
    /// else fall back to the first roster player — or clear the player
    /// entirely when the round is empty. Club/category stay as-is;
    /// remembered per-player clubs keyed by departed slots are pruned
    /// only by <see cref="Reset"/> (rejoin must restore them).
    /// </summary>
    public void SyncWithRoster(IReadOnlyList<RoundPlayerSlot> slots)
    {
        lock (_lock)
        {
            var cur = _current;

            if (slots.Count == 0)
            {
                if (cur.PlayerSlot is null)
                {
                    return;
                }
                _current = cur with { PlayerSlot = null, PlayerName = null };
            }
            else
            {
                var match = cur.PlayerSlot is { } slot
                    ? slots.FirstOrDefault(p => p.Slot == slot)
                    : null;

                if (match is null)
                {
                    var first = slots[0];
                    var club = _clubKeyBySlot.TryGetValue(first.Slot, out var key)
                        ? ClubCatalog.Find(key)
                        : null;
                    _current = new PracticeSelection(first.Slot, first.Name, club, club?.Category);
                }
                else if (match.Name != cur.PlayerName)
                {
                    // Round renamed the player — keep selection, sync label.
                    _current = cur with { PlayerName = match.Name };
                }
                else
                {
                    return;
                }
            }
        }

        Raise();
    }

    /// <summary>Back to the neutral default (after an applied round edit).</summary>
    public void Reset()
    {
        lock (_lock)
        {
            if (_current == PracticeSelection.Empty && _clubKeyBySlot.Count == 0)
            {
                return;
            }

            _clubKeyBySlot.Clear();
            _current = PracticeSelection.Empty;
        }

        Raise();
    }

    private void Raise()
    {
        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
            // Subscriber failures must not break the selection state.
        }
    }
}
