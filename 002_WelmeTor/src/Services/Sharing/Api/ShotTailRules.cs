namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// The startup accounting check, as a pure function so it's unit-testable
/// without a database: given every row this install holds and the
/// id-&gt;revision map the server confirmed, return the rows that are still
/// owed. A row is "owed" when the server doesn't have exactly that revision —
/// it's missing entirely, or present at a different one (never hand-edit, but
/// if it happens re-sending is the safe direction).
/// </summary>
public static class ShotTailRules
{
    public static List<UploadShotRow> Owed(
        IEnumerable<UploadShotRow> all,
        IReadOnlyDictionary<string, int> uploaded)
    {
        var owed = new List<UploadShotRow>();
        foreach (var r in all)
        {
            if (!uploaded.TryGetValue(r.ShotId, out var rev) || rev != r.Revision)
                owed.Add(r);
        }
        return owed;
    }
}
