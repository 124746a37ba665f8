using System;

namespace WelmeTor.Services.Sharing.Api;

/// <summary>
/// Write-once device-local record of WHAT KIND of round a spool opened as
/// (arrivals.txt: "uploader swapped courses around the round start"). Feeds
/// the spool's <c>OpeningGameTypeIndex</c>, which is the cloud resume guard's
/// only defense against reclassifying a resumed cloud round — and which a
/// live mid-round read breaks: a course switch moves GameManager's class to a
/// value that Rule 2 classifies as a resume, debounce/quiet-down deletion can
/// skip every retry, and a reclassification already committed stays wrong with
/// no signal.
///
/// Keyed by source round id so the cross-room band-aid — ONE unchanged
/// recorder fanned into successor spools — replaces a still-live latch (a
/// different plane always has a different id) and latches fresh: each new
/// spool opened BEFORE the course switch still reads the old class at record
/// time and latches it, so those late-created spools keep their old-kind
/// protection while spools already alive (and any resends) keep theirs.
/// Harmless if the switch never happens: seeded from the same value
/// CreateArrivalSpoolAsync opened with. Booleans re-derive from it at every
/// wire build (no live class read in the drain path).
/// </summary>
public sealed class OpeningKindLatch
{
    private string? _sourceRoundId;
    private int _kind;

    /// <summary>Crash replay: restore exactly what the interrupted session
    /// had resolved by then. Later observations never overwrite it.</summary>
    public void Seed(string sourceRoundId, int gameTypeIndex)
    {
        ArgumentNullException.ThrowIfNull(sourceRoundId);
        _sourceRoundId = sourceRoundId;
        _kind = gameTypeIndex;
    }

    /// <summary>Called with the game's CURRENT class on every record: returns
    /// the kind this plane opened as — the recorded class on the first
    /// observation for this plane, the stored kind on every later one (class
    /// flips from here on, resends included, are course switches).</summary>
    public int Observe(string sourceRoundId, int gameTypeIndex)
    {
        ArgumentNullException.ThrowIfNull(sourceRoundId);
        if (_sourceRoundId != sourceRoundId)
        {
            _sourceRoundId = sourceRoundId;
            _kind = gameTypeIndex;
        }
        return _kind;
    }
}
