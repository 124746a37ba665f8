/*
 * Turns saved or entered settings into the matching ICloudStorageProvider, either Azure Blob or
 * Amazon S3. One overload reads secrets from the credential vault and non-secret fields from the
 * settings object. The other takes every value from a single dictionary. Missing dictionary values
 * become empty strings, and any other provider throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using WelmeTor.Models;

namespace WelmeTor.Services.CloudStorage;

public static class CloudStorageFactory
{
    public static ICloudStorageProvider Create(CloudStorageSettings settings)
    {
        // Secrets come from the vault for the chosen provider; a key absent there is passed on as
        // an empty string, not null.
        var creds = CredentialVaultService.LoadCloudCredentials(settings.Provider);
        return settings.Provider switch
        {
            CloudStorageProvider.Azure =>
                new AzureBlobStorageProvider(
                    creds.GetValueOrDefault("ConnectionString", ""),
                    settings.GetField("CustomDomain"),
                    settings.GetField("WebEndpoint")),
            CloudStorageProvider.AmazonS3 =>
                new S3StorageProvider(
                    settings.GetField("BucketName"),
                    settings.GetField("Region"),
                    creds.GetValueOrDefault("AccessKeyId", ""),
                    creds.GetValueOrDefault("SecretAccessKey", "")),
            _ => throw new NotSupportedException($"Provider {settings.Provider} is not supported.")
        };
    }

    /// <summary>
    /// Every field, secrets included, comes from one dictionary, so a provider can be built from
    /// values not yet stored; an empty CustomDomain or WebEndpoint is treated as absent by the
    /// Azure provider's normalization.
    /// </summary>
    public static ICloudStorageProvider Create(CloudStorageProvider provider, Dictionary<string, string> fieldValues)
    {
        return provider switch
        {
            CloudStorageProvider.Azure =>
                new AzureBlobStorageProvider(
                    fieldValues.GetValueOrDefault("ConnectionString", ""),
                    fieldValues.GetValueOrDefault("CustomDomain", ""),
                    fieldValues.GetValueOrDefault("WebEndpoint", "")),
            CloudStorageProvider.AmazonS3 =>
                new S3StorageProvider(
                    fieldValues.GetValueOrDefault("BucketName", ""),
                    fieldValues.GetValueOrDefault("Region", ""),
                    fieldValues.GetValueOrDefault("AccessKeyId", ""),
                    fieldValues.GetValueOrDefault("SecretAccessKey", "")),
            _ => throw new NotSupportedException($"Provider {provider} is not supported.")
        };
    }
}
