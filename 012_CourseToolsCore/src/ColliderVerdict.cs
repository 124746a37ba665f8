namespace CourseTools.Core;

/// <param name="Disposition">What happens to the collider.</param>
/// <param name="Surface">The emitted surface id; zero unless <see cref="ColliderDisposition.Emit"/>.</param>
/// <param name="Name">The name the collider was classified under.</param>
/// <param name="Reason">Why, when one is given.</param>
public readonly record struct ColliderVerdict(
    ColliderDisposition Disposition,
    byte Surface,
    string? Name = null,
    string? Reason = null)
{
    public static ColliderVerdict Emit(byte surface, string name) => new(ColliderDisposition.Emit, surface, name);
    public static ColliderVerdict Skip(string name, string? reason = null) => new(ColliderDisposition.Skip, 0, name, reason);
    public static ColliderVerdict Unnamed() => new(ColliderDisposition.Unnamed, 0);
    public static ColliderVerdict Unclassified(string name) => new(ColliderDisposition.Unclassified, 0, name);
}
