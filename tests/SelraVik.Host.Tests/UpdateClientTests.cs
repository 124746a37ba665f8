/*
 * Tests JalleliaDistApi and JalleliaAuthenticode. Serve starts a one-request HTTP server on
 * loopback, and the tests point the static BaseAddress at it. They then check the request
 * QueryAsync sends and how each answer is turned into a JalleliaDistAnswer or a typed
 * JalleliaDistException. API key reading and package identity checks run on files only.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SelraVik.Host;

namespace SelraVik.Host.Tests;

/// <summary>The distribution host query and the package trust checks the update service runs.</summary>
public class UpdateClientTests
{
    /// <summary>A one-shot local HTTP listener answering with the given status and body.</summary>
    private static (Uri Address, Task<string> Request) Serve(int status, string body)
    {
        // Port 0 lets the OS pick a free port. The chosen port is then read back from
        // LocalEndpoint to build the address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var address = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/dist/");
        var request = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var buffer = new byte[8192];
            // A single read is taken as the whole request. This holds only while the request
            // headers fit in 8192 bytes and arrive together.
            var read = await stream.ReadAsync(buffer);
            var bytes = Encoding.UTF8.GetBytes(body);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(bytes);
            // The listener stops after one exchange, so each Serve call answers exactly one query.
            listener.Stop();
            return Encoding.UTF8.GetString(buffer, 0, read);
        });
        return (address, request);
    }

    [Fact]
    public async Task Query_sends_the_key_and_installed_version_and_reads_the_offer()
    {
        var (address, request) = Serve(200, """{"version":"1.4.0","file_url":"http://127.0.0.1/p.exe","release":"2026-12-01T00:00:00Z"}""");
        // BaseAddress is static and shared. Each test sets it just before its query, which relies
        // on xUnit running the tests of one class one after another.
        JalleliaDistApi.BaseAddress = address;
        using var http = new HttpClient();
        var answer = await JalleliaDistApi.QueryAsync(http, "k123", JalleliaProduct.Launcher, "1.3.0", "update", default);
        Assert.Equal(new JalleliaDistAnswer("1.4.0", "http://127.0.0.1/p.exe", "2026-12-01T00:00:00Z"), answer);
        var sent = await request;
        // The request goes to the product's path with the installed version as a query parameter.
        // The key is sent as a Bearer token.
        Assert.StartsWith("GET /dist/jallelialauncher/update?installed=1.3.0 ", sent);
        Assert.Contains("Authorization: Bearer k123", sent);
    }

    [Theory]
    [InlineData(401, "{}", "version_query_auth")]
    [InlineData(500, "{}", "version_query_http")]
    [InlineData(200, """{"version":"1.4.0"}""", "version_query_parse")]
    public async Task Query_failures_carry_their_kind(int status, string body, string kind)
    {
        // Only the status and body change between cases. A 401 maps to the auth kind and other
        // error statuses to the http kind, and a 200 without file_url fails to parse.
        var (address, _) = Serve(status, body);
        JalleliaDistApi.BaseAddress = address;
        using var http = new HttpClient();
        var ex = await Assert.ThrowsAsync<JalleliaDistException>(() =>
            JalleliaDistApi.QueryAsync(http, "k", JalleliaProduct.View, null, "update", default));
        Assert.Equal(kind, ex.Kind);
    }

    [Fact]
    public void Api_key_is_read_beside_the_launcher_and_a_blank_file_is_no_key()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // No file gives null and a reason. A whitespace-only file also gives null, and surrounding
        // whitespace is trimmed from a real key.
        Assert.Null(JalleliaDistApi.TryReadApiKey(dir, out var problem));
        Assert.Contains("no API key file", problem);
        File.WriteAllText(Path.Combine(dir, JalleliaDistApi.ApiKeyFileName), "  \n");
        Assert.Null(JalleliaDistApi.TryReadApiKey(dir, out problem));
        File.WriteAllText(Path.Combine(dir, JalleliaDistApi.ApiKeyFileName), " abc123\n");
        Assert.Equal("abc123", JalleliaDistApi.TryReadApiKey(dir, out problem));
    }

    [Fact]
    public void Package_identity_needs_the_product_name_an_allowed_description_and_the_offered_version()
    {
        var launcher = JalleliaProduct.Launcher;
        Assert.Empty(JalleliaAuthenticode.IdentityProblems(launcher, "Jallelia Launcher", "Jallelia Launcher Setup", "1.4.0.2", "1.4.0"));
        Assert.Single(JalleliaAuthenticode.IdentityProblems(launcher, "Jallelia VIEW", "Jallelia Launcher Setup", "1.4.0", "1.4.0"));
        Assert.Single(JalleliaAuthenticode.IdentityProblems(launcher, "Jallelia Launcher", "Other Setup", "1.4.0", "1.4.0"));
        // Only the version is wrong here, and it draws the single problem, so a description ending
        // in "Update" is allowed.
        Assert.Single(JalleliaAuthenticode.IdentityProblems(launcher, "Jallelia Launcher", "Jallelia Launcher Update", "1.3.9", "1.4.0"));
        // With no expected product name and every field null, exactly one problem is reported.
        Assert.Single(JalleliaAuthenticode.IdentityProblems(launcher with { ExpectedProductName = null }, null, null, null, "1.4.0"));
    }

    [Fact]
    public void A_package_that_is_not_signed_is_refused()
    {
        var dll = typeof(UpdateClientTests).Assembly.Location;
        // The test assembly has no Authenticode signature, so it must be refused with at least one
        // problem listed.
        var verdict = JalleliaAuthenticode.VerifyPackage(dll, JalleliaProduct.Launcher, "1.0.0");
        Assert.False(verdict.Ok);
        Assert.NotEmpty(verdict.Problems);
    }
}
