/*
 * Hands out HttpClient instances that all share one handler and connection pool, with an optional
 * timeout and an image-oriented Accept header variant.
 */
namespace WelmeTor.Services;

public static class HttpClientFactory
{
    /// <summary>
    /// Pooled connections are recycled after five minutes so long-lived clients pick up DNS
    /// changes, and connections idle for two minutes are closed.
    /// </summary>
    private static readonly SocketsHttpHandler SharedHandler = new()
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2)
    };

    public static HttpClient Create(TimeSpan? timeout = null)
    {
        // disposeHandler false means disposing one client leaves the shared handler and its pool
        // usable by every other client.
        var client = new HttpClient(SharedHandler, disposeHandler: false);
        if (timeout is not null) client.Timeout = timeout.Value;
        return client;
    }

    public static HttpClient CreateForImages(TimeSpan? timeout = null)
    {
        var client = Create(timeout);
        // Prefers JPEG, then PNG at 0.9, and still accepts any other type at 0.1.
        client.DefaultRequestHeaders.Accept.ParseAdd("image/jpeg,image/png;q=0.9,*/*;q=0.1");
        return client;
    }
}
