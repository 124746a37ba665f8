namespace CourseTools.Core;

/// <summary>
/// Category of a decoded prop instance.
/// </summary>
public enum PropKind
{
    None = 0,
    /// <summary>Tree, bush, or other natural foliage.</summary>
    Tree = 1,
    /// <summary>Building, clubhouse, restroom, etc.</summary>
    Building = 2,
}
