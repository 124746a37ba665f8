using CourseTools.Pipeline.Hillshade;
using CourseTools.Pipeline.Models;
using CourseTools.Pipeline.Raster;

namespace CourseTools.Pipeline.Tests;

public class RasterRulesTests
{
    [Fact]
    public void EffectiveResolution_CoarsensOnlyBeyondThePixelBudget()
    {
        var bounds = new WorldBounds(0, 1000, 0, 1000);

        Assert.Equal(0.5f, CoursePipeline.EffectiveResolution(bounds, 0.5f, 0));
        Assert.Equal(0.5f, CoursePipeline.EffectiveResolution(bounds, 0.5f, 4_000_000));
        Assert.Equal(1f, CoursePipeline.EffectiveResolution(bounds, 0.5f, 1_000_000), 4);
    }

    [Fact]
    public void Hillshade_ShadesFlatBorderCellsLikeFlatInteriorCells()
    {
        // West half at 0 m, east half at 5 m: the outer columns are flat.
        using var height = OpenCvSharp.Mat.FromPixelData(4, 8, OpenCvSharp.MatType.CV_32FC1,
            Enumerable.Range(0, 32).Select(i => i % 8 < 4 ? 0f : 5f).ToArray());

        using var shade = HillshadeComputer.ComputeHillshade(height, 1f);

        Assert.Equal(shade.At<float>(2, 1), shade.At<float>(2, 0));
        Assert.Equal(shade.At<float>(2, 6), shade.At<float>(2, 7));
    }

    [Fact]
    public void RasterCache_LoadReadsBackWhatSaveWrote()
    {
        var path = Path.GetTempFileName();
        try
        {
            RasterCache.Save(path, [1, 2, 3, 4, 5, 6], new WorldBounds(-10, 20, 5, 25), 0.5f, 2, 3,
                [0.5f, float.NaN, 2, 3, 4, 5], [9, 9, 8, 8, 7, 7]);

            var cache = RasterCache.Load(path);

            Assert.Equal((new WorldBounds(-10, 20, 5, 25), 0.5f, 2, 3), (cache.Extent, cache.Resolution, cache.Rows, cache.Cols));
            Assert.Equal([1, 2, 3, 4, 5, 6], cache.Surface);
            Assert.Equal([0.5f, float.NaN, 2, 3, 4, 5], cache.Height);
            Assert.Equal([9, 9, 8, 8, 7, 7], cache.Ground);

            RasterCache.Save(path, [1], new WorldBounds(0, 1, 0, 1), 1, 1, 1);
            Assert.Null(RasterCache.Load(path).Height);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
