using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GspTools.Core.Services;
using GspTools.Host;
using WelmeTor.Models;

namespace WelmeTor.Services.Sharing.Api;

public record UploadResult(bool Success, string? Error, int? RecordingId = null, bool Deferred = false, IReadOnlyList<string>? FailedVideoLabels = null, FailedParts? Failed = null, string? CaptureId = null, bool RemainderDeferred = false);

public record ShareLinkResult(bool Success, string Error, string? Url = null);

public record ShareImmediateResult(bool Success, string Error, string? ShareUrl = null, int? RecordingId = null);

/// <summary>Pushes the full course metadata pack (tees + per-hole data) to the cloud API after a
/// course is published. Failure is logged and reported as false.</summary>
public sealed class CourseMetadataUploader
{
    private SubscriptionService subscription;
    /// <summary>Bumped when the metadata body shape changes server-side.</summary>
    public const int SchemaVersion = 2;
    /// <summary>Conversion factor from metres to yards.</summary>
    internal const double MetresToYards = 1.0936;
    /// <summary>Tee keys we accept on the wire. Anything else is dropped before PUT.</summary>
    private static readonly HashSet<string> AllowedTeeKeys = new(StringComparer.OrdinalIgnoreCase)
    { "black", "white", "green", "blue", "yellow", "red", "junior", "par3" };

    public CourseMetadataUploader(SubscriptionService subscription) { this.subscription = subscription; }

    /// <summary>Builds and PUTs the metadata body for the given course folder. Returns true on 2xx,
    /// false on any failure (logged via App.Log). Cancellation surfaces via the CT.</summary>
    public async Task<bool> UploadAsync(string courseFolder, CancellationToken ct = default)
    {
        if (RecordingStandDown.Held) return false;   // uploads held while a recording runs.
        try
        {
            string? sourceVersion;
            GspTools.Core.Models.CourseDetail? detail;
            using (var session = new CourseSession(null, null))
            {
                var courseRow = await session.CourseService.GetCourseByFolderAsync(courseFolder);
                sourceVersion = courseRow?.LocalVersion;
                if (string.IsNullOrEmpty(sourceVersion))
                {
                    App.Log("CourseMeta", $"No CourseRepoCourse.LocalVersion for '{courseFolder}' — skipping metadata PUT");
                    return false;
                }
                detail = await session.CourseDetailService.GetCourseDetailAsync(courseFolder, ct);
            }
            if (detail is null)
            {
                App.Log("CourseMeta", $"No CourseDetail for '{courseFolder}' — skipping metadata PUT");
                return false;
            }

            var body = BuildBody(detail, sourceVersion);
            var json = JsonSerializer.Serialize(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var client = subscription.CreateClient();
            var response = await client.PutAsync(subscription.ApiBaseUrl + "/api/courses/" + courseFolder + "/metadata", content, ct);
            if (!response.IsSuccessStatusCode)
            {
                var respBody = await response.Content.ReadAsStringAsync(ct);
                App.Log("CourseMeta", $"PUT /courses/{courseFolder}/metadata failed: HTTP {(int)response.StatusCode}: {respBody}");
                return false;
            }
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            App.Log("CourseMeta", $"PUT /courses/{courseFolder}/metadata threw: {ex.Message}");
            return false;
        }
    }

    /// <summary>Pure body builder. Tee distances arrive in metres; we convert to yards on the wire.
    /// Disabled holes and holes outside 1–18 are dropped from the array.</summary>
    internal static Dictionary<string, object?> BuildBody(GspTools.Core.Models.CourseDetail detail, string sourceVersion)
    {
        var body = new Dictionary<string, object?>
        {
            ["source_version"] = sourceVersion,
            ["metadata_schema_version"] = SchemaVersion,
        };

        // ---- Tees ------------------------------------------------------
        // TeeTypeTotalDistance supplies the per-tee total distance.
        var totalsByTee = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var ttd in detail.TeeTypeTotalDistance)
        {
            if (!ttd.Enabled || ttd.Distance <= 0) continue;
            if (string.IsNullOrEmpty(ttd.TeeType)) continue;
            totalsByTee[ttd.TeeType] = ToYards(ttd.Distance);
        }

        var tees = new Dictionary<string, object?>();
        AddTee(tees, "black",  detail.BlackSR,  totalsByTee);
        AddTee(tees, "white",  detail.WhiteSR,  totalsByTee);
        AddTee(tees, "green",  detail.GreenSR,  totalsByTee);
        AddTee(tees, "blue",   detail.BlueSR,   totalsByTee);
        AddTee(tees, "yellow", detail.YellowSR, totalsByTee);
        AddTee(tees, "red",    detail.RedSR,    totalsByTee);
        AddTee(tees, "junior", detail.JuniorSR,    totalsByTee);
        AddTee(tees, "par3",   detail.PAR3SR,      totalsByTee);
        if (tees.Count > 0) body["tees"] = tees;

        // ---- Holes -----------------------------------------------------
        var holes = new List<Dictionary<string, object?>>();
        foreach (var hole in detail.Holes)
        {
            if (!hole.Enabled) continue;
            if (hole.HoleNumber < 1 || hole.HoleNumber > 18) continue;

            var h = new Dictionary<string, object?>
            {
                ["number"] = hole.HoleNumber,
            };
            if (hole.Par > 0)   h["par"] = hole.Par;
            if (hole.Index > 0) h["stroke_index"] = hole.Index;

            var holeTees = new Dictionary<string, object?>();
            foreach (var tee in hole.Tees)
            {
                if (!tee.Enabled || tee.Distance <= 0) continue;
                if (string.IsNullOrEmpty(tee.TeeType)) continue;
                var key = tee.TeeType.ToLowerInvariant();
                if (!AllowedTeeKeys.Contains(key)) continue;
                holeTees[key] = ToYards(tee.Distance);
            }
            if (holeTees.Count > 0) h["distances"] = holeTees;

            // Drop holes with no payload beyond the number.
            if (h.Count > 1) holes.Add(h);
        }
        if (holes.Count > 0) body["holes"] = holes;

        return body;
    }

    /// <summary>Converts metres to whole yards.</summary>
    private static int ToYards(float metres) => (int)Math.Round(metres * MetresToYards);

    /// <summary>Parses a "rating/slope" string (e.g. "71.2/125") into the wire shape. Inputs that don't
    /// match the shape are silently skipped.</summary>
    private static void AddTee(Dictionary<string, object?> tees, string key, string? sr, IReadOnlyDictionary<string, int> totalsByTee)
    {
        var entry = new Dictionary<string, object?>();
        if (!string.IsNullOrWhiteSpace(sr))
        {
            var parts = sr.Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2
                && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rating)
                && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var slope))
            {
                entry["rating"] = rating;
                entry["slope"]  = slope;
            }
        }
        if (totalsByTee.TryGetValue(key, out var yards))
            entry["distance_yards"] = yards;

        if (entry.Count > 0) tees[key] = entry;
    }
}
