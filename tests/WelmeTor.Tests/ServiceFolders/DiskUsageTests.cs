using WelmeTor.Services.DiskUsage;

namespace WelmeTor.Tests.ServiceFolders;

public class DiskUsageTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("wt-disk-").FullName;
    private readonly DateTime _now = DateTime.UtcNow;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string WriteFile(string relative, int bytes, DateTime writtenUtc)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        File.SetLastWriteTimeUtc(path, writtenUtc);
        return path;
    }

    [Fact]
    public void Scan_lists_direct_children_and_cleanup_deletes_only_old_items_past_the_floor()
    {
        WriteFile("shot-old/a.jpg", 100, _now.AddDays(-40));
        WriteFile("shot-old/b.jpg", 50, _now.AddDays(-40));
        WriteFile("shot-mixed/a.jpg", 10, _now.AddDays(-40));
        WriteFile("shot-mixed/new.jpg", 10, _now.AddHours(-2));   // a fresh file keeps its folder
        WriteFile("shot-week/a.jpg", 20, _now.AddDays(-8));
        var spec = new DiskTargetSpec("jallelia_shotdata", _root, null, true,
            IsItem: e => e is DirectoryInfo);

        var scan = DiskTreeScanner.Scan(spec);
        Assert.Equal(("ok", 190L, 5L), (scan.Status, scan.Bytes, scan.Files));
        Assert.Equal(3, scan.Items.Count);
        Assert.True(scan.Items.Single(i => i.Path.EndsWith("shot-mixed")).LastWriteUtc > _now.AddDays(-1));

        var selection = DiskUsageRules.Select(scan.Items, scan.Bytes!.Value, _now, retainDays: 30, maxBytes: null);
        Assert.Equal([Path.Combine(_root, "shot-old")], selection.Items.Select(i => i.Path));

        var outcome = DiskTreeScanner.Delete(_root, selection.Items, _now - DiskUsageRules.Floor, () => false);
        Assert.Equal((1, 2, 0, 150L, false), (outcome.DeletedItems, outcome.DeletedFiles, outcome.FailedFiles,
            outcome.FreedBytes, outcome.Interrupted));
        Assert.False(Directory.Exists(Path.Combine(_root, "shot-old")));
        Assert.True(Directory.Exists(Path.Combine(_root, "shot-week")));
    }

    [Fact]
    public void Delete_refuses_items_outside_the_root_and_items_that_became_fresh_and_stops_when_asked()
    {
        var outside = Directory.CreateTempSubdirectory("wt-disk-outside-").FullName;
        try
        {
            var stray = Path.Combine(outside, "keep.bin");
            File.WriteAllBytes(stray, new byte[5]);
            File.SetLastWriteTimeUtc(stray, _now.AddDays(-90));
            var nested = WriteFile("dir/nested.bin", 5, _now.AddDays(-90));
            var touched = WriteFile("touched.bin", 5, _now.AddDays(-90));
            var items = new List<DiskItem>
            {
                new(stray, false, 5, 1, _now.AddDays(-90)),
                new(nested, false, 5, 1, _now.AddDays(-90)),
                new(touched, false, 5, 1, _now.AddDays(-90)),
            };
            File.SetLastWriteTimeUtc(touched, _now);   // rewritten after the scan

            var outcome = DiskTreeScanner.Delete(_root, items, _now - DiskUsageRules.Floor, () => false);
            Assert.Equal(0, outcome.DeletedFiles);
            Assert.True(File.Exists(stray) && File.Exists(nested) && File.Exists(touched));

            var stopped = DiskTreeScanner.Delete(_root, items, _now - DiskUsageRules.Floor, () => true);
            Assert.True(stopped.Interrupted);
        }
        finally { Directory.Delete(outside, true); }
    }

    [Fact]
    public void Size_cap_selects_past_the_age_but_never_inside_24_hours()
    {
        var items = new List<DiskItem>
        {
            new("/r/a", true, 400, 1, _now.AddDays(-5)),
            new("/r/b", true, 400, 1, _now.AddDays(-3)),
            new("/r/c", true, 400, 1, _now.AddHours(-1)),
        };
        var capped = DiskUsageRules.Select(items, 1200, _now, retainDays: 30, maxBytes: 100);
        Assert.Equal(["/r/a", "/r/b"], capped.Items.Select(i => i.Path));
        Assert.True(capped.ByThreshold);
        Assert.Equal(0, DiskUsageRules.Select(items, 1200, _now, retainDays: 0, maxBytes: null).Items.Count(i => i.Path == "/r/c"));
    }
}
