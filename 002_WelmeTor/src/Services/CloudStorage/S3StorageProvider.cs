/*
 * Amazon S3 backend for the storage interface. Each operation builds a fresh AmazonS3Client from
 * the stored key pair and region, and disposes it when the call ends, so no client state is kept
 * between calls. Objects are addressed by the virtual-hosted URL form
 * bucket.s3.region.amazonaws.com/key. Downloads buffer the whole object in memory, and a missing
 * object gives null instead of an exception. The settings object name comes from a hash of the
 * access key id, so each key has its own settings file. Static website setup and error page upload
 * are not overridden, so they stay no-ops here.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace WelmeTor.Services.CloudStorage;

public class S3StorageProvider : ICloudStorageProvider
{
    private readonly string _bucketName;
    private readonly string _region;
    private readonly string _accessKeyId;
    private readonly string _secretAccessKey;

    /// <summary>
    /// Fixed when the object is built; every instance with the same access key id gets the same
    /// name.
    /// </summary>
    public string SettingsBlobName { get; }

    public S3StorageProvider(string bucketName, string region, string accessKeyId, string secretAccessKey)
    {
        _bucketName = bucketName;
        _region = region;
        _accessKeyId = accessKeyId;
        _secretAccessKey = secretAccessKey;
        SettingsBlobName = GenerateSettingsBlobName(accessKeyId);
    }

    /// <summary>
    /// Builds the URL from bucket, region and key without contacting S3, so it does not prove the
    /// object exists.
    /// </summary>
    public string GetBlobUrl(string blobName) =>
        $"https://{_bucketName}.s3.{_region}.amazonaws.com/{blobName}";

    public async Task<Stream?> DownloadStreamAsync(string blobName)
    {
        // The region string is resolved to an endpoint by its system name.
        var regionEndpoint = RegionEndpoint.GetBySystemName(_region);
        using var client = new AmazonS3Client(_accessKeyId, _secretAccessKey, regionEndpoint);
        try
        {
            using var response = await client.GetObjectAsync(_bucketName, blobName);
            // The response stream is copied into memory before the response is disposed; rewinding
            // lets the caller read from the start.
            var memoryStream = new MemoryStream();
            await response.ResponseStream.CopyToAsync(memoryStream);
            memoryStream.Position = 0;
            return memoryStream;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public async Task<string> UploadStreamAsync(string blobName, Stream content, string contentType)
    {
        var regionEndpoint = RegionEndpoint.GetBySystemName(_region);
        using var client = new AmazonS3Client(_accessKeyId, _secretAccessKey, regionEndpoint);
        var request = new PutObjectRequest
        {
            BucketName = _bucketName,
            Key = blobName,
            InputStream = content,
            ContentType = contentType,
        };
        // The caller keeps ownership of the content stream.
        await client.PutObjectAsync(request);
        // Returns the same URL that GetBlobUrl builds for this key.
        return $"https://{_bucketName}.s3.{_region}.amazonaws.com/{blobName}";
    }

    public async Task TestConnectionAsync()
    {
        var regionEndpoint = RegionEndpoint.GetBySystemName(_region);
        using var client = new AmazonS3Client(_accessKeyId, _secretAccessKey, regionEndpoint);
        // Asks for at most one key, which checks the credentials, region and bucket access at
        // minimal cost; failures surface as exceptions.
        await client.ListObjectsV2Async(new ListObjectsV2Request
        {
            BucketName = _bucketName,
            MaxKeys = 1
        });
    }

    /// <summary>
    /// Hashes the identity with SHA-256, takes the first eight hex digits (four bytes) in
    /// lowercase, and wraps them as settings_ plus the digits plus .json.
    /// </summary>
    private static string GenerateSettingsBlobName(string identity)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        return "settings_" + Convert.ToHexString(bytes)[..8].ToLowerInvariant() + ".json";
    }
}
