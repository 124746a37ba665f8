/*
 * Publishes files to the $web container of an Azure Storage account and builds public URLs for
 * them. Every operation opens its own BlobServiceClient from the stored connection string, so an
 * instance holds no live connection. EnsureStaticWebsiteAsync and UploadErrorPageAsync together
 * make 404.html the site's error page. URLs prefer a normalized custom domain, then a normalized
 * static-website endpoint, and otherwise fall back to the raw blob URI. DetectWebEndpointAsync can
 * find that endpoint from the connection string alone by probing DNS.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;

namespace WelmeTor.Services.CloudStorage;

public class AzureBlobStorageProvider(string connectionString, string? customDomain = null, string? webEndpoint = null) : ICloudStorageProvider
{
    private readonly string _connectionString = connectionString;
    private readonly string? _customDomain = NormalizeDomain(customDomain);
    /// <summary>
    /// Kept with a scheme and without a trailing slash, or null when blank.
    /// </summary>
    private readonly string? _webEndpoint = NormalizeEndpoint(webEndpoint);

    /// <summary>
    /// Derived from the connection string, so each distinct connection string maps to its own
    /// stable settings blob name.
    /// </summary>
    public string SettingsBlobName { get; } = GenerateSettingsBlobName(connectionString);

    private const string WebContainer = "$web";

    public async Task<string> UploadStreamAsync(string blobName, Stream content, string contentType)
    {
        var blobServiceClient = new BlobServiceClient(_connectionString);
        var container = blobServiceClient.GetBlobContainerClient(WebContainer);

        // Creates $web with anonymous blob-level read access when it does not yet exist.
        await container.CreateIfNotExistsAsync(PublicAccessType.Blob);

        var blob = container.GetBlobClient(blobName);

        var options = new BlobUploadOptions
        {
            HttpHeaders = new BlobHttpHeaders { ContentType = contentType }
        };
        await blob.UploadAsync(content, options);

        // Passes the uploaded blob's own URI as the fallback, so no second client is built when
        // neither override is set.
        return GetBlobUrl(blobName, blob.Uri.ToString());
    }

    public string GetBlobUrl(string blobName)
    {
        if (_customDomain != null)
        {
            return $"https://{_customDomain}/{blobName}";
        }
        if (_webEndpoint != null)
        {
            return $"{_webEndpoint}/{blobName}";
        }
        // Reached only when neither override is set; the client here is used only to compose the
        // blob's URI.
        var blobServiceClient = new BlobServiceClient(_connectionString);
        var container = blobServiceClient.GetBlobContainerClient(WebContainer);
        return container.GetBlobClient(blobName).Uri.ToString();
    }

    public async Task<Stream?> DownloadStreamAsync(string blobName)
    {
        try
        {
            var blobServiceClient = new BlobServiceClient(_connectionString);
            var container = blobServiceClient.GetBlobContainerClient(WebContainer);
            var blob = container.GetBlobClient(blobName);

            var response = await blob.DownloadStreamingAsync();
            // The payload is copied into memory so the response can be disposed here, and Position
            // is rewound so callers read from the start.
            using var download = response.Value;
            var memory = new MemoryStream();
            await download.Content.CopyToAsync(memory);
            memory.Position = 0;
            return memory;
        }
        catch (Azure.RequestFailedException ex) when (ex.Status == 404)
        {
            // A missing blob yields null; any other failure status propagates to the caller.
            return null;
        }
    }

    public async Task TestConnectionAsync()
    {
        var blobServiceClient = new BlobServiceClient(_connectionString);
        var container = blobServiceClient.GetBlobContainerClient(WebContainer);
        await container.CreateIfNotExistsAsync(PublicAccessType.Blob);
    }

    public async Task EnsureStaticWebsiteAsync()
    {
        var client = new BlobServiceClient(_connectionString);
        var props = await client.GetPropertiesAsync();

        var sw = props.Value.StaticWebsite;
        // Skips the write only when hosting is already on with 404.html as the error page;
        // otherwise the existing index document is carried over.
        if (sw is { Enabled: true, ErrorDocument404Path: "404.html" })
            return;

        props.Value.StaticWebsite = new BlobStaticWebsite
        {
            Enabled = true,
            IndexDocument = sw?.IndexDocument,
            ErrorDocument404Path = "404.html"
        };
        // Sends back the properties object read above with only StaticWebsite replaced.
        await client.SetPropertiesAsync(props.Value);
    }

    public async Task UploadErrorPageAsync(Stream content)
    {
        var blobServiceClient = new BlobServiceClient(_connectionString);
        var container = blobServiceClient.GetBlobContainerClient(WebContainer);
        await container.CreateIfNotExistsAsync(PublicAccessType.Blob);
        // Same fixed name that EnsureStaticWebsiteAsync registers as the 404 document.
        var blob = container.GetBlobClient("404.html");

        var options = new BlobUploadOptions
        {
            HttpHeaders = new BlobHttpHeaders { ContentType = "text/html" }
        };
        await blob.UploadAsync(content, options);
    }

    public static async Task<string?> DetectWebEndpointAsync(string connectionString)
    {
        var host = new BlobServiceClient(connectionString).Uri.Host;
        // A host without .blob. yields null, since no web host can be derived from it.
        var idx = host.IndexOf(".blob.", StringComparison.Ordinal);
        if (idx < 0) return null;

        var account = host[..idx];
        // Skips the six characters of .blob.; for example, acct.blob.core.windows.net gives
        // account acct and suffix core.windows.net.
        var suffix = host[(idx + 6)..];
        // Probes zone numbers 1 to 63 in parallel by DNS lookup, for example
        // acct.z5.web.core.windows.net; any lookup failure counts as no match.
        var candidates = Enumerable.Range(1, 63)
            .Select(async z =>
            {
                var webHost = $"{account}.z{z}.web.{suffix}";
                try
                {
                    await System.Net.Dns.GetHostEntryAsync(webHost);
                    return "https://" + webHost;
                }
                catch { return null; }
            });
        // WhenAll keeps range order, so the lowest resolving zone wins; the result is null if none
        // resolves.
        return (await Task.WhenAll(candidates)).FirstOrDefault(r => r != null);
    }

    private string GetBlobUrl(string blobName, string fallbackUri)
    {
        if (_customDomain != null)
            return $"https://{_customDomain}/{blobName}";

        if (_webEndpoint != null)
            return $"{_webEndpoint}/{blobName}";

        return fallbackUri;
    }

    private static string? NormalizeDomain(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain)) return null;
        domain = domain.Trim();
        if (domain.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            domain = domain[8..];
        else if (domain.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            domain = domain[7..];
        return domain.TrimEnd('/');
    }

    private static string? NormalizeEndpoint(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint)) return null;
        endpoint = endpoint.Trim();
        if (!endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            endpoint = "https://" + endpoint;
        return endpoint.TrimEnd('/');
    }

    private static string GenerateSettingsBlobName(string identity)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        // Keeps the first 8 hex digits (4 bytes) in lowercase, giving names of the form settings_
        // followed by 8 hex characters and .json.
        var hex = Convert.ToHexString(hash)[..8].ToLowerInvariant();
        return $"settings_{hex}.json";
    }
}
