/*
 * Checks how a course folder's bundle is found: a lone .gkd file is no bundle, a .gspcrse
 * container is found and reported encrypted, and a .unity3d file beside it takes precedence and is
 * reported plain.
 */
namespace CourseTools.Core.Tests;

public class BundleFilesTests
{
    [Fact]
    public void Find_PrefersThePlainBundleAndTellsAnEncryptedContainerApart()
    {
        var dir = Directory.CreateTempSubdirectory("bundle-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "pines.gkd"), "{}");
            Assert.Null(BundleFiles.Find(dir));
            Assert.False(BundleFiles.Exists(dir));

            var encrypted = Path.Combine(dir, "pines.gspcrse");
            File.WriteAllBytes(encrypted, [1]);
            Assert.True(BundleFiles.Exists(dir));
            Assert.Equal(encrypted, BundleFiles.Find(dir));
            Assert.True(BundleFiles.IsEncrypted(encrypted));

            var plain = Path.Combine(dir, "pines.unity3d");
            File.WriteAllBytes(plain, [1]);
            Assert.Equal(plain, BundleFiles.Find(dir));
            Assert.False(BundleFiles.IsEncrypted(plain));
        }
        finally
        {
            // The delete runs in finally, so the temp folder is removed even when an assertion
            // fails.
            Directory.Delete(dir, true);
        }
    }
}
