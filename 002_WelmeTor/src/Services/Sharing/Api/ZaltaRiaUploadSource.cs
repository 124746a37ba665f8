using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using RenriVex.Core.Models.Round;
using RenriVex.Core.Serialization;
using RenriVex.Core.Services;
using RenriVex.Core.Wire;
using RenriVex.Host;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// X-Golf's adapter onto the shared round pipeline: adapts its round session and
/// assembled snapshot to the source-neutral contracts RoundUploadCoordinator
/// consumes.
/// </summary>
public sealed class ZaltaRiaUploadSource : IRoundUploadSource
{
    private readonly ZaltaRiaRoundSession _session;
    private readonly CourseCatalog _courses;
    private readonly CourseRenderCoordinator? _courseRenderer;
    private int? _loggedUnresolvedCourse;

    public ZaltaRiaUploadSource(ZaltaRiaRoundSession session, CourseCatalog? courses = null,
        CourseRenderCoordinator? courseRenderer = null)
    {
        _session = session;
        _courseRenderer = courseRenderer;
        _courses = courses ?? CourseCatalog.ForCurrentInstall();
        _session.SnapshotChanged += OnSnapshotChanged;
        _session.EventOccurred += OnEventOccurred;
    }

    public string Source => "x-golf";

    public event Action<UploadRoundState?>? StateChanged;

    public event Action? RoundCompleted;

    // Never raised by this adapter.
    public event Action? RoundLeft { add { } remove { } }

    /// <summary>X-Golf rounds always upload.</summary>
    public bool UploadsSuppressed => false;

    /// <summary>X-Golf uploads practice sessions too.</summary>
    public bool UploadsPracticeSessions => true;

    /// <summary>
    /// A null snapshot is passed on as a null state, which the coordinator
    /// reads as a left round.
    /// </summary>
    private void OnSnapshotChanged(object? sender, ZaltaRiaRoundSnapshot? snapshot)
    {
        StateChanged?.Invoke(snapshot is null ? null : ToState(snapshot));
    }

    private void OnEventOccurred(object? sender, ZaltaRiaRoundEventArgs e)
    {
        // Only a RoundCompleted event whose end reason is a real completion
        // finishes the round.
        if (e.Type != ZaltaRiaRoundEventType.RoundCompleted)
        {
            return;
        }

        if (!IsCompletion(e.EndReason))
        {
            App.Log("RoundUpload", $"X-Golf round ended ({e.EndReason}) — not a completion; leaving the round open server-side");
            return;
        }

        RoundCompleted?.Invoke();
    }

    internal static bool IsCompletion(RenriVex.Host.RoundEndReason? reason)
        => reason is RenriVex.Host.RoundEndReason.EndOfRound
            or RenriVex.Host.RoundEndReason.AllPlayersFinished;

    internal static UploadRoundState ToState(ZaltaRiaRoundSnapshot snapshot)
    {
        List<RoundPlayerSlot> players = snapshot.Players
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .Select(p => new RoundPlayerSlot(p.Slot, p.Name!))
            .ToList();

        return new UploadRoundState(
            snapshot.SessionId,
            players,
            ZaltaRiaRoundMapper.IsPractice(snapshot.GameType, snapshot.GameSubType),
            ZaltaRiaRoundMapper.IsDrivingRange(snapshot.GameType, snapshot.GameSubType),
            ZaltaRiaRoundMapper.GameTypeIndex(snapshot.GameType, snapshot.GameSubType),
            snapshot);
    }

    /// <returns>
    /// Null whenever the round's CourseID isn't in the installed catalogue.
    /// </returns>
    public Task<UploadCourse?> ResolveCourseAsync(UploadRoundState state)
    {
        ZaltaRiaRoundSnapshot snap = (ZaltaRiaRoundSnapshot)state.Snapshot!;

        ZaltaRiaCourse? course = _courses?.ByCode(snap.CourseId);
        if (course is null)
        {
            if (_loggedUnresolvedCourse != snap.CourseId)
            {
                _loggedUnresolvedCourse = snap.CourseId;
                string fate = state.IsPractice || state.IsDrivingRange
                    ? " — uploading without a course, which a practice kind allows"
                    : " — round not uploaded";
                App.Log("RoundUpload", $"X-Golf course {snap.CourseId} is not in the installed catalogue" +
                    (_courses is null ? " (no X-Golf install found)" : $" ({_courses.Directory})") + fate);
            }
            return Task.FromResult<UploadCourse?>(null);
        }

        _loggedUnresolvedCourse = null;
        return Task.FromResult<UploadCourse?>(
            new UploadCourse(course.Key.ToLowerInvariant(), course.Name, course.Version));
    }

    /// <summary>
    /// The round X-Golf still holds on disk for the given session id, as a
    /// snapshot assembled with <see cref="SessionReader"/>, or null when it is
    /// missing, a driving-range session, or unreadable.
    /// </summary>
    public Task<DetachedRound?> ReadRoundByIdAsync(string sourceRoundId)
    {
        try
        {
            SessionEntry? entry = new SessionCatalog(_session.Paths)
                .List()
                .FirstOrDefault(e => string.Equals(e.SessionId, sourceRoundId, StringComparison.Ordinal));
            if (entry is null || !entry.DirectoryExists || entry.IsDrivingRange)
            {
                return Task.FromResult<DetachedRound?>(null);
            }

            ZaltaRiaRoundSnapshot snapshot = ZaltaRiaRoundSnapshot.Build(SessionReader.Read(entry.Path), loadReplays: false);

            UploadRoundState state = ToState(snapshot);
            state = state with
            {
                OpeningGameTypeIndex = state.GameTypeIndex,
            };

            return Task.FromResult<DetachedRound?>(
                new DetachedRound(state, Finished: !entry.IsOpen));
        }
        catch (Exception ex)
        {
            App.Log("Sources",
                $"X-Golf session {sourceRoundId} from before this start could not be read: {ex.Message}");
            return Task.FromResult<DetachedRound?>(null);
        }
    }

    public Dictionary<string, object?> BuildRoundBody(
        UploadRoundState state,
        UploadCourse? course,
        string status,
        Func<int, SlotGuest> guestForSlot)
    {
        return ZaltaRiaRoundMapper.BuildRoundBody(
            snap: (ZaltaRiaRoundSnapshot)state.Snapshot!,
            hardwareId: SubscriptionService.GetHardwareId(),
            courseSlug: course?.Slug,
            courseName: course?.Name,
            sourceVersion: course?.SourceVersion,
            status: status,
            openingGameTypeIndex: state.OpeningGameTypeIndex,
            guestForSlot: guestForSlot);
    }

    /// <summary>
    /// The shot rows of the open round, or none when the session's snapshot
    /// belongs to another round.
    /// </summary>
    public Task<IReadOnlyList<UploadShotRow>> GetShotTailAsync(UploadRoundState state)
    {
        ZaltaRiaRoundSnapshot? snap = _session.Snapshot;
        if (snap is null || snap.SessionId != state.SourceRoundId)
        {
            return Task.FromResult<IReadOnlyList<UploadShotRow>>(Array.Empty<UploadShotRow>());
        }

        return Task.FromResult<IReadOnlyList<UploadShotRow>>(BuildShotRows(snap));
    }

    internal static readonly TimeSpan ReplayWait = TimeSpan.FromSeconds(10);

    // Parsed trajectory documents by replay path, shared across worker tasks.
    private static readonly ConcurrentDictionary<string, object?> TrajectoryCache
        = new(StringComparer.OrdinalIgnoreCase);

    private const int MaxCachedTrajectories = 4096;

    /// <summary>
    /// The coordinator's shot plan: one row per real round shot, in shot
    /// order. Filler and removed shots are skipped.
    /// </summary>
    internal static IReadOnlyList<UploadShotRow> BuildShotRows(ZaltaRiaRoundSnapshot snap)
        => BuildShotRows(snap, DateTimeOffset.UtcNow);

    internal static IReadOnlyList<UploadShotRow> BuildShotRows(ZaltaRiaRoundSnapshot snap, DateTimeOffset now)
    {
        // Driving-range practice has no holes: emit hole 0 on every shot.
        bool drivingRange = ZaltaRiaRoundMapper.IsDrivingRange(snap.GameType, snap.GameSubType);

        var rows = new List<UploadShotRow>();
        for (int i = 0; i < snap.Shots.Count; i++)
        {
            ZaltaRiaShot shot = snap.Shots[i];
            if (shot.IsFiller || shot.IsRemoved)
            {
                continue;
            }

            Dictionary<string, object?>? patch = ZaltaRiaClubData.BuildPatchPayload(shot);
            (object? document, bool parseFailed) = TrajectoryFor(shot);

            // A shot whose replay could not be read yet is held back while it
            // is still younger than the replay wait.
            if (parseFailed && now - shot.CreatedAtUtc < ReplayWait)
            {
                continue;
            }

            int globalShot = i + 1; // 1-based: position in the shots array
            var body = ZaltaRiaShotMapper.BuildShotBody(shot, snap.SessionId, globalShot, drivingRange);
            if (document is not null)
            {
                body["trajectory"] = document;
            }

            rows.Add(new UploadShotRow(
                ZaltaRiaShotMapper.WireShotId(shot.Id),
                globalShot,
                body,
                patch is null ? null : JsonSerializer.Serialize(patch),
                0));
        }

        return rows;
    }

    /// <summary>
    /// The shot's replay file as a trajectory document. <c>ParseFailed</c>
    /// means the file was missing or could not be read.
    /// </summary>
    internal static (object? Document, bool ParseFailed) TrajectoryFor(ZaltaRiaShot shot)
    {
        string? path = shot.ReplayPath;
        if (path is null)
        {
            return (null, false);
        }

        if (TrajectoryCache.TryGetValue(path, out object? cachedDocument))
        {
            return (cachedDocument, ParseFailed: false);
        }

        try
        {
            if (!File.Exists(path))
            {
                return (null, true);
            }

            var trajectory = ReplayFile.Read(path).Simplify(0.1, 400);
            object? document = ShotTrajectory.DocumentForZaltaRia(trajectory);
            if (TrajectoryCache.Count >= MaxCachedTrajectories)
            {
                TrajectoryCache.Clear();
            }

            TrajectoryCache[path] = document;
            return (document, ParseFailed: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or XgaFormatException or IndexOutOfRangeException
            or ArgumentException)
        {
            return (null, ParseFailed: true);
        }
    }

    /// <summary>
    /// Starts a course render or a thumbnail refresh when the accepted round
    /// says the server needs one.
    /// </summary>
    public void OnRoundAccepted(UploadCourse? course, JsonElement round)
    {
        if (_courseRenderer is null || course is null)
        {
            return;
        }

        if (round.TryGetProperty("course_status", out JsonElement status)
            && status.ValueKind == JsonValueKind.String
            && status.GetString() == "render_needed")
        {
            _courseRenderer.TryStartRenderAsync(new CourseRef(Source, course.Slug));
        }

        if (round.TryGetProperty("course_thumbnails_status", out JsonElement thumbs)
            && thumbs.ValueKind == JsonValueKind.String
            && thumbs.GetString() == "needed")
        {
            _courseRenderer.TryStartThumbnailRefreshAsync(course.Slug);
        }
    }

    public void Detach()
    {
        _session.SnapshotChanged -= OnSnapshotChanged;
        _session.EventOccurred -= OnEventOccurred;
    }
}
