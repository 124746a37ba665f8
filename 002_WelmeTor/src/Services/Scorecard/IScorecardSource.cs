/*
 * Async-disposable scorecard feed: Source names it and Start begins it. Card changes, hole
 * completions and round starts arrive as events.
 */
using System;
using WelmeTor.Models;

namespace WelmeTor.Services.Scorecard;

public interface IScorecardSource : IAsyncDisposable
{
    string Source { get; }
    bool IsAvailable { get; }
    event Action<ScorecardCard>? CardChanged;
    event Action<ScorecardHoleCompletion>? HoleCompleted;
    event Action? RoundStarted;
    void Start();
}
