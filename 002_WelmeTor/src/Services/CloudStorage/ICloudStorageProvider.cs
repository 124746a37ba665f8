/*
 * Storage operations a cloud backend must supply: upload, download, URL lookup and a connection
 * test. Static website setup and error page upload default to no-ops for backends that do not
 * implement them.
 */
using System.IO;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace WelmeTor.Services.CloudStorage;

public interface ICloudStorageProvider
{
    string SettingsBlobName { get; }
    Task<string> UploadStreamAsync(string blobName, Stream content, string contentType);
    Task<Stream?> DownloadStreamAsync(string blobName);
    string GetBlobUrl(string blobName);
    Task TestConnectionAsync();
    Task EnsureStaticWebsiteAsync() => Task.CompletedTask;
    Task UploadErrorPageAsync(Stream content) => Task.CompletedTask;
}
