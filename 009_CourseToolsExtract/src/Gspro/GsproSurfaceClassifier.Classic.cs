using CourseTools.Core;
using CourseTools.Core.Constants;

namespace CourseTools.Extract.Gspro;

/// <summary>
/// Classic gspro rule: the material/object name substring table plus a
/// Building→23 pass. Foliage comes back Skip; unmatched materials come back
/// Unclassified; colliders with neither a material nor an object name come
/// back Unnamed.
/// </summary>
public sealed class GsproSurfaceClassifier : ISurfaceClassifier
{
    public string Source => "gspro";

    public ColliderVerdict Classify(in ColliderSubject subject)
    {
        // Material name is preferred; the object name is used only when the material name is null
        // or empty, so a collider with only an object name is still judged by that name.
        string? probe = string.IsNullOrEmpty(subject.MaterialName) ? subject.ObjectName : subject.MaterialName;
        if (string.IsNullOrEmpty(probe)) return ColliderVerdict.Unnamed();

        // Unmatched materials are deliberately not a default: the caller gets
        // Unclassified and decides.
        if (!SurfaceConstants.TryClassify(probe, out byte surface))
        {
            if (SurfaceConstants.IsBuilding(probe)) surface = 23;
            else if (SurfaceConstants.IsFoliage(probe)) return ColliderVerdict.Skip(probe, "foliage");
            else return ColliderVerdict.Unclassified(probe);
        }

        // Gspro re-checks the object name after the material classification and
        // lets it win: a foliage object name → skip; a building object name →
        // the building surface.
        if (subject.ObjectName is { } obj)
        {
            // Foliage is checked before building here, so an object name matching both is skipped,
            // while on the material path building wins over foliage.
            if (SurfaceConstants.IsFoliage(obj)) return ColliderVerdict.Skip(probe, "foliage");
            // This also overrides a surface found from the material table, not just the building
            // fallback.
            if (SurfaceConstants.IsBuilding(obj)) surface = 23;
        }

        return ColliderVerdict.Emit(surface, probe);
    }
}
