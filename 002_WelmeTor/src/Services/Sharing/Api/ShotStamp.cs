/*
 * Keeps a bounded, first-come map from shot id to its player slot and club stamp. Record ignores
 * empty ids, stamps with neither a slot nor a club key, and ids already stored. Past MaxStamps
 * entries, the oldest ids are evicted in insertion order.
 */
using System.Collections.Generic;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// The player slot and club attached to a shot.
/// </summary>
public readonly record struct ShotStamp(int? PlayerSlot, string? ClubKey, string? ClubLabel, string? ClubCategory)
{
    /// <summary>
    /// Label and category are not checked, so a stamp with only a ClubLabel counts as empty.
    /// </summary>
    public bool IsEmpty => PlayerSlot is null && ClubKey is null;
}

public sealed class PracticeShotStamps
{
    public const int MaxStamps = 5000;

    private readonly Dictionary<string, ShotStamp> _stamps = new();
    private readonly Queue<string> _order = new();

    public int Count => _stamps.Count;

    public void Record(string shotId, ShotStamp stamp)
    {
        if (string.IsNullOrEmpty(shotId) || stamp.IsEmpty) return;
        if (!_stamps.TryAdd(shotId, stamp)) return;

        _order.Enqueue(shotId);
        while (_order.Count > MaxStamps) _stamps.Remove(_order.Dequeue());
    }

    public bool TryGet(string shotId, out ShotStamp stamp) => _stamps.TryGetValue(shotId, out stamp);
}
