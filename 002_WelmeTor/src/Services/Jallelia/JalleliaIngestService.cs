/*
 * Turns Jallelia's staged image bursts into rendered files that are held until a shot claims them.
 * Reevaluate derives the SCAMIMG root from the artifact settings and the located install, then
 * starts, replaces or stops a burst watcher to match. Each staged burst goes to OnBurstAsync,
 * which plans the artifacts, keeps stills as their JPEG, renders animated ones to WebP with ffmpeg
 * and offers the result to the correlator. ClaimFor takes the session in a shot's window, reads
 * its files into memory and deletes the staging directory. Evicted, expired and leftover sessions
 * have their directories deleted too.
 */
using System.Text.Json;
using SelraVik.Core;
using WelmeTor.Models;
using WelmeTor.Services.Video;

namespace WelmeTor.Services.Jallelia;

/// <summary>
/// Takes Jallelia's ball-identification images into shot artifacts: the burst watcher
/// stages each session out of SCAMIMG, the planner names the artifacts, each is
/// rendered (animated WebP, or the impact JPEG as it is) and the session waits in the
/// correlator until a shot claims it through <see cref="ClaimFor"/>.
/// </summary>
public sealed class JalleliaIngestService : IAsyncDisposable
{
    private const string Log = "Jallelia";

    private readonly Func<ArtifactOptions> _artifactOptions;
    private readonly Func<string?> _locate;
    private readonly Func<DateTime> _clock;
    private readonly Func<TimeSpan> _postRollLead;
    private readonly JalleliaArtifactCorrelator _correlator;
    /// <summary>
    /// Animation durations keyed by rendered path: added when a WebP is rendered and removed when
    /// it is claimed. The dictionary is locked on itself rather than on _gate.
    /// </summary>
    private readonly Dictionary<string, double> _durations = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _watcher and _watchedRoot only.
    /// </summary>
    private readonly object _gate = new();
    private JalleliaBurstWatcher? _watcher;
    private string? _watchedRoot;

    public JalleliaIngestService(Func<ArtifactOptions> artifactOptionsProvider, Func<string?> locate,
        Func<DateTime> clock, Func<TimeSpan> postRollLeadProvider)
    {
        _artifactOptions = artifactOptionsProvider;
        _locate = locate;
        _clock = clock;
        _postRollLead = postRollLeadProvider;
        // The correlator is given the same clock, so claim windows and expiry use one time source.
        _correlator = new JalleliaArtifactCorrelator(clock);
    }

    /// <summary>True while a watcher is staging sessions for claims.</summary>
    public bool IsActive { get { lock (_gate) return _watcher is not null; } }

    public void Start() => Reevaluate();

    /// <summary>Starts, moves or stops the watcher for the current settings and install.</summary>
    public void Reevaluate()
    {
        string? root = null;
        var reason = "artifacts disabled";
        // The reason starts as "artifacts disabled" and is refined below when the feature is on
        // but no root resolves.
        if (JalleliaArtifactContract.WireEnabled && _artifactOptions().Enabled)
        {
            var exe = _locate();
            // When there is no exe the root stays null and the reason is set on the next line;
            // otherwise ResolveScamImgRoot supplies the reason.
            root = exe is null ? null : JalleliaPaths.ResolveScamImgRoot(exe, out reason);
            if (exe is null) reason = "no Jallelia install resolved on this bay";
        }
        JalleliaBurstWatcher? old = null;
        lock (_gate)
        {
            // An unchanged root, including null to null, is a no-op without a log, so calling this
            // repeatedly is cheap.
            if (string.Equals(root, _watchedRoot, StringComparison.OrdinalIgnoreCase)) return;
            old = _watcher;
            _watcher = null;
            _watchedRoot = root;
            if (root is not null)
            {
                _watcher = new JalleliaBurstWatcher(root, JalleliaPaths.StageRoot, _clock);
                // The handler's task is not awaited; OnBurstAsync catches and logs its own
                // exceptions.
                _watcher.BurstStaged += burst => _ = OnBurstAsync(burst);
                _watcher.Start();
            }
        }
        // The old watcher is disposed outside the lock and not awaited, so a new watcher can start
        // before the old one has stopped.
        if (old is not null) _ = old.DisposeAsync().AsTask();
        App.Log(Log, root is null ? "ingest idle: " + reason : "ingest watching " + root);
    }

    private async Task OnBurstAsync(JalleliaStagedBurst burst)
    {
        try
        {
            var plan = JalleliaArtifactPlanner.Plan(burst.ImageInfo, burst.ShotInfo);
            // The first eight characters of the session guid tag the log lines.
            if (plan.ModeConflict is not null) App.Log(Log, $"[{burst.Guid[..8]}] {plan.ModeConflict}");
            var pending = new PendingJalleliaArtifact(burst.Guid, burst.ReceivedUtc, burst.StageDir, plan, burst.ShotInfo);
            var ffmpeg = VideoBufferServiceBase.FindFfmpegPath();
            foreach (var artifact in plan.Artifacts)
            {
                // A still is the first frame file as it is. It is kept only if it exists and its
                // JPEG size can be read; otherwise the artifact is silently dropped.
                if (!artifact.IsAnimated)
                {
                    var still = Path.Combine(burst.StageDir, artifact.FrameFileNames[0]);
                    if (File.Exists(still) && JalleliaFrameSequence.TryReadJpegSize(still, out var w, out var h))
                        pending.RenderedPaths[artifact.Kind] = new RenderedArtifact(still, w, h);
                    continue;
                }
                // The frames are gathered into a seq_<kind> directory under the staging directory;
                // a null sequence skips the artifact.
                var seq = JalleliaFrameSequence.Build(burst.StageDir,
                    Path.Combine(burst.StageDir, "seq_" + artifact.Kind), artifact.FrameFileNames);
                if (seq is null) continue;
                var output = Path.Combine(burst.StageDir, artifact.Kind + ".webp");
                var rendered = await JalleliaArtifactRenderer.RenderAsync(seq, output, artifact.Quality,
                    artifact.Denoise, burst.Guid[..8], ffmpeg, FfmpegJobObject.AssignProcess).ConfigureAwait(false);
                if (rendered is null) continue;
                pending.RenderedPaths[artifact.Kind] = new RenderedArtifact(rendered, seq.Width, seq.Height);
                lock (_durations) _durations[rendered] = JalleliaArtifactRenderer.DurationSeconds(seq.FrameCount);
            }
            // A session with nothing rendered is deleted at once and never offered for claims.
            if (pending.RenderedPaths.Count == 0)
            {
                JalleliaBurstWatcher.TryDeleteDirectory(burst.StageDir);
                return;
            }
            // Offer may push out another session, whose directory is deleted. When the session
            // returned is the one just offered, it is not deleted here.
            if (_correlator.Offer(pending) is { } evicted && !ReferenceEquals(evicted, pending))
                Discard(evicted);
            // The retention window is recomputed from the current post-roll lead, and expiry runs
            // only when a burst arrives.
            foreach (var expired in _correlator.ExpireOlderThanWindow(_correlator.RetentionFor(_postRollLead())))
                Discard(expired);
        }
        catch (Exception ex)
        {
            App.Log(Log, $"[{burst.Guid}] ingest failed: {ex.Message}");
        }
    }

    /// <summary>The artifacts of the session this shot claims (none when nothing is in
    /// its window), and the shot's club data as a PATCH body.</summary>
    public List<ArtifactFile> ClaimFor(string shotId, DateTime anchorUtc, out string? clubDataJson)
    {
        clubDataJson = null;
        var files = new List<ArtifactFile>();
        // The outcome and candidate trace are logged whether or not anything is claimed.
        var result = _correlator.TryClaim(shotId, anchorUtc);
        App.Log(Log, $"claim shot {shotId}: {result.Outcome}" +
            (result.CandidateTrace.Count > 0 ? " [" + string.Join("; ", result.CandidateTrace) + "]" : ""));
        // With no claim, the result is an empty list and clubDataJson stays null.
        if (result.Artifact is not { } claimed) return files;
        try
        {
            if (JalleliaClubData.BuildPatchPayload(claimed.Shot) is { } payload)
                clubDataJson = JsonSerializer.Serialize(payload);
            foreach (var (kind, rendered) in claimed.RenderedPaths)
            {
                double? duration;
                // Remove both reads and drops the entry, so each duration is handed out once;
                // stills have no entry and get null.
                lock (_durations) duration = _durations.Remove(rendered.Path, out var d) ? d : null;
                var ext = Path.GetExtension(rendered.Path).ToLowerInvariant();
                // The content type follows the file extension: .webp is WebP and anything else is
                // JPEG.
                files.Add(new ArtifactFile(kind, kind + ext, ext == ".webp" ? "image/webp" : "image/jpeg",
                    File.ReadAllBytes(rendered.Path), rendered.Width, rendered.Height, duration,
                    claimed.Plan.ExpectedKinds));
            }
        }
        catch (Exception ex)
        {
            App.Log(Log, $"claim shot {shotId}: artifacts unreadable: {ex.Message}");
        }
        finally
        {
            // The staging directory is deleted even when reading failed; files read before the
            // failure are still returned.
            JalleliaBurstWatcher.TryDeleteDirectory(claimed.StagingDir);
        }
        return files;
    }

    private static void Discard(PendingJalleliaArtifact artifact) =>
        JalleliaBurstWatcher.TryDeleteDirectory(artifact.StagingDir);

    public async ValueTask DisposeAsync()
    {
        JalleliaBurstWatcher? watcher;
        // The watcher and root are cleared under the lock, and the disposal is awaited outside it.
        lock (_gate) { watcher = _watcher; _watcher = null; _watchedRoot = null; }
        if (watcher is not null) await watcher.DisposeAsync().ConfigureAwait(false);
        // Runs after the watcher has stopped, so bursts it staged are drained and their
        // directories deleted.
        foreach (var pending in _correlator.DrainAll()) Discard(pending);
    }
}
