/*
 * Tests GsProUpdatePackage on zip files built on the fly, where each entry's text is its own path,
 * so an extracted file shows which entry it came from. The tests cover counting and extracting a
 * whole archive, pulling one file by name, and refusing archives whose entries or target path lead
 * outside the target folder. They also check a certificate subject's organization field against
 * ConnectSigner and the result for a file that does not exist.
 */
using System.IO.Compression;

namespace GspTools.Host.Tests;

public class UpdatePackageTests
{
    private static string Zip(TempDir dir, string name, params string[] entries)
    {
        var path = dir.File(name);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
            writer.Write(entry);
        }
        return path;
    }

    [Fact]
    public void Package_ExtractsIntoItsFolder_PicksTheShallowestEntry()
    {
        using var dir = new TempDir();
        var zip = Zip(dir, "ok.zip", "Core/deep/app.exe", "app.exe", "Core/readme.txt");
        var target = dir.File("out");

        // CheckArchive and ExtractChecked both return the number of entries, 3 here.
        Assert.Equal(3, GsProUpdatePackage.CheckArchive(zip, target));
        Assert.Equal(3, GsProUpdatePackage.ExtractChecked(zip, target));
        Assert.Equal("Core/readme.txt", File.ReadAllText(Path.Combine(target, "Core", "readme.txt")));

        var one = dir.File("one.exe");
        // The name match ignores case, and of the two app.exe entries the root one is taken, as
        // its text app.exe shows; a name with no entry gives null and writes nothing.
        Assert.Equal(one, GsProUpdatePackage.ExtractOne(zip, "APP.EXE", one));
        Assert.Equal("app.exe", File.ReadAllText(one));
        Assert.Null(GsProUpdatePackage.ExtractOne(zip, "other.exe", one));
    }

    [Fact]
    public void Package_WithAnEscapingEntryOrALinkOnThePath_WritesNothing()
    {
        using var dir = new TempDir();
        var target = dir.File("out");
        var hostile = Zip(dir, "bad.zip", "fine.txt", "../evil.txt");

        // One escaping entry fails the whole archive before anything is written: neither the
        // target folder nor the file beside it exists afterwards.
        Assert.Throws<InvalidDataException>(() => GsProUpdatePackage.ExtractChecked(hostile, target));
        Assert.False(Directory.Exists(target));
        Assert.False(File.Exists(dir.File("evil.txt")));
        // A rooted path and a drive-relative path count as escaping too, while a plain relative
        // entry does not.
        Assert.Equal(["/abs.txt", "C:x.txt"], GsProUpdatePackage.EscapingEntries(["ok/a.txt", "/abs.txt", "C:x.txt"], target));

        Directory.CreateDirectory(target);
        // The target's Core folder is a symbolic link to a folder outside the target, so
        // extracting Core/a.txt throws IOException and the linked folder stays empty.
        Directory.CreateSymbolicLink(Path.Combine(target, "Core"), Directory.CreateDirectory(dir.File("elsewhere")).FullName);
        Assert.Throws<IOException>(() => GsProUpdatePackage.ExtractChecked(Zip(dir, "link.zip", "Core/a.txt"), target));
        Assert.Empty(Directory.GetFiles(dir.File("elsewhere")));
    }

    [Fact]
    public void Signer_MustBeTheOrganizationFieldExactly()
    {
        var signer = GsProUpdatePackage.ConnectSigner;
        // The organization field must equal the signer exactly, quoted or not; a longer field name
        // or extra words after the value are rejected.
        Assert.True(GsProUpdatePackage.IsConnectSubject($"CN={signer}, O={signer}, L=X, C=US"));
        Assert.True(GsProUpdatePackage.IsConnectSubject($"O=\"{signer}\""));
        Assert.False(GsProUpdatePackage.IsConnectSubject($"CN=x, OO={signer}"));
        Assert.False(GsProUpdatePackage.IsConnectSubject($"CN=x, O={signer} Ltd"));
        // A path to a file that does not exist is reported as unsigned, with a reason set.
        Assert.False(GsProUpdatePackage.IsConnectSigned(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe"), out var reason));
        Assert.NotNull(reason);
    }
}
