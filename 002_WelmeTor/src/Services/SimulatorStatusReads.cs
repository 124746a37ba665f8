using System;

namespace WelmeTor.Services;

// The one wrapper every physical read on a simulator status path goes through. While status reads
// are held, the memo answers with the last reading instead of a fresh one.
//
// Keyed by string, so any caller can memoise a reading under its own key.
public static class SimulatorStatusReads
{
    private static readonly HeldReadMemo Memo = new();

    public static bool Held => StandDownService.Covers(StandDownKey.SimulatorStatus);

    public static T Read<T>(string key, Func<T> read)
    {
        T value = Memo.Read(key, Held, read, out bool missing);
        if (missing) NoteMissing();
        return value;
    }

    // A thread-static block marker: a reader that makes several reads opens a block, and any
    // missing reading inside it marks the block incomplete. The scope is thread-local, so one
    // reader's block never absorbs misses from a reader running on another thread.
    [ThreadStatic] private static BlockScope? _scope;

    public static void NoteMissing()
    {
        if (_scope != null) _scope.Incomplete = true;
    }

    public static BlockScope BeginBlock() => new();

    public sealed class BlockScope : IDisposable
    {
        private readonly BlockScope? _outer;
        internal BlockScope()
        {
            _outer = _scope;
            _scope = this;
        }

        public bool Incomplete { get; internal set; }

        public void Dispose() => _scope = _outer;
    }
}
