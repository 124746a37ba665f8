/*
 * Polls the capture spool every 250 ms while artifacts are enabled and the spool directory exists.
 * Each pass reads rows in ordinal file-name order, checks that the .bin body has reached its
 * expected size, moves it into a staging folder for its session and shot, renders a WebP and
 * records it on the correlator's pending capture. Every poll also discards pending captures the
 * correlator expires. ClaimFor hands a capture's stills to a shot and deletes its staging folder,
 * and DisposeAsync stops the loop and discards everything still pending.
 */
using System.Text.Json;
using WelmeTor.Models;
using WelmeTor.Services.Video;

namespace WelmeTor.Services.ZaltaRia;

/// <summary>
/// Takes the ZaltaRia capture spool into shot artifacts. Each row (a <c>.json</c>
/// descriptor beside its raw <c>.bin</c> body) is moved out of the spool once its body
/// is complete, encoded to WebP by <see cref="ZaltaRiaCaptureRenderer"/> and held in the
/// <see cref="ZaltaRiaCaptureCorrelator"/> until a shot claims it through <see cref="ClaimFor"/>.
/// </summary>
public sealed class ZaltaRiaCaptureCollector : IAsyncDisposable
{
    private const string Log = "ZaltaRiaCapture";
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>A row whose body is still short after this long is dropped.</summary>
    private static readonly TimeSpan IncompleteRowLimit = TimeSpan.FromSeconds(10);

    private readonly Func<ArtifactOptions> _artifactOptions;
    private readonly Func<string?> _spoolRoot;
    private readonly Func<DateTime> _clock;
    private readonly ZaltaRiaCaptureCorrelator _correlator;
    /// <summary>
    /// Keyed by the descriptor path, ignoring case, and holding the time a short body was first
    /// seen.
    /// </summary>
    private readonly Dictionary<string, DateTime> _firstSeen = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    public ZaltaRiaCaptureCollector(Func<ArtifactOptions> artifactOptionsProvider, Func<string?> spoolRootProvider,
        Func<DateTime> clock)
    {
        _artifactOptions = artifactOptionsProvider;
        _spoolRoot = spoolRootProvider;
        _clock = clock;
        _correlator = new ZaltaRiaCaptureCorrelator(clock);
    }

    /// <summary>True while artifacts are on and a ZaltaRia spool is resolved.</summary>
    public bool IsActive => _loop is not null && _artifactOptions().Enabled && !string.IsNullOrEmpty(_spoolRoot());

    /// <summary>
    /// The staging folders live under the temp folder, outside the spool.
    /// </summary>
    public static string StageRoot => Path.Combine(Path.GetTempPath(), "WelmeTor", "zaltaria");

    public void Start()
    {
        // A second call is ignored while a loop exists.
        if (_loop is not null) return;
        _loop = Task.Run(() => PollLoopAsync(_cts.Token));
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The options and spool root are read again on every pass, so changes take effect
                // without a restart.
                if (_artifactOptions().Enabled && _spoolRoot() is { } root && Directory.Exists(root))
                    await CollectAsync(root, ct).ConfigureAwait(false);
                // Expiry runs even when collection was skipped, so held captures still age out.
                foreach (var expired in _correlator.ExpireOlderThanWindow()) Discard(expired);
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                App.Log(Log, "spool poll failed: " + ex.Message);
                // After an error the loop waits one interval; a cancel during that wait ends the
                // loop.
                try { await Task.Delay(PollInterval, ct).ConfigureAwait(false); } catch { return; }
            }
        }
    }

    /// <summary>One pass over the spool: every complete row is moved out and rendered.</summary>
    internal async Task CollectAsync(string root, CancellationToken ct)
    {
        foreach (var json in Directory.EnumerateFiles(root, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            var bin = Path.ChangeExtension(json, ".bin");
            ZaltaRiaSpoolRow? row;
            // A read IOException leaves the row for the next pass; unparseable JSON is treated as
            // an invalid row.
            try { row = JsonSerializer.Deserialize<ZaltaRiaSpoolRow>(await File.ReadAllTextAsync(json, ct).ConfigureAwait(false)); }
            catch (IOException) { continue; }          // still being written
            catch (JsonException) { row = null; }
            // Rows of an unknown kind are dropped together with their body.
            if (row is null || !ZaltaRiaCaptureContract.Kinds.Contains(row.Kind))
            {
                App.LogError(Log, $"{Path.GetFileName(json)}: not a capture row — dropped");
                DeleteRow(json, bin);
                continue;
            }
            // Example: 640 x 480 at 4 bytes per pixel expects 1,228,800 bytes. The long cast keeps
            // the product from overflowing int, and a body longer than expected is accepted.
            var expected = (long)Math.Abs(row.Width) * Math.Abs(row.Height) * row.BytesPerPixel;
            // A missing body counts as -1, so it is always short.
            var actual = File.Exists(bin) ? new FileInfo(bin).Length : -1;
            if (actual < expected)
            {
                // The clock starts at the first short sighting, and the row is dropped once more
                // than 10 s have passed since then.
                var first = _firstSeen.TryGetValue(json, out var f) ? f : _firstSeen[json] = _clock();
                if (_clock() - first > IncompleteRowLimit)
                {
                    App.LogError(Log, $"[{row.Session}#{row.ShotSeq}] {row.Kind}: body still short ({actual}/{expected}) — dropped");
                    DeleteRow(json, bin);
                }
                continue;
            }
            _firstSeen.Remove(json);

            var staging = Path.Combine(StageRoot, $"{Helpers.FileNameHelper.SanitizeFileName(row.Session)}_{row.ShotSeq}");
            // GetOrCreate may evict another pending capture, whose staging folder is deleted; null
            // means the shot was already claimed.
            var pending = _correlator.GetOrCreate(row.Session, row.ShotSeq, _clock(), staging, out var evicted);
            if (evicted is not null) Discard(evicted);
            if (pending is null)
            {
                // Already claimed: a late generation of a bound shot.
                DeleteRow(json, bin);
                continue;
            }
            Directory.CreateDirectory(staging);
            var stagedBin = Path.Combine(staging, row.Kind + ".bin");
            // Overwrite lets a later row of the same kind replace the earlier body.
            File.Move(bin, stagedBin, overwrite: true);
            // The body has already been moved, so only the descriptor is deleted.
            DeleteRow(json, null);
            pending.SourceBuffers.Add(Path.GetFileName(json));
            // The first non-null speed reported for the shot is kept.
            pending.BallSpeedMps ??= row.BallSpeedMps;
            pending.ClubSpeedMps ??= row.ClubSpeedMps;

            var rendered = await ZaltaRiaCaptureRenderer.RenderAsync(row, stagedBin, row.Kind,
                Path.Combine(staging, row.Kind + ".webp"), VideoBufferServiceBase.FindFfmpegPath(),
                FfmpegJobObject.AssignProcess, ct).ConfigureAwait(false);
            // The raw body is deleted whether rendering worked or not; a failed render leaves that
            // kind absent.
            try { File.Delete(stagedBin); } catch { }
            if (rendered is not null) pending.Rendered[row.Kind] = rendered;
        }
    }

    /// <summary>The stills of the capture this shot claims, or none.</summary>
    public List<ArtifactFile> ClaimFor(string? shotId, DateTime anchorUtc, float? ballSpeedMps, float? clubSpeedMps)
    {
        var files = new List<ArtifactFile>();
        // The correlator chooses the capture, and its candidate trace is written to the log.
        var result = _correlator.TryClaim(shotId, anchorUtc, ballSpeedMps, clubSpeedMps);
        App.Log(Log, $"claim shot {shotId}: {result.Outcome}" +
            (result.CandidateTrace.Count > 0 ? " [" + string.Join("; ", result.CandidateTrace) + "]" : ""));
        if (result.Capture is not { } capture) return files;
        try
        {
            // Every returned file lists all the kinds rendered for the capture.
            var kinds = capture.Rendered.Keys.ToList();
            foreach (var rendered in capture.Rendered.Values)
                files.Add(new ArtifactFile(rendered.Kind, rendered.Kind + ".webp", "image/webp",
                    File.ReadAllBytes(rendered.Path), rendered.Width, rendered.Height, null, kinds));
        }
        catch (Exception ex)
        {
            // A read failure is logged, and files read before it stay in the returned list.
            App.Log(Log, $"claim shot {shotId}: stills unreadable: {ex.Message}");
        }
        finally
        {
            // The staging folder is removed in every case, so a claimed capture's stills survive
            // only as the returned bytes.
            Discard(capture);
        }
        return files;
    }

    /// <summary>
    /// Delete errors are ignored, and a null body path deletes only the descriptor.
    /// </summary>
    private static void DeleteRow(string json, string? bin)
    {
        try { File.Delete(json); } catch { }
        if (bin is not null) try { File.Delete(bin); } catch { }
    }

    private static void Discard(PendingZaltaRiaCapture capture)
    {
        try { if (Directory.Exists(capture.StagingDir)) Directory.Delete(capture.StagingDir, true); } catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // The loop is cancelled and awaited, its exceptions ignored, before every pending staging
        // folder is deleted.
        _cts.Cancel();
        if (_loop is not null) try { await _loop.ConfigureAwait(false); } catch { }
        foreach (var pending in _correlator.DrainAll()) Discard(pending);
    }
}
