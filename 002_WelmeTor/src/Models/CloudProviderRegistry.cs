using System.Collections.Generic;

namespace WelmeTor.Models;

/// <summary>
/// One editable setting of a cloud provider: Key names the stored value, Label is the display text,
/// and the flags come from the per-provider lists below.
/// </summary>
public record CloudProviderField(string Key, string Label, FieldInputType InputType, bool IsCore, bool IsOptional);

/// <summary>
/// Static lookup that describes, for each cloud storage provider, which settings fields exist, with
/// their labels, input types and core and optional flags, plus a readable provider name. Only Azure
/// and AmazonS3 have entries; other values get an empty field list and their enum name.
/// </summary>
public static class CloudProviderRegistry
{
    /// <summary>
    /// Returns a new list on each call, in display order; Azure's connection string and S3's two
    /// keys are the fields flagged core.
    /// </summary>
    public static IReadOnlyList<CloudProviderField> GetFields(CloudStorageProvider provider) => provider switch
    {
        CloudStorageProvider.Azure =>
        [
            new("CustomDomain", "Custom Domain (optional):", FieldInputType.Text, IsCore: false, IsOptional: true),
            new("ConnectionString", "Connection String:", FieldInputType.Password, IsCore: true, IsOptional: false),
            new("WebEndpoint", "Website Endpoint:", FieldInputType.Text, IsCore: false, IsOptional: true),
        ],
        CloudStorageProvider.AmazonS3 =>
        [
            new("BucketName", "Bucket:", FieldInputType.Text, IsCore: false, IsOptional: false),
            new("Region", "Region:", FieldInputType.Text, IsCore: false, IsOptional: false),
            new("AccessKeyId", "Access Key ID:", FieldInputType.Username, IsCore: true, IsOptional: false),
            new("SecretAccessKey", "Secret Access Key:", FieldInputType.Password, IsCore: true, IsOptional: false),
        ],
        _ => []
    };

    /// <summary>
    /// Any provider without a case falls back to its enum name, so adding an enum member still
    /// yields a usable label.
    /// </summary>
    public static string GetDisplayName(CloudStorageProvider provider) => provider switch
    {
        CloudStorageProvider.Azure => "Azure",
        CloudStorageProvider.AmazonS3 => "Amazon S3",
        _ => provider.ToString()
    };
}
