/*
 * Table-driven checks of both surface classifiers. The Gspro classifier works by material with an
 * object-name override. The ZaltaRia classifier works by name token and layer, and its prop
 * classifier uses the label, then the materials, then the scenery flag.
 */
using CourseTools.Core;
using CourseTools.Extract.Gspro;
using CourseTools.Extract.ZaltaRia;

namespace CourseTools.Extract.Tests;

public class SurfaceClassifierTests
{
    /// <summary>
    /// The rows show that an object name beats the material ("Green" on Clubhouse_lawn gives 23)
    /// and that a bush name skips even a Fairway material. An empty material falls back to the
    /// object name, while both empty gives Unnamed.
    /// </summary>
    [Theory]
    [InlineData("DeepRough_mat", "Hole3", ColliderDisposition.Emit, 3)]
    [InlineData("", "Fairway_12", ColliderDisposition.Emit, 2)]
    [InlineData("Clubhouse_roof", "Roof", ColliderDisposition.Emit, 23)]
    [InlineData("Green", "Clubhouse_lawn", ColliderDisposition.Emit, 23)]
    [InlineData("Fairway", "P_Fairway_Bush_6", ColliderDisposition.Skip, 0)]
    [InlineData("flower_bed", "Bed", ColliderDisposition.Skip, 0)]
    [InlineData("granite", "Rock", ColliderDisposition.Unclassified, 0)]
    [InlineData("", "", ColliderDisposition.Unnamed, 0)]
    public void Gspro_ClassifiesByMaterialAndLetsTheObjectNameWin(string material, string obj, ColliderDisposition disposition, int surface)
    {
        // Layer is fixed at 0, since these rows vary only material and object name.
        var verdict = new GsproSurfaceClassifier().Classify(new ColliderSubject(material, obj, 0));

        Assert.Equal((disposition, (byte)surface), (verdict.Disposition, verdict.Surface));
    }

    /// <summary>
    /// The rows show that layer 9 is skipped unless all layers are allowed, that LOD2 and TMK
    /// tokens are skipped, and that a name with no token is Unclassified.
    /// </summary>
    [Theory]
    [InlineData("03H_FRG_R_1", 0, false, ColliderDisposition.Emit, 12)]
    [InlineData("03H_GRN_R", 4, false, ColliderDisposition.Emit, 5)]
    [InlineData("03H_GRN", 9, false, ColliderDisposition.Skip, 0)]
    [InlineData("03H_GRN", 9, true, ColliderDisposition.Emit, 5)]
    [InlineData("03H_FRW_LOD2", 0, false, ColliderDisposition.Skip, 0)]
    [InlineData("03H_TMK_B", 0, false, ColliderDisposition.Skip, 0)]
    [InlineData("Fence", 0, false, ColliderDisposition.Unclassified, 0)]
    public void ZaltaRia_ClassifiesPlayLayersByNameToken(string name, int layer, bool allLayers, ColliderDisposition disposition, int surface)
    {
        var verdict = new ZaltaRiaSurfaceClassifier(allLayers).Classify(new ColliderSubject("", name, layer));

        Assert.Equal((disposition, (byte)surface), (verdict.Disposition, verdict.Surface));
    }

    /// <summary>
    /// A label match wins over materials (PalmTree with "roof" is canopy). Generic Mesh_ labels
    /// fall back to materials, or to the scenery flag when there are none.
    /// </summary>
    [Theory]
    [InlineData("PalmTree_2", "roof", false, PropKind.Canopy)]
    [InlineData("Villa_07", "", false, PropKind.Building)]
    [InlineData("Mesh_3", "", true, PropKind.Building)]
    [InlineData("Mesh_4", "Beech_Leaves", false, PropKind.Canopy)]
    [InlineData("Mesh_5", "red_brick", false, PropKind.Building)]
    [InlineData("Bench", "metal", false, PropKind.NotAProp)]
    public void ZaltaRia_ClassifiesPropsByNameThenMaterial(string label, string materials, bool inScenery, PropKind kind)
    {
        ISurfaceClassifier classifier = new ZaltaRiaSurfaceClassifier();

        Assert.Equal(kind, classifier.ClassifyProp(new PropSubject(label, materials, inScenery)));
    }
}
