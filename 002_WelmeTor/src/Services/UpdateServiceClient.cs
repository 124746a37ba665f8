using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelmeTor.Services;

/// <summary>
/// The app's side of the update service's named pipe: one request line out, one reply line back.
/// </summary>
public static class UpdateServiceClient
{
    public const string PipeName = "WelmeTorUpdateService";

    private const int DefaultConnectMs = 2000;
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    public static Task<string?> SendAsync(string command) => SendAsync(command, DefaultConnectMs, DefaultTimeout);

    /// <summary>
    /// Sends <paramref name="command"/> and returns the service's reply line, or null when no
    /// service answers within <paramref name="connectMs"/> or no reply comes within
    /// <paramref name="timeout"/>.
    /// </summary>
    public static async Task<string?> SendAsync(string command, int connectMs, TimeSpan timeout)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(connectMs, cts.Token).ConfigureAwait(false);
            using var reader = new StreamReader(pipe, Utf8NoBom, false, 256, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, Utf8NoBom, 256, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
            await writer.WriteLineAsync(command.AsMemory(), cts.Token).ConfigureAwait(false);
            return await reader.ReadLineAsync(cts.Token).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }
}
