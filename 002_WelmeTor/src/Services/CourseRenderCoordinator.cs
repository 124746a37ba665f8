using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using CourseTools.Core;
using CourseTools.Pipeline;
using CourseTools.Extract.Gspro;
using CourseTools.Extract.ZaltaRia;
using GspTools.Core.Configuration;
using RenriVex.Core.Services;

namespace WelmeTor.Services;

/// <summary>
/// Renders installed courses with the CourseTools pipeline (WebGL viewer output) and uploads the
/// renders to the cloud: claim, one PUT per file, complete. One render runs at a time. Work a
/// round asked for (an upload answered <c>render_needed</c>) is fire-and-forget and abandoned when
/// the bay needs its machine back; work orders (<see cref="WorkerService"/>) and the
/// <c>--upload-renders</c> batch are awaited by their callers.
/// </summary>
public sealed class CourseRenderCoordinator
{
    private const string LogSource = "CourseRender";

    /// <summary>Where renders are staged before upload; emptied at startup.</summary>
    public static string CacheDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelmeTor", "course-render");

    private readonly SubscriptionService _subscription;
    private readonly SemaphoreSlim _one = new(1, 1);
    private readonly object _gate = new();
    private readonly HashSet<string> _roundAsked = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource _roundAskedCts = new();

    public CourseRenderCoordinator(SubscriptionService subscription)
    {
        _subscription = subscription;
    }

    /// <summary>Stage folders a previous run left behind are removed; the pipeline's extract cache stays.</summary>
    public static void SweepCacheDirAtStartup()
    {
        try
        {
            if (!Directory.Exists(CacheDir)) return;
            foreach (var stage in Directory.EnumerateDirectories(CacheDir, "stage-*"))
                Directory.Delete(stage, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.Log(LogSource, "cache sweep incomplete: " + ex.Message);
        }
    }

    /// <summary>A GSPro round's course needs a render.</summary>
    public Task TryStartRenderAsync(string gsproCourseSlug) => TryStartRenderAsync(CourseRef.Gspro(gsproCourseSlug));

    /// <summary>A round's course needs a render: rendered and uploaded in the background, once per course at a time.</summary>
    public async Task TryStartRenderAsync(CourseRef course)
    {
        CancellationToken ct;
        lock (_gate)
        {
            if (!_roundAsked.Add(course.ToString())) return;
            ct = _roundAskedCts.Token;
        }
        try
        {
            if (RecordingStandDown.Held) return;
            var renderId = await RenderAndUploadAsync(course, ct);
            App.Log(LogSource, renderId is null ? $"{course}: render not uploaded" : $"{course}: render {renderId} complete");
        }
        catch (OperationCanceledException)
        {
            App.Log(LogSource, $"{course}: round-asked render abandoned");
        }
        catch (Exception ex)
        {
            App.LogError(LogSource, $"{course}: render failed: {ex.Message}");
        }
        finally
        {
            lock (_gate) _roundAsked.Remove(course.ToString());
        }
    }

    /// <summary>A round's course has stale thumbnails. Thumbnails are drawn by the WebGL viewer,
    /// which this machine does not host, so the refresh is left to a build worker's work order.</summary>
    public Task TryStartThumbnailRefreshAsync(string gsproCourseSlug)
    {
        App.Log(LogSource, $"gspro/{gsproCourseSlug}: thumbnail refresh is left to a thumbnail_render work order");
        return Task.CompletedTask;
    }

    /// <summary>A course_render work order: render the GSPro course and upload it; the render id, or null when refused.</summary>
    public Task<string?> RenderForWorkOrderAsync(string courseSlug, CancellationToken ct)
        => RenderAndUploadAsync(CourseRef.Gspro(courseSlug), ct);

    /// <summary>
    /// A thumbnail_render work order: the render's assets are downloaded into a stage laid out as
    /// its webgl-viewer/ files, with the order's config.json and holes.json; the WebGL viewer draws
    /// one thumbnail per hole, and each is PUT to the render as <c>thumbnails/hole-{number}.png</c>.
    /// A failed download or upload throws.
    /// </summary>
    public async Task ThumbnailRenderForWorkOrderAsync(string courseSlug, int renderId,
        IReadOnlyDictionary<string, string> assetUrls, string configJson, string holesJson, CancellationToken ct)
    {
        var stage = NewStage();
        try
        {
            var viewer = Path.Combine(stage, "webgl-viewer");
            Directory.CreateDirectory(viewer);
            using (var download = HttpClientFactory.Create())
            {
                foreach (var (key, url) in assetUrls)
                {
                    using var response = await download.GetAsync(url, ct);
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException($"gspro/{courseSlug}: download of {key} HTTP {(int)response.StatusCode}");
                    var target = Path.Combine(viewer, key);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await File.WriteAllBytesAsync(target, await response.Content.ReadAsByteArrayAsync(ct), ct);
                }
            }
            await File.WriteAllTextAsync(Path.Combine(viewer, "config.json"), configJson, ct);
            await File.WriteAllTextAsync(Path.Combine(viewer, "holes.json"), holesJson, ct);

            using var client = _subscription.CreateClient();
            using var holes = JsonDocument.Parse(holesJson);
            Directory.CreateDirectory(Path.Combine(stage, "thumbnails"));
            foreach (var hole in holes.RootElement.EnumerateArray())
            {
                var number = hole.GetProperty("number").GetString();
                var name = $"thumbnails/hole-{number}.png";
                var png = Path.Combine(stage, name);
                await WebGLViewer.ThumbnailRenderer.DrawHoleAsync(viewer, number!, png, ct);
                await PutRenderFileAsync(client, renderId.ToString(), name, png, ct);
            }
        }
        finally
        {
            // Not TryDelete: it logs through App. A stage left here goes in the startup sweep.
            try { Directory.Delete(stage, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The bay needs its machine: round-asked renders stop; work orders are not touched.</summary>
    public void AbandonRoundAskedWork()
    {
        CancellationTokenSource old;
        lock (_gate)
        {
            old = _roundAskedCts;
            _roundAskedCts = new CancellationTokenSource();
        }
        old.Cancel();
        old.Dispose();
    }

    private async Task<string?> RenderAndUploadAsync(CourseRef course, CancellationToken ct)
    {
        await _one.WaitAsync(ct);
        var stage = NewStage();
        try
        {
            var version = await RenderAsync(course, stage, ct);
            if (version is null) return null;
            return await UploadRenderedCourseAsync(course, version, stage, ct);
        }
        finally
        {
            TryDelete(stage);
            _one.Release();
        }
    }

    /// <summary>Runs the pipeline into <paramref name="stage"/>/webgl-viewer; the course's source version, or null when it cannot be rendered.</summary>
    private static async Task<string?> RenderAsync(CourseRef course, string stage, CancellationToken ct)
    {
        string? coursesRoot;
        ICourseDescriptionSource source;
        string? version = null;
        if (course.Source.Equals("gspro", StringComparison.OrdinalIgnoreCase))
        {
            coursesRoot = GsProPaths.GetCourseFolderPath();
            if (coursesRoot is null) return null;
            source = new GkdCourseDescriptionSource(coursesRoot);
        }
        else if (course.Source.Equals("x-golf", StringComparison.OrdinalIgnoreCase)
                 || course.Source.Equals("zaltaria", StringComparison.OrdinalIgnoreCase))
        {
            var catalog = CourseCatalog.ForCurrentInstall();
            if (catalog is null) return null;
            coursesRoot = catalog.Directory;
            version = catalog.ByKey(course.Slug)?.Version;
            source = new ZaltaRiaCourseDescriptionSource(coursesRoot);
        }
        else
        {
            App.Log(LogSource, $"{course}: no renderer for source '{course.Source}'");
            return null;
        }

        var pipeline = new CoursePipeline(new PipelineOptions
        {
            CoursesRoot = coursesRoot,
            CacheDir = Path.Combine(CacheDir, "cache"),
            DescriptionSource = source,
            BuildSvg = false,
            BuildWebGL = true,
            SkipExtract = true,
            ExtractOptions = source is ZaltaRiaCourseDescriptionSource ? new() { Classifier = new ZaltaRiaSurfaceClassifier() } : new(),
            OnProgress = (stageName, message) => App.Log(LogSource, $"{course} {stageName}: {message}"),
        });
        var result = await pipeline.RunAsync(course.Slug, ct: ct);
        if (result?.WebGLData is not { } webgl)
        {
            App.Log(LogSource, $"{course}: the pipeline produced no WebGL output");
            return null;
        }
        var viewer = Path.Combine(stage, "webgl-viewer");
        foreach (var file in webgl.Files)
        {
            var target = Path.Combine(viewer, file.Name);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await File.WriteAllBytesAsync(target, file.Data, ct);
        }
        var config = Path.Combine(viewer, "config.json");
        if (!File.Exists(config))
        {
            Directory.CreateDirectory(viewer);
            await File.WriteAllTextAsync(config, JsonSerializer.Serialize(webgl.Config), ct);
        }
        return version ?? result.SourceVersions.GkVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uploads one finished render: claims it for (course, version), PUTs every file under
    /// <paramref name="directory"/> by its relative path, then completes it. The render id, or
    /// null when the cloud refused the claim (it has this version already, or another bay is on it).
    /// </summary>
    public async Task<string?> UploadRenderedCourseAsync(CourseRef course, string version, string directory,
        CancellationToken ct)
    {
        using var client = _subscription.CreateClient();
        var claimBody = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["source"] = course.Source,
            ["course_key"] = course.Slug,
            ["source_version"] = version,
            ["renderer_version"] = CoursePipeline.RendererVersion,
        });
        using var claim = await client.PostAsync($"{_subscription.ApiBaseUrl}/api/course-renders/claim",
            new StringContent(claimBody, Encoding.UTF8, "application/json"), ct);
        if (claim.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.NoContent) return null;
        var claimReply = await claim.Content.ReadAsStringAsync(ct);
        if (!claim.IsSuccessStatusCode)
            throw new InvalidOperationException($"claim HTTP {(int)claim.StatusCode}: {claimReply}");
        var renderId = RenderIdOf(claimReply) ?? throw new InvalidOperationException("claim answered without a render id");

        foreach (var path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            await PutRenderFileAsync(client, renderId, Path.GetRelativePath(directory, path).Replace('\\', '/'), path, ct);
        }

        using var complete = await client.PostAsync(
            $"{_subscription.ApiBaseUrl}/api/course-renders/{renderId}/complete",
            new StringContent("{}", Encoding.UTF8, "application/json"), ct);
        if (!complete.IsSuccessStatusCode)
            throw new InvalidOperationException($"complete HTTP {(int)complete.StatusCode}");
        return renderId;
    }

    private async Task PutRenderFileAsync(HttpClient client, string renderId, string name, string path, CancellationToken ct)
    {
        using var content = new ByteArrayContent(await File.ReadAllBytesAsync(path, ct));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var put = await client.PutAsync(
            $"{_subscription.ApiBaseUrl}/api/course-renders/{renderId}/files/{Uri.EscapeDataString(name)}", content, ct);
        if (!put.IsSuccessStatusCode)
            throw new InvalidOperationException($"upload of {name} HTTP {(int)put.StatusCode}");
    }

    /// <summary>The id from <c>{render:{id}}</c> or a bare <c>{id}</c>.</summary>
    public static string? RenderIdOf(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (root.TryGetProperty("render", out var render) && render.ValueKind == JsonValueKind.Object) root = render;
            if (!root.TryGetProperty("id", out var id)) return null;
            return id.ValueKind == JsonValueKind.String ? id.GetString() : id.GetRawText();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string NewStage()
    {
        var stage = Path.Combine(CacheDir, "stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        return stage;
    }

    private static void TryDelete(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log(LogSource, "stage not removed: " + ex.Message); }
    }
}
