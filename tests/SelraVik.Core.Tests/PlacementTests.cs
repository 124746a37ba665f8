/*
 * Tests the core window and display helpers. Place turns a work area, a window size in device
 * pixels, a window state and a scale into JalleliaWindowValues, and OpensOn checks those values
 * back against a work area. JalleliaDisplayList sorts and labels displays while keeping each
 * entry's input position, and IsShotFolder filters a real temporary directory tree.
 */
using System.Drawing;
using SelraVik.Core;

namespace SelraVik.Core.Tests;

public class PlacementTests
{
    [Fact]
    public void PlaceCentresAndClampsInTheWorkAreaAndOpensThere()
    {
        var right = new Rectangle(1920, 0, 1920, 1040);
        // The expected values are the clamped, centred rectangle divided by the 1.5 scale: width
        // 1304 / 1.5 = 869, height 2000 clamped to 1040 then 693, and x = 1920 + (1920 − 1304) / 2
        // = 2228, which is 1485 after scaling.
        var values = JalleliaWindowPlacement.Place(right, new Size(1304, 2000), JalleliaWindowState.Maximized, scale: 1.5);

        Assert.Equal(new JalleliaWindowValues(1485, 0, 869, 693, JalleliaWindowState.Maximized), values);
        Assert.True(JalleliaWindowPlacement.OpensOn(values, right, 1.5));
        Assert.False(JalleliaWindowPlacement.OpensOn(values, new Rectangle(0, 0, 1920, 1040), 1.5));
        // An undefined state value and an empty work area both throw ArgumentOutOfRangeException
        // rather than producing a placement.
        Assert.Throws<ArgumentOutOfRangeException>(() => JalleliaWindowPlacement.Place(right, new Size(10, 10), (JalleliaWindowState)7));
        Assert.Throws<ArgumentOutOfRangeException>(() => JalleliaWindowPlacement.Place(Rectangle.Empty, new Size(10, 10), false));
    }

    [Fact]
    public void DisplayListNumbersThePrimaryFirstThenLeftToRight()
    {
        // The display at the origin is labelled Primary and numbered first; the others follow from
        // left to right and are labelled by their side of it.
        var list = JalleliaDisplayList.Build([
            (new Rectangle(1920, 0, 3840, 2160), new Size(3840, 2160)),
            (new Rectangle(0, 0, 1920, 1080), new Size(1920, 1080)),
            (new Rectangle(-1280, 0, 1280, 1024), new Size(1280, 1024)),
        ]);

        Assert.Equal(["#1: 1920 x 1080 Primary", "#2: 1280 x 1024 Left", "#3: 3840 x 2160 Right"], list.Select(e => e.Text));
        Assert.Equal([1, 2, 0], list.Select(e => e.InputIndex));
        Assert.Equal(3, JalleliaDisplayList.NumberOf(list[2].Text));
        Assert.Null(JalleliaDisplayList.NumberOf(" "));
    }

    [Fact]
    public void ShotFolderIsADigitNameHoldingShotInfo()
    {
        var root = Directory.CreateTempSubdirectory("shots-").FullName;
        try
        {
            // Only 1234567 passes. 0123 is all digits and holds shotinfo.json yet is left out, 12a
            // fails on its letter, and 98765 has no shotinfo.json.
            foreach (var name in new[] { "1234567", "0123", "12a", "98765" })
                Directory.CreateDirectory(Path.Combine(root, name));
            File.WriteAllText(Path.Combine(root, "1234567", "shotinfo.json"), "{}");
            File.WriteAllText(Path.Combine(root, "0123", "shotinfo.json"), "{}");
            File.WriteAllText(Path.Combine(root, "12a", "shotinfo.json"), "{}");

            var found = new DirectoryInfo(root).GetDirectories().Where(JalleliaShotData.IsShotFolder).Select(d => d.Name);

            Assert.Equal(["1234567"], found);
        }
        finally { Directory.Delete(root, true); }
    }
}
