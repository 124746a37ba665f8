using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using RenriVex.Core.Services;

namespace WelmeTor.Services;

/// <summary>
///     Uploads every finished render in a directory tree as course renders.
///
///     One directory is one render; the directory name is the course key, and
///     the version the cloud needs is the installed X-Golf course's version,
///     read through <see cref="CourseCatalog" />.
///
///     A refused claim or a failed upload is reported per course and never
///     aborts the rest of the batch.
/// </summary>
public sealed class CourseRenderBatchUploader
{
    private readonly CourseRenderCoordinator _coordinator;

    public CourseRenderBatchUploader(CourseRenderCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    public async Task<BatchResult> RunAsync(string root, string source, string? coursesDir = null,
        CancellationToken ct = default)
    {
        if (!Directory.Exists(root))
        {
            Report($"No such directory: {root}");
            return new BatchResult(0, 0, 0, 0);
        }

        var versionOf = BuildVersionResolver(source, coursesDir);
        if (versionOf is null)
        {
            return new BatchResult(0, 0, 0, 0);
        }

        var directories = Directory.GetDirectories(root);
        Array.Sort(directories, StringComparer.OrdinalIgnoreCase);
        int uploaded = 0, refused = 0, failed = 0, skipped = 0;
        Report($"Uploading renders from {root} as source '{source}' — {directories.Length} directory(ies)");
        foreach (var directory in directories)
        {
            ct.ThrowIfCancellationRequested();
            var key = new DirectoryInfo(directory).Name;
            if (!File.Exists(Path.Combine(directory, "webgl-viewer", "config.json")))
            {
                Report($"  {key}: no webgl-viewer/config.json — not a render, skipping");
                skipped++;
                continue;
            }

            var version = versionOf(key);
            if (string.IsNullOrWhiteSpace(version))
            {
                Report($"  {key}: no installed course for this key — cannot resolve source_version, skipping");
                skipped++;
                continue;
            }

            var course = new CourseRef(source, key.ToLowerInvariant());
            try
            {
                var renderId = await _coordinator.UploadRenderedCourseAsync(course, version, directory, ct);
                if (renderId is null)
                {
                    Report($"  {course} v{version}: claim refused");
                    refused++;
                    continue;
                }

                Report($"  {course} v{version}: render {renderId} complete");
                uploaded++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Report($"  {course} v{version}: FAILED — {ex.Message}");
                failed++;
            }
        }

        Report($"Done: {uploaded} uploaded, {refused} refused, {failed} failed, {skipped} skipped");
        return new BatchResult(uploaded, refused, failed, skipped);
    }

    /// <summary>
    ///     The version an installed course carries, looked up by key in the
    ///     X-Golf course catalog built once for the whole batch. An explicit
    ///     coursesDir is used instead of the current install when given.
    /// </summary>
    private static Func<string, string?>? BuildVersionResolver(string source, string? coursesDir)
    {
        if (!source.Equals("x-golf", StringComparison.OrdinalIgnoreCase))
        {
            Report($"No version resolver for source '{source}' — only 'x-golf' is supported here");
            return null;
        }

        var catalog = coursesDir is not null
            ? new CourseCatalog(coursesDir)
            : CourseCatalog.ForCurrentInstall();
        if (catalog is null)
        {
            Report("No X-Golf install found to read course versions from — pass --courses <DownloadedContents\\Courses>");
            return null;
        }

        Report($"Reading course versions from {catalog.Directory}");
        return key => catalog.ByKey(key)?.Version;
    }

    private static void Report(string message)
    {
        App.Log("CourseRender", message);
        try
        {
            Console.WriteLine(message);
        }
        catch
        {
            // no console attached — the app log still has the line
        }
    }

    // ---- console plumbing: a WinExe has no stdout until it asks for one.
    private const int AttachParentProcess = -1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    public static void TryAttachConsole()
    {
        try
        {
            AttachConsole(AttachParentProcess);
        }
        catch
        {
            // headless contexts have no parent console to attach to
        }
    }

    public sealed record BatchResult(int Uploaded, int Refused, int Failed, int Skipped);
}
