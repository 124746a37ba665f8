namespace WelmeTor.Services;

/// <summary>The bay's unlock id rules, as pure functions over a <see cref="BayUnlockIds"/> value: the ended ids
/// (at most <see cref="EndedKept"/>), the current id, and whether it has been echoed. The state only ever moves
/// by producing a new one; nothing here owns, mutates or waits.</summary>
public static class BayUnlockIdRules
{
    /// <summary>How many ended ids are kept to judge a late delivery against.</summary>
    public const int EndedKept = 8;

    /// <summary>How a delivered id is judged: no id or an unknown id is the portal's, the current id is an echo,
    /// and an ended id is stale.</summary>
    public static DeliveredUnlock Judge(string? deliveredId, BayUnlockIds ids)
    {
        if (string.IsNullOrEmpty(deliveredId)) return DeliveredUnlock.Portal;
        if (deliveredId == ids.Current) return DeliveredUnlock.Echo;
        if (!ids.EndedIds.Contains(deliveredId)) return DeliveredUnlock.Portal;
        return DeliveredUnlock.Stale;
    }

    /// <summary>Whether there is a current id and it has been echoed.</summary>
    public static bool EndedByWeb(BayUnlockIds ids) => ids.Current != null && ids.Echoed;

    /// <summary>Mint: the current id becomes <paramref name="newId"/> (not yet echoed), and the old
    /// one, if any, joins the ended set.</summary>
    public static BayUnlockIds Open(BayUnlockIds ids, string newId)
        => new(newId, Echoed: false, EndedWith(ids));

    /// <summary>The window did close: the current id joins the ended set and leaves <see cref="BayUnlockIds.Current"/>.
    /// No-op with nothing open.</summary>
    public static BayUnlockIds End(BayUnlockIds ids)
        => ids.Current == null ? ids : new(null, Echoed: false, EndedWith(ids));

    /// <summary>The current id has been carried back: mark it echoed.</summary>
    public static BayUnlockIds MarkEchoed(BayUnlockIds ids) => ids with { Echoed = true };

    /// <summary>The ended set with the current id appended, keeping only the newest <see cref="EndedKept"/>.</summary>
    private static IReadOnlyList<string> EndedWith(BayUnlockIds ids)
    {
        if (ids.Current is not { } current) return ids.EndedIds;
        var list = ids.EndedIds.Append(current).ToList();
        return list.Count <= EndedKept ? list : list.GetRange(list.Count - EndedKept, EndedKept);
    }
}

public sealed record BayUnlockIds(string? Current = null, bool Echoed = false, IReadOnlyList<string>? Ended = null)
{
    /// <summary><see cref="Ended"/>, defaulted to empty on read.</summary>
    public IReadOnlyList<string> EndedIds => Ended ?? [];
}
