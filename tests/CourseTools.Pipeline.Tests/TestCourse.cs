using System.Text.Json;
using CourseTools.Pipeline.IO;

namespace CourseTools.Pipeline.Tests;

/// <summary>
/// A 200 m course folder: a .gkd with one hole, a bundle placeholder, and a GSPX03 collider
/// stream in the cache folder (terrain, fairway, green, tee, water, a tree and a building) with
/// the sidecar that lets the pipeline reuse it.
/// </summary>
internal sealed class TestCourse : IDisposable
{
    public const string Folder = "pines";
    public string Root { get; } = Directory.CreateTempSubdirectory("course-").FullName;
    public string CoursesRoot => Path.Combine(Root, "courses");
    public string CacheDir => Path.Combine(Root, "cache");
    public string StreamPath => Path.Combine(CacheDir, Folder + ".colliders.stream");

    public TestCourse()
    {
        var dir = Directory.CreateDirectory(Path.Combine(CoursesRoot, Folder)).FullName;
        File.WriteAllBytes(Path.Combine(dir, Folder + ".gspcrse"), [1, 2, 3]);
        object P(double x, double z) => new { X = x, Y = 1.0, Z = z };
        File.WriteAllText(Path.Combine(dir, Folder + ".gkd"), JsonSerializer.Serialize(new
        {
            gkversion = "3",
            CourseName = "Pines",
            Designer = "Test",
            Holes = new[]
            {
                new
                {
                    Enabled = true, HoleNumber = 1, Par = 4,
                    Tees = new[] { new { TeeType = "Blue", Enabled = true, Distance = 180f, Position = P(30, 30) } },
                    Pins = new[] { new { Day = "Monday", Position = P(160, 160) } },
                },
            },
            Hazards = new[] { new { coords = new[] { P(100, 20), P(120, 20), P(120, 40) } } },
            pOOB = new { coords = new[] { P(0, 0), P(200, 0), P(200, 200), P(0, 200) } },
        }));

        Directory.CreateDirectory(CacheDir);
        WriteStream();
        CacheSidecar.Write(Path.Combine(CacheDir, Folder + ".bundle-info.json"), new CourseSourceVersions(3f, null, null));
    }

    private void WriteStream()
    {
        using var w = new BinaryWriter(File.Create(StreamPath));
        w.Write("GSPX03\n"u8);
        var hist = new SortedDictionary<byte, long>();
        void Record(byte surface, float[] v, int[] t)
        {
            w.Write(surface); w.Write(v.Length / 3);
            foreach (var f in v) w.Write(f);
            w.Write(t.Length / 3);
            foreach (var i in t) w.Write(i);
            hist[surface] = hist.GetValueOrDefault(surface) + t.Length / 3;
        }
        void Quad(byte surface, float x0, float z0, float x1, float z1, float y) =>
            Record(surface, [x0, y, z0, x1, y, z0, x1, y, z1, x0, y, z1], [0, 1, 2, 0, 2, 3]);

        // Terrain: a 21×21 grid over 0..200 m that slopes gently to the east.
        var v = new List<float>();
        var t = new List<int>();
        for (int r = 0; r <= 20; r++)
            for (int c = 0; c <= 20; c++)
                v.AddRange([c * 10f, c * 0.2f + MathF.Sin(r * 0.5f), r * 10f]);
        for (int r = 0; r < 20; r++)
            for (int c = 0; c < 20; c++)
            {
                int a = r * 21 + c;
                t.AddRange([a, a + 21, a + 1, a + 1, a + 21, a + 22]);
            }
        Record(24, [.. v], [.. t]);
        Quad(2, 20, 20, 170, 170, 4.5f);    // fairway
        Quad(5, 145, 145, 175, 175, 5f);    // green
        Quad(18, 25, 25, 35, 35, 5f);       // tee
        Quad(15, 40, 120, 90, 180, 4.8f);   // pond
        // A tree canopy ring and a building box.
        Record(21, [60, 12, 60, 64, 12, 60, 64, 12, 64, 60, 12, 64], [0, 1, 2, 0, 2, 3]);
        Record(23, [180, 1, 20, 190, 1, 20, 190, 1, 30, 180, 1, 30, 180, 8, 20, 190, 8, 20, 190, 8, 30, 180, 8, 30],
            [0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7, 4, 5, 6, 4, 6, 7]);

        w.Write("GSPX03F\n"u8);
        foreach (var f in new[] { 0f, 200f, 0f, 12f, 0f, 200f }) w.Write(f);
        w.Write((byte)hist.Count);
        foreach (var (s, n) in hist) { w.Write(s); w.Write(n); }
    }

    public void Dispose() => Directory.Delete(Root, true);
}
