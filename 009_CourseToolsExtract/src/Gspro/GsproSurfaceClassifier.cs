using CourseTools.Core;
using CourseTools.Core.Constants;

namespace CourseTools.Extract.Gspro;

/// <summary>
/// Classifies GSPro colliders by their material name, falling back to the object name; an object
/// name that reads as foliage or a building overrides the material's surface.
/// </summary>
public sealed class GsproSurfaceClassifier : ISurfaceClassifier
{
    public string Source => "gspro";
    public ColliderVerdict Classify(in ColliderSubject subject)
    {
        string key = string.IsNullOrEmpty(subject.MaterialName) ? subject.ObjectName : subject.MaterialName;
        if (string.IsNullOrEmpty(key))
        {
            return ColliderVerdict.Unnamed();
        }

        if (!SurfaceConstants.TryClassify(key, out byte surface))
        {
            if (SurfaceConstants.IsBuilding(key))
            {
                surface = (byte)SurfaceId.Building;
            }
            else if (SurfaceConstants.IsFoliage(key))
            {
                return ColliderVerdict.Skip(key, "foliage");
            }
            else
            {
                return ColliderVerdict.Unclassified(key);
            }
        }

        // Object-name overrides win over a mapped material.
        return subject.ObjectName switch
        {
            { } n when SurfaceConstants.IsFoliage(n) => ColliderVerdict.Skip(key, "foliage"),
            { } n when SurfaceConstants.IsBuilding(n) => ColliderVerdict.Emit((byte)SurfaceId.Building, key),
            _ => ColliderVerdict.Emit(surface, key),
        };
    }

    ColliderVerdict ISurfaceClassifier.Classify(in ColliderSubject subject) => Classify(in subject);
}
