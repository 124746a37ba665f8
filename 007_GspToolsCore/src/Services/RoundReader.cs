/*
 * Turns the round data source into snapshots, normalized shot lists and poll results. Encrypted
 * settings and data JSON are decrypted with the AES service before parsing. GetActiveRoundAsync
 * chooses what counts as live, in this order: a practice session found from shots with RoundID -1,
 * then an empty range session when the range scene is loaded, then a DB row picked by
 * SelectLiveRoundRowAsync. BuildSnapshotAsync or BuildPracticeSnapshotAsync then shapes the
 * result. The instance keeps state between calls: the LogBindCount, RoundExitCount and
 * RangeLoadCount epochs decide which rows and earlier range segments are retired, so one reader
 * has to be reused across polls for that tracking to work.
 */
using System.Text.Json;
using GspTools.Core.Encryption;
using GspTools.Core.Models;
using GspTools.Core.Models.Round;
using GspTools.Core.Serialization;

namespace GspTools.Core.Services;

/// <summary>
/// Reads live round state from the owner's GSP DB and assembles a RoundSnapshot.
/// </summary>
public class RoundReader : IRoundReader
{
    /// <summary>
    /// Every row, shot list, scene state and round-file timestamp comes from here.
    /// GetRangeSceneState is called afresh in several methods rather than passed along.
    /// </summary>
    private readonly IRoundDataSource _dataSource;
    /// <summary>
    /// Turns SettingsEncrypted and DataEncrypted into JSON text, which is then parsed with
    /// JsonDocument.
    /// </summary>
    private readonly IAesEncryptionService _aes;
    private readonly ICourseService _courseService;
    /// <summary>
    /// Optional. When it is null, GetGkdCourseNameAsync returns null and the course name falls back
    /// to the raw folder name.
    /// </summary>
    private readonly ICourseDetailService? _courseDetailService;
    /// <summary>
    /// When true, GetPlayerPars sets every playable hole to par 3 for players whose selected tee
    /// name contains "par3".
    /// </summary>
    private readonly bool _par3Detection;
    /// <summary>
    /// Null turns IsStale off. Otherwise, a round file older than this window skips practice
    /// detection in GetActiveRoundAsync.
    /// </summary>
    private readonly TimeSpan? _staleAfter;

    // Epoch tracking: a change in LogBindCount can retire every round row up
    // to a watermark; a rise in RoundExitCount retires the round last served
    // as live.
    private int _seenLogBind;
    /// <summary>
    /// Compared with scene.RoundExitCount. It is re-baselined whenever the bind count changes, so
    /// exits counted before a new bind retire nothing.
    /// </summary>
    private int _seenExitCount;
    /// <summary>
    /// The DB round id that GetActiveRoundAsync last served; null while a practice or range session
    /// is served. SelectLiveRoundRowAsync runs before this is reassigned, so a rise in the exit
    /// count retires the round served on the previous call.
    /// </summary>
    private int? _lastLiveRoundId;
    /// <summary>
    /// Bind watermark. It only grows, through Math.Max. Any row id at or below it, other than the
    /// resumed id, counts as abandoned. It starts at 0, so no positive id is retired until the
    /// first bind outside a course.
    /// </summary>
    private int _leftAtOrBelow;
    /// <summary>
    /// Round ids retired one by one when the exit count rose. An id is taken out again once the
    /// scene reports it as the resumed round.
    /// </summary>
    private readonly HashSet<int> _exitedRoundIds = [];

    // Range-load tracking: the last observed (bind, load) epoch, when it was
    // seen, and the shot ids already recorded before the current load.
    private (int Bind, int Range)? _rangeLoadSeen;
    /// <summary>
    /// Written on every log-bound TrackRangeEntry call, not only when the epoch first appears. It
    /// therefore holds the time of the latest poll that saw the epoch.
    /// </summary>
    private DateTime _rangeLoadSeenAtUtc;
    /// <summary>
    /// ShotIDs already in the round file when a new range load was noticed within the same bind.
    /// While the first shot's id is in this set, DetectPracticeSessionAsync rejects the session. An
    /// empty set never blocks.
    /// </summary>
    private HashSet<string> _rowsBeforeRangeLoad = [];

    /// <summary>
    /// Only stores its dependencies and does no I/O. The epoch fields start at zero or null, so the
    /// first log-bound call whose LogBindCount is not 0 is handled as a new bind.
    /// </summary>
    public RoundReader(IRoundDataSource dataSource, IAesEncryptionService aes,
        ICourseService courseService, bool par3Detection = false, TimeSpan? staleAfter = null,
        ICourseDetailService? courseDetailService = null)
    {
        _dataSource = dataSource;
        _aes = aes;
        _courseService = courseService;
        _courseDetailService = courseDetailService;
        _par3Detection = par3Detection;
        _staleAfter = staleAfter;
    }

    /// <summary>
    /// Returns null when nothing is live, or when a DB row has no decrypted data. Each call goes
    /// through GetActiveRoundAsync and so moves the epoch tracking forward.
    /// </summary>
    public async Task<RoundSnapshot?> GetSnapshotAsync(CancellationToken ct = default)
    {
        var raw = await GetActiveRoundAsync(ct);
        if (raw == null) return null;

        // Practice session: no round data, build from shot playback
        if (raw.IsPracticeSession) return await BuildPracticeSnapshotAsync(raw, ct);

        // A DB row without DataEncrypted leaves Data null, and no snapshot can be built from it.
        if (raw.Data == null) return null;
        return await BuildSnapshotAsync(raw, ct);
    }

    /// <summary>
    /// Reads the current round file, keeps the current round's shots, and normalizes them with
    /// roster index, renumbered HoleShot and challenge pins. Optional filters on player, mulligans,
    /// gimmes and the last N shots are then applied in a fixed order.
    /// </summary>
    public async Task<IReadOnlyList<NormalizedShot>> GetShotsAsync(string? player = null,
        bool includeMulligans = true, bool includeGimmes = true, bool fixFlags = false,
        int? last = null, CancellationToken ct = default)
    {
        var allShots = await _dataSource.ReadCurrentRoundShotsAsync(ct);
        // GetCurrentRoundId gives -1 only when the first shot belongs to a practice session.
        // Otherwise it gives null, no RoundID filter is applied, and every shot in the file is
        // kept.
        var currentRoundId = GetCurrentRoundId(allShots);
        var currentRoundShots = (currentRoundId != null
            ? allShots.Where(s => s.GetInt("RoundID") == currentRoundId) : allShots).ToList();
        // Only a positive RoundID of the first shot is passed on as the fallback round id.
        // Practice (-1) and 0 pass null, so BuildShotContextAsync then relies on the live row
        // alone.
        var (playerMap, sharedNames, strokeScored, challengePins) =
            await BuildShotContextAsync(
                allShots.Count > 0 && allShots[0].GetInt("RoundID") is var firstRoundId and > 0
                    ? firstRoundId : null, ct);

        var shots = new List<NormalizedShot>();
        // Allocated only for rounds that are not stroke-scored. For those, HoleShot is renumbered
        // 1, 2, 3 per (player, hole) in file order. Stroke-scored rounds keep the recorded
        // HoleShot.
        Dictionary<(string, int), int>? seenHoleShot = strokeScored ? null : new Dictionary<(string, int), int>();
        foreach (var s in currentRoundShots)
        {
            var holeShotOwner = s.GetStr("PlayerName");
            int? holeShotOverride = null;
            if (seenHoleShot is not null)
            {
                // Rounds that are not stroke-scored number HoleShot per player and hole.
                var hs = (holeShotOwner, s.GetInt("Hole"));
                // The counter runs before the player and mulligan filters, so every recorded shot
                // gets a number. For example, if A's second shot on hole 4 is a mulligan and is
                // filtered out, A's next shot there still gets 3.
                seenHoleShot.TryGetValue(hs, out var n);
                seenHoleShot[hs] = ++n;
                holeShotOverride = n;
            }
            // The player filter is an exact, case-sensitive match on PlayerName.
            if (player != null && holeShotOwner != player) continue;
            // ShotResult 1 marks a mulligan, the same test NormalizeShot uses for IsMulligan.
            if (!includeMulligans && s.GetInt("ShotResult") == 1) continue;
            // A name missing from the live roster, or a roster that failed to load, gives a null
            // PlayerIndex.
            int? index = playerMap.TryGetValue(holeShotOwner, out var ix) ? ix : null;
            // Pins are keyed by the raw 0-based Hole, matching their position in ActiveGameHoles.
            shots.Add(NormalizeShot(s, index, holeShotOverride,
                challengePins is not null && challengePins.TryGetValue(s.GetInt("Hole"), out var pin) ? pin : null,
                sharedNames.Contains(holeShotOwner)));
        }
        // Flags are fixed before gimmes are removed. As a result, only a player's last remaining
        // shot on a hole can still carry IsGimme, and only that shot can be dropped as a gimme.
        if (fixFlags || !includeGimmes) FixShotFlags(shots);
        if (!includeGimmes) shots.RemoveAll(s => s.IsGimme);
        // The last-N cut comes after every other filter. ApplyLastFilter also returns each
        // player's shots newest first.
        if (last.HasValue) shots = ApplyLastFilter(shots, player, last.Value);

        return shots;
    }

    /// <summary>
    /// Same shots and filters as GetShotsAsync, split by Player. Each list keeps the order
    /// GetShotsAsync produced, which is newest first when last is set.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<NormalizedShot>>> GetShotsGroupedAsync(
        bool includeMulligans = true, bool includeGimmes = true, bool fixFlags = false, int? last = null,
        CancellationToken ct = default)
    {
        var shots = await GetShotsAsync(null, includeMulligans, includeGimmes, fixFlags, last, ct);
        var result = new Dictionary<string, IReadOnlyList<NormalizedShot>>();
        var groups = new Dictionary<string, List<NormalizedShot>>();
        foreach (var s in shots)
        {
            if (!groups.TryGetValue(s.Player, out var list))
            {
                list = [];
                groups[s.Player] = list;
            }
            list.Add(s);
        }
        foreach (var (name, list) in groups)
            result[name] = list;
        return result;
    }

    /// <summary>
    /// One call returns the snapshot together with the scene counters. The counters are reported
    /// even when nothing is live, so a caller can see exits and binds with no round present.
    /// </summary>
    public async Task<PollResult> PollAsync(CancellationToken ct = default)
    {
        var raw = await GetActiveRoundAsync(ct);
        var scene = _dataSource.GetRangeSceneState();
        var exitCount = scene.RoundExitCount;
        // HasData is false when nothing is active, or when a DB round has no data; practice
        // sessions always count as having data.
        if (raw == null || (raw.Data == null && !raw.IsPracticeSession))
            return new PollResult { Snapshot = null, RoundId = null, HasData = false,
                RoundExitCount = exitCount, LogBindCount = scene.LogBindCount };

        // Practice — no round data, build from shot playback
        var snapshot = raw.IsPracticeSession
            ? await BuildPracticeSnapshotAsync(raw, ct)
            : await BuildSnapshotAsync(raw, ct);
        // For practice and range sessions, RawData is the minimal JSON that holds only
        // ActiveGameType.
        return new PollResult
        {
            Snapshot = snapshot,
            RoundId = raw.RoundId,
            HasData = true,
            RawData = raw.Data,
            RoundExitCount = exitCount,
            LogBindCount = scene.LogBindCount,
        };
    }

    /// <summary>
    /// Loads one row by id, outside live selection, and leaves the epoch fields untouched. Any
    /// failure in fetch, decrypt or parse gives null. Shot counts and mulligans are still read from
    /// the current round file, not from this row.
    /// </summary>
    public async Task<RoundSnapshot?> GetSnapshotByIdAsync(int roundId, CancellationToken ct = default)
    {
        try
        {
            var row = await _dataSource.FetchRoundByIdAsync(roundId, ct);
            // A row with no data is rejected before any course lookup.
            if (row?.DataEncrypted == null) return null;

            var courseDisplay = await _courseService.GetCourseDisplayNameAsync(row.CourseName, ct);
            // Course name chain: the course service, then the course detail service, then the raw
            // folder name.
            if (courseDisplay == null)
                courseDisplay = await GetGkdCourseNameAsync(row.CourseName) ?? row.CourseName;

            JsonElement? settings = null, data = null;
            if (row.SettingsEncrypted != null)
            {
                var json = _aes.Decrypt(row.SettingsEncrypted);
                using var doc = JsonDocument.Parse(json);
                // Clone detaches the element from the JsonDocument, which is disposed when the
                // block ends; the bare RootElement would be unusable afterwards.
                settings = doc.RootElement.Clone();
            }
            if (row.DataEncrypted != null)
            {
                var json = _aes.Decrypt(row.DataEncrypted);
                using var doc = JsonDocument.Parse(json);
                data = doc.RootElement.Clone();
            }

            if (data == null) return null;

            // LastActivity and IsResumed are not set here, so this snapshot reports null and false
            // for them.
            var activeRound = new ActiveRound
            {
                RoundId = row.Id,
                PlayerName = row.PlayerName,
                Course = row.CourseName,
                CourseName = courseDisplay,
                Status = row.RoundStatus,
                Settings = settings,
                Data = data,
            };

            return await BuildSnapshotAsync(activeRound, ct);
        }
        catch { return null; }
    }

    /// <summary>
    /// Decrypted round data only, with no snapshot building. A missing row, missing data or any
    /// exception gives null.
    /// </summary>
    public async Task<JsonElement?> FetchRoundDataByIdAsync(int roundId, CancellationToken ct = default)
    {
        try
        {
            var row = await _dataSource.FetchRoundByIdAsync(roundId, ct);
            if (row?.DataEncrypted == null) return null;

            var json = _aes.Decrypt(row.DataEncrypted);
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    /// <summary>
    /// Null for a missing row or on any exception. BuildSnapshotAsync reads status 1 as in progress
    /// and any other value as complete.
    /// </summary>
    public async Task<int?> FetchRoundStatusByIdAsync(int roundId, CancellationToken ct = default)
    {
        try
        {
            var row = await _dataSource.FetchRoundByIdAsync(roundId, ct);
            return row?.RoundStatus;
        }
        catch { return null; }
    }

    // --- Private ---

    private sealed class ActiveRound
    {
        /// <summary>
        /// RoundId -1 marks a practice or range session. DB rounds carry their row id.
        /// </summary>
        public required int RoundId { get; init; }
        public string PlayerName { get; init; } = "";
        public string Course { get; init; } = "";
        public string CourseName { get; init; } = "";
        public required int Status { get; init; }
        public JsonElement? Settings { get; init; }
        public JsonElement? Data { get; init; }
        /// <summary>
        /// Sends the round to BuildPracticeSnapshotAsync, where Data holds only ActiveGameType.
        /// </summary>
        public bool IsPracticeSession { get; init; }
        public DateTime? LastActivity { get; init; }
        public bool IsResumed { get; init; }
    }

    /// <summary>
    /// True when the current round file has not been modified within the
    /// stale window. Null disables the gate.
    /// </summary>
    private bool IsStale()
    {
        // A modification time of DateTime.MinValue is read as unknown and never counts as stale.
        // For example, with a 10-minute window and a file last written 15 minutes ago, the result
        // is true.
        if (!_staleAfter.HasValue) return false;
        var modified = _dataSource.GetCurrentRoundDatModifiedUtc();
        return modified != DateTime.MinValue && DateTime.UtcNow - modified > _staleAfter.Value;
    }

    /// <summary>
    /// Precedence is an accepted practice session, then a loaded range scene, then the selected DB
    /// row. The order of calls matters: practice detection runs TrackRangeEntry, and row selection
    /// updates the epoch fields, before _lastLiveRoundId is reassigned below.
    /// </summary>
    private async Task<ActiveRound?> GetActiveRoundAsync(CancellationToken ct)
    {
        // When stale, DetectPracticeSessionAsync is skipped entirely, so TrackRangeEntry does not
        // run on that call either.
        var practice = IsStale() ? null : await DetectPracticeSessionAsync(ct);

        // Selection runs even when practice will win, so the bind and exit counters stay current.
        var (row, isResumed) = await SelectLiveRoundRowAsync(ct);

        // The abandon sweep can lag the re-entry session, leaving a stale
        // practice tempdata while the DB knows the fresher round — prefer
        // the DB round when it verifiably started after this practice.
        if (practice != null && row != null && DbRoundStartedAfterCurrentRoundDat(row))
            practice = null;

        if (practice != null)
        {
            // Clearing this stops a later rise in the exit count from retiring a DB row while
            // practice is being served.
            _lastLiveRoundId = null;
            return practice;
        }

        // Range scene loaded without practice shots: serve an empty range session.
        var scene = _dataSource.GetRangeSceneState();
        // Reached when the range scene is loaded but no practice was accepted, either because no
        // shots exist yet or because the shots belong to the previous segment.
        if (scene.IsRangeCurrent)
        {
            _lastLiveRoundId = null;
            return BuildSyntheticRangeSession(scene);
        }

        // Assigned before the null check, so a call with no row also clears the last served id.
        _lastLiveRoundId = row?.Id;
        if (row == null) return null;

        var courseDisplay = await _courseService.GetCourseDisplayNameAsync(row.CourseName, ct);
        // Tries the course service first, then the detail service, then the raw name.
        courseDisplay ??= await GetGkdCourseNameAsync(row.CourseName) ?? row.CourseName;

        JsonElement? settings = null, data = null;
        if (row.SettingsEncrypted != null)
        {
            var json = _aes.Decrypt(row.SettingsEncrypted);
            using var doc = JsonDocument.Parse(json);
            settings = doc.RootElement.Clone();
        }
        if (row.DataEncrypted != null)
        {
            var json = _aes.Decrypt(row.DataEncrypted);
            using var doc = JsonDocument.Parse(json);
            data = doc.RootElement.Clone();
        }

        DateTime? lastActivity = null;
        // A missing or unparseable DateModified leaves LastActivity null.
        if (row.DateModified != null && DateTime.TryParse(row.DateModified, out var dt))
            lastActivity = dt;

        return new ActiveRound
        {
            RoundId = row.Id,
            PlayerName = row.PlayerName,
            Course = row.CourseName,
            CourseName = courseDisplay,
            Status = row.RoundStatus,
            Settings = settings,
            Data = data,
            LastActivity = lastActivity,
            IsResumed = isResumed,
        };
    }

    /// <summary>
    /// Epoch-aware selection of the live DB round: the highest active row
    /// unless it has been retired, otherwise the resumed row while it is
    /// still in progress.
    /// </summary>
    private async Task<(RawRoundRow? Row, bool IsResumedRow)> SelectLiveRoundRowAsync(CancellationToken ct)
    {
        // The row FetchActiveRoundAsync returns, called "highest" in the rules below.
        var highest = await _dataSource.FetchActiveRoundAsync(ct);
        var scene = _dataSource.GetRangeSceneState();

        // A resumed id is only considered while the scene is log-bound.
        var resumedId = scene.IsLogBound ? scene.ResumedRoundId : null;
        RawRoundRow? resumedRow = null;

        // Before binding, the epoch fields are not touched and no retirement applies.
        if (!scene.IsLogBound)
        {
            // Not log-bound yet: fall back to the highest active row.
            return (highest, false);
        }

        // A new bind re-baselines the exit count so the bind itself is not counted as an exit.
        // Outside a loaded course it raises the watermark to the latest round id; for example, a
        // watermark of 40 with latest id 57 becomes 57.
        if (scene.LogBindCount != _seenLogBind)
        {
            _seenLogBind = scene.LogBindCount;
            _seenExitCount = scene.RoundExitCount;
            // A new bind outside a loaded course retires every row up to the latest.
            if (!scene.IsCourseCurrent
                && await _dataSource.FetchLatestRoundIdAsync(ct) is { } latest)
                _leftAtOrBelow = Math.Max(_leftAtOrBelow, latest);
        }
        else if (scene.RoundExitCount != _seenExitCount)
        {
            _seenExitCount = scene.RoundExitCount;
            // The "and > 0" pattern skips a null or practice id.
            if (_lastLiveRoundId is { } exited and > 0)
                _exitedRoundIds.Add(exited);
        }

        // Re-entering a round undoes its exit retirement. AbandonedUnseen also exempts the resumed
        // id from the watermark.
        if (resumedId is { } aboutToBe)
            _exitedRoundIds.Remove(aboutToBe); // re-entry un-retires
        // A newer active row beats the resumed one unless it was retired. For example, resumed 12
        // and highest 15 with 15 not retired returns 15 as not resumed.
        if (highest != null && resumedId != null && highest.Id > resumedId.Value
            && !AbandonedUnseen(highest.Id, resumedId))
            return (highest, false);

        if (resumedId != null)
        {
            resumedRow = await _dataSource.FetchRoundByIdAsync(resumedId.Value, ct);
            // The resumed row is only served while RoundStatus is 1, the in-progress status.
            if (resumedRow is { RoundStatus: 1 })
                return (resumedRow, IsResumedRow: true);
        }

        // Falls back to the highest row unless it is retired. For example, with no resumed id,
        // highest 30 and watermark 35, the result is no row.
        return highest != null && !AbandonedUnseen(highest.Id, resumedId)
            ? (highest, false) : (null, false);
    }

    /// <summary>
    /// True when the DB row was modified after the current round file was
    /// last written.
    /// </summary>
    private bool DbRoundStartedAfterCurrentRoundDat(RawRoundRow row)
    {
        // Missing or unparseable dates return false, which keeps the practice session.
        if (row.DateModified == null
            || !DateTime.TryParse(row.DateModified, out var rowModified))
            return false;

        var datModified = _dataSource.GetCurrentRoundDatModifiedUtc();
        if (datModified == DateTime.MinValue) return false;

        // The parsed row time is converted to UTC before comparing. DateTime.ToUniversalTime
        // treats an unspecified kind as local time.
        return rowModified.ToUniversalTime() > datModified;
    }

    /// <summary>
    /// Records the current Range-load epoch. When the load count advances
    /// within the same bind and the round file has not been rewritten since
    /// the previous sighting, the shots already recorded are remembered as
    /// the previous segment's content.
    /// </summary>
    private void TrackRangeEntry(RangeSceneState scene, IReadOnlyList<JsonElement> shots)
    {
        // Unbound scenes leave the previous epoch and ShotID set as they were.
        if (!scene.IsLogBound) return;

        var now = DateTime.UtcNow;
        var epoch = (scene.LogBindCount, scene.RangeLoadCount);

        // The first sighting only records the epoch; the set is filled only when a later epoch
        // differs.
        if (_rangeLoadSeen is { } seen && seen != epoch)
        {
            var previousRoundDat = _dataSource.GetCurrentRoundDatModifiedUtc();
            // Example: epoch (3,1) last seen at 10:00 and now (3,2). A round file last written at
            // 09:58 means its shots predate the new load, so they are remembered. A write at
            // 10:01, or a bind change, clears the set.
            var sameSceneAdvance = seen.Bind == epoch.LogBindCount
                && epoch.RangeLoadCount > seen.Range
                && previousRoundDat != DateTime.MinValue
                && previousRoundDat <= _rangeLoadSeenAtUtc;
            // The set is replaced at every epoch change. Empty ShotIDs are dropped so they can
            // never match.
            _rowsBeforeRangeLoad = sameSceneAdvance
                ? [.. shots.Select(s => s.GetStr("ShotID")).Where(id => id.Length > 0)]
                : [];
        }
        _rangeLoadSeen = epoch;
        _rangeLoadSeenAtUtc = now;
    }

    /// <summary>
    /// Detects a live driving-range or golf-practice session, recorded to the
    /// DB with RoundID == -1. Shots recorded before the current Range scene
    /// load belong to the previous session and do not count.
    /// </summary>
    private async Task<ActiveRound?> DetectPracticeSessionAsync(CancellationToken ct)
    {
        // TrackRangeEntry runs before any early return, so the epoch is tracked even when the file
        // holds no practice shots.
        var allShots = await _dataSource.ReadCurrentRoundShotsAsync(ct);
        var scene = _dataSource.GetRangeSceneState();
        TrackRangeEntry(scene, allShots);
        // Only the first shot's RoundID decides whether the file holds a practice session.
        if (allShots.Count == 0
            || allShots[0].GetInt("RoundID") != -1)
            return null;

        // Range-load gate: shots already recorded when the current load was
        // first observed belong to the previous segment.
        if (scene.IsRangeCurrent
            && _rowsBeforeRangeLoad.Contains(allShots[0].GetStr("ShotID")))
            return null;

        var courseKey = allShots[0].GetStr("CourseKey");

        // Distinct player names in recording order – the session roster.
        var players = new List<string>();
        var seenPlayers = new HashSet<string>();
        foreach (var s in allShots)
        {
            var name = s.GetStr("PlayerName");
            if (name.Length > 0 && seenPlayers.Add(name))
                players.Add(name);
        }

        // Each fallback is used only when the one before it is null; the last step substitutes
        // "Driving Range" for an empty course key.
        var courseDisplay =
            await _courseService.GetCourseDisplayNameAsync(courseKey, ct)
            ?? (scene.IsRangeCurrent ? scene.LoadedCourseName : null)
            ?? (courseKey.Length > 0 ? courseKey : "Driving Range");

        // Range scene, or every shot on hole 0: driving range (255);
        // otherwise golf practice (254).
        var isDrivingRange = scene.IsRangeCurrent
            || (allShots.Select(s => s.GetInt("Hole")).Distinct().Count() <= 1
                && allShots.Any(s => s.GetInt("Hole") == 0));
        var practiceType = isDrivingRange ? 255 : 254;

        // Status 1 maps to in progress. The minimal Data carries the practice type that
        // BuildPracticeSnapshotAsync reads back.
        return new ActiveRound
        {
            RoundId = -1,
            PlayerName = players.Count > 0 ? players[0] : "",
            Course = courseKey,
            CourseName = courseDisplay,
            Status = 1,
            Settings = null,
            Data = CreateMinimalJson(practiceType),
            IsPracticeSession = true,
        };
    }

    /// <summary>
    /// No roster or shots are attached here; BuildPracticeSnapshotAsync reads the shots with
    /// RoundID -1 from the file itself.
    /// </summary>
    private static ActiveRound BuildSyntheticRangeSession(RangeSceneState scene) => new()
    {
        RoundId = -1,
        PlayerName = "",
        Course = "",
        CourseName = string.IsNullOrWhiteSpace(scene.LoadedCourseName)
            ? "Driving Range"
            : scene.LoadedCourseName,
        Status = 1,
        Settings = null,
        Data = CreateMinimalJson(255),
        IsPracticeSession = true,
    };

    /// <summary>
    /// Callers make sure Data is not null. Hole indices stay 0-based inside the method; only
    /// CurrentHole is shifted to 1-based in the result.
    /// </summary>
    private async Task<RoundSnapshot> BuildSnapshotAsync(ActiveRound raw, CancellationToken ct)
    {
        var data = raw.Data!.Value;

        var completed = GetCompletedHoles(data);
        var currentHole = data.GetInt("CurrentHole");
        var activePlayerIndex = data.GetInt("ActivePlayer");
        var basePars = GetHolePars(data);

        var activeGameType = data.GetInt("ActiveGameType");
        // The stroke-scored test drives VsPar, Result and the cumulative scoring counts in every
        // player and hole built below.
        var strokeScored = RoundKinds.IsStrokeScored(activeGameType, raw.Settings?.GetIntOrNull("GameType"));
        // Shot count and ids only for golf practice and driving range
        int? shotCount = null;
        IReadOnlyList<string> shotIds = [];
        // A shot count and shot ids are only produced for game types 254 and 255.
        if (activeGameType is 254 or 255)
        {
            var practiceShots = (await _dataSource.ReadCurrentRoundShotsAsync(ct))
                .Where(s => s.GetInt("RoundID") == raw.RoundId).ToList();
            shotCount = practiceShots.Count;
            shotIds = practiceShots.Select(s => s.GetStr("ShotID")).ToList();
        }

        // Players
        var players = new List<PlayerSnapshot>();
        // The slot position i becomes PlayerSnapshot.Index even when earlier slots are skipped.
        // This matches the slot numbers in BuildShotContextAsync's roster map.
        var playerList = data.GetArrayOrEmpty("player_a").ToList();
        for (var i = 0; i < playerList.Count; i++)
        {
            if (playerList[i].ValueKind == JsonValueKind.Null) continue;
            if (!playerList[i].GetBool("valid")) continue;
            var p = BuildPlayer(playerList[i], i, basePars, completed, currentHole, activePlayerIndex, strokeScored);
            players.Add(p);
        }

        // Holes
        var holes = new List<HoleSnapshot>();
        // The index i is the position in ActiveGameHoles, counting null and inactive entries, and
        // lines up with the player score arrays.
        var holeList = data.GetArrayOrEmpty("ActiveGameHoles").ToList();
        for (var i = 0; i < holeList.Count; i++)
        {
            if (holeList[i].ValueKind == JsonValueKind.Null) continue;
            if (!holeList[i].GetBool("active")) continue;
            var h = BuildHole(holeList[i], i, data, players, currentHole, strokeScored);
            holes.Add(h);
        }

        // Derive front/back pars from the hole list
        var activeIndices = holes.Select(h => h.Index).ToList();
        var completedIndices = holes.Where(h => h.Played).Select(h => h.Index).ToHashSet();
        var front9 = activeIndices.Where(i => i < 9).ToList();
        var back9 = activeIndices.Where(i => i >= 9).ToList();
        var parsByIndex = holes.ToDictionary(h => h.Index, h => h.Par);
        var frontPar = front9.Sum(i => parsByIndex.GetValueOrDefault(i));
        var backPar = back9.Sum(i => parsByIndex.GetValueOrDefault(i));

        // Mulligans
        var mulligans = await GetMulligansAsync(data, ct);

        // Any status other than 1 is reported as complete.
        return new RoundSnapshot
        {
            RoundId = raw.RoundId,
            PlayerName = raw.PlayerName,
            Course = raw.Course,
            CourseName = raw.CourseName,
            Status = raw.Status == 1 ? "in_progress" : "complete",
            GameType = RoundLabels.GetLabel(RoundLabels.ActiveGameTypeLabels, activeGameType),
            GameTypeIndex = activeGameType,
            IsPractice = activeGameType == 254,
            IsDrivingRange = activeGameType == 255,
            CurrentHole = currentHole + 1,
            ActivePlayerIndex = activePlayerIndex,
            Settings = BuildSettings(raw.Settings),
            Players = players,
            Holes = holes,
            Mulligans = mulligans,
            Pars = parsByIndex,
            Completed = completedIndices,
            Front9 = front9,
            Back9 = back9,
            FrontPar = frontPar,
            BackPar = backPar,
            TotalPar = frontPar + backPar,
            LastActivity = raw.LastActivity,
            ShotCount = shotCount,
            ShotIds = shotIds,
            RoundExitEpoch = _dataSource.GetRangeSceneState().RoundExitCount,
            IsResumed = raw.IsResumed,
        };
    }

    /// <summary>
    /// Builds a practice or range snapshot from the recorded shots alone. It has no holes or pars,
    /// and each player gets zeroed 18-hole score arrays.
    /// </summary>
    private async Task<RoundSnapshot> BuildPracticeSnapshotAsync(ActiveRound raw, CancellationToken ct)
    {
        var data = raw.Data!.Value;

        // Read type from round data — driving range is 255, golf practice is 254.
        var activeGameType = data.GetInt("ActiveGameType", 255);

        // Practice sessions record their shots with RoundID = -1.
        var allShots = await _dataSource.ReadCurrentRoundShotsAsync(ct);
        var practiceShots = allShots.Where(s => s.GetInt("RoundID") == -1).ToList();
        var rangeScene = _dataSource.GetRangeSceneState();
        // The Range-load epoch applies to the driving range only.
        var rangeLoadEpoch = activeGameType == 255 ? rangeScene.RangeLoadCount : 0;

        // Distinct players from recorded shots (preserving order of first appearance)
        var playerNames = new List<string>();
        var seen = new HashSet<string>();
        foreach (var s in practiceShots)
        {
            var name = s.GetStr("PlayerName");
            if (name.Length > 0 && seen.Add(name))
                playerNames.Add(name);
        }

        // CurrentHole is fixed at 1, and the first player seen is the active one.
        return new RoundSnapshot
        {
            RoundId = -1,
            PlayerName = raw.PlayerName,
            Course = raw.Course,
            CourseName = raw.CourseName,
            Status = "in_progress",
            GameType = RoundLabels.GetLabel(RoundLabels.ActiveGameTypeLabels, activeGameType),
            GameTypeIndex = activeGameType,
            IsPractice = activeGameType == 254,
            IsDrivingRange = activeGameType == 255,
            CurrentHole = 1,
            ActivePlayerIndex = 0,
            Settings = null,
            Players = playerNames.Select((name, i) => new PlayerSnapshot
            {
                Index = i,
                Name = name,
                IsActive = i == 0,
                ScoresRaw = new int[18],
                GrossScores = new int[18],
            }).ToList(),
            Holes = Array.Empty<HoleSnapshot>(),
            Mulligans = new Dictionary<string, IReadOnlyDictionary<int, int>>(),
            Pars = new Dictionary<int, int>(),
            Completed = new HashSet<int>(),
            Front9 = Array.Empty<int>(),
            Back9 = Array.Empty<int>(),
            FrontPar = 0,
            BackPar = 0,
            TotalPar = 0,
            ShotCount = practiceShots.Count,
            ShotIds = practiceShots.Select(s => s.GetStr("ShotID")).ToList(),
            RangeLoadEpoch = rangeLoadEpoch,
            RoundExitEpoch = rangeScene.RoundExitCount,
        };
    }

    /// <summary>
    /// Null settings give null. Each numeric setting is mapped to a label through RoundLabels, and
    /// the raw index is kept next to it where a caller may need it.
    /// </summary>
    private static RoundSettingsInfo? BuildSettings(JsonElement? rawSettings)
    {
        if (rawSettings == null) return null;
        var s = rawSettings.Value;

        var pinsVal = s.GetInt("Pins");
        var teesVal = s.GetInt("Tees");
        var gimmiesVal = s.GetInt("Gimmies");
        var gameTypeVal = s.GetInt("GameType");

        // A tee value with no entry in TeeTypeLabels leaves TeeName empty.
        var teeName = RoundLabels.TeeTypeLabels.TryGetValue(teesVal, out var tn) ? tn : "";

        return new RoundSettingsInfo
        {
            GameMode = RoundLabels.GetLabel(RoundLabels.GameModeLabels, gameTypeVal),
            GameModeIndex = gameTypeVal,
            TeesLabel = s.GetStr("TeesLabel", "?"),
            TeeName = teeName,
            Wind = RoundLabels.GetLabel(RoundLabels.WindLabels, s.GetInt("Wind")),
            Stimp = RoundLabels.GetLabel(RoundLabels.StimpLabels, s.GetInt("Stimp")),
            Putting = RoundLabels.GetLabel(RoundLabels.PuttingLabels, s.GetInt("Putting")),
            Pins = RoundLabels.GetLabel(RoundLabels.PinLabels, pinsVal),
            PinsIndex = pinsVal,
            Elevation = s.GetInt("Elevation") == 0 ? "Course" : "Custom",
            FairwayFirmness = RoundLabels.GetLabel(RoundLabels.FirmnessLabels, s.GetInt("FairwayFirmness")),
            GreenFirmness = RoundLabels.GetLabel(RoundLabels.FirmnessLabels, s.GetInt("GreenFirmness")),
            Gimmies = RoundLabels.GetLabel(RoundLabels.GimmieLabels, gimmiesVal),
            GimmiesIndex = gimmiesVal,
            Concede = s.GetInt("Concede") != 0 ? "On" : "Off",
            Mulligans = s.GetInt("Mulligans"),
            Bli = s.GetBool("BLI"),
            HcpScoring = s.GetBool("HCPscoring"),
            PuttHla = s.GetBool("PuttingHLA"),
            PuttAutoAim = s.GetBool("PuttAutoAim"),
            AutoConcede = s.GetBool("AutoConcede"),
        };
    }

    /// <summary>
    /// Builds one roster slot's scores against its own pars. Completed holes with a positive score
    /// feed Total and Thru, and the Hole -1 holeStats entry supplies the cumulative stats.
    /// </summary>
    private PlayerSnapshot BuildPlayer(JsonElement p, int index, int[] basePars,
        HashSet<int> completed, int currentHole, int activePlayerIndex, bool strokeScored)
    {
        var playerPars = GetPlayerPars(p, basePars);
        var scores = GetIntArray(p, "score", 18);

        // Hole stats per player
        var playerStats = new Dictionary<int, JsonElement>();
        // For each hole the first holeStats entry wins through TryAdd. Negative holes, including
        // the -1 cumulative entry, are left out of the per-hole map.
        foreach (var hs in p.GetArrayOrEmpty("holeStats"))
        {
            var holeNum = hs.GetInt("Hole");
            if (holeNum >= 0)
                playerStats.TryAdd(holeNum, hs);
        }

        // Single pass over holes.
        var hasScoreRaw = p.TryGetProperty("scoreRaw", out var scoreRawEl) && scoreRawEl.ValueKind == JsonValueKind.Array;
        var grossScores = GetIntArray(p, "scoreRaw", 18, fallback: scores);
        var holeScores = new List<HoleScoreEntry>();
        for (var hi = 0; hi < 18; hi++)
        {
            // Only holes with a positive score get an entry.
            if (scores[hi] <= 0) continue;
            var isCompleted = completed.Contains(hi);
            var hasStat = playerStats.TryGetValue(hi, out var stat);
            holeScores.Add(new HoleScoreEntry
            {
                Hole = hi + 1,
                Strokes = scores[hi],
                GrossStrokes = hasScoreRaw ? grossScores[hi] : null,
                Completed = isCompleted,
                Par = playerPars[hi],
                VsPar = isCompleted && strokeScored ? scores[hi] - playerPars[hi] : null,
                Result = isCompleted && strokeScored ? RoundLabels.ScoreName(scores[hi] - playerPars[hi]) : null,
                Putts = hasStat ? stat.GetInt("TotalPutts") : null,
                FairwayHit = hasStat && stat.GetInt("FairwayAttempts") > 0 ? stat.GetInt("FairwayHit") > 0 : null,
                Gir = hasStat ? stat.GetInt("GreenHitInRegulation") > 0 : null,
            });
        }

        // Completed holes and cumulative round stats (Hole == -1)
        var values = new List<int>();
        var totalPar = 0;
        for (var i = 0; i < 18; i++)
        {
            // Example: completed holes 0 to 2 scored 4, 5 and 3 on par 4 each give Total 12, Thru
            // 3 and VsPar 0.
            if (completed.Contains(i) && scores[i] > 0)
            {
                values.Add(scores[i]);
                totalPar += playerPars[i];
            }
        }

        var total = values.Sum();
        var thru = values.Count;

        PlayerCumulativeStats? stats = null;
        foreach (var hs in p.GetArrayOrEmpty("holeStats"))
        {
            // Only the first Hole -1 entry is used. Outside stroke scoring the scoring-result
            // counts are 0, while putts, fairways and other counts are kept.
            if (hs.GetInt("Hole") != -1) continue;
            stats = new PlayerCumulativeStats
            {
                HolesInOne = strokeScored ? hs.GetInt("Holeinone") : 0,
                Albatrosses = strokeScored ? hs.GetInt("Albatross") : 0,
                Eagles = strokeScored ? hs.GetInt("Eagle") : 0,
                Birdies = strokeScored ? hs.GetInt("Birdie") : 0,
                Bogeys = strokeScored ? hs.GetInt("Bogie") : 0,
                DoubleBogeys = strokeScored ? hs.GetInt("Doublebogie") : 0,
                TotalPutts = hs.GetInt("TotalPutts"),
                FairwaysHit = hs.GetInt("FairwayHit"),
                FairwayAttempts = hs.GetInt("FairwayAttempts"),
                Gir = hs.GetInt("GreenHitInRegulation"),
                LongestDrive = hs.GetDouble("LongestDrive"),
                SandSaves = hs.GetInt("SandSaves"),
                SandAttempts = hs.GetInt("SandAttempts"),
                Scrambling = hs.GetInt("Scrambling"),
            };
            break;
        }

        var isActive = index == activePlayerIndex;
        // A CurrentHole of 18 or more gives 0 strokes instead of indexing past the score array.
        var currentHoleStrokes = currentHole < 18 ? scores[currentHole] : 0;
        var shotInProgress = p.GetBool("ShotInProogress");
        var currentHoleComplete = completed.Contains(currentHole);

        // Shots fired on the current hole, from the per-hole score times.
        var scoreTimes = p.GetArrayOrEmpty("scoreTime");
        var shotsFired = 0;
        var scoreTimeList = scoreTimes.ToList();
        // A scoreTime array shorter than CurrentHole leaves ShotsFired at 0.
        if (currentHole < scoreTimeList.Count)
            shotsFired = scoreTimeList[currentHole].GetInt("shots");

        var state = p.GetInt("state");
        var surface = p.GetInt("surface");
        var teeName = p.GetStr("selectedTeeName", "?");
        return new PlayerSnapshot
        {
            Index = index,
            Name = p.GetStr("Name"),
            State = state,
            StateLabel = RoundLabels.GetLabel(RoundLabels.StateLabels, state),
            IsActive = isActive,
            ShotInProgress = shotInProgress,
            TeeName = teeName,
            TeeIndex = p.GetInt("selectedTeeIndex"),
            IsPar3Tee = teeName.Contains("par3", StringComparison.OrdinalIgnoreCase),
            Surface = surface,
            SurfaceLabel = RoundLabels.GetLabel(RoundLabels.SurfaceLabels, surface),
            SurfaceText = p.GetStr("surfaceTxt", "?"),
            IsOnTee = p.GetBool("isOnTee"),
            DistanceToPin = p.GetDouble("distanceToPin"),
            ElevationToPin = p.GetDouble("elevationToPin"),
            CurrentHoleStrokes = currentHoleStrokes,
            CurrentHoleComplete = currentHoleComplete,
            ShotsFired = shotsFired,
            Total = total,
            VsPar = thru > 0 && strokeScored ? total - totalPar : null,
            VsParStr = thru > 0 && strokeScored ? RoundLabels.FormatVsPar(total - totalPar) : "-",
            Thru = thru,
            HoleScores = holeScores,
            ScoresRaw = scores,
            GrossScores = grossScores,
            Stats = stats,
        };
    }

    /// <summary>
    /// Builds one hole's view from the already built players, so BuildSnapshotAsync must create
    /// players first.
    /// </summary>
    private static HoleSnapshot BuildHole(JsonElement h, int index, JsonElement roundData,
        List<PlayerSnapshot> players, int currentHole, bool strokeScored)
    {
        var pinPos = h.GetProp("pinPos");
        var teePos = h.GetProp("teePos");
        var par = h.GetInt("par");
        var strokeIdx = h.GetInt("strokeIdx");
        var played = h.GetBool("played");

        // Build player scores for holes display
        var playerScores = new List<HolePlayerScore>();
        foreach (var p in players)
        {
            // Only the first 18 raw scores exist, so any hole past index 17 shows no player
            // scores.
            var strokes = index < p.ScoresRaw.Count ? p.ScoresRaw[index] : 0;
            if (strokes > 0)
            {
                string? result = null;
                if (played && strokeScored)
                {
                    var holePar = par;
                    var hs = p.HoleScores.FirstOrDefault(h => h.Hole == index + 1);
                    // A player's own par, for example 3 on a par-3 tee, replaces the hole's par
                    // when that player has an entry for the hole.
                    if (hs != null) holePar = hs.Par;
                    result = RoundLabels.ScoreName(strokes - holePar);
                }
                playerScores.Add(new HolePlayerScore
                {
                    Name = p.Name,
                    Strokes = strokes,
                    Completed = played,
                    Result = result,
                });
            }
        }

        return new HoleSnapshot
        {
            Number = index + 1,
            Index = index,
            Par = par,
            StrokeIndex = strokeIdx,
            Played = played,
            IsCurrent = index == currentHole,
            Active = h.GetBool("active"),
            PinPos = pinPos != null && pinPos.Value.GetDouble("x") != 0 ? new Position3D(
                pinPos.Value.GetDouble("x"), pinPos.Value.GetDouble("y"),
                pinPos.Value.GetDouble("z")) : null,
            TeePos = teePos != null && teePos.Value.GetDouble("x") != 0 ? new Position3D(
                teePos.Value.GetDouble("x"), teePos.Value.GetDouble("y"),
                teePos.Value.GetDouble("z")) : null,
            PlayerScores = playerScores,
        };
    }

    // --- Shot normalization ---

    private static NormalizedShot NormalizeShot(JsonElement s, int? playerIndex = null,
        int? holeShotOverride = null, Position3D? challengePin = null, bool playerNameShared = false)
    {
        var ghost = s.GetProp("GhostData");
        var activeShot = s.GetProp("activeShot");
        var shotDetail = activeShot?.GetProp("sd");

        var startPos = ParsePosition(s.GetProp("StartingPOS"));
        var endPos = ParsePosition(s.GetProp("EndingPOS"));

        // Challenge scoring only where GSP records an objective — practice sessions and
        // un-targeted rounds have no pins, so they carry no scores at all
        double? toPin = null, skill = null, gained = null;
        // Skill and strokes gained are computed only with a pin and both end positions. Both use
        // the 3D distances to the pin before and after the shot.
        if (challengePin != null && startPos != null && endPos != null)
        {
            var fromPin = ChallengeScoring.Distance3D(startPos, challengePin);
            toPin = ChallengeScoring.Distance3D(endPos, challengePin);
            skill = ChallengeScoring.SkillScore(fromPin, toPin.Value,
                shotDetail?.GetBool("isPutt") ?? false);
            gained = StrokesGainedBaseline.ForShot(
                fromPin, s.GetInt("StartingSurface"), toPin.Value, s.GetInt("EndingSurface"));
        }

        // Time to rest — the time of the last sample on the ball's recorded path;
        // 0 without a path.
        var timeToRest = 0.0;
        // Uses the time of the last path sample; an empty or missing path leaves 0.
        if (shotDetail?.TryGetProperty("path", out var pathRest) == true
            && pathRest.ValueKind == JsonValueKind.Array && pathRest.GetArrayLength() > 0)
            timeToRest = pathRest[pathRest.GetArrayLength() - 1].GetDouble("time");

        var trajectory = BallPath(
            shotDetail, startPos,
            s.GetInt("ShotResult"));

        // Straight-line distance from ball start to touchdown. Null without both
        // points.
        double? gameCarry = null;
        // An x of 0 on either end counts as missing. For example, a start at (10,0,0) and a
        // touchdown at (13,4,0) give sqrt(9+16) = 5.
        if (shotDetail?.GetProp("BallStartPos") is { } bs
            && bs.GetDouble("x") is var bsx && bsx != 0)
        {
            if (shotDetail.Value.GetProp("tdpoint") is { } td
                && td.GetDouble("x") is var tdx && tdx != 0)
            {
                var dx = tdx - bsx;
                var dy = td.GetDouble("y") - bs.GetDouble("y");
                var dz = td.GetDouble("z") - bs.GetDouble("z");
                gameCarry = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
        }

        return new NormalizedShot
        {
            RoundId = s.GetInt("RoundID"),
            ShotId = s.GetStr("ShotID"),
            Player = s.GetStr("PlayerName"),
            UserGuid = s.GetStr("UserGuid"),
            PlayerIndex = playerIndex,
            PlayerNameShared = playerNameShared,
            Hole = s.GetInt("Hole") + 1, // 0-based → 1-based

            HoleShot = holeShotOverride ?? s.GetInt("HoleShot"),
            GlobalShot = s.GetInt("GlobalShotNumber"),
            ShotCounter = s.GetIntOrNull("ShotCounter"),
            ShotResult = s.GetInt("ShotResult"),
            IsMulligan = s.GetInt("ShotResult") == 1,
            ClubIndex = s.GetInt("ClubIndex"),
            TotalDistance = s.GetDouble("TotalDistance"),
            DistanceToPin = s.GetDouble("DistanceToPin"),
            StartingSurface = s.GetInt("StartingSurface"),
            EndingSurface = s.GetInt("EndingSurface"),
            EndingSurfaceLabel = RoundLabels.GetLabel(RoundLabels.SurfaceLabels, s.GetInt("EndingSurface")),

            IsPutt = shotDetail?.GetBool("isPutt") ?? false,
            IsHoled = shotDetail?.GetBool("isHoled") ?? false,
            IsGimme = shotDetail?.GetBool("isGimme") ?? false,
            WaterHit = shotDetail?.GetBool("waterhit") ?? false,
            LeavesHit = shotDetail?.GetBool("leavesHit") ?? false,
            HitFlag = activeShot?.GetBool("HitTheFlag") ?? false,

            StartPos = startPos,
            EndPos = endPos,
            Trajectory = trajectory,
            ToPin = toPin,
            SkillScore = skill,
            StrokesGained = gained,

            BallSpeed = ghost?.GetDouble("sp") ?? 0,
            Carry = ghost?.GetDouble("cy") ?? 0,
            GameCarry = gameCarry,
            LaunchAngle = ghost?.GetDouble("el") ?? 0,
            TotalSpin = ghost?.GetDouble("ts") ?? 0,
            SpinAxis = ghost?.GetDouble("sa") ?? 0,
            Azimuth = ghost?.GetDouble("az") ?? 0,
            LmBallSpeed = ghost?.GetDouble("lmfSP") ?? 0,
            LmCarry = ghost?.GetDouble("lmfCY") ?? 0,
            LmLaunchAngle = ghost?.GetDouble("lmfEL") ?? 0,
            LmTotalSpin = ghost?.GetDouble("lmfTS") ?? 0,
            LmBackSpin = ghost?.GetDouble("lmfBS") ?? 0,
            LmSideSpin = ghost?.GetDouble("lmfSS") ?? 0,
            LmSpinAxis = ghost?.GetDouble("lmfSA") ?? 0,

            IsMouse = ghost?.GetBool("mouse") ?? false,
            MaterialHit = ghost?.GetStr("materialHit") ?? "",

            TimeToTouchdown = activeShot?.GetDouble("tdTime") ?? 0.0,
            TimeToRest = timeToRest,
        };
    }

    /// <summary>
    /// Null, or an x of exactly 0, gives no position.
    /// </summary>
    internal static Position3D? ParsePosition(JsonElement? p)
    {
        if (p == null) return null;
        var e = p.Value;
        if (e.GetDouble("x") == 0) return null;
        return new Position3D(e.GetDouble("x"), e.GetDouble("y"), e.GetDouble("z"));
    }

    /// <summary>
    /// The ball's recorded path (the "pos" points, then each path sample's
    /// "pos"), or null for ShotResult 2 or 3, for fewer than two or more than
    /// MaxPathPoints points, or when the first point is not within
    /// PathStartToleranceMeters of the shot's start position.
    /// </summary>
    internal static IReadOnlyList<Position3D>? BallPath(JsonElement? sd, Position3D? start, int shotResult)
    {
        // These shot results, and a missing detail or start, produce no path.
        if (sd == null || start == null || shotResult is 2 or 3) return null;

        var points = new List<Position3D>();
        // Points from the "pos" array come first, followed by each path sample's "pos". Non-object
        // or non-finite points are skipped.
        if (sd.Value.TryGetProperty("pos", out var pos) && pos.ValueKind == JsonValueKind.Array)
            foreach (var p in pos.EnumerateArray())
                AddFinite(p, points);
        if (sd.Value.TryGetProperty("path", out var path) && path.ValueKind == JsonValueKind.Array)
            foreach (var sample in path.EnumerateArray())
                if (sample.ValueKind == JsonValueKind.Object && sample.TryGetProperty("pos", out var p))
                    AddFinite(p, points);

        // Distances are compared squared to avoid a square root. For example, a first point 0.03
        // from the start gives 0.0009, which is within 0.0025, so the path is kept; a point 0.1
        // away gives null.
        if (points.Count < 2 || points.Count > MaxPathPoints) return null;
        var o = points[0];
        var dx = o.X - start.X; var dy = o.Y - start.Y; var dz = o.Z - start.Z;
        return dx * dx + dy * dy + dz * dz > PathStartToleranceMeters * PathStartToleranceMeters
            ? null : points;
    }

    /// <summary>
    /// Keeps the completion flags (IsHoled / IsGimme) only on each player's
    /// last shot of a hole, the completing stroke; earlier shots on that hole
    /// have them cleared.
    /// </summary>
    private static void FixShotFlags(List<NormalizedShot> shots)
    {
        // The last index written for each (player, hole) is the completing shot. For example, A's
        // shots on hole 3 at positions 2, 5 and 7 keep the flags only at 7. This follows list
        // order after filtering, and it runs before ApplyLastFilter reverses anything.
        var completing = new Dictionary<(string Player, int Hole), int>();
        for (var i = 0; i < shots.Count; i++)
            completing[(shots[i].Player, shots[i].Hole)] = i; // last write = highest index
        for (var idx = 0; idx < shots.Count; idx++)
        {
            if (idx != completing[(shots[idx].Player, shots[idx].Hole)])
            {
                // Records are immutable (init-only accessors); re-create with the flag cleared.
                var s = shots[idx];
                // Every property is copied by hand, so a property added to NormalizedShot must
                // also be added here or cleared shots will lose it.
                shots[idx] = new NormalizedShot
                {
                    RoundId = s.RoundId, ShotId = s.ShotId, Player = s.Player, UserGuid = s.UserGuid,
                    PlayerIndex = s.PlayerIndex, PlayerNameShared = s.PlayerNameShared,
                    Hole = s.Hole, HoleShot = s.HoleShot, GlobalShot = s.GlobalShot,
                    ShotCounter = s.ShotCounter, ShotResult = s.ShotResult, IsMulligan = s.IsMulligan,
                    ClubIndex = s.ClubIndex, TotalDistance = s.TotalDistance, DistanceToPin = s.DistanceToPin,
                    StartingSurface = s.StartingSurface, EndingSurface = s.EndingSurface,
                    EndingSurfaceLabel = s.EndingSurfaceLabel, IsPutt = s.IsPutt,
                    IsHoled = false, IsGimme = false, WaterHit = s.WaterHit,
                    LeavesHit = s.LeavesHit, HitFlag = s.HitFlag, StartPos = s.StartPos,
                    EndPos = s.EndPos, Trajectory = s.Trajectory,
                    ToPin = s.ToPin, SkillScore = s.SkillScore, StrokesGained = s.StrokesGained, BallSpeed = s.BallSpeed,
                    Carry = s.Carry, GameCarry = s.GameCarry, LaunchAngle = s.LaunchAngle, TotalSpin = s.TotalSpin,
                    SpinAxis = s.SpinAxis, Azimuth = s.Azimuth, LmBallSpeed = s.LmBallSpeed, LmCarry = s.LmCarry,
                    LmLaunchAngle = s.LmLaunchAngle, LmTotalSpin = s.LmTotalSpin, LmBackSpin = s.LmBackSpin,
                    LmSideSpin = s.LmSideSpin, LmSpinAxis = s.LmSpinAxis, IsMouse = s.IsMouse,
                    MaterialHit = s.MaterialHit, TimeToTouchdown = s.TimeToTouchdown,
                    TimeToRest = s.TimeToRest,
                };
            }
        }
    }

    /// <summary>
    /// Builds the Player → roster-index map from the live round's player_a
    /// (skipping null/invalid slots, matching BuildSnapshotAsync's roster
    /// builder) together with the set of names held by more than one slot,
    /// whether the round is stroke-scored and, for rounds that are not, the
    /// pin position per hole. The scoring data falls back to the round with
    /// currentRoundId when the live row has no data. Failure degrades to an
    /// empty map and empty sharedNames.
    /// </summary>
    private async Task<(Dictionary<string, int> PlayerMap, HashSet<string> SharedNames,
        bool StrokeScored, Dictionary<int, Position3D>? ChallengePins)> BuildShotContextAsync(
        int? currentRoundId, CancellationToken ct)
    {
        // Defaults are stroke-scored, no pins, and an empty roster.
        var map = new Dictionary<string, int>();
        var shared = new HashSet<string>();
        var strokeScored = true;
        Dictionary<int, Position3D>? pins = null;
        try
        {
            // Calling SelectLiveRoundRowAsync also updates the epoch fields, so fetching shots
            // moves the tracking forward too.
            var row = (await SelectLiveRoundRowAsync(ct)).Row;
            var raw = row;
            // The fallback row supplies only the scoring type and pins; the roster below still
            // comes from the live row alone.
            if (raw?.DataEncrypted == null && currentRoundId != null)
                raw = await _dataSource.FetchRoundByIdAsync(currentRoundId.Value, ct);
            if (raw?.DataEncrypted != null)
            {
                using var doc = JsonDocument.Parse(_aes.Decrypt(raw.DataEncrypted!));
                var gameType = doc.RootElement.GetInt("ActiveGameType");
                int? settingsGameType = null;
                // A settings failure does not discard the game type already read from the data.
                try
                {
                    if (raw.SettingsEncrypted != null)
                    {
                        using var settings = JsonDocument.Parse(_aes.Decrypt(raw.SettingsEncrypted));
                        settingsGameType = settings.RootElement.GetIntOrNull("GameType");
                    }
                }
                catch { /* malformed settings leave the type null */ }
                strokeScored = RoundKinds.IsStrokeScored(gameType, settingsGameType);
                if (!strokeScored)
                {
                    pins = [];
                    // The index advances before the null check, so pins keep their ActiveGameHoles
                    // positions. For example, a null at position 2 gives pins keyed 0, 1 and 3.
                    var holeIndex = -1;
                    foreach (var hole in doc.RootElement.GetArrayOrEmpty("ActiveGameHoles"))
                    {
                        holeIndex++;
                        if (hole.ValueKind == JsonValueKind.Null
                            || hole.GetProp("pinPos") is not { } pinPos
                            || pinPos.GetDouble("x") == 0) continue;
                        pins[holeIndex] = new Position3D(pinPos.GetDouble("x"),
                            pinPos.GetDouble("y"), pinPos.GetDouble("z"));
                    }
                }
            }

            if (row?.DataEncrypted == null)
                return (map, shared, strokeScored, pins);
            using var rosterDoc = JsonDocument.Parse(_aes.Decrypt(row.DataEncrypted!));
            var root = rosterDoc.RootElement;
            // Slots count null and invalid entries too, matching the index i in
            // BuildSnapshotAsync.
            var slot = -1;
            foreach (var p in root.GetArrayOrEmpty("player_a"))
            {
                slot++;
                if (p.ValueKind == JsonValueKind.Null || !p.GetBool("valid")) continue;
                var name = p.GetStr("Name");
                if (name.Length == 0) continue;
                // For example, "Guest" in slots 1 and 3 maps to 1 and is added to the shared set.
                if (!map.ContainsKey(name)) map[name] = slot;
                else shared.Add(name); // first slot wins
            }
        }
        catch (Exception) { }
        return (map, shared, strokeScored, pins);
    }

    /// <summary>
    /// With a player, keeps the last N shots newest first. For example, 10 shots with last 3 give
    /// shots 10, 9, 8. A last of 0 or less gives an empty list, and a last above the count gives
    /// every shot reversed.
    /// </summary>
    private static List<NormalizedShot> ApplyLastFilter(List<NormalizedShot> shots,
        string? player, int last)
    {
        if (player != null)
            return shots.Skip(Math.Max(0, shots.Count - last)).Reverse().ToList();

        // Without a player, each player's last N are taken separately, newest first, and then
        // concatenated player by player.
        var byName = new Dictionary<string, List<NormalizedShot>>();
        foreach (var s in shots)
        {
            if (!byName.TryGetValue(s.Player, out var list))
            {
                list = [];
                byName[s.Player] = list;
            }
            list.Add(s);
        }

        var result = new List<NormalizedShot>();
        foreach (var list in byName.Values)
            result.AddRange(list.Skip(Math.Max(0, list.Count - last)).Reverse());
        return result;
    }

    // --- Mulligans ---

    private async Task<IReadOnlyDictionary<string, IReadOnlyDictionary<int, int>>> GetMulligansAsync(
        JsonElement roundData, CancellationToken ct)
    {
        // Counts ShotResult 1 per player and 0-based hole. The RoundID filter only applies when
        // the file holds a practice session.
        var shots = await _dataSource.ReadCurrentRoundShotsAsync(ct);
        var currentRoundId = GetCurrentRoundId(shots, roundData);
        var counts = new Dictionary<string, Dictionary<int, int>>();
        foreach (var s in shots)
        {
            if (currentRoundId != null && s.GetInt("RoundID") != currentRoundId) continue;
            if (s.GetInt("ShotResult") != 1) continue;
            var player = s.GetStr("PlayerName");
            var hole = s.GetInt("Hole");
            if (!counts.TryGetValue(player, out var holes))
            {
                holes = [];
                counts[player] = holes;
            }
            // For example, two mulligans by A on hole 0 give A → {0: 2}.
            holes[hole] = holes.GetValueOrDefault(hole) + 1;
        }
        var result = new Dictionary<string, IReadOnlyDictionary<int, int>>();
        foreach (var (k, v) in counts) result[k] = v;
        return result;
    }

    // --- Data extraction helpers ---

    internal static HashSet<int> GetCompletedHoles(JsonElement roundData)
    {
        // Positions count null entries too, so the indices match the ActiveGameHoles positions
        // used elsewhere.
        var completed = new HashSet<int>();
        var holes = roundData.GetArrayOrEmpty("ActiveGameHoles");
        var idx = 0;
        foreach (var h in holes)
        {
            if (h.ValueKind != JsonValueKind.Null && h.GetBool("played"))
                completed.Add(idx);
            idx++;
        }
        return completed;
    }

    internal static int[] GetHolePars(JsonElement roundData)
    {
        // The length equals the ActiveGameHoles count, and null entries get par 0.
        var holeList = roundData.GetArrayOrEmpty("ActiveGameHoles").ToList();
        var pars = new int[holeList.Count];
        for (var i = 0; i < holeList.Count; i++)
            pars[i] = holeList[i].ValueKind != JsonValueKind.Null ? holeList[i].GetInt("par") : 0;
        return pars;
    }

    /// <summary>
    /// Par-3 tees set every playable hole to 3 and keep 0 for unused holes; for example, [4,5,0]
    /// becomes [3,3,0]. Otherwise the same basePars array is returned, so callers must not change
    /// it.
    /// </summary>
    public int[] GetPlayerPars(JsonElement player, int[] basePars)
    {
        if (_par3Detection)
        {
            var tee = player.GetStr("selectedTeeName", "").ToLowerInvariant();
            if (tee.Contains("par3"))
            {
                var pars = new int[basePars.Length];
                for (var i = 0; i < basePars.Length; i++)
                    pars[i] = basePars[i] > 0 ? 3 : 0;
                return pars;
            }
        }
        return basePars;
    }

    /// <summary>
    /// The result always has the given size. Extra elements are ignored, non-integer values become
    /// 0 and short arrays are zero-padded. A missing or non-array property returns the fallback as
    /// it is, or zeros.
    /// </summary>
    internal static int[] GetIntArray(JsonElement el, string prop, int size = 18, int[]? fallback = null)
    {
        if (el.TryGetProperty(prop, out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            var result = new int[size];
            var i = 0;
            foreach (var val in arr.EnumerateArray())
            {
                if (i >= size) break;
                result[i++] = val.ValueKind == JsonValueKind.Number && val.TryGetInt32(out var n) ? n : 0;
            }
            return result;
        }
        return fallback ?? new int[size];
    }

    private static int? GetCurrentRoundId(IReadOnlyList<JsonElement> shots, JsonElement? roundData = null)
    {
        // Only the first shot is checked, and only practice gives an id.
        if (shots.Count > 0 && shots[0].GetInt("RoundID") == -1)
            return -1; // practice session
        return null;
    }

    private async Task<string?> GetGkdCourseNameAsync(string courseFolder)
    {
        // Any exception or an empty name gives null, leaving the caller's own fallback in place.
        if (_courseDetailService == null) return null;
        try
        {
            var detail = await _courseDetailService.GetCourseDetailAsync(courseFolder);
            return string.IsNullOrEmpty(detail?.CourseName) ? null : detail.CourseName;
        }
        catch { return null; }
    }

    /// <summary>
    /// Creates a minimal JSON document with only ActiveGameType.
    /// Used for practice sessions where there is no real round data file.
    /// </summary>
    private static JsonElement CreateMinimalJson(int activeGameType)
    {
        // Clone keeps the element valid after the document is disposed. For example, 255 yields
        // {"ActiveGameType":255}.
        using var doc = JsonDocument.Parse($"{{\"ActiveGameType\":{activeGameType}}}");
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// True for a row other than the resumed one that is at or below the
    /// bind watermark or was retired by a rising exit count.
    /// </summary>
    private bool AbandonedUnseen(int id, int? resumedId)
        => id != resumedId && (id <= _leftAtOrBelow || _exitedRoundIds.Contains(id));

    // Limits for accepting a recorded ball path.
    private const double PathStartToleranceMeters = 0.05;
    /// <summary>
    /// Paths with more points than this are rejected whole rather than trimmed.
    /// </summary>
    private const int MaxPathPoints = 400;

    private static void AddFinite(JsonElement p, List<Position3D> points)
    {
        // Non-object entries and NaN or infinite coordinates are dropped, so they never reach the
        // path length or start checks.
        if (p.ValueKind != JsonValueKind.Object) return;
        var x = p.GetDouble("x"); var y = p.GetDouble("y"); var z = p.GetDouble("z");
        if (double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z))
            points.Add(new Position3D(x, y, z));
    }
}
