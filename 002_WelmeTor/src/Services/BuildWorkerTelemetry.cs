using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CourseTools.Core;
using GspTools.Core.Configuration;
using GspTools.Host;

namespace WelmeTor.Services;

/// <summary>
/// The relay-client's view of this machine's BUILD WORKER role -- its
/// install inventory (what it can render) plus the render capabilities
/// reported in the registration. A kiosk becomes course-render capable as
/// soon as its local catalogue holds at least one installed course and loses
/// that capability the moment it clears.
///
/// The scan is a directory walk plus a course lookup; it refreshes at most
/// every <see cref="RefreshInterval"/> or on an explicit refresh request
/// (import/render completed, startup) and never runs while maintenance is
/// held.
/// </summary>
public sealed class BuildWorkerTelemetry
{
    private readonly object _lock = new();
    private Dictionary<string, object?>? _block;
    private string _hash = "";
    private DateTime _lastScanUtc = DateTime.MinValue;
    private bool _scanning;
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(15);

    // Render capabilities reported to the relay.
    // course_render is added only when >= 1 course is installed (below).
    private const string CourseRender = "course_render";
    private const string ThumbnailRender = "thumbnail_render";
    private const string PipComposite = "pip_composite";
    private const string PipSequence = "pip_sequence";
    private const string CourseMetadata = "course_metadata";

    /// <param name="Slug">the course folder name, lowercased</param>
    /// <param name="Version">the locally installed version string</param>
    private readonly record struct InstalledCourse(string Slug, string Version);

    /// <returns>the will-send registration block plus its change sentinel,
    /// WITHOUT waiting for a refresh (a due scan is started in the
    /// background). Null block until the first scan lands.</returns>
    public (Dictionary<string, object?>? block, string hash) BuildBlock()
    {
        lock (_lock)
        {
            if (!RecordingStandDown.Held && !SimulatorStatusReads.Held && !_scanning
                && (_block is null || DateTime.UtcNow - _lastScanUtc > RefreshInterval))
            {
                _scanning = true;
                _ = Task.Run(RefreshAsync);
            }
            return (_block, _hash);
        }
    }

    /// <summary>Fire a scan now (import/render completed, startup) rather
    /// than waiting for the next RefreshInterval. No-op while one is
    /// already in flight or maintenance is held.</summary>
    public void RequestRefresh()
    {
        if (RecordingStandDown.Held || SimulatorStatusReads.Held) return;
        lock (_lock)
        {
            if (_scanning) return;
            _scanning = true;
        }
        _ = Task.Run(RefreshAsync);
    }

    private async Task RefreshAsync()
    {
        try
        {
            var installed = await EnumerateInstalledCoursesAsync();
            var caps = new List<string> { ThumbnailRender, PipComposite, PipSequence, CourseMetadata };
            if (installed.Count > 0) caps.Insert(0, CourseRender);
            var installedCoursesBlock = installed
                .Select(c => (object?)new Dictionary<string, object?>
                {
                    ["slug"] = c.Slug,
                    ["version"] = c.Version,
                })
                .ToList();
            // Sentinel sorted by slug -- directory enumeration order is
            // unspecified, so an unsorted join could churn the sentinel and
            // re-send the block just because enumeration order changed.
            var hash = string.Join(",", caps) + "|"
                     + string.Join(",", installed.OrderBy(c => c.Slug, StringComparer.OrdinalIgnoreCase)
                                                 .Select(c => c.Slug + "@" + c.Version));
            var block = new Dictionary<string, object?>
            {
                ["reported_at"] = WireTime.Iso(DateTime.UtcNow),
                ["capabilities"] = caps,
                ["installed_courses"] = installedCoursesBlock,
            };
            lock (_lock) { _block = block; _hash = hash; _lastScanUtc = DateTime.UtcNow; }
            App.Log("BuildWorker", $"course inventory: {installed.Count} installed, capabilities=[{string.Join(",", caps)}]");
        }
        catch (Exception ex)
        {
            App.Log("BuildWorker", $"course inventory scan failed: {ex.Message}");
        }
        finally
        {
            lock (_lock) _scanning = false;
        }
    }

    private static async Task<List<InstalledCourse>> EnumerateInstalledCoursesAsync()
    {
        var result = new List<InstalledCourse>();
        var parent = GsProPaths.GetCourseFolderPath();
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent)) return result;

        // Asset readiness (bundle manifest present AND >= 1 .gkd) is a
        // pure filesystem check; the version is read through the course
        // service.
        using var session = new CourseSession(null, null);
        foreach (var folder in Directory.EnumerateDirectories(parent))
        {
            var slug = Path.GetFileName(folder);
            var hasManifest = BundleFiles.Exists(folder);
            var hasGkd = Directory.EnumerateFiles(folder, "*.gkd").Any();
            if (!hasManifest || !hasGkd) continue;
            try
            {
                // Looked up by folder name; a course without a local version is skipped.
                var version = (await session.CourseService.GetCourseByFolderAsync(slug))?.LocalVersion;
                if (string.IsNullOrEmpty(version)) continue;
                result.Add(new InstalledCourse(slug.ToLowerInvariant(), version));
            }
            catch
            {
                // a single unreadable folder shouldn't drop the whole scan
            }
        }
        return result;
    }
}
