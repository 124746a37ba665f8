namespace CourseTools.Core;

/// <summary>
/// Classification of a single collider encountered while grouping the
/// terrain mesh into surface polygon soup.
/// </summary>
public enum ColliderDisposition
{
    /// <summary>Collider is classified; polygon emitted.</summary>
    Emit = 0,
    /// <summary>Collider is filtered out; no polygon emitted.</summary>
    Skip = 1,
    /// <summary>Collider's name is empty; never classified, no polygon emitted.</summary>
    Unnamed = 2,
    /// <summary>Collider's name is non-empty but matched no classification
    /// entry; no polygon emitted.</summary>
    Unclassified = 3,
}
