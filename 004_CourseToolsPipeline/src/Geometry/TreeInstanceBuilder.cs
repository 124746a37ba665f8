using CourseTools.Pipeline.Models;
using CourseTools.Pipeline.Raster;

namespace CourseTools.Pipeline.Geometry;

public static class TreeInstanceBuilder
{
    /// <summary>
    /// Converts <see cref="TreeInstance"/> list to flat Float32Array-compatible instance
    /// data and returns separate arrays for standard and large (hash-selected, about every 3rd) trees.
    /// </summary>
    /// <param name="trees">Tree instances expressed in world-space coordinates. Y is ignored here — it is sampled from heightSampler so trees hug the terrain rather than floating at the height stored in the instance list.</param>
    /// <param name="treeHeight">Base trunk height in metres before each instance's per-tree scale factor is applied.</param>
    /// <param name="heightSampler">Optional sampler used to look up the ground-level Y at each tree's X/Z position. When null, all trees are placed at Y=0.25.</param>
    /// <returns>
    /// A tuple of two flat float arrays, each holding 6 floats per tree (posX, posY, posZ, radius, trunkH, trunkRot). The first array holds standard trees, the second the trees selected as large by their position hash.
    /// </returns>
    public static (float[] Standard, float[] Large) BuildInstanceData(
        List<TreeInstance> trees, float treeHeight,
        HeightmapSampler? heightSampler = null)
    {
        // posX, posY, posZ, radius, trunkH, trunkRot per tree, split into standard and large lists.
        var standard = new List<float>();
        var large = new List<float>();

        foreach (var t in trees)
        {
            // PositionHash gives a stable identity per tree — independent of array order. Rounding to 2 dp before hashing means float noise in the stored position doesn't produce a different hash.
            int h = (int)PositionHash(MathF.Round(t.X, 2), MathF.Round(t.Z, 2)) & 0x7FFFFFFF;
            bool isLarge = (h % 3) == 0;
            float heightScale = 0.8f + (h % 9) / 20f;   // ∈ [0.8, 1.2]
            float trunkRot    = ((h >> 8) % 628) / 100f; // ∈ [0, 2π)
            float y = heightSampler?.SampleY(t.X, t.Z) ?? 0.25f;

            var target = isLarge ? large : standard;
            target.Add(t.X); target.Add(y); target.Add(t.Z);
            target.Add(t.Radius);
            target.Add(treeHeight * heightScale);
            target.Add(trunkRot);
        }

        return (standard.ToArray(), large.ToArray());
    }

    // FNV-1a hash over the interleaved bytes of x and z, so that swapping x and z produces a different hash.
    private static uint PositionHash(float x, float z)
    {
        uint h = 2166136261u;
        uint bx = (uint)BitConverter.SingleToInt32Bits(x);
        uint bz = (uint)BitConverter.SingleToInt32Bits(z);
        for (int i = 0; i < 4; i++)
        {
            h = (h ^ ((bx >> (i * 8)) & 0xFFu)) * 16777619u;
            h = (h ^ ((bz >> (i * 8)) & 0xFFu)) * 16777619u;
        }
        return h;
    }
}
