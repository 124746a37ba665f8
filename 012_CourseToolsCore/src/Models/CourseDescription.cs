using CourseTools.Core;

namespace CourseTools.Core.Models;

/// <summary>
/// A point at (x, y, z) in course world space.
/// </summary>
public sealed record CoursePoint(double X, double Y, double Z);

/// <summary>
/// Single source-of-truth shape for a course after a describer has read
/// every course file.
/// </summary>
public sealed class CourseDescription
{
    public string CourseName { get; init; } = "";
    public string Designer { get; init; } = "";
    public float DefinitionVersion { get; init; }
    public DescribedPolygon PeripheralOob { get; init; } = null!;
    public IReadOnlyList<DescribedPolygon> Hazards { get; init; } = Array.Empty<DescribedPolygon>();
    public IReadOnlyList<DescribedHole> Holes { get; init; } = Array.Empty<DescribedHole>();
    public CoursePoint RangeTee { get; init; }
    public CoursePoint RangeAim { get; init; }
}

public sealed class DescribedHole
{
    public int HoleNumber { get; init; }
    public int Par { get; init; }
    public bool Enabled { get; init; } = true;
    public IReadOnlyList<DescribedTee> Tees { get; init; } = Array.Empty<DescribedTee>();
    public IReadOnlyList<DescribedPin> Pins { get; init; } = Array.Empty<DescribedPin>();
}

public sealed record DescribedTee(
    string TeeType,
    bool Enabled,
    float Distance,
    CoursePoint Position);

public sealed record DescribedPin(string Day, CoursePoint Position);

/// <summary>Polygon given by its coordinates.</summary>
public sealed record DescribedPolygon(IReadOnlyList<CoursePoint> Coords);
