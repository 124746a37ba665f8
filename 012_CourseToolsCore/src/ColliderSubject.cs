namespace CourseTools.Core;

/// <summary>A collider as a classifier sees it.</summary>
/// <param name="MaterialName">The sharedMaterial's name.</param>
/// <param name="ObjectName">The GameObject's name.</param>
/// <param name="Layer">The GameObject's physics layer.</param>
public readonly record struct ColliderSubject(string MaterialName, string ObjectName, int Layer);
