namespace WelmeTor.Services.Display;

/// <summary>Whether a screen source's saved monitor ids may take the live set: only an
/// empty saved set is filled; a saved set is never rewritten.</summary>
public static class MonitorIdBackfill
{
    public static BackfillAction Decide(IReadOnlyList<string> saved, IReadOnlyList<string> live)
    {
        if (live.Count == 0) return BackfillAction.None;
        if (saved.Count == 0) return BackfillAction.Fill;
        if (new HashSet<string>(saved, StringComparer.OrdinalIgnoreCase).SetEquals(live)) return BackfillAction.None;
        return saved.Intersect(live, StringComparer.OrdinalIgnoreCase).Any()
            ? BackfillAction.KeepIntersecting
            : BackfillAction.RejectDisjoint;
    }
}
