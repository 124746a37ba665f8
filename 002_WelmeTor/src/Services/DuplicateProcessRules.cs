namespace WelmeTor.Services;

// The decisions behind duplicate-instance tracking: which (window, helper)
// report is new, and when a tile shows a copies badge.
public static class DuplicateProcessRules
{
    // The decision for one enumeration pass, after it has been compared with
    // the one before it. Reported is the (window, helper) count to record;
    // Cleared means this pass came back empty.
    public readonly record struct Step(
        (int Windows, int Helpers)? Reported,
        bool Cleared);

    public static bool Duplicated((int Windows, int Helpers) counts) =>
        counts.Windows > 1 || counts.Helpers > 1;

    // A duplicated count is reported when it differs from the last one
    // reported; a pass without duplicates clears an earlier report.
    public static Step? Next((int Windows, int Helpers)? reported, (int Windows, int Helpers) now)
    {
        if (Duplicated(now))
            return reported == now ? null : new Step(now, false);
        return reported is null ? null : new Step(null, true);
    }

    // The text under a tile's name, or none when it counts one process.
    public static string? TileState(string name, int copies, int helperCopies)
    {
        if (copies > 1) return $"{copies} copies running";
        if (helperCopies > 1) return $"{helperCopies} copies of {name}'s connector running";
        return null;
    }
}
