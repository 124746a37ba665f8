using CourseTools.Core;
using CourseTools.Extract.Gspro;

namespace CourseTools.Extract;

/// <summary>How a course bundle is extracted.</summary>
public sealed class ExtractOptions
{
    /// <summary>The folder that holds the key files of the encrypted containers.</summary>
    public string? EncryptedBundleKeyDir { get; init; }

    /// <summary>The game's collider classifier.</summary>
    public ISurfaceClassifier Classifier { get; init; } = new GsproSurfaceClassifier();
}
