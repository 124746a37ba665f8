/*
 * Holds the bound round's per-player handicap stroke allocations, fetched from the server's
 * handicap-strokes endpoint, and raises Changed when a new answer differs from the held one. A
 * round is bound when the upload service resolves it. Guest mapping changes either clear the
 * binding, when the live round no longer matches, or start a 2.5-second debounce that refetches
 * only if the sorted guest id set differs from the one at the last applied fetch. Heartbeat
 * version changes, explicit refresh requests and limited delayed catch-ups also start fetches. One
 * lock guards the shared state, only one fetch runs at a time with extra requests collapsed into
 * one queued rerun, and a per-round cancellation token stops work left over from a replaced round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WelmeTor.Models;
using Timer = System.Threading.Timer;

namespace WelmeTor.Services.Sharing.Api;

public sealed class RoundHandicapStrokesService : IHandicapStrokesProvider, IDisposable
{
    /// <summary>
    /// Guards every mutable field below; HTTP calls and delays are awaited outside it.
    /// </summary>
    private readonly object _lock = new();

    private readonly SubscriptionService _subscription;

    private readonly RoundGuestRegistry _registry;

    private readonly RoundUploadService _roundUpload;

    private RoundHandicapStrokes _current = RoundHandicapStrokes.Empty;

    /// <summary>
    /// Null means no round is bound, which makes fetches and refresh requests return without doing
    /// anything.
    /// </summary>
    private int? _boundServerRoundId;

    private string? _boundSourceRoundId;

    /// <summary>
    /// Replaced on each bind and cancelled on clear, so fetches and catch-up delays belonging to an
    /// earlier round stop.
    /// </summary>
    private CancellationTokenSource? _roundCts;

    private Timer? _debounceTimer;

    /// <summary>
    /// Single-flight flags: a fetch requested while one runs only sets _refetchQueued, and the
    /// running fetch starts one rerun when it finishes.
    /// </summary>
    private bool _fetchInFlight;

    private bool _refetchQueued;

    /// <summary>
    /// Sorted guest id key recorded when a response is applied; the debounce skips fetching while
    /// the current key still equals it.
    /// </summary>
    private string _lastFetchGuestKey = "";

    private int? _lastStrokesVersion;

    /// <summary>
    /// The first heartbeat only records a baseline version. Once any version has been seen,
    /// catch-up fetches are no longer scheduled.
    /// </summary>
    private bool _versionSeen;

    /// <summary>
    /// Catch-ups are delayed refetches after an empty answer, limited to MaxCatchUpsPerRound per
    /// bound round and each waiting CatchUpDelay.
    /// </summary>
    private int _catchUpsUsed;

    private const int MaxCatchUpsPerRound = 3;

    private static readonly TimeSpan CatchUpDelay = TimeSpan.FromSeconds(20);

    private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// Log keys already written for the bound round, so a repeating failure is logged once per key
    /// until the next bind or clear.
    /// </summary>
    private readonly HashSet<string> _loggedThisRound = new();

    /// <summary>
    /// Set to the most recently constructed instance; Dispose clears it only if it still points at
    /// that instance.
    /// </summary>
    public static RoundHandicapStrokesService? Instance { get; private set; }

    public RoundHandicapStrokes Current
    {
        get
        {
            lock (_lock)
            {
                return _current;
            }
        }
    }

    public event EventHandler? Changed;

    public RoundHandicapStrokesService(
        SubscriptionService subscription,
        RoundGuestRegistry registry,
        RoundUploadService roundUpload)
    {
        _subscription = subscription;
        _registry = registry;
        _roundUpload = roundUpload;

        _roundUpload.RoundResolved += OnRoundResolved;
        _registry.MappingsChanged += OnMappingsChanged;

        Instance = this;
    }

    public PlayerHandicapStrokes? GetPlayer(int slot) => Current.ForSlot(slot);

    public int? GetStrokesOnHole(int slot, int hole) => GetPlayer(slot)?.StrokesOnHole(hole);

    public bool HasAnyPlayers => Current.HasPlayers;

    private void OnRoundResolved(object? sender, RoundResolvedEventArgs args)
    {
        lock (_lock)
        {
            BindRoundLocked(args.ServerRoundId, args.SourceRoundId);
        }
        _ = FetchAsync("round open");
    }

    private void OnMappingsChanged(object? sender, EventArgs e)
    {
        string? liveSourceRoundId = _registry.CurrentRoundId;
        lock (_lock)
        {
            if (_boundServerRoundId == null)
            {
                return;
            }

            // An absent or different live round means the binding is stale, so it is dropped and
            // listeners are notified if players were shown.
            if (liveSourceRoundId == null || liveSourceRoundId != _boundSourceRoundId)
            {
                ClearLocked();
                return;
            }
        }

        lock (_lock)
        {
            // Replacing the one-shot timer restarts the wait, so a burst of mapping changes
            // produces a single check 2.5 seconds after the last change.
            _debounceTimer?.Dispose();
            _debounceTimer = new Timer(_ => OnDebounceElapsed(), null, DebounceDelay, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnDebounceElapsed()
    {
        lock (_lock)
        {
            _debounceTimer?.Dispose();
            _debounceTimer = null;

            if (_boundServerRoundId == null)
            {
                return;
            }
            string key = CurrentGuestKey();
            // The guest set has not changed since the last applied fetch, so no request is made.
            if (key == _lastFetchGuestKey)
            {
                return;
            }
        }

        _ = FetchAsync("check-in changed");
    }

    public void OnHeartbeatVersion(int version)
    {
        bool changed;
        lock (_lock)
        {
            // For example, heartbeats 4, 4, 5 record 4 as a baseline, then do nothing, then fetch
            // once because 5 differs.
            changed = _versionSeen && _lastStrokesVersion != version;
            _lastStrokesVersion = version;
            _versionSeen = true;
        }

        if (changed)
        {
            _ = FetchAsync("strokes version changed");
        }
    }

    public void RequestRefresh(string reason)
    {
        lock (_lock)
        {
            if (_boundServerRoundId == null)
            {
                return;
            }
        }
        _ = FetchAsync(reason);
    }

    private string CurrentGuestKey()
    {
        IReadOnlyCollection<int> ids = _registry.GetAllGuestIds();
        // Sorting makes the key independent of registry order: ids {7, 3} give "3,7".
        return string.Join(",", ids.OrderBy(i => i));
    }

    private void BindRoundLocked(int serverRoundId, string sourceRoundId)
    {
        // Cancelling the previous token makes a stale response fail the bound-round check in
        // ApplyResponse.
        _roundCts?.Cancel();
        _roundCts?.Dispose();
        _roundCts = new CancellationTokenSource();

        _boundServerRoundId = serverRoundId;
        _boundSourceRoundId = sourceRoundId;
        _lastFetchGuestKey = "";
        _catchUpsUsed = 0;
        _loggedThisRound.Clear();
        // Changed is raised only when players were showing, so going from empty to empty stays
        // silent.
        bool wasPopulated = _current.HasPlayers;
        _current = RoundHandicapStrokes.Empty;

        if (wasPopulated)
        {
            RaiseChanged();
        }
    }

    private void ClearLocked()
    {
        _roundCts?.Cancel();
        _roundCts?.Dispose();
        _roundCts = null;
        _debounceTimer?.Dispose();
        _debounceTimer = null;
        _boundServerRoundId = null;
        _boundSourceRoundId = null;
        _lastFetchGuestKey = "";
        _catchUpsUsed = 0;
        _loggedThisRound.Clear();
        bool wasPopulated = _current.HasPlayers;
        _current = RoundHandicapStrokes.Empty;

        if (wasPopulated)
        {
            RaiseChanged();
        }
    }

    private async Task FetchAsync(string reason)
    {
        CancellationToken ct;
        int serverRoundId;
        lock (_lock)
        {
            if (_boundServerRoundId is not { } id)
            {
                return;
            }
            if (_roundCts is null)
            {
                return;
            }
            // Any number of requests arriving during one fetch become a single rerun, labelled
            // "queued refetch".
            if (_fetchInFlight)
            {
                _refetchQueued = true;
                return;
            }
            _fetchInFlight = true;
            serverRoundId = id;
            ct = _roundCts.Token;
        }

        try
        {
            await FetchOnceAsync(serverRoundId, reason, ct);
        }
        catch (Exception ex)
        {
            // Failures other than transport errors and HTTP statuses end up here and are logged
            // once per round under one key.
            LogOnce("fetch-threw", $"Fetch for round {serverRoundId} threw: {ex.Message}");
        }
        finally
        {
            bool refetch;
            lock (_lock)
            {
                _fetchInFlight = false;
                refetch = _refetchQueued;
                _refetchQueued = false;
            }
            if (refetch)
            {
                // The rerun starts only after _fetchInFlight is cleared, so it can claim the slot
                // itself.
                _ = FetchAsync("queued refetch");
            }
        }
    }

    /// <summary>
    /// Returns without any request when the feature is disabled, the subscription is unlicensed or
    /// the plan gate reports a pause.
    /// </summary>
    private async Task FetchOnceAsync(int serverRoundId, string reason, CancellationToken ct)
    {
        HandicapStrokesOptions config = AppConfigurationService.GetSettings().HandicapStrokes;
        if (!config.IsEnabled)
        {
            return;
        }

        if (!_subscription.IsSubscriptionLicensed)
        {
            return;
        }

        if (PlanGateService.IsPaused(out _))
        {
            return;
        }

        // With the attempt check below, this allows three attempts in all, waiting 5 s after the
        // first failure and 15 s after the second.
        TimeSpan[] backoff =
        {
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(45),
        };

        for (int attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();

            HttpResponseMessage response = null!;
            string body = "";
            Exception? transportException = null;
            try
            {
                using HttpClient client = _subscription.CreateClient();
                response = await client.GetAsync(
                    $"{_subscription.ApiBaseUrl}/api/rounds/{serverRoundId}/handicap-strokes", ct);
                body = await response.Content.ReadAsStringAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                transportException = ex;
            }

            if (transportException != null)
            {
                if (attempt >= backoff.Length - 1)
                {
                    LogOnce("transport", $"Round {serverRoundId} handicap strokes unreachable: {transportException.Message}");
                    return;
                }
                // A cancel during this wait throws out to FetchAsync, which logs it once.
                await Task.Delay(backoff[attempt], ct);
                continue;
            }

            int status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                PlanGateService.NotifyServerReachable();
                ApplyResponse(body, serverRoundId, reason, ct);
                return;
            }

            // Server errors (5xx) and a 404 that the plan gate recognises as router-not-found are
            // reported to the plan gate and retried.
            bool busy = status >= 500;
            bool routerGate = status == 404 && PlanGateService.IsRouterNotFound(status, body);

            if (busy || routerGate)
            {
                PlanGateService.NotifyDenied(status, body);

                if (attempt >= backoff.Length - 1)
                {
                    LogOnce("retry-exhausted", $"Round {serverRoundId} handicap strokes gave up after {backoff.Length} attempts (HTTP {status})");
                    return;
                }
                await Task.Delay(backoff[attempt], ct);
                continue;
            }

            // Any other non-success status is final and logged once per status code per round.
            LogOnce($"terminal-{status}", $"Round {serverRoundId} handicap strokes returned HTTP {status}; not retrying");
            return;
        }
    }

    private void ApplyResponse(string body, int serverRoundId, string reason, CancellationToken ct)
    {
        // A body that cannot be parsed yields null and is applied as an empty answer; only an
        // echoed different round id is thrown away.
        RoundHandicapStrokes? parsed = TryParse(body, serverRoundId, out bool roundMismatch);

        if (roundMismatch)
        {
            LogOnce("round-mismatch", $"Handicap strokes response echoed a different round than {serverRoundId}; discarded");
            return;
        }

        parsed ??= RoundHandicapStrokes.Empty;

        bool changed;
        lock (_lock)
        {
            // The binding may have changed while the request ran, so an answer for a round no
            // longer bound is dropped.
            if (_boundServerRoundId != serverRoundId || ct.IsCancellationRequested)
            {
                return;
            }

            changed = !SameAnswer(_current, parsed);
            _current = parsed;
            // Recording the guest key here lets the debounce skip fetches until check-ins actually
            // change.
            _lastFetchGuestKey = CurrentGuestKey();
        }

        if (parsed.HasPlayers)
        {
            if (changed)
            {
                App.Log("HandicapStrokes", $"Round {serverRoundId} ({reason}): {parsed.Players.Count} player(s) with league strokes — " +
                    string.Join(", ", parsed.Players.Select(p => $"slot{p.PlayerId}={p.Received}")));
            }
        }
        else
        {
            // An empty answer may schedule a delayed catch-up, subject to the checks in
            // MaybeScheduleCatchUp.
            MaybeScheduleCatchUp(serverRoundId);
        }

        if (changed)
        {
            RaiseChanged();
        }
    }

    private void MaybeScheduleCatchUp(int serverRoundId)
    {
        lock (_lock)
        {
            if (_versionSeen)
            {
                return;
            }
            if (_catchUpsUsed >= MaxCatchUpsPerRound)
            {
                return;
            }
            // With no guests checked in there is nothing to catch up on.
            if (_registry.GetAllGuestIds().Count == 0)
            {
                return;
            }
            // Counted before the delay runs, so a catch-up cancelled by a new bind still counts;
            // BindRoundLocked resets the count anyway.
            _catchUpsUsed++;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                CancellationToken ct;
                lock (_lock)
                {
                    if (_roundCts is null || _boundServerRoundId != serverRoundId)
                    {
                        return;
                    }
                    ct = _roundCts.Token;
                }

                await Task.Delay(CatchUpDelay, ct);

                lock (_lock)
                {
                    // The round may have been replaced during the 20-second wait.
                    if (_boundServerRoundId != serverRoundId)
                    {
                        return;
                    }
                }

                await FetchAsync("post-check-in catch-up");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// Compares players in list order by id, stroke totals and per-hole map only, so a difference
    /// confined to fields like Notice or Tee does not raise Changed.
    /// </summary>
    private static bool SameAnswer(RoundHandicapStrokes a, RoundHandicapStrokes b)
    {
        if (a.Players.Count != b.Players.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Players.Count; i++)
        {
            PlayerHandicapStrokes x = a.Players[i];
            PlayerHandicapStrokes y = b.Players[i];
            if (x.PlayerId != y.PlayerId)
            {
                return false;
            }
            if (x.Strokes != y.Strokes || x.Received != y.Received)
            {
                return false;
            }
            if (x.StrokesByHole.Count != y.StrokesByHole.Count)
            {
                return false;
            }
            foreach (KeyValuePair<int, int> kv in x.StrokesByHole)
            {
                if (!y.StrokesByHole.TryGetValue(kv.Key, out int val) || val != kv.Value)
                {
                    return false;
                }
            }
        }

        return true;
    }

    private void RaiseChanged()
    {
        // A throwing handler is logged and swallowed so it cannot break a bind, clear or fetch in
        // progress.
        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            App.Log("HandicapStrokes", "Changed handler threw: " + ex.Message);
        }
    }

    private void LogOnce(string key, string message)
    {
        lock (_lock)
        {
            // HashSet.Add returns false for a key already present, which suppresses repeat
            // messages.
            if (!_loggedThisRound.Add(key))
            {
                return;
            }
        }
        App.Log("HandicapStrokes", message);
    }

    /// <summary>
    /// Returns null for malformed JSON or a non-object root; a missing round_id is taken as the
    /// expected round, and a missing or non-array players value gives an empty answer.
    /// </summary>
    public static RoundHandicapStrokes? TryParse(string body, int expectedRoundId, out bool roundMismatch)
    {
        roundMismatch = false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            int roundId = OptInt(root, "round_id") ?? expectedRoundId;
            if (roundId != expectedRoundId)
            {
                roundMismatch = true;
                return null;
            }

            if (!root.TryGetProperty("players", out JsonElement players) || players.ValueKind != JsonValueKind.Array)
            {
                return new RoundHandicapStrokes(roundId, Array.Empty<PlayerHandicapStrokes>());
            }

            var parsedPlayers = new List<PlayerHandicapStrokes>();
            foreach (JsonElement el in players.EnumerateArray())
            {
                PlayerHandicapStrokes? p = TryParsePlayer(el);
                if (p != null)
                {
                    parsedPlayers.Add(p);
                }
            }

            return new RoundHandicapStrokes(roundId, parsedPlayers);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Entries without an integer player_id are dropped; received defaults to 0, and HasFigures
    /// separates a reported 0 strokes from a missing strokes field.
    /// </summary>
    private static PlayerHandicapStrokes? TryParsePlayer(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (OptInt(el, "player_id") is not { } playerId)
        {
            return null;
        }

        int received = OptInt(el, "received") ?? 0;

        int? strokesOpt = OptInt(el, "strokes");
        int strokes = strokesOpt ?? 0;
        bool hasStrokes = strokesOpt != null;

        var holes = new List<int>();
        if (el.TryGetProperty("holes", out JsonElement holesEl) && holesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement h in holesEl.EnumerateArray())
            {
                if (h.ValueKind == JsonValueKind.Number && h.TryGetInt32(out int holeNum))
                {
                    holes.Add(holeNum);
                }
            }
        }

        var byHole = new Dictionary<int, int>();
        if (el.TryGetProperty("strokes_by_hole", out JsonElement byHoleEl) && byHoleEl.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty prop in byHoleEl.EnumerateObject())
            {
                // Hole keys that are not integers are skipped; a repeated key keeps the last
                // value.
                if (!int.TryParse(prop.Name, out int holeNum))
                {
                    continue;
                }
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out int s))
                {
                    byHole[holeNum] = s;
                }
            }
        }

        var missing = new List<string>();
        if (el.TryGetProperty("missing", out JsonElement missingEl) && missingEl.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement m in missingEl.EnumerateArray())
            {
                if (m.ValueKind == JsonValueKind.String)
                {
                    string? s = m.GetString();
                    if (s != null)
                    {
                        missing.Add(s);
                    }
                }
            }
        }

        return new PlayerHandicapStrokes(
            PlayerId: playerId,
            Shape: OptString(el, "shape"),
            Strokes: strokes,
            Received: received,
            HasFigures: hasStrokes,
            Holes: holes,
            StrokesByHole: byHole,
            HandicapIndexDisplay: OptString(el, "handicap_index_display"),
            Allowance: ParseAllowance(el),
            League: ParseLeague(el),
            Tee: OptString(el, "tee"),
            Missing: missing,
            Notice: OptString(el, "notice"));
    }

    private static StrokeAllowance? ParseAllowance(JsonElement el)
    {
        if (!el.TryGetProperty("allowance", out JsonElement a) || a.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return new StrokeAllowance(
            Kind: OptString(a, "kind"),
            Noun: OptString(a, "noun"),
            Label: OptString(a, "label"),
            Rate: OptDouble(a, "rate"));
    }

    private static StrokeLeague? ParseLeague(JsonElement el)
    {
        if (!el.TryGetProperty("league", out JsonElement l) || l.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return new StrokeLeague(
            Name: OptString(l, "name"),
            EventName: OptString(l, "event_name"),
            Format: OptString(l, "format"),
            FormatDisplay: OptString(l, "format_display"),
            DeclaredBy: OptString(l, "declared_by"));
    }

    /// <summary>
    /// Null when the property is missing, is not a number, or does not fit an int, for example 3.5.
    /// </summary>
    private static int? OptInt(JsonElement o, string name)
    {
        if (o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i))
        {
            return i;
        }
        return null;
    }

    private static double? OptDouble(JsonElement o, string name)
    {
        if (o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d))
        {
            return d;
        }
        return null;
    }

    private static string? OptString(JsonElement o, string name)
    {
        if (o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String)
        {
            return v.GetString();
        }
        return null;
    }

    /// <summary>
    /// Unsubscribes and cancels pending work but leaves Current as it was.
    /// </summary>
    public void Dispose()
    {
        _roundUpload.RoundResolved -= OnRoundResolved;
        _registry.MappingsChanged -= OnMappingsChanged;
        lock (_lock)
        {
            _roundCts?.Cancel();
            _roundCts?.Dispose();
            _roundCts = null;
            _debounceTimer?.Dispose();
            _debounceTimer = null;
        }
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }
}
