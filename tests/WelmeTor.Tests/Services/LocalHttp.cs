/*
 * Runs a loopback HTTP server for client tests: a port is taken from a probe socket, HttpListener
 * is bound there, and a background loop passes each request and its whole body to the handler. The
 * handler's status and body are written back, and the loop ends when Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WelmeTor.Tests.Services;

/// <summary>An HTTP server on this machine answering each request from a handler, for the services' clients.</summary>
internal sealed class LocalHttp : IDisposable
{
    /// <summary>
    /// Owned here and closed in Dispose, which also ends the serving loop.
    /// </summary>
    private readonly HttpListener _listener = new();
    public string BaseUrl { get; }
    public int Port { get; }

    /// <summary>
    /// The handler receives the request and its body already read as a string, and returns the
    /// status and reply text.
    /// </summary>
    public LocalHttp(Func<HttpListenerRequest, string, (int Status, string Body)> handle)
    {
        // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can take that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{Port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // Requests are served one at a time, so handlers that share a queue or list see them in
        // arrival order.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, and returning here ends the
                // loop.
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var (status, reply) = handle(context.Request, body);
                var bytes = Encoding.UTF8.GetBytes(reply);
                // The status must be set before the body is written, or it can no longer be
                // changed.
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(bytes);
                // Closing the response completes it, so the client's call returns.
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
