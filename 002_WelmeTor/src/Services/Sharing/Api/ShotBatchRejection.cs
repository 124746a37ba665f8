using System.Globalization;
using System.Text.Json;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// Reads bay-api's <c>422 rows in the batch were rejected</c> envelope into the
/// row indexes it rejected, so the gate can quarantine exactly those rows
/// instead of retrying the same body until Forget. bay-api rejects no shot
/// field — unknown columns IGNORE'd, missing nullables mean delete-on-upsert —
/// so the only non-blind path is error <c>.11</c>: <c>shots.{i}.pkShotId</c>,
/// counted in application order from <c>shots[0]</c>. A missing field is
/// indistinguishable from <c>.6</c>'s null one, so it stays permanent: for a
/// claimed shot that IS data loss, which is exactly what the quarantine log is
/// for. Any shape we don't recognise returns null (keep draining).
/// </summary>
public static class ShotBatchRejection
{
    /// Null = the rejection can't be parsed as per-row indexes — keep draining
    /// rather than quarantining rows we didn't actually name. Non-null rows are
    /// distinct and below <paramref name="batchCount"/>.
    public static IReadOnlyList<int>? RejectedRows(string? responseBody, int batchCount)
    {
        if (string.IsNullOrWhiteSpace(responseBody)) return null;
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("errors", out var errors)
                || errors.ValueKind != JsonValueKind.Object)
                return null;

            var rows = new SortedSet<int>();
            foreach (var prop in errors.EnumerateObject())
            {
                var path = prop.Name.Split('.');
                if (path.Length < 2 || path[0] != "shots"
                    || !int.TryParse(path[1], NumberStyles.None, CultureInfo.InvariantCulture, out var i)
                    || i >= batchCount) return null;
                rows.Add(i);
            }
            return rows.Count > 0 ? rows.ToList() : null;
        }
        catch (JsonException) { return null; }
    }
}
