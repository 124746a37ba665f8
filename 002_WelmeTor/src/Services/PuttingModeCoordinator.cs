using WelmeTor.Models;

namespace WelmeTor.Services;

/// <summary>
/// Decides what to say to GSPro about its putting mode, from what the bay did.
///
/// While the putter is in hand we ask for putting mode, and otherwise for it to
/// be off, so the user never reaches for GSPro. What was last confirmed is kept
/// apart from what the club in hand calls for.
/// </summary>
public sealed class PuttingModeCoordinator
{
    private readonly Func<PuttingModeAction, bool> _send;
    private readonly Action<string>? _notify;
    private readonly object _lock = new();

    private bool _believedOn;   // what we last managed to say to GSPro
    private bool _desiredOn;    // what the club in hand calls for

    public PuttingModeCoordinator(Func<PuttingModeAction, bool> send, Action<string>? notify = null)
    {
        _send = send;
        _notify = notify;
    }

    public bool BelievedOn { get { lock (_lock) return _believedOn; } }
    public bool DesiredOn { get { lock (_lock) return _desiredOn; } }

    public static bool IsPutting(ClubDefinition? club) => club?.Category == ClubCategory.Putter;

    public static PuttingModeAction Decide(bool desiredOn, bool believedOn)
        => desiredOn == believedOn
            ? PuttingModeAction.None
            : (desiredOn ? PuttingModeAction.EnterPutting : PuttingModeAction.LeavePutting);

    /// <summary>
    /// The session has ended, so GSPro is assumed to start the next one putting
    /// mode off. Knowing nothing yet is not the same as still being in putting
    /// mode — getting it wrong means the next putter sent looks like mode could
    /// not be turned on, and a warning for something nothing went wrong with.
    /// </summary>
    public void ResetForNewSession()
    {
        lock (_lock)
        {
            _believedOn = false;
            _desiredOn = false;
        }
    }

    public void OnClubSelected(ClubDefinition? club)
    {
        PuttingModeAction action;
        bool desired;
        lock (_lock)
        {
            desired = IsPutting(club);
            _desiredOn = desired;
            action = Decide(desired, _believedOn);
        }
        if (action == PuttingModeAction.None) return;

        // Only claim GSPro is in the state we asked for once it has confirmed.
        // Otherwise a lost connection looks like a mode change that never
        // happened, and the next shot is judged by the wrong target.
        if (_send(action))
        {
            lock (_lock) _believedOn = desired;
        }
    }

    /// <summary>
    /// The last shot says what GSPro's putting mode actually was. If that is not
    /// what the club in hand calls for, GSPro is switched and the user is told.
    /// </summary>
    public void OnShotObserved(bool wasPutt)
    {
        PuttingModeAction action;
        bool desired;
        lock (_lock)
        {
            _believedOn = wasPutt;
            desired = _desiredOn;
            action = Decide(desired, _believedOn);
        }
        if (action == PuttingModeAction.None) return;

        var correct = _send(action);
        if (correct)
        {
            lock (_lock) _believedOn = desired;
        }

        var observed = desired
            ? "That shot was tracked as a full swing, not a putt."
            : "That shot was tracked as a putt.";

        var repair = correct
            ? " GSPro has been switched over for the next one."
            : " GSPro could not be switched — check its putting mode.";

        try { _notify?.Invoke(observed + repair); } catch { }
    }
}
