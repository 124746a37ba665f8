using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace WelmeTor.Services;

// ONE hidden WebView2 instance that WelmeTor's booking-sync calls ride through.
// The sync asks the browser via a fetch() INSIDE the signed-in vendor page, so the
// operator's session cookies ride along and no token is needed.
//
// The host window is parked far off-screen, never activated, and kept out of the
// taskbar.
public sealed class VendorBrowserSession
{
    // The console origin the operator signs into. The fetches below are same-origin,
    // so the operator's session cookies ride along.
    public const string VendorOrigin = "https://company.birrdi.com";

    // One slow request can't wedge the serialized call stream forever.
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(60);

    // The WebView2 user-data folder for the booking sync.
    public static string UserDataFolder =>
        Path.Combine(Path.GetTempPath(), "WelmeTor.BookingSync.WebView2");

    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private readonly Lock _pendingLock = new();
    private readonly Dictionary<string, TaskCompletionSource<string>> _pending = [];
    private Window? _host;
    private WebView2? _view;
    private int _nextId;
    private volatile bool _ready;

    public bool IsReady => _ready;

    public static async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        Directory.CreateDirectory(UserDataFolder);
        // These are app-owned WebView2 renderers, not customer browsers. The sync
        // environment deliberately keeps renderer timers/painting running while the
        // process is parked off-screen so the vendor page's JS cannot go stale.
        var options = new CoreWebView2EnvironmentOptions(additionalBrowserArguments:
            "--disable-features=CalculateNativeWinOcclusion " +
            "--disable-backgrounding-occluded-windows --disable-renderer-backgrounding");
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await CoreWebView2Environment
                    .CreateAsync(userDataFolder: UserDataFolder, options: options);
            }
            catch (Exception) when (attempt < 3)
            {
                // Creation failed — retry after a short, growing delay.
                await Task.Delay(250 * attempt);
            }
        }
    }

    // One serialized call: starts the browser on first use, navigates it to the
    // console, then calls its API from inside the page — same-origin, so the
    // operator's session cookies ride along.
    public async Task<(HttpStatusCode Status, string Body, bool IsJson)> PostAsync(
        string method, Dictionary<string, object> body, CancellationToken ct)
    {
        await EnsureStartedAsync(ct);
        var id = $"sr{Interlocked.Increment(ref _nextId)}";
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pendingLock) _pending[id] = tcs;
        try
        {
            var payload = JsonSerializer.Serialize(body);
            var script = BuildFetchScript(id, "/api/v2/" + method, payload);
            await OnUiAsync(async () =>
            {
                var core = _view?.CoreWebView2
                    ?? throw new InvalidOperationException("Vendor browser session is not running.");
                await core.ExecuteScriptAsync(script);
            });
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(FetchTimeout);
            var raw = await tcs.Task.WaitAsync(timeout.Token);
            return ParseReply(raw);
        }
        finally
        {
            lock (_pendingLock) _pending.Remove(id);
        }
    }

    public async Task ClearCookiesAsync()
    {
        if (!IsReady) return;
        try
        {
            await OnUiAsync(() =>
            {
                _view?.CoreWebView2?.CookieManager.DeleteAllCookies();
                return Task.CompletedTask;
            });
            App.LogAlways("BookingSync", "vendor browser cookies cleared");
        }
        catch (Exception ex)
        {
            App.LogError("BookingSync", "cookie clear failed: " + ex.Message);
        }
    }

    // App-exit teardown: disposes the browser, closes the hidden window and fails
    // any call still waiting for a reply.
    public async Task ShutdownAsync()
    {
        await _lifecycle.WaitAsync();
        try
        {
            if (_host is null && _view is null) return;
            _ready = false;
            await OnUiAsync(() =>
            {
                (_view as IDisposable)?.Dispose();
                _host?.Close();
                return Task.CompletedTask;
            });
            _view = null;
            _host = null;
            lock (_pendingLock)
            {
                foreach (var tcs in _pending.Values)
                {
                    tcs.TrySetException(
                        new InvalidOperationException("Vendor browser session was shut down."));
                }
                _pending.Clear();
            }
            App.Log("BookingSync", "vendor browser session stopped");
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private async Task EnsureStartedAsync(CancellationToken ct)
    {
        if (IsReady) return;
        await _lifecycle.WaitAsync(ct);
        try
        {
            if (IsReady) return;
            await OnUiAsync(async () =>
            {
                var env = await CreateEnvironmentAsync();
                var host = new Window
                {
                    Width = 900,
                    Height = 700,
                    Left = -32000, Top = -32000,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    WindowStyle = WindowStyle.None,
                    Title = "WelmeTor booking sync",
                };
                var view = new WebView2();
                host.Content = view;
                host.Show();
                try
                {
                    await view.EnsureCoreWebView2Async(env);
                }
                catch
                {
                    view.Dispose();
                    host.Close();
                    throw;
                }
                var core = view.CoreWebView2;
                core.WebMessageReceived += OnWebMessageReceived;
                core.ProcessFailed += (_, args) =>
                {
                    App.LogError("BookingSync", $"vendor browser process failed: {args.ProcessFailedKind}");
                    _ = ShutdownAsync();
                };
                _host = host;
                _view = view;
                _ready = true;
                await NavigateToVendorAsync(core);
            });
            App.Log("BookingSync", "vendor browser session started");
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private static async Task NavigateToVendorAsync(CoreWebView2 core)
    {
        // Wait (up to 30s) for the page load to finish before the first fetch.
        var landed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Done(object? _, CoreWebView2NavigationCompletedEventArgs args)
        {
            core.NavigationCompleted -= Done;
            landed.TrySetResult(args.IsSuccess);
        }
        core.NavigationCompleted += Done;
        core.Navigate(VendorOrigin);
        var done = await Task.WhenAny(landed.Task, Task.Delay(TimeSpan.FromSeconds(30)));
        core.NavigationCompleted -= Done;
        if (done == landed.Task)
        {
            App.Log("BookingSync", $"vendor page loaded ok={landed.Task.Result} at {core.Source}");
        }
        else
        {
            App.Log("BookingSync", "vendor page did not finish loading within 30s — fetching anyway");
        }
    }

    // fetch() results come back over the WebView2 message pipe. Only the console
    // itself may speak on it, and only replies that echo one of our ids complete a
    // call; anything else is dropped.
    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (args.Source?.StartsWith(VendorOrigin, StringComparison.OrdinalIgnoreCase) != true) return;
        string raw;
        try { raw = args.TryGetWebMessageAsString(); } catch { return; }
        if (string.IsNullOrEmpty(raw)) return;
        string? id;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            id = doc.RootElement.TryGetProperty("__srid", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()
                : null;
        }
        catch { return; }
        if (id is null) return;
        TaskCompletionSource<string>? tcs;
        lock (_pendingLock) _pending.TryGetValue(id, out tcs);
        tcs?.TrySetResult(raw);
    }

    private static (HttpStatusCode Status, string Body, bool IsJson) ParseReply(string raw)
    {
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True)
        {
            var error = root.TryGetProperty("error", out var e) ? e.GetString() : null;
            throw new HttpRequestException("In-page vendor fetch failed: " + (error ?? "unknown error"));
        }
        var status = root.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.Number
            ? s.GetInt32()
            : 200;
        var bodyText = root.TryGetProperty("body", out var b) ? b.GetString() ?? "" : "";
        var contentType = root.TryGetProperty("ct", out var c) ? c.GetString() ?? "" : "";
        var isJson = contentType.Contains("json", StringComparison.OrdinalIgnoreCase)
                     && LooksLikeJson(bodyText);
        return ((HttpStatusCode)status, bodyText, isJson);
    }

    // Only treat a body as JSON when it actually looks like JSON.
    public static bool LooksLikeJson(string body)
    {
        var trimmed = body.AsSpan().Trim();
        return trimmed.Length == 0 || trimmed[0] == '[' || trimmed[0] == '{';
    }

    private static string BuildFetchScript(string id, string url, string payload)
    {
        var idLiteral = JsonSerializer.Serialize(id);
        var urlLiteral = JsonSerializer.Serialize(url);
        var payloadLiteral = JsonSerializer.Serialize(payload);
        return $$"""
            (function () {
              var id = {{idLiteral}};
              function reply(o) {
                o.__srid = id;
                try { window.chrome.webview.postMessage(JSON.stringify(o)); } catch (e) { }
              }
              try {
                fetch({{urlLiteral}}, {
                  method: 'POST',
                  credentials: 'same-origin',
                  headers: { 'Content-Type': 'application/json', 'Accept': 'application/json' },
                  body: {{payloadLiteral}}
                }).then(function (r) {
                  return r.text().then(function (t) {
                    reply({ ok: true, status: r.status, ct: r.headers.get('content-type') || '', body: t });
                  });
                }).catch(function (e) {
                  reply({ ok: false, error: String((e && e.message) || e) });
                });
              } catch (e) {
                reply({ ok: false, error: String(e) });
              }
            })();
            """;
    }

    // WebView2 must be used on the dispatcher thread that created it.
    private static Task OnUiAsync(Func<Task> work)
    {
        var app = Application.Current
            ?? throw new InvalidOperationException("No WPF application — cannot host the vendor browser.");
        if (app.Dispatcher.CheckAccess()) return work();
        return app.Dispatcher.InvokeAsync(work).Task.Unwrap();
    }
}
