using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace WelmeTor.Services.Projector;

/// <summary>
/// Drives a PJLink Class 1 projector (Epson, Sony, Panasonic, proper Japanese models):
/// the open, built-in standard — no model commands needed.
///
/// Each command runs on its own short-lived connection as a one-shot task, mirroring
/// <c>SerialProjectorDriver</c>: connect, (authenticate only if the node demands it),
/// one command, one reply, close.
///
/// Wire format (PJLink spec §4):
///   greeting     "PJLINK 0\r"  (open) · "PJLINK 1 &lt;seed&gt;\r" (auth required)
///   unauthenticated command   "%1&lt;cmd&gt; &lt;params&gt;\r"
///   authenticated command     "&lt;md5(seed + password)&gt;%1&lt;cmd&gt; &lt;params&gt;\r"
///   reply                     "%1&lt;cmd&gt;=&lt;value&gt;\r"  ·  "ERR1"..."ERR4" on failure
/// Power writes answer OK immediately ("%1POWR=OK") — the warm-up runs afterwards, so a
/// later POWR=? can legitimately report "2" (cooling/warming) — that is expected state,
/// not failure (PowerOnSeconds covers it, see ProjectorService.Reconcile).
/// </summary>
public sealed class PjLinkProjectorDriver : IProjectorDriver
{
    public const int DefaultPort = 4352;

    public sealed record ProbeResult(bool RequiresAuth, string? ModelName);

    /// <summary>
    /// Network-discovery probe: does a PJLink projector answer at host:port? Opens the
    /// greeting cycle, and when the node is open asks for its INF2 model name in the
    /// same connection. No password is sent.
    /// Best-effort: null on any failure; throws only OperationCanceledException.
    /// </summary>
    public static async Task<ProbeResult?> ProbeAsync(
        string host, int port, int connectTimeoutMs, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(connectTimeoutMs);
            try { await client.ConnectAsync(host, port, connectCts.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }

            using var stream = client.GetStream();
            var greeting = await ReadLineAsync(client, stream, ct);
            var g = Network.ProjectorProbeRules.ClassifyPjLinkGreeting(greeting);
            if (g == Network.ProjectorProbeRules.PjLinkGreeting.Authenticated)
                return new ProbeResult(true, null);
            if (g != Network.ProjectorProbeRules.PjLinkGreeting.Open)
                return null;

            // Open node, question is answered unauthenticated — ask for the model name.
            var probe = Encoding.ASCII.GetBytes("%1INF2 ?\r");
            await stream.WriteAsync(probe, ct);
            await stream.FlushAsync(ct);
            var reply = ExtractValue(await ReadLineAsync(client, stream, ct), "INF2");
            if (string.IsNullOrEmpty(reply) || reply.StartsWith("ERR", StringComparison.OrdinalIgnoreCase))
                reply = null;
            return new ProbeResult(false, reply);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    private const int ConnectTimeoutMs = 5000;
    private const int ReadTimeoutMs = 4000;

    // PJLink input codes: 31 and 32 are the first two digital inputs (HDMI); 11 is RGB1.
    private static readonly Dictionary<string, string> Actions = new()
    {
        ["power_on"] = "%1POWR 1",
        ["power_off"] = "%1POWR 0",
        ["input_hdmi1"] = "%1INPT 31",
        ["input_hdmi2"] = "%1INPT 32",
        ["input_rgb"] = "%1INPT 11",
    };

    private readonly string _host;
    private readonly int _port;
    private readonly string _password;

    public PjLinkProjectorDriver(string host, int? port, string password)
    {
        _host = host;
        _port = port ?? DefaultPort;
        _password = password;
    }

    public bool SupportsAction(string actionKey) => Actions.ContainsKey(actionKey);

    public async Task ExecuteActionAsync(string actionKey, CancellationToken ct = default)
    {
        if (!Actions.TryGetValue(actionKey, out var command))
            throw new ProjectorDriverException($"This projector doesn't support '{actionKey}'.");
        var reply = await RoundTripAsync(command, ct);
        if (string.IsNullOrWhiteSpace(reply))
            throw new ProjectorDriverException(
                $"Projector didn't confirm '{actionKey}' (no reply).");
        if (reply.Contains("ERR", StringComparison.OrdinalIgnoreCase))
            throw new ProjectorDriverException(
                $"Projector rejected '{actionKey}': {reply.Trim()}.");
    }

    public async Task<ProjectorPowerResult> QueryPowerAsync(CancellationToken ct = default)
    {
        var reply = await RoundTripAsync("%1POWR ?", ct);
        var value = ExtractValue(reply, "POWR");
        return value switch
        {
            "0" => ProjectorPowerResult.Ok(ProjectorPowerState.Off),
            "1" => ProjectorPowerResult.Ok(ProjectorPowerState.On),
            "2" => ProjectorPowerResult.Ok(ProjectorPowerState.Cooling),
            "3" => ProjectorPowerResult.Ok(ProjectorPowerState.Warming),
            null => ProjectorPowerResult.Indeterminate(
                "connected, but the PJLink reply carried no POWR value."),
            _ => ProjectorPowerResult.Indeterminate($"connected, but PJLink answered POWR={value}.")
        };
    }

    public async Task<Dictionary<string, string>> QueryInfoAsync(
        bool poweredOn, CancellationToken ct = default)
    {
        var result = new Dictionary<string, string>();
        // INF2 (model) rides the dedicated model_name key.
        (string Key, string Query, bool NeedsPower)[] queries =
        [
            ("lamp_hours", "%1LAMP ?", false),
            ("source", "%1INPT ?", true),
            ("model_name", "%1INF2 ?", false),
            ("name", "%1NAME ?", false),
            ("error_status", "%1ERST ?", false),
        ];
        foreach (var (key, query, needsPower) in queries)
        {
            if (needsPower && !poweredOn) continue;
            string reply;
            try { reply = await RoundTripAsync(query, ct); }
            catch (ProjectorDriverException) { continue; }
            var value = ExtractValue(reply, query[2..6]);
            if (value is null || value.StartsWith("ERR", StringComparison.OrdinalIgnoreCase)) continue;
            if (key == "lamp_hours")
            {
                value = value.Split(' ').FirstOrDefault(); // "LAMP=123 1" → 123 hours
                if (string.IsNullOrEmpty(value)) continue;
            }
            result[key] = value;
        }
        return result;
    }

    /// <summary>
    /// One command, one reply, one throwaway connection. Handles the greeting (and PJLink-A
    /// auth when required) transparently.
    /// </summary>
    private async Task<string> RoundTripAsync(string command, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(ConnectTimeoutMs);
            try { await client.ConnectAsync(_host, _port, connectCts.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new ProjectorDriverException(
                    $"Projector at {_host}:{_port} didn't answer (connect timeout).");
            }

            using var stream = client.GetStream();

            var greeting = await ReadLineAsync(client, stream, ct);
            var prefix = "";
            if (greeting.StartsWith("PJLINK 1", StringComparison.OrdinalIgnoreCase))
            {
                var seed = greeting["PJLINK 1".Length..].Trim();
                if (string.IsNullOrEmpty(_password))
                    throw new ProjectorDriverException(
                        "Projector requires a PJLink password and none is configured.");
                prefix = Md5Hex(seed + _password);
            }
            else if (!greeting.StartsWith("PJLINK 0", StringComparison.OrdinalIgnoreCase))
            {
                throw new ProjectorDriverException(
                    $"Not a PJLink device (greeting: '{greeting.Trim()}').");
            }

            var frame = Encoding.ASCII.GetBytes(prefix + command + "\r");
            await stream.WriteAsync(frame, ct);
            await stream.FlushAsync(ct);

            var reply = await ReadLineAsync(client, stream, ct);
            if (reply.Contains("ERRA", StringComparison.OrdinalIgnoreCase))
                throw new ProjectorDriverException("PJLink authentication failed (wrong password).");

            return reply;
        }
        catch (ProjectorDriverException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            throw new ProjectorDriverException($"Projector at {_host}:{_port} unreachable: {ex.Message}", ex);
        }
    }

    /// <summary>Read until CR or idle for <see cref="ReadTimeoutMs"/>; returns what arrived.</summary>
    private static async Task<string> ReadLineAsync(TcpClient client, NetworkStream stream, CancellationToken ct)
    {
        var line = new StringBuilder();
        var buffer = new byte[256];
        var deadline = Environment.TickCount64 + ReadTimeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if (client.Available > 0)
            {
                var n = await stream.ReadAsync(buffer, ct);
                if (n <= 0) break;
                line.Append(Encoding.ASCII.GetString(buffer, 0, n));
                if (line.ToString().Contains('\r')) break;
                continue;
            }
            if (!client.Connected) break;
            await Task.Delay(25, ct);
        }
        return line.ToString();
    }

    private static string? ExtractValue(string reply, string command)
    {
        var token = command + "=";
        var idx = reply.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;
        var rest = reply[(idx + token.Length)..];
        var end = rest.IndexOfAny(['\r', '\n']);
        return (end >= 0 ? rest[..end] : rest).Trim();
    }

    /// <summary>PJLink §4.1: hex MD5 of the seed concatenated with the password, lowercase.</summary>
    private static string Md5Hex(string input)
        => Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(input))).ToLowerInvariant();
}
