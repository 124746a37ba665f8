using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using WelmeTor.Models;

namespace WelmeTor.Services.Projector;

/// <summary>
/// Drives a projector over a raw TCP request/response protocol. A <b>power query</b>
/// is retried once, after a randomized 250–1500 ms pause, when its reply matched no
/// known state. A failed CONNECT is retried once whenever the caller allows it.
/// Callers bound a power read with <see cref="WorstCasePowerRead"/>.
/// </summary>
public sealed class RawTcpProjectorDriver : IProjectorDriver
{
    /// <summary>ROUND-TRIPS per power read, not connections.</summary>
    private const int ReadRetries = 2;
    private const int RetryPauseMinMs = 250, RetryPauseMaxMs = 1500;
    /// <summary>A fresh jittered pause per call.</summary>
    private static int RetryPauseMs() => Random.Shared.Next(RetryPauseMinMs, RetryPauseMaxMs + 1);

    /// <summary>The worst case a power read can take: the read's outer caller must
    /// wall-clock-bound itself to this so a dead connect and a reachable-but-silent
    /// projector both resolve inside it.</summary>
    public static TimeSpan WorstCasePowerRead(ProjectorCommandSet set)
    {
        int perAttempt = 2 * set.ConnectTimeoutMs + RetryPauseMaxMs + Math.Max(0, set.SettleDelayMs) + set.ReadWindowMs;
        return TimeSpan.FromMilliseconds(2 * perAttempt + RetryPauseMaxMs);
    }

    /// <summary>Projector-side error phrases; a reply containing any of these is
    /// failure. "Illegal format"/"Unsupported item" are matched as distinct
    /// phrases, never as a bare "Illegal"/"Unsupported" prefix — ordinary reply
    /// words must not trigger a false failure.</summary>
    private static readonly string[] ErrorSentinels =
    {
        "Block item", "Unsupported item", "Illegal format"
    };

    /// <summary>Fallback for info readouts whose profile doesn't carry its own
    /// pattern: captures the value between "=" and "#", e.g. "*pwr=1 00010#".</summary>
    private static readonly Regex DefaultValuePattern =
        new(@"\*[^=]*=([^#]*)#", RegexOptions.Compiled);

    /// <summary>A profile's own pattern is data, so a pattern the regex engine
    /// mishandles must never hang or throw into the caller.</summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(1);
    private readonly string _host;
    private readonly int _port;
    private readonly ProjectorCommandSet _commandSet;
    private readonly Dictionary<string, Regex?> _patterns = new();

    /// <summary>One line per connect retry for embedding callers.</summary>
    public Action<string>? Trace { get; init; }

    public RawTcpProjectorDriver(string host, int? port, ProjectorCommandSet commandSet)
    {
        _host = host;
        _port = port ?? commandSet.DefaultPort;
        _commandSet = commandSet;
        // Info patterns are compiled ONCE per driver; a pattern that fails to
        // compile is recorded in InvalidPatterns and its readout skipped.
        var invalid = new List<(string Key, string Message)>();
        foreach (var (key, query) in commandSet.Info)
        {
            if (query.ValuePattern is null) { _patterns[key] = null; continue; }
            try { _patterns[key] = new Regex(query.ValuePattern, RegexOptions.None, MatchTimeout); }
            catch (ArgumentException e) { invalid.Add((key, e.Message)); }
        }
        InvalidPatterns = invalid;
    }

    /// <summary>The catalog membership is the answer.</summary>
    public bool SupportsAction(string actionKey) => _commandSet.Commands.ContainsKey(actionKey);

    /// <summary>Info patterns that failed to COMPILE, with the regex parser's message.</summary>
    public IReadOnlyList<(string Key, string Message)> InvalidPatterns { get; }

    public async Task ExecuteActionAsync(string actionKey, CancellationToken ct = default)
    {
        if (!_commandSet.Commands.TryGetValue(actionKey, out var command))
            throw new ProjectorDriverException($"This projector doesn't support '{actionKey}'.");
        var reply = await RoundTripAsync(command.Send, ErrorSentinels, ct, retryConnect: true);
        foreach (var sentinel in ErrorSentinels)
            if (reply.Contains(sentinel, StringComparison.OrdinalIgnoreCase))
                throw new ProjectorDriverException($"Projector rejected '{actionKey}': {sentinel}.");
    }

    public async Task<ProjectorPowerResult> QueryPowerAsync(CancellationToken ct = default)
    {
        if (!_commandSet.Commands.TryGetValue("power_query", out var query))
            return ProjectorPowerResult.Indeterminate("This projector profile has no power query.");

        string[] completionNeedles = (query.Responses?.Keys ?? Enumerable.Empty<string>()).Concat(ErrorSentinels).ToArray();

        // A reply that matches no known state is retried as a WHOLE round-trip
        // after a randomized 250–1500 ms pause.
        string lastDetail = "no attempt made";
        for (int attempt = 1; attempt <= ReadRetries; attempt++)
        {
            var reply = await RoundTripAsync(query.Send, completionNeedles, ct);
            if (query.Responses is not null)
                foreach (var (needle, state) in query.Responses)
                    if (reply.Contains(needle, StringComparison.OrdinalIgnoreCase))
                        return ProjectorPowerResult.Ok(ParseState(state));
            // Classify the indeterminate reply for the final detail.
            string? errorSentinel = ErrorSentinels.FirstOrDefault(
                s => reply.Contains(s, StringComparison.OrdinalIgnoreCase));
            lastDetail = errorSentinel is not null
                    ? $"answered '{errorSentinel}' (busy warming or cooling)"
                : reply.Length == 0 ? "connected, but answered nothing"
                : $"connected, but the reply was unusable: '{Summarize(reply)}'";
            if (attempt < ReadRetries) await Task.Delay(RetryPauseMs(), ct);
        }
        return ProjectorPowerResult.Indeterminate(
            $"{lastDetail} ({ReadRetries} attempts).");
    }

    /// <summary>Discovery probe — one raw round-trip, no connect retry and no
    /// classification, returning the reply TEXT; null when the profile has no
    /// power query or the projector is unreachable.</summary>
    public async Task<string?> ProbePowerQueryAsync(CancellationToken ct = default)
    {
        if (!_commandSet.Commands.TryGetValue("power_query", out var query)) return null;
        string[] needles = (query.Responses?.Keys ?? Enumerable.Empty<string>()).Concat(ErrorSentinels).ToArray();
        try { return await RoundTripAsync(query.Send, needles, ct, retryConnect: false); }
        catch (ProjectorDriverException) { return null; }   // unreachable — caller moves on
    }

    /// <summary>A bounded excerpt of a reply SAFE to put in a user-visible
    /// status line: CR/LF escaped, trimmed, truncated.</summary>
    private static string Summarize(string reply)
    {
        var oneLine = reply.Replace("\r", "\\r").Replace("\n", "\\n").Trim();
        return oneLine.Length <= 60 ? oneLine : oneLine[..60] + "…";
    }

    /// <summary>Read the profile's INFO readouts, one bounded round-trip each.
    /// Fail-soft: a failed or filtered readout is simply omitted.
    /// <paramref name="poweredOn"/> gates items that are only queried while the
    /// projector is on.</summary>
    public async Task<Dictionary<string, string>> QueryInfoAsync(bool poweredOn, CancellationToken ct = default)
    {
        var result = new Dictionary<string, string>();
        foreach (var (key, query) in _commandSet.Info)
        {
            if (query.OnlyWhenOn && !poweredOn) continue;
            // Keys whose pattern failed to compile are skipped.
            if (!_patterns.TryGetValue(key, out var compiled)) continue;
            string reply;
            try { reply = await RoundTripAsync(query.Send, ErrorSentinels, ct, retryConnect: false); }
            catch (ProjectorDriverException) { continue; }                   // unreachable — omitted
            if (string.IsNullOrWhiteSpace(reply)) continue;
            if (ErrorSentinels.Any(s => reply.Contains(s, StringComparison.OrdinalIgnoreCase))) continue;   // error text is not a value
            var pattern = compiled ?? DefaultValuePattern;
            Match m;
            try { m = pattern.Match(reply); }
            catch (RegexMatchTimeoutException) { continue; }               // omit, don't hang or throw
            if (!m.Success || m.Groups.Count <= 1) continue;
            var value = m.Groups[1].Value.Trim();
            if (value.Length > 0 && value != "?") result[key] = value;
        }
        return result;
    }

    private static ProjectorPowerState ParseState(string state) => state.ToLowerInvariant() switch
    {
        "on" => ProjectorPowerState.On,
        "off" => ProjectorPowerState.Off,
        "warming" => ProjectorPowerState.Warming,
        "cooling" => ProjectorPowerState.Cooling,
        _ => ProjectorPowerState.Unknown
    };

    /// <summary>One request/response: connect, send, collect until the reply
    /// is complete. Sockets are per-round-trip, never a field.</summary>
    /// <param name="retryConnect">Info readouts and the discovery probe pass
    /// false; otherwise a failed connect is retried once after a jittered pause.</param>
    private async Task<string> RoundTripAsync(string send, IReadOnlyList<string> completionNeedles, CancellationToken ct,
        bool retryConnect = true)
    {
        try
        {
            TcpClient client;
            try
            {
                client = await ConnectAsync(ct);
            }
            catch (ProjectorDriverException first) when (retryConnect)
            {
                int pause = RetryPauseMs();
                Trace?.Invoke($"Connect failed ({first.Message}); retrying once in {pause} ms.");
                await Task.Delay(pause, ct);
                client = await ConnectAsync(ct);
                Trace?.Invoke("Connected on the retry.");
            }
            using (client)
            {
                using var stream = client.GetStream();

                // Wait out the profile's settle delay before sending, then drain
                // whatever already arrived.
                if (_commandSet.SettleDelayMs > 0)
                    await Task.Delay(_commandSet.SettleDelayMs, ct);
                DrainAvailable(client, stream);                 // no stale data to be misread as a reply

                var bytes = Encoding.ASCII.GetBytes(send);
                await stream.WriteAsync(bytes, ct);
                await stream.FlushAsync(ct);

                return await CollectReplyAsync(client, stream, send, completionNeedles, ct);
            }
        }
        catch (ProjectorDriverException) { throw; }
        catch (OperationCanceledException) { throw; }          // explicit: an actual cancel must keep its intentional identity
        catch (Exception exception)
        {
            throw new ProjectorDriverException($"Projector at {_host}:{_port} unreachable: {exception.Message}", exception);
        }
    }

    /// <summary>The caller's token stays authoritative — a timeout is a timeout,
    /// a cancel is a cancel; only the CONNECT itself is bounded.</summary>
    private async Task<TcpClient> ConnectAsync(CancellationToken ct)
    {
        // Bounded by a linked token cancelled after ConnectTimeoutMs.
        var client = new TcpClient();
        try
        {
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(_commandSet.ConnectTimeoutMs);
            await client.ConnectAsync(_host, _port, connectCts.Token);
            return client;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            client.Dispose();
            throw new ProjectorDriverException($"Projector at {_host}:{_port} didn't answer (connect timeout).");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            client.Dispose();
            throw new ProjectorDriverException($"Projector at {_host}:{_port} unreachable: {exception.Message}", exception);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Whatever already arrived on this socket — traffic that predates
    /// this send and would otherwise be mistaken for this command's reply.</summary>
    private static void DrainAvailable(TcpClient client, NetworkStream stream)
    {
        try
        {
            var buffer = new byte[512];
            while (client.Available > 0)
                if (stream.Read(buffer, 0, buffer.Length) <= 0) break;
        }
        catch { }    // a dead socket surfaces on the actual read below
    }

    private async Task<string> CollectReplyAsync(
        TcpClient client, NetworkStream stream, string send, IReadOnlyList<string> completionNeedles, CancellationToken ct)
    {
        // The read stops as soon as the reply (echo stripped) is complete, or
        // when the read window runs out.
        var echo     = send.Trim('\r', '\n', ' ');
        var reply    = new StringBuilder();
        var buffer   = new byte[1024];
        var deadline = Environment.TickCount64 + _commandSet.ReadWindowMs;

        while (Environment.TickCount64 < deadline)
        {
            ct.ThrowIfCancellationRequested();      // an expired outer deadline ends this round
            if (client.Available > 0)
            {
                int n;
                try { n = await stream.ReadAsync(buffer, ct); }
                catch { break; }   // a faulted stream ends the read with what has arrived
                if (n <= 0) break;       // graceful close: peer sent FIN
                reply.Append(Encoding.ASCII.GetString(buffer, 0, n));
                var text = reply.ToString();
                // Strip the echo BEFORE testing completion, so the echoed
                // command can't complete the read on its own.
                var logical = StripEcho(text, echo);
                if (IsComplete(logical, completionNeedles)) break;
            }
            else
            {
                if (!client.Connected) break;
                await Task.Delay(10, ct);
            }
        }
        return StripEcho(reply.ToString(), echo);
    }

    private static string StripEcho(string reply, string echo)
    {
        if (echo.Length == 0) return reply;
        var index = reply.IndexOf(echo, StringComparison.OrdinalIgnoreCase);
        return index >= 0 ? reply.Remove(index, echo.Length) : reply;
    }

    /// <summary>THE COMPLETION RULE: a reply is complete when it contains a needle
    /// or the profile's terminator; a blank reply never is.</summary>
    private bool IsComplete(string reply, IReadOnlyList<string> completionNeedles)
    {
        if (reply.Length == 0) return false;   // a blank reply is never complete
        foreach (var needle in completionNeedles)
            if (needle.Length > 0 && reply.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return true;
        var terminator = _commandSet.ReplyTerminator;
        return !string.IsNullOrEmpty(terminator) && reply.Contains(terminator, StringComparison.Ordinal);
    }
}
