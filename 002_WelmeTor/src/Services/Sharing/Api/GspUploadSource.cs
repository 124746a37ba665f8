using GspTools.Core.Models;
using GspTools.Core.Models.Round;
using GspTools.Core.Services;
using GspTools.Host;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// <see cref="IRoundUploadSource"/> for GSPro: the round data GSPro
/// publishes, read through GspTools
/// (<see cref="IRoundSession"/> / <see cref="PlayerSession"/>). This class
/// only SHAPES the upload body (<see cref="BuildRoundBody"/>) and hands it to
/// the shared upload controller.
/// </summary>
/// <remarks>
/// SourceVersion (<see cref="CourseRepoCourse.LocalVersion"/>) lets the API
/// pick the exact release <c>.gsp</c> for the course being played.
/// </remarks>
public sealed class GspUploadSource : IRoundUploadSource
{
    private readonly SubscriptionService _subscription;
    private readonly IRoundSession _session;
    // No new uploads while GSPro isn't running
    // (null = no detection, uploads always allowed).
    private readonly IGsProProcessMonitor? _processMonitor;
    private readonly CourseRenderCoordinator? _courseRenderer;
    private CachedSourceVersion? _sourceVersion;
    private string? _cachedForRoundId;
    // Replaceable only so tests can inject roster data without touching the
    // on-disk settings the production default reads.
    private readonly Func<IReadOnlyList<PlayerData>?> _playerRoster;
    // (round id + slot names, slot name → handicap) — resolved once per key.
    private (string Key, IReadOnlyDictionary<string, int?>? Handicaps)? _handicaps;
    // Once-per-course-per-process guard for TryUploadCourseMetadataAsync,
    // keyed per slug + source version so a course update within the same run
    // still uploads.
    private readonly HashSet<string> _metadataUploaded =
        new(StringComparer.OrdinalIgnoreCase);

    /// <param name="subscription">The app's subscription service.</param>
    /// <param name="session">The GSPro round session (already started).</param>
    /// <param name="processMonitor">
    /// Optional GSP-process monitor backing
    /// <see cref="UploadsSuppressed"/>: while GSPro is not running, uploads
    /// are suppressed. Null = no detection, uploads always allowed.
    /// </param>
    /// <param name="playerRoster">
    /// The roster the handicap lookup reads. Null = the GSPro player
    /// settings read through <see cref="PlayerSession"/>. Tests pass a
    /// literal one so they never read the real roster file.
    /// </param>
    public GspUploadSource(SubscriptionService subscription, IRoundSession session,
        IGsProProcessMonitor? processMonitor = null,
        CourseRenderCoordinator? courseRenderer = null,
        Func<IReadOnlyList<PlayerData>?>? playerRoster = null)
    {
        _subscription = subscription;
        _session = session;
        _processMonitor = processMonitor;
        _courseRenderer = courseRenderer;
        _playerRoster = playerRoster ?? LoadPlayerRoster;
        _session.SnapshotChanged += OnSnapshotChanged;
        _session.EventOccurred += OnEventOccurred;
    }

    /// <summary>
    /// The member's GSP roster, read through GspTools'
    /// <see cref="PlayerSession.Load"/> — constructed with no dependencies
    /// and no install directory. A missing or malformed roster file throws
    /// out of <c>Load</c>; callers catch Exception.
    /// </summary>
    private static IReadOnlyList<PlayerData>? LoadPlayerRoster()
    {
        using var session = new PlayerSession(null, null, null, null);
        session.Load(null);
        return session.Settings?.PlayerData_a;
    }

    /// <summary>
    /// players[].handicap resolve, cached per round id + slot names.
    /// </summary>
    private IReadOnlyDictionary<string, int?>? ResolveHandicaps(RoundSnapshot snap)
    {
        var names = snap.Players.Select(p => p.Name).Where(n => !string.IsNullOrEmpty(n)).ToList();
        var key = snap.RoundId.ToString() + "|" + string.Join('\u001F', names);
        if (_handicaps is { } cached && cached.Key == key) { return cached.Handicaps; }

        IReadOnlyDictionary<string, int?>? handicaps = null;
        try
        {
            var roster = _playerRoster();
            if (roster is null)
                App.Log("RoundUpload", $"GSPro player list not readable; players[].handicap omitted for round {snap.RoundId}");
            else
            {
                handicaps = PlayerHandicaps.Resolve(names, roster);
                App.Log("RoundUpload", $"Handicaps for round {snap.RoundId}: {string.Join(", ", handicaps.Select(kv => $"{kv.Key}={kv.Value?.ToString() ?? "null"}"))}");
            }
        }
        catch (Exception ex) { App.Log("RoundUpload", $"GSPro player list read failed; players[].handicap omitted for round {snap.RoundId}: {ex.Message}"); }
        _handicaps = (key, handicaps);
        return handicaps;
    }

    public string Source => "gspro";

    public event Action<UploadRoundState?>? StateChanged;

    /// <inheritdoc/>
    /// <remarks>Raised only for <c>RoundEnded</c> with reason
    /// <see cref="RoundEndReason.StatusCompleted"/>.</remarks>
    public event Action? RoundCompleted;

    /// <inheritdoc/>
    /// <remarks>Raised for <c>RoundEnded</c> with reason
    /// <see cref="RoundEndReason.Exited"/> — the player left early.</remarks>
    public event Action? RoundLeft;

    /// <summary>
    /// Suppressed while a process monitor is present and GSPro isn't running.
    /// </summary>
    public bool UploadsSuppressed => _processMonitor is { IsRunning: false };

    /// <summary>
    /// GSPro practice sessions are not uploaded.
    /// </summary>
    public bool UploadsPracticeSessions => false;

    private void OnSnapshotChanged(object? sender, RoundSnapshot? snapshot)
        => StateChanged?.Invoke(snapshot is null ? null : ToState(snapshot));

    /// <summary>
    /// Forwards only the end-of-round event (<c>CustomEventType</c>
    /// "RoundEnded"): <c>Completed</c> goes to <see cref="RoundCompleted"/>,
    /// <c>Left</c> to <see cref="RoundLeft"/>; every other event is ignored.
    /// </summary>
    private void OnEventOccurred(object? sender, RoundSessionEventArgs e)
    {
        if (e.CustomEventType != "RoundEnded")
            return;
        switch (e.EndReason)
        {
            case RoundEndReason.StatusCompleted:
                RoundCompleted?.Invoke();
                break;
            case RoundEndReason.Exited:
                RoundLeft?.Invoke();
                break;
        }
    }

    public async Task<DetachedRound?> ReadRoundByIdAsync(string sourceRoundId)
    {
        if (!int.TryParse(sourceRoundId, out var roundId))
            return null;
        var snapshot = await _session.Reader.GetSnapshotByIdAsync(roundId, CancellationToken.None).ConfigureAwait(false);
        if (snapshot is null) return null;
        var status = await _session.Reader.FetchRoundStatusByIdAsync(roundId, CancellationToken.None).ConfigureAwait(false);
        if (status is null) return null;
        return new DetachedRound(ToState(snapshot) with { OpeningGameTypeIndex = snapshot.GameTypeIndex }, Finished: status != 1);
    }

    private static UploadRoundState ToState(RoundSnapshot snapshot) =>
        new(snapshot.RoundId.ToString(),
            snapshot.Players.Where(p => !string.IsNullOrWhiteSpace(p.Name)).Select(p => new RoundPlayerSlot(p.Index, p.Name!)).ToList(),
            snapshot.IsPractice,
            snapshot.IsDrivingRange,
            snapshot.GameTypeIndex,
            snapshot)
        { IsResumed = snapshot.IsResumed };

    /// <summary>
    /// Resolves the course GSPro is playing: the lowercased course code off
    /// the snapshot as slug, the snapshot's course name, and the local
    /// source version (<see cref="CachedSourceVersion"/>). No version → null.
    /// The version cache is reset whenever the round changes.
    /// </summary>
    public async Task<UploadCourse?> ResolveCourseAsync(UploadRoundState state)
    {
        var snap = (RoundSnapshot)state.Snapshot;
        if (_cachedForRoundId != state.SourceRoundId)
        {
            _sourceVersion = null;
            _cachedForRoundId = state.SourceRoundId;
        }
        var folder = snap.Course.ToLowerInvariant();
        var resolved = await ResolveSourceVersionAsync(folder);
        return resolved is null ? null : new UploadCourse(folder, snap.CourseName, resolved.SourceVersion);
    }

    /// <summary>
    /// The (folder, source version) the API resolves the .gsp release by,
    /// read from the CourseRepo cache. Cached per folder.
    /// </summary>
    private async Task<CachedSourceVersion?> ResolveSourceVersionAsync(string courseFolder)
    {
        if (_sourceVersion is not null
            && StringComparer.OrdinalIgnoreCase.Equals(_sourceVersion.CourseFolder, courseFolder))
            return _sourceVersion;

        try
        {
            using var session = new CourseSession(null, null);
            var course = await session.CourseService.GetCourseByFolderAsync(courseFolder, CancellationToken.None);
            var version = course?.LocalVersion;
            if (string.IsNullOrEmpty(version))
            {
                App.Log("RoundUpload", $"No CourseRepoCourse.LocalVersion for '{courseFolder}' — cannot resolve source_version");
                return null;
            }
            _sourceVersion = new CachedSourceVersion(courseFolder, version);
            return _sourceVersion;
        }
        catch (Exception ex)
        {
            App.Log("RoundUpload", $"Source version resolve failed for '{courseFolder}': {ex.Message}");
            return null;
        }
    }

    public async Task<IReadOnlyList<UploadShotRow>> GetShotTailAsync(UploadRoundState state)
    {
        var snap = (RoundSnapshot)state.Snapshot;
        var forwardable = await _session.GetForwardableShotsAsync(
            true, true, true,
            CancellationToken.None);
        var resumeBase = RoundOrder.BaseFor(Source, snap.RoundId.ToString(), snap.IsResumed);
        return forwardable
            .Where(s => s.RoundId == snap.RoundId)                 // defensive: only this round's shots
            .Select(s => new UploadShotRow(s.ShotId, s.GlobalShot, GspShotMapper.BuildShotBody(s, resumeBase), null, s.ShotResult))
            .ToList();
    }

    public void OnRoundAccepted(UploadCourse course, JsonElement round)
    {
        // Stand down here too: no render/metadata trigger while recording
        // stand-down is held.
        if (course is null || RecordingStandDown.Held) return;
        // Course-side catch-up off the status flags the API returns:
        //   "render_needed"    — the course render must be (re)started,
        //   "needed"           — the course thumbnails must be refreshed,
        //   metadata "needed"  — the course metadata must be uploaded.
        // All three are fire-and-forget.
        if (_courseRenderer is not null &&
            round.TryGetProperty("course_status", out var statusEl) &&
            statusEl.ValueKind == JsonValueKind.String &&
            statusEl.GetString() == "render_needed")
            _ = _courseRenderer.TryStartRenderAsync(course.Slug);
        if (_courseRenderer is not null &&
            round.TryGetProperty("course_thumbnails_status", out var thumbEl) &&
            thumbEl.ValueKind == JsonValueKind.String &&
            thumbEl.GetString() == "needed")
            _ = _courseRenderer.TryStartThumbnailRefreshAsync(course.Slug);
        if (round.TryGetProperty("course_metadata_status", out var gateEl) &&
            gateEl.ValueKind == JsonValueKind.String &&
            gateEl.GetString() == "needed")
            _ = TryUploadCourseMetadataAsync(course);
    }

    public void Detach()
    {
        _session.SnapshotChanged -= OnSnapshotChanged;
        _session.EventOccurred -= OnEventOccurred;
    }

    // ────────────────────────────────────────────────────────────
    // Round export — the body shape the API protocol accepts, built from
    // the snapshot.
    // ────────────────────────────────────────────────────────────

    public Dictionary<string, object?> BuildRoundBody(
        UploadRoundState state, UploadCourse? course, string status, Func<int, SlotGuest> guestForSlot)
    {
        if (course is null) throw new ArgumentNullException(nameof(course));
        var snap = (RoundSnapshot)state.Snapshot;
        var courseSlug = course.Slug;
        var body = new Dictionary<string, object?>
        {
            ["hardware_id"] = SubscriptionService.GetHardwareId(),
            ["source"] = Source,           // "gspro"
            ["source_round_id"] = snap.RoundId.ToString(),
            ["course_slug"] = courseSlug,
            ["course_name"] = snap.CourseName,
            ["source_version"] = course.SourceVersion,
            ["status"] = status,
        };

        // Game settings — the round's game-level settings plus
        // practice / driving-range and the course code.
        var gameMeta = new Dictionary<string, object?>
        {
            ["game_mode"] = snap.Settings?.GameMode,
            ["game_mode_index"] = snap.Settings?.GameModeIndex,
            ["concede"] = snap.Settings?.Concede,
            ["bli"] = snap.Settings?.Bli,
            ["hcp_scoring"] = snap.Settings?.HcpScoring,
            ["putt_hla"] = snap.Settings?.PuttHla,
            ["putt_auto_aim"] = snap.Settings?.PuttAutoAim,
            ["auto_concede"] = snap.Settings?.AutoConcede,
            ["is_practice"] = snap.IsPractice,
            ["is_driving_range"] = snap.IsDrivingRange,
            ["course_code"] = snap.Course,
        };
        body["game_type"] = RoundKindWire.Label(snap.GameTypeIndex);
        body["game_type_index"] = snap.GameTypeIndex;
        // The round's DECLARED kind as it opened — pairs with game_type_index (the
        // round-time kind).
        body["opening_game_type_index"] = state.OpeningGameTypeIndex;
        body["is_stroke_scored"] = snap.IsStrokeScored;
        if (snap.Settings is not null)
            body["metadata"] = gameMeta;
        // Round-level rule settings.
        if (snap.Settings is not null)
        {
            var settings = new Dictionary<string, object?>();
            if (!string.IsNullOrEmpty(snap.Settings.TeeName))
                settings["tees"] = snap.Settings.TeeName;
            if (snap.Settings.TeeYardage is > 0)
                settings["tee_yardage"] = snap.Settings.TeeYardage.Value;
            if (!string.IsNullOrEmpty(snap.Settings.Wind))
                settings["wind"] = snap.Settings.Wind;
            if (!string.IsNullOrEmpty(snap.Settings.Stimp))
                settings["stimp"] = snap.Settings.Stimp;
            if (!string.IsNullOrEmpty(snap.Settings.Putting))
                settings["putting"] = snap.Settings.Putting;
            if (!string.IsNullOrEmpty(snap.Settings.Pins))
                settings["pins"] = snap.Settings.Pins;
            if (!string.IsNullOrEmpty(snap.Settings.Elevation))
                settings["elevation"] = snap.Settings.Elevation;
            if (!string.IsNullOrEmpty(snap.Settings.FairwayFirmness))
                settings["fairway_firmness"] = snap.Settings.FairwayFirmness;
            if (!string.IsNullOrEmpty(snap.Settings.GreenFirmness))
                settings["green_firmness"] = snap.Settings.GreenFirmness;
            if (!string.IsNullOrEmpty(snap.Settings.Gimmies))
                settings["gimmes"] = snap.Settings.Gimmies;
            if (snap.Settings.Mulligans > 0)
                settings["mulligans"] = snap.Settings.Mulligans;
            if (settings.Count > 0)
                body["settings"] = settings;
        }

        // Holes — the session's hole geometry.
        // stroke_index is omitted when 0.
        var holes = new List<Dictionary<string, object?>>();
        foreach (var hole in snap.Holes)
        {
            var holeObj = new Dictionary<string, object?>
            {
                ["number"] = hole.Number,
                ["par"] = hole.Par,
            };
            if (hole.StrokeIndex > 0)
                holeObj["stroke_index"] = hole.StrokeIndex;
            if (hole.Distance is > 0)
                holeObj["distance_yards"] = Math.Round(hole.Distance.Value, 1);
            if (hole.PinPos is { } pin)
                holeObj["pin_pos"] = new { pin.X, pin.Y, pin.Z };
            holes.Add(holeObj);
        }
        body["holes"] = holes;

        // Players — one entry per named slot.
        var handicaps = ResolveHandicaps(snap);
        var players = new List<Dictionary<string, object?>>();
        foreach (var player in snap.Players)
        {
            if (string.IsNullOrEmpty(player.Name))
                continue;
            var playerObj = new Dictionary<string, object?>
            {
                ["id"] = player.Index,
                ["name"] = player.Name,
            };
            guestForSlot(player.Index).WriteTo(playerObj);
            if (!string.IsNullOrEmpty(player.TeeName))
                playerObj["tee"] = player.TeeName;
            if (player.IsPar3Tee)
                playerObj["is_par3_tee"] = true;
            // players[].handicap: the golfer's handicap — null when out of
            // range or unknown.
            if (handicaps is not null)
                playerObj["handicap"] = handicaps.TryGetValue(player.Name, out var hcp)
                    && hcp is >= -99 and <= 99 ? hcp : null;

            if (snap.IsStrokeScored)
            {
                if (player.Total > 0)
                    playerObj["total"] = player.Total;          // omitted until a hole completes
                if (player.VsPar is not null)
                    playerObj["vs_par"] = player.VsPar;          // null pre-hole, zero stays 0
            }
            if (player.Thru > 0)
                playerObj["thru"] = player.Thru;

            var scores = new List<Dictionary<string, object?>>();
            // Rounds that aren't stroke-scored carry no hole results.
            foreach (var hs in snap.IsStrokeScored ? player.HoleScores : (IReadOnlyList<HoleScoreEntry>)[])
            {
                var scoreObj = new Dictionary<string, object?>
                {
                    ["hole"] = hs.Hole,
                    ["strokes"] = hs.Strokes,
                    ["completed"] = hs.Completed,
                };
                // gross_strokes only for a completed hole.
                if (hs.Completed && hs.GrossStrokes is > 0)
                    scoreObj["gross_strokes"] = hs.GrossStrokes.Value;
                if (hs.Par > 0)
                    scoreObj["par"] = hs.Par;
                if (hs.VsPar is not null)
                    scoreObj["vs_par"] = hs.VsPar;
                if (!string.IsNullOrEmpty(hs.Result))
                    scoreObj["result"] = hs.Result;
                if (hs.Distance is > 0)
                    scoreObj["distance_yards"] = Math.Round(hs.Distance.Value, 1);
                if (hs.Putts is { } putts)
                    scoreObj["putts"] = putts;
                if (hs.FairwayHit is { } fwy)
                    scoreObj["fairway_hit"] = fwy;
                if (hs.Gir is { } gir)
                    scoreObj["gir"] = gir;
                scores.Add(scoreObj);
            }
            if (scores.Count > 0)
                playerObj["scores"] = scores;

            // Per-player stats, non-zero counters only.
            if (player.Stats is { } stats)
            {
                var statsObj = new Dictionary<string, object?>();
                if (stats.HolesInOne > 0)
                    statsObj["holes_in_one"] = stats.HolesInOne;
                if (stats.Albatrosses > 0)
                    statsObj["albatrosses"] = stats.Albatrosses;
                if (stats.Eagles > 0)
                    statsObj["eagles"] = stats.Eagles;
                if (stats.Birdies > 0)
                    statsObj["birdies"] = stats.Birdies;
                if (stats.Bogeys > 0)
                    statsObj["bogeys"] = stats.Bogeys;
                if (stats.DoubleBogeys > 0)
                    statsObj["double_bogeys"] = stats.DoubleBogeys;
                if (stats.TotalPutts > 0)
                    statsObj["total_putts"] = stats.TotalPutts;
                if (stats.FairwaysHit > 0)
                    statsObj["fairways_hit"] = stats.FairwaysHit;
                if (stats.FairwayAttempts > 0)
                    statsObj["fairway_attempts"] = stats.FairwayAttempts;
                if (stats.Gir > 0)
                    statsObj["gir"] = stats.Gir;
                if (stats.LongestDrive > 0)
                    statsObj["longest_drive"] = Math.Round(stats.LongestDrive, 1);
                if (stats.SandSaves > 0)
                    statsObj["sand_saves"] = stats.SandSaves;
                if (stats.SandAttempts > 0)
                    statsObj["sand_attempts"] = stats.SandAttempts;
                if (statsObj.Count > 0)
                    playerObj["stats"] = statsObj;
            }
            players.Add(playerObj);
        }
        body["players"] = players;

        // Mulligans — per player, per hole.
        if (snap.Mulligans.Count > 0)
        {
            var mulligans = new Dictionary<string, Dictionary<string, int>>();
            foreach (var (playerName, byHole) in snap.Mulligans)
            {
                var holeMap = new Dictionary<string, int>();
                foreach (var (hole, count) in byHole)
                    holeMap[(hole + 1).ToString()] = count;     // per-hole count keys are 1-based
                if (holeMap.Count > 0)
                    mulligans[playerName] = holeMap;
            }
            if (mulligans.Count > 0)
                body["mulligans"] = mulligans;
        }

        return body;
    }

    // ────────────────────────────────────────────────────────────
    // Course metadata upload — fired from OnRoundAccepted when the server
    // reports the course's metadata as needed. FIRE-AND-FORGET: it never
    // gates the round.
    // ────────────────────────────────────────────────────────────

    private async Task TryUploadCourseMetadataAsync(UploadCourse course)
    {
        var mark = $"{course.Slug}|{course.SourceVersion}";
        lock (_metadataUploaded)
        {
            if (!_metadataUploaded.Add(mark))
                return;
        }

        var uploader = new CourseMetadataUploader(_subscription);
        await uploader.UploadAsync(course.Slug, CancellationToken.None);
    }

    // The course folder and its resolved source version — which release
    // (.gsp) the API plays the round against.
    private record CachedSourceVersion(string CourseFolder, string SourceVersion);
}
