namespace CourseTools.Pipeline.Models;

/// <summary>
/// Tree data.
/// </summary>
/// <param name="X">The X co-ordinate of the centre of the tree.</param>
/// <param name="Z">The Z co-ordinate of the centre of the tree.</param>
/// <param name="Radius">The radius of the tree.</param>
public sealed record TreeInstance(float X, float Z, float Radius);
