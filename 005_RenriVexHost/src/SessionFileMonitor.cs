using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Zaltaria.Events;
using RenriVex.Core.Models.Round;
using RenriVex.Core.Services;
using RenriVex.Core.Wire;

namespace RenriVex.Host;

/// <summary>
/// One poll of a session directory.
/// </summary>
public sealed record SessionPoll(
    ZaltaRiaRoundSnapshot? Snapshot,
    bool DirectoryExists,
    bool Changed,
    Exception? Error)
{
    public IReadOnlyList<GameSessionMessage> NewEvents { get; init; } =
        Array.Empty<GameSessionMessage>();
}

/// <summary>
/// External, one-way observer of an ZaltaRia session directory's files plus its
/// event log. Never writes next to ZaltaRia. A missing directory is reported as
/// such and does not end the loop. Read failures surface as a per-poll Error
/// while the last good snapshot stays available until the next success.
/// </summary>
public sealed class SessionFileMonitor : IAsyncDisposable
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(500);
    private readonly bool _loadReplays;
    private readonly List<GameSessionMessage> _pending = new();
    private readonly EventLogTailer _tail;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private string _strokesSignature = string.Empty;

    public SessionFileMonitor(string sessionDirectory, bool loadReplays = true)
    {
        SessionDirectory = sessionDirectory;
        _loadReplays = loadReplays;
        string sessionId = Path.GetFileName(
            Path.TrimEndingDirectorySeparator(sessionDirectory));
        _tail = new EventLogTailer(
            Path.Combine(sessionDirectory, "events", sessionId + ".xga"));
    }

    public string SessionDirectory { get; }

    public ZaltaRiaRoundSnapshot? Latest { get; private set; }

    public bool IsRunning => _loop is { IsCompleted: false };

    /// <summary>Sequence number of the last messages decoded (resume cursor).</summary>
    public int LastEventSequence => _tail.LastSequence;

    public event EventHandler<SessionPoll>? Polled;

    /// <summary>
    /// Polls the session once: collects newly appended event messages and
    /// rebuilds the snapshot when new messages arrived or the strokes/state
    /// files changed.
    /// </summary>
    public SessionPoll PollOnce()
    {
        if (!Directory.Exists(SessionDirectory))
            return new SessionPoll(Latest, false, false, null);

        try
        {
            _pending.AddRange(_tail.Poll());
            string strokesSignature = StatSignature(SessionDirectory);
            // Nothing to do when no messages arrived and the files are unchanged.
            if (_pending.Count == 0 && strokesSignature == _strokesSignature)
                return new SessionPoll(Latest, true, false, null);

            ZaltaRiaRoundSnapshot snapshot = ZaltaRiaRoundSnapshot.Build(
                SessionReader.Read(SessionDirectory),
                _loadReplays);
            GameSessionMessage[] eventsNow = _pending.Count > 0
                ? _pending.ToArray()
                : Array.Empty<GameSessionMessage>();
            _pending.Clear();

            _strokesSignature = strokesSignature;
            Latest = snapshot;
            return new SessionPoll(snapshot, true, true, null)
            {
                NewEvents = eventsNow
            };
        }
        catch (Exception ex) when (ex is IOException or XgaFormatException
                                       or UnauthorizedAccessException)
        {
            return new SessionPoll(Latest, true, false, ex);
        }
    }

    /// <summary>
    /// Runs <see cref="PollOnce"/> on <paramref name="interval"/> until
    /// cancelled. No tasks are created until this is called.
    /// </summary>
    public Task StartAsync(
        TimeSpan? interval = null,
        CancellationToken ct = default)
    {
        if (_loop is not null)
            return Task.CompletedTask;

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _loop = Task.Run(
            () => LoopAsync(interval ?? DefaultInterval, _cts.Token),
            CancellationToken.None);
        return Task.CompletedTask;
    }

    public void Stop()
    {
        _cts?.Cancel();
    }

    public async ValueTask DisposeAsync()
    {
        Stop();
        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // expected on Stop
            }
        }

        _cts?.Dispose();
    }

    private async Task LoopAsync(TimeSpan interval, CancellationToken ct)
    {
        Polled?.Invoke(this, PollOnce());
        using var timer = new PeriodicTimer(interval);
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            Polled?.Invoke(this, PollOnce());
    }

    internal static string StatSignature(string dir)
    {
        static string One(string path)
        {
            var info = new FileInfo(path);
            return info.Exists
                ? $"{info.Length}:{info.LastWriteTimeUtc.Ticks}"
                : "-";
        }
        return One(Path.Combine(dir, "strokes.xga")) + "|"
            + One(Path.Combine(dir, "game_session_state.xga"));
    }
}
