/*
 * Names the two supported cloud storage back ends: Azure and Amazon S3.
 */
namespace WelmeTor.Models;

public enum CloudStorageProvider
{
    Azure,
    AmazonS3
}
