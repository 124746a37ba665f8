using System.Text.Json;
using GspTools.Core.Configuration;
using GspTools.Core.Encryption;
using GspTools.Core.Models;
using GspTools.Core.Models.Round;
using GspTools.Core.Services;

namespace GspTools.Host;

/// <summary>
/// High-level orchestrator that ties together the GSPro round reading pipeline:
/// DB polling > translation > normalization > event detection > rules > dispatching.
///
/// Usage:
/// <code>
/// var session = new RoundSession();
/// session.AddRule(ShotRules.ChipIn());
/// session.AddRule(ShotRules.WrongWay());
/// session.EventOccurred += (sender, args) => Console.WriteLine(args.Event.Type);
/// await session.StartAsync();
/// </code>
/// </summary>
public partial class RoundSession : IRoundSession, IAsyncDisposable
{
    private string _dbPath;
    private bool _par3Detection;
    private static readonly TimeSpan DefaultStaleAfter = TimeSpan.FromMinutes(5);
    private TimeSpan? _staleAfter;
    private IRoundReader _reader;
    private IRoundMonitor _monitor;
    private readonly ICourseDetailService? _courseDetailService;

    private TimeSpan _interval = TimeSpan.FromSeconds(3);
    private JsonElement? _prevData;
    private int? _prevRoundId;
    private bool _hadSnapshot;
    private bool _pendingStaleRoundId;
    private readonly HashSet<(int Player, int Hole)> _emittedCompletions = new();
    private readonly RoundEventDetector.PendingCompletions _pendingCompletions = new();
    private readonly HashSet<string> _seenShotIds = new();
    private readonly HashSet<string> _newThisPoll = new();
    private readonly Dictionary<(int Player, int Hole), int> _siblingCarry = new();
    private (int BindCount, int ExitCount)? _exitMarkAtRoundStart;
    private int _lastLogBindCount;
    private int? _settingsGameType;
    private readonly SemaphoreSlim _pollLock = new(1, 1);

    private const double MetersToYards = 1.0936;
    private string? _enrichedCourse;
    private Dictionary<(string TeeType, int HoleIdx), double>? _teeDistances;
    private Dictionary<string, int>? _teeTotalYardages;
    private int? _lastRoundExitCount;

    private readonly List<ShotRule> _rules = new();
    private readonly object _rulesLock = new();
    private readonly ShotRuleEngine _ruleEngine = new();

    public IRoundReader Reader => _reader;
    public IRoundMonitor Monitor => _monitor;
    public IRoundHistoryService History { get; private set; }

    public bool IsRunning => _monitor.IsRunning;
    public IReadOnlyList<ShotRule> Rules
    {
        get { lock (_rulesLock) return [.. _rules]; }
    }

    public event EventHandler<RoundSnapshot>? SnapshotChanged;
    public event EventHandler<RoundSessionEventArgs>? EventOccurred;

    /// <param name="courseLocator">Course files for tee yardages; null leaves snapshots unenriched.</param>
    /// <param name="audioCollisionDelay">Wait before reading the shot rows of a holed event, so the holing row has landed.</param>
    public RoundSession(string? dbPath = null, bool par3Detection = false, TimeSpan? staleAfter = null, ICourseDetailService? courseLocator = null, bool audioCollisionDelay = true)
    {
        _dbPath = dbPath ?? GsProPaths.GetDatabasePath();
        _par3Detection = par3Detection;
        _staleAfter = staleAfter ?? DefaultStaleAfter;
        _courseDetailService = courseLocator;
        _ruleEngine.HoledDelay = audioCollisionDelay;

        (_reader, _monitor) = BuildPipeline(_dbPath, _par3Detection, _staleAfter, _courseDetailService);
        _monitor.PollCompleted += OnPollCompleted;
        History = new RoundHistoryService(_dbPath);

        // Default rules
        AddRule(ShotRules.ChipIn());
        AddRule(ShotRules.WrongWay());
        AddRule(ShotRules.LongPutt());
        AddRule(ShotRules.GimmeApproach());
    }

    private static (IRoundReader Reader, IRoundMonitor Monitor) BuildPipeline(
        string dbPath,
        bool par3Detection,
        TimeSpan? staleAfter,
        ICourseDetailService? courseDetailService = null)
    {
        var dataSource = new SqliteRoundDataSource(dbPath);
        var decryptor = new AesEncryptionService();
        var courseService = new CourseService(dbPath);
        var reader = new RoundReader(dataSource, decryptor, courseService, par3Detection, staleAfter, courseDetailService);
        var monitor = new RoundMonitor(reader);
        return (reader, monitor);
    }

    /// <summary>
    /// Test-only constructor that injects pre-built reader/monitor/history so
    /// tests can drive <see cref="EmitFinalEventsAsync"/> without the SQLite
    /// pipeline. Production callers use the public constructor, which builds
    /// SqliteRoundDataSource + AesEncryptionService.
    /// </summary>
    internal RoundSession(IRoundReader reader, IRoundMonitor monitor, IRoundHistoryService history, ICourseDetailService? courseDetailService = null)
    {
        _dbPath = string.Empty; // sentinel: test instance, ResetAsync not supported
        _reader = reader;
        _monitor = monitor;
        _staleAfter = DefaultStaleAfter;
        _courseDetailService = courseDetailService;
        _monitor.PollCompleted += OnPollCompleted;
        History = history;
    }

    /// <summary>
    /// Test-only seam mirroring <see cref="OnPollCompleted"/>'s body minus
    /// the SemaphoreSlim + try/catch.
    /// </summary>
    internal Task ProcessPollForTestAsync(PollResult result)
        => ProcessPollResultAsync(result);

    // ── Rule management ──────────────────────────────────────────────

    /// <summary>
    /// Raise a "RoundExited" custom event whenever the scorecard exit count
    /// (<see cref="PollResult.RoundExitCount"/>) changes between two polls.
    /// </summary>
    private void EmitRoundExitIfChanged(PollResult result)
    {
        var prev = _lastRoundExitCount;
        _lastRoundExitCount = result.RoundExitCount;
        if (prev != null && prev.Value != result.RoundExitCount)
            RaiseEventOccurred(new RoundSessionEventArgs
            {
                Event = new RoundEvent { Type = RoundEventType.Change },
                Snapshot = result.Snapshot,
                CustomEventType = "RoundExited",
            });
    }

    public void AddRule(ShotRule rule)
    {
        lock (_rulesLock)
        {
            _rules.RemoveAll(r => r.Name == rule.Name);
            _rules.Add(rule);
        }
    }

    public bool RemoveRule(string name)
    {
        lock (_rulesLock)
            return _rules.RemoveAll(r => r.Name == name) > 0;
    }

    // ── Polling ──────────────────────────────────────────────────────

    /// <summary>Start the polling monitor.</summary>
    public async Task StartAsync(TimeSpan? interval = null, CancellationToken ct = default)
    {
        if (interval.HasValue)
            _interval = interval.Value;
        await _monitor.StartAsync(_interval, ct);
    }

    /// <summary>Stop the polling monitor.</summary>
    public void Stop() => _monitor.Stop();

    // ── Reset (DB selector) ──────────────────────────────────────────

    /// <summary>
    /// Re-point at a new SQLite database. Tears down the existing DataSource /
    /// Reader / Monitor / History chain, clears the per-round session state,
    /// then rebuilds for the new DB. Does NOT clear rules.
    /// </summary>
    public async Task ResetAsync(string? dbPath = null, bool par3Detection = false)
    {
        bool wasRunning = _monitor.IsRunning;
        Stop();
        _monitor.PollCompleted -= OnPollCompleted;
        await _monitor.DisposeAsync();

        await _pollLock.WaitAsync();
        try
        {
            _dbPath = dbPath ?? _dbPath;
            _par3Detection = par3Detection;
            _prevData = null;
            _prevRoundId = null;
            _hadSnapshot = false;
            _pendingStaleRoundId = false;
            _emittedCompletions.Clear();
            _pendingCompletions.Clear();
            _seenShotIds.Clear();
            _newThisPoll.Clear();
            _siblingCarry.Clear();
            _enrichedCourse = null;
            _teeDistances = null;
            _teeTotalYardages = null;
            _lastRoundExitCount = null;

            (_reader, _monitor) = BuildPipeline(_dbPath, _par3Detection, _staleAfter, _courseDetailService);
            _monitor.PollCompleted += OnPollCompleted;
            History = new RoundHistoryService(_dbPath);
        }
        finally
        {
            _pollLock.Release();
        }

        if (wasRunning)
            await _monitor.StartAsync(_interval);
    }

    /// <summary>
    /// Fully shut down the session. Stops and disposes the monitor, which
    /// disposes the SQLite connection and its connection cache. Use this when
    /// discarding the RoundSession permanently (e.g. on form close).
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Stop();
        _monitor.PollCompleted -= OnPollCompleted;
        await _monitor.DisposeAsync().ConfigureAwait(false);
        // Wait for an in-flight poll to finish before disposing the semaphore.
        await _pollLock.WaitAsync().ConfigureAwait(false);
        _pollLock.Release();
        _pollLock.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Shots from the reader, filtered down to the ones that can be forwarded
    /// to consumers.
    /// </summary>
    public async Task<IReadOnlyList<NormalizedShot>> GetForwardableShotsAsync(
        bool includeMulligans = true,
        bool includeGimmes = true,
        bool fixFlags = false,
        CancellationToken ct = default)
    {
        var shots = await _reader.GetShotsAsync(
            player: null,
            includeMulligans: includeMulligans,
            includeGimmes: includeGimmes,
            fixFlags: fixFlags,
            ct: ct);
        return StructuralSiblingClassifier.FilterForwardable(shots);
    }

    // ── Internal ─────────────────────────────────────────────────────

    private async void OnPollCompleted(object? sender, PollResult result)
    {
        // Skip this cycle if another is already in flight (avoids SqliteConnection contention)
        if (!await _pollLock.WaitAsync(0))
            return;

        try
        {
            await ProcessPollResultAsync(result);
        }
        catch (Exception)
        {
            // Swallowed so a failed poll cannot escape the async void handler.
        }
        finally
        {
            _pollLock.Release();
        }
    }

    private void RaiseEventOccurred(RoundSessionEventArgs args)
    {
        var handlers = EventOccurred;
        if (handlers == null) return;
        foreach (EventHandler<RoundSessionEventArgs> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(this, args);
            }
            catch
            {
                // Swallow subscriber exceptions so one bad handler doesn't
                // prevent other handlers from running or block the poll loop.
            }
        }
    }

    private void RaiseSnapshotChanged(RoundSnapshot? snapshot)
    {
        var handlers = SnapshotChanged;
        if (handlers == null) return;
        foreach (EventHandler<RoundSnapshot> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(this, snapshot!);
            }
            catch
            {
                // Swallow subscriber exceptions so one bad handler doesn't
                // prevent other handlers from running or block the poll loop.
            }
        }
    }

    private async Task ProcessPollResultAsync(PollResult result)
    {
        EmitRoundExitIfChanged(result);

        // Track the latest log bind count so ResolveEndReasonAsync can compare
        // it against _exitMarkAtRoundStart.
        _lastLogBindCount = result.LogBindCount;

        // When the poll resolves to an older round than the one being rendered,
        // synthesize a {HasData=false, RoundId=null} tick for one poll so the
        // normal "round ended" path runs with a StaleRound end reason.
        if (result.Snapshot != null && _prevRoundId.HasValue)
        {
            int? cand = result.RoundId;
            if (cand < _prevRoundId && cand != -1 && !result.Snapshot.IsResumed)
            {
                result = new PollResult { Snapshot = null, RoundId = null, HasData = false };
                _pendingStaleRoundId = true;
            }
        }

        if (result.Snapshot != null)
        {
            _pendingStaleRoundId = false;
            bool roundIdChanged = result.RoundId != _prevRoundId;
            // Stamp the exit mark at the round-start snapshot, or on the first
            // snapshot of this session if none was stamped yet.
            if (roundIdChanged || !_hadSnapshot)
                _exitMarkAtRoundStart = (result.LogBindCount, result.RoundExitCount);
            if (roundIdChanged)
            {
                // Deliver pending completions before leaving the previous
                // round's scope.
                if (_prevRoundId != null)
                    await EmitFinalEventsAsync();
                _prevData = null;
                _prevRoundId = result.RoundId;
                _settingsGameType = null;
                _emittedCompletions.Clear();
                _pendingCompletions.Clear();
                _seenShotIds.Clear();
                _newThisPoll.Clear();
                _siblingCarry.Clear();
                EmitEvent(new RoundEvent { Type = RoundEventType.NewRound }, result.Snapshot!);
            }

            if (result.RawData != null)
            {
                if (result.Snapshot!.IsPractice || result.Snapshot!.IsDrivingRange)
                {
                    await EmitRowDerivedShotEventsAsync(result.Snapshot!, result.RoundId, seedOnly: _prevData == null);
                    _prevData = result.RawData;
                }
                else if (result.Snapshot!.IsStrokeScored)
                {
                    // Stroke-scored rounds: change detection only, no
                    // row-derived shot events.
                    await DetectRoundChangesAsync(result);
                }
                else
                {
                    await EmitRowDerivedShotEventsAsync(result.Snapshot!, result.RoundId, seedOnly: _prevData == null);
                    await DetectRoundChangesAsync(result);
                }
            }

            _hadSnapshot = true;
            await EnrichSnapshotAsync(result.Snapshot!);
            EmitEvent(new RoundEvent { Type = RoundEventType.Change }, result.Snapshot!);
            RaiseSnapshotChanged(result.Snapshot);
        }
        else if (_hadSnapshot)
        {
            var endReason = await ResolveEndReasonAsync();
            await EmitFinalEventsAsync();
            _prevData = null;
            _hadSnapshot = false;
            _pendingStaleRoundId = false;
            RaiseEventOccurred(new RoundSessionEventArgs
            {
                Event = new RoundEvent { Type = RoundEventType.Change },
                Snapshot = null,
                CustomEventType = "RoundEnded",
                EndReason = endReason,
            });
            RaiseSnapshotChanged(null);
        }
    }

    /// <summary>
    /// Emit shot events straight from the round's shot rows. The first call
    /// (<paramref name="seedOnly"/>) only records the shot ids already present;
    /// later calls raise a ShotCompleted event for each new, non-sibling row.
    /// </summary>
    private async Task EmitRowDerivedShotEventsAsync(RoundSnapshot snapshot, int? roundId, bool seedOnly)
    {
        IReadOnlyList<NormalizedShot> shots;
        try
        {
            shots = await _reader.GetShotsAsync();
        }
        catch
        {
            return;
        }
        var rows = shots.Where(s => s.RoundId == roundId).ToList();
        for (int i = 0; i < rows.Count; i++)
        {
            var s = rows[i];
            if (string.IsNullOrEmpty(s.ShotId)) continue;
            if (!_seenShotIds.Add(s.ShotId)) continue;
            if (seedOnly) continue;
            // Skip structural-sibling rows on fresh emission.
            // Seeding above stays unconditional so dedup works.
            if (StructuralSiblingClassifier.Classify(s, rows.Take(i)) == SiblingKind.Sibling) continue;
            RaiseEventOccurred(new RoundSessionEventArgs
            {
                Event = new RoundEvent
                {
                    Type = RoundEventType.ShotTaken,
                    Player = s.Player,
                    PlayerIndex = s.UnambiguousPlayerIndex,
                    Hole = s.Hole,
                    Strokes = s.HoleShot,
                },
                Snapshot = snapshot,
                Shot = s,
                MatchedRules = Array.Empty<string>(),
            });
        }
    }

    /// <summary>
    /// Determine why the round that was being tracked ended: stale round,
    /// unknown, completed, explicit scorecard exit, or plain round end.
    /// </summary>
    private async Task<RoundEndReason> ResolveEndReasonAsync()
    {
        // A stale-round tick already told us the predecessor ended.
        if (_pendingStaleRoundId)
            return RoundEndReason.StaleRoundId;

        if (_prevRoundId == null)
            return RoundEndReason.NoRoundData;

        int? finished = await _reader.FetchRoundStatusByIdAsync(_prevRoundId.Value);
        if (finished == null)
            return RoundEndReason.NoRoundData;

        if (finished != 1)
            return RoundEndReason.StatusCompleted;

        // The round still reads status=1: it was exited if the log bind count
        // is unchanged since round start and the exit count grew.
        if (_exitMarkAtRoundStart is { } mark && _lastRoundExitCount is int curCount)
        {
            if (mark.BindCount == _lastLogBindCount && curCount > mark.ExitCount)
            {
                return RoundEndReason.Exited;
            }
        }

        return RoundEndReason.NoActiveRow;
    }

    private void EmitEvent(RoundEvent evt, RoundSnapshot snapshot, NormalizedShot? shot = null)
    {
        RaiseEventOccurred(new RoundSessionEventArgs
        {
            Event = evt,
            Snapshot = snapshot,
            Shot = shot,
        });
    }

    private async Task EmitEventWithRulesAsync(RoundEvent evt, RoundSnapshot snapshot)
    {
        // Snapshot rules under lock and evaluate outside it so the lock isn't
        // held across awaits.
        IReadOnlyList<ShotRule> rulesSnapshot;
        lock (_rulesLock) rulesSnapshot = [.. _rules];
        var ruleMatches = await _ruleEngine.EvaluateAsync(evt, rulesSnapshot, _reader, _prevRoundId, snapshot);

        int? expectedHoleShot = evt.Type switch
        {
            RoundEventType.ShotTaken => evt.Strokes,
            RoundEventType.HoleComplete => evt.Score,
            _ => null,
        };

        // Resolve the trigger shot once (primary row) so the primary event and
        // its matched rules share the same Shot reference.
        NormalizedShot? triggerShot = null;
        IReadOnlySet<string>? seenBefore = null;
        if (evt.Player != null
            && evt.Hole is int triggerHole
            && expectedHoleShot is int triggerHs)
        {
            bool nameShared = false;
            (triggerShot, nameShared) = await LookupTriggerShotAsync(
                evt.Player, triggerHole, triggerHs, evt.PlayerIndex, SeenBeforeThisPoll);
            // When the player name is shared or listed more than once, remember
            // the ids seen in earlier polls so they are not re-attributed.
            var multiEntries = snapshot?.Players.Count(p => p.Name == evt.Player) > 1;
            if (nameShared || multiEntries)
            {
                seenBefore = _seenShotIds.Where(id => !_newThisPoll.Contains(id)).ToHashSet();
            }
        }

        var matchedRuleNames = new List<string>();
        var siblingEmits = new Dictionary<string, (NormalizedShot Shot, List<string> Rules)>();
        foreach (var rm in ruleMatches)
        {
            if (seenBefore != null && seenBefore.Contains(rm.Shot.ShotId)
                && evt.Hole == rm.Shot.Hole && expectedHoleShot == rm.Shot.HoleShot)
            {
                continue;
            }
            bool emitOnTrigger = triggerShot == null
                ? evt.Player == rm.Shot.Player && evt.Hole == rm.Shot.Hole
                    && expectedHoleShot == rm.Shot.HoleShot
                    && (seenBefore == null || !seenBefore.Contains(rm.Shot.ShotId))
                : rm.Shot.ShotId == triggerShot.ShotId;
            if (emitOnTrigger)
            {
                matchedRuleNames.Add(rm.EmitAs);
                triggerShot ??= rm.Shot;
            }
            else
            {
                if (!siblingEmits.TryGetValue(rm.Shot.ShotId, out var entry))
                {
                    entry = (rm.Shot, new List<string>());
                    siblingEmits[rm.Shot.ShotId] = entry;
                }
                entry.Rules.Add(rm.EmitAs);
            }
        }

        // Always emit a primary event, with the rules matched on the trigger shot.
        RaiseEventOccurred(new RoundSessionEventArgs
        {
            Event = evt,
            Snapshot = snapshot,
            Shot = triggerShot,
            MatchedRules = matchedRuleNames,
            SharedNameShotIdsSeenBefore = seenBefore,
        });

        // Rule matches on other shots are merged into one event per ShotId.
        foreach (var (siblingShot, rulesForSibling) in siblingEmits.Values)
        {
            RaiseEventOccurred(new RoundSessionEventArgs
            {
                Event = new RoundEvent
                {
                    Type = RoundEventType.ShotTagged,
                    Player = siblingShot.Player,
                    PlayerIndex = siblingShot.PlayerIndex,
                    Hole = siblingShot.Hole,
                    Score = siblingShot.HoleShot,
                },
                Snapshot = snapshot,
                Shot = siblingShot,
                MatchedRules = rulesForSibling,
            });
        }
    }

    /// <summary>
    /// Look up the effective (final) shot for a player on a hole at the given
    /// shot ordinal.
    /// </summary>
    internal async Task<NormalizedShot?> LookupShotAsync(string player, int hole, int holeShot, int? playerIndex = null)
        => (await LookupTriggerShotAsync(player, hole, holeShot, playerIndex, seenBefore: null)).Shot;

    /// <summary>
    /// True if <paramref name="shotId"/> was seen in an earlier poll rather
    /// than being new in the current one.
    /// </summary>
    private bool SeenBeforeThisPoll(string shotId)
        => _seenShotIds.Contains(shotId) && !_newThisPoll.Contains(shotId);

    /// <summary>
    /// Resolve the shot for an event that carries a shared-name seen-before
    /// set, excluding shots whose ids are in that set.
    /// </summary>
    public async Task<NormalizedShot?> FindSharedNameShotAsync(RoundSessionEventArgs e)
    {
        if (e.SharedNameShotIdsSeenBefore is not { } seenBefore
            || e.Event.Player is not { } player
            || e.Event.Hole is not int hole)
        {
            return null;
        }
        int? strokes = e.Event.Type switch
        {
            RoundEventType.ShotTaken => e.Event.Strokes,
            RoundEventType.HoleComplete => e.Event.Score,
            _ => null,
        };
        if (strokes is not int holeShot) return null;
        return (await LookupTriggerShotAsync(player, hole, holeShot, e.Event.PlayerIndex, seenBefore.Contains)).Shot;
    }

    /// <summary>
    /// Pick the effective shot for a player/hole/shot ordinal. When the
    /// player name is shared, shots for which <paramref name="seenBefore"/>
    /// returns true are left out (null = unrestricted).
    /// </summary>
    private async Task<(NormalizedShot? Shot, bool NameShared)> LookupTriggerShotAsync(
        string player, int hole, int holeShot, int? playerIndex, Func<string, bool>? seenBefore)
    {
        bool nameShared = false;
        try
        {
            var shots = await _reader.GetShotsAsync(player: player, includeMulligans: true, includeGimmes: true);
            if (_prevRoundId is int roundId)
                shots = shots.Where(s => s.RoundId == roundId).ToList();
            nameShared = shots.Any(s => s.PlayerNameShared);
            var nameSet = shots;
            if (nameShared && seenBefore != null)
                shots = shots.Where(s => !seenBefore(s.ShotId)).ToList();
            var pool = shots;
            if (playerIndex is int slot)
            {
                var slotRows = shots.Where(s => s.PlayerIndex == slot).ToList();
                if (slotRows.Count > 0) pool = slotRows;
            }
            // Exclude structural siblings before picking the effective shot.
            pool = StructuralSiblingClassifier.FilterReal(pool);
            NormalizedShot? best = null;
            foreach (var s in pool)
                if (s.Hole == hole && s.HoleShot == holeShot
                    && (best == null
                        || (best.IsMulligan && !s.IsMulligan)
                        || (best.IsMulligan == s.IsMulligan && s.TimeToRest >= best.TimeToRest)))
                    best = s;
            // For a gimme, attribute the trigger to the previous shot on the
            // hole when nothing was played in between.
            if (best != null && best.IsGimme && best.HoleShot > 1)
            {
                foreach (var prev in pool)
                {
                    if (prev.Hole != hole || prev.HoleShot != best.HoleShot - 1) continue;
                    if (best.ShotCounter.HasValue && !ShotLaunch.NoneBetween(prev, best)) break;
                    return (prev, nameShared);
                }
                // With a shared name, fall back to the same user's single
                // non-mulligan shot at the previous ordinal.
                if (nameShared && seenBefore != null
                    && best.UserGuid.Length > 0)
                {
                    NormalizedShot? sibling = null;
                    int siblingCount = 0;
                    foreach (var shot in nameSet)
                    {
                        if (shot.Hole == hole
                            && shot.HoleShot == best.HoleShot - 1
                            && shot.UserGuid == best.UserGuid
                            && ShotLaunch.NoneBetween(shot, best)
                            && !shot.IsMulligan)
                        {
                            sibling = shot;
                            siblingCount++;
                        }
                    }
                    // Attribute only when the real approach is unambiguous
                    // (exactly one same-user real shot at hole_shot-1).
                    if (siblingCount == 1)
                        return (sibling, nameShared);
                }
            }
            return (best, nameShared);
        }
        catch
        {
            return (null, nameShared);
        }
    }

    /// <summary>
    /// Record the shot ids that are new in this poll and count the new
    /// structural siblings per (player index, hole index).
    /// </summary>
    private async Task<Dictionary<(int Player, int Hole), int>> ClassifyNewShotsAsync(int? roundId)
    {
        var adjustments = new Dictionary<(int Player, int Hole), int>();
        _newThisPoll.Clear();
        IReadOnlyList<NormalizedShot> shots;
        try
        {
            shots = await _reader.GetShotsAsync();
        }
        catch
        {
            return adjustments;
        }
        IReadOnlyList<NormalizedShot> rows = roundId is int rid
            ? shots.Where(s => s.RoundId == rid).ToList()
            : shots;
        for (int i = 0; i < rows.Count; i++)
        {
            var s = rows[i];
            if (string.IsNullOrEmpty(s.ShotId) || !_seenShotIds.Add(s.ShotId)) continue;
            _newThisPoll.Add(s.ShotId);
            if (StructuralSiblingClassifier.Classify(s, rows.Take(i)) != SiblingKind.Sibling) continue;
            if (s.PlayerIndex is int index)
            {
                var key = (index, s.Hole - 1);
                adjustments[key] = adjustments.GetValueOrDefault(key) + 1;
            }
        }
        return adjustments;
    }

    private void MergeSiblingAdjustments(Dictionary<(int Player, int Hole), int> newAdjustments)
    {
        foreach (var (key, count) in newAdjustments)
            _siblingCarry[key] = _siblingCarry.GetValueOrDefault(key) + count;
    }

    /// <summary>
    /// Fill in hole, per-player hole and total tee distances (in yards) from
    /// the course details, loading them once per course.
    /// </summary>
    private async Task EnrichSnapshotAsync(RoundSnapshot snapshot)
    {
        if (_courseDetailService == null || snapshot.Holes.Count == 0 || snapshot.Players.Count == 0)
            return;

        if (_enrichedCourse != snapshot.Course)
        {
            _teeDistances = null;
            _teeTotalYardages = null;
            _enrichedCourse = snapshot.Course;
            try
            {
                var detail = await _courseDetailService.GetCourseDetailAsync(snapshot.Course);
                if (detail != null)
                {
                    _teeDistances = new();
                    foreach (var courseHole in detail.Holes)
                    {
                        foreach (var tee in courseHole.Tees)
                        {
                            if (tee.Distance > 0f)
                                _teeDistances[(tee.TeeType.ToLowerInvariant(), courseHole.HoleNumber - 1)] = Math.Round(tee.Distance * MetersToYards);
                        }
                    }
                    _teeTotalYardages = new();
                    foreach (var total in detail.TeeTypeTotalDistance)
                    {
                        if (total.Distance > 0f && !string.IsNullOrEmpty(total.TeeType))
                            _teeTotalYardages[total.TeeType.ToLowerInvariant()] = (int)Math.Round(total.Distance * MetersToYards);
                    }
                }
            }
            catch
            {
                // Course details are optional; the snapshot stays unenriched.
            }
        }

        if (_teeDistances == null)
            return;

        string teeName = snapshot.Players[0].TeeName.ToLowerInvariant();
        foreach (var hole in snapshot.Holes)
        {
            if (_teeDistances.TryGetValue((teeName, hole.Index), out double distance))
                hole.Distance = distance;
        }

        foreach (var player in snapshot.Players)
        {
            string playerTee = player.TeeName.ToLowerInvariant();
            if (playerTee.Length == 0) continue;
            foreach (var score in player.HoleScores)
            {
                if (_teeDistances.TryGetValue((playerTee, score.Hole - 1), out double scoreDistance))
                    score.Distance = scoreDistance;
            }
        }

        var settings = snapshot.Settings;
        if (settings != null
            && !string.IsNullOrEmpty(settings.TeeName)
            && _teeTotalYardages != null
            && _teeTotalYardages.TryGetValue(settings.TeeName.ToLowerInvariant(), out int yardage))
        {
            settings.TeeYardage = yardage;
        }
    }
}
