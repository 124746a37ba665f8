using System;
using System.Collections.Generic;
using System.Linq;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// The per-round upload cursor of a practice session. Shots already in the log when the
/// session began are preexisting and never uploaded; an uploaded shot counts once, keyed by
/// its shot id; every tail shot gets a stable per-round sequence number.
/// </summary>
public sealed class PracticeShotCursor
{
    // When the acked set grows past this cap it is cleared, and the caller is told so.
    public const int MaxUploadedShotIds = 100000;

    private readonly HashSet<string> _acked = new();
    private readonly HashSet<string> _preexisting = new();

    // Per-round wire seq for every tail shot, assigned in log order.
    private readonly Dictionary<string, int> _seq = new();

    // Shot ids that were lingering in the log when the current session began.
    private readonly HashSet<string> _lingeringIds = new();

    private bool _seeded;
    private bool _everStarted;
    private int _lastRaw;
    private int _banked;
    private int _staleBaseline;

    public int TotalShots => _banked + Math.Max(0, _lastRaw - _staleBaseline);

    public bool IsSeeded => _seeded;

    public int AckedCount => _acked.Count;

    // Seeds the preexisting set once; later calls are ignored.
    public void SeedPreexisting(IEnumerable<string> shotIds)
    {
        if (_seeded) return;
        foreach (var shotId in shotIds)
        {
            if (!string.IsNullOrEmpty(shotId)) _preexisting.Add(shotId);
        }
        _seeded = true;
    }

    public void BeginSession(int lingeringShotCount, IReadOnlyCollection<string>? lingeringShotIds = null)
    {
        _seq.Clear();
        _lastRaw = 0;
        _banked = 0;
        _lingeringIds.Clear();
        foreach (var id in lingeringShotIds ?? Array.Empty<string>())
        {
            if (!string.IsNullOrEmpty(id)) _lingeringIds.Add(id);
        }
        var lingering = Math.Max(0, lingeringShotCount);
        if (_everStarted)
        {
            _staleBaseline = lingering;
        }
        else
        {
            var ids = lingeringShotIds ?? Array.Empty<string>();
            SeedPreexisting(ids);
            var unseeded = ids.Count(id => !string.IsNullOrEmpty(id) && !_preexisting.Contains(id));
            _staleBaseline = Math.Max(0, lingering - unseeded);
        }
        _everStarted = true;
    }

    // A shrinking log banks the shots counted so far; a log whose lingering shots are all gone
    // drops the stale baseline.
    public void ObserveShotCount(int raw, IReadOnlyCollection<string>? fileIds = null)
    {
        if (raw < _lastRaw)
        {
            _banked += Math.Max(0, _lastRaw - _staleBaseline);
            _staleBaseline = 0;
            _lingeringIds.Clear();
        }
        else if (_staleBaseline > 0 && _lingeringIds.Count > 0 && fileIds != null && fileIds.Count > 0)
        {
            if (!fileIds.Any(_lingeringIds.Contains))
            {
                var sequenced = fileIds.Count(_seq.ContainsKey);
                _banked += Math.Max(0, _lastRaw - _staleBaseline - sequenced);
                _staleBaseline = 0;
                _lingeringIds.Clear();
            }
        }
        _lastRaw = raw;
    }

    // Returns the shots still to upload, the count already acked, and the count preexisting.
    public (List<string>, int, int) SelectTail(IReadOnlyList<string> shotIdsInSourceOrder)
    {
        var tail = new List<string>();
        int acked = 0;
        int preexisting = 0;
        foreach (var shotId in shotIdsInSourceOrder)
        {
            if (_preexisting.Contains(shotId))
            {
                preexisting++;
            }
            else if (_acked.Contains(shotId))
            {
                acked++;
            }
            else
            {
                if (!_seq.ContainsKey(shotId)) _seq[shotId] = _seq.Count + 1;
                tail.Add(shotId);
            }
        }
        return (tail, acked, preexisting);
    }

    public int SeqFor(string shotId, int fallback) => _seq.TryGetValue(shotId, out var seq) ? seq : fallback;

    public CursorState Export(IReadOnlyCollection<string> fileIds)
        => new CursorState(
            fileIds.Where(_preexisting.Contains).Distinct().ToList(),
            fileIds.Where(_acked.Contains).Distinct().ToList(),
            new Dictionary<string, int>(_seq),
            _lastRaw,
            _banked,
            _staleBaseline);

    public void Import(CursorState state)
    {
        _preexisting.Clear();
        foreach (var id in state.Preexisting) _preexisting.Add(id);
        foreach (var id in state.Acked) _acked.Add(id);
        _seq.Clear();
        foreach (var (shotId, seq) in state.Seq) _seq[shotId] = seq;
        _lastRaw = state.LastRaw;
        _banked = state.Banked;
        _staleBaseline = state.StaleBaseline;
        _seeded = true;
        _everStarted = true;
    }

    public bool RecordAcked(IEnumerable<string> shotIds) => AddAll(shotIds);

    public bool MarkPoisoned(IEnumerable<string> shotIds) => AddAll(shotIds);

    // True when the cap was exceeded and the acked set was reset.
    private bool AddAll(IEnumerable<string> shotIds)
    {
        foreach (var shotId in shotIds) _acked.Add(shotId);
        if (_acked.Count <= MaxUploadedShotIds) return false;
        _acked.Clear();
        return true;
    }

    public sealed record CursorState(
        List<string> Preexisting,
        List<string> Acked,
        Dictionary<string, int> Seq,
        int LastRaw,
        int Banked,
        int StaleBaseline);
}
