/*
 * Describes a course file as a tree of mutable objects: the header values, then holes with their
 * tees and pins, hazards with their outline points, per-tee totals and an optional outer boundary.
 * No member checks or derives another. Counts, flags and lists are kept consistent only by
 * whatever code fills them. Lists start empty, and positions stay null until set.
 */
using GspTools.Core.Models.Round;

namespace GspTools.Core.Models;

/// <summary>A course's description file (<c>&lt;course&gt;.gkd</c>), distances in metres.</summary>
public class CourseDetail
{
    /// <summary>
    /// The version text and its number are separate properties, and nothing here parses one into
    /// the other.
    /// </summary>
    public string GkVersionRaw { get; set; } = "";
    public float GkVersion { get; set; }
    public string CourseName { get; set; } = "";
    public string Designer { get; set; } = "";
    public string Homage { get; set; } = "";
    public string CourseImageFileName { get; set; } = "";
    public string ObjectTextureFileName { get; set; } = "";
    public string DescriptionTxtFileName { get; set; } = "";
    public float WindDirectionDefault { get; set; }
    public int WindStrengthDefault { get; set; }
    public int FairwayFirmnessDefault { get; set; }
    public int GreenFirmnessDefault { get; set; }
    public int DefaultStimp { get; set; }
    public int MaxStimp { get; set; }
    public float CameraDistance { get; set; }
    public bool IsMiniGolf { get; set; }
    public int Region { get; set; }
    public float Altitude { get; set; }
    public float AltitudeV2 { get; set; }
    public float Elevation { get; set; }
    public int UnitOfMeasure { get; set; }
    public float Slope { get; set; }
    public int Par { get; set; }
    /// <summary>
    /// TeeTypeCount and HazardCount are plain numbers, not tied to the lengths of
    /// TeeTypeTotalDistance and Hazards.
    /// </summary>
    public int TeeTypeCount { get; set; }
    public int HazardCount { get; set; }
    public bool HideInactivePins { get; set; }
    public bool HasRange { get; set; }
    /// <summary>
    /// These points are null until set, and HasRange is not checked against them.
    /// </summary>
    public Position3D? RangeTee { get; set; }
    public Position3D? RangeAim { get; set; }
    /// <summary>"rating/slope" per tee colour.</summary>
    public string? BlackSR { get; set; }
    public string? WhiteSR { get; set; }
    public string? GreenSR { get; set; }
    public string? BlueSR { get; set; }
    public string? YellowSR { get; set; }
    public string? RedSR { get; set; }
    public string? JuniorSR { get; set; }
    public string? PAR3SR { get; set; }
    /// <summary>
    /// Unlike the lists below, this one has no default and stays null until set.
    /// </summary>
    public List<string>? ArbBundles { get; set; }
    public List<CourseHole> Holes { get; set; } = [];
    public List<CourseHazard> Hazards { get; set; } = [];
    public List<CourseTeeDistance> TeeTypeTotalDistance { get; set; } = [];
    public CourseOOB? PeripheralOOB { get; set; }
}

public class CourseHole
{
    public bool Enabled { get; set; }
    public int HoleNumber { get; set; }
    public int Par { get; set; }
    public int Index { get; set; }
    public List<CourseTee> Tees { get; set; } = [];
    public List<CoursePin> Pins { get; set; } = [];
}

public class CourseTee
{
    public string TeeType { get; set; } = "";
    public bool Enabled { get; set; }
    /// <summary>Metres.</summary>
    public float Distance { get; set; }
    public Position3D? Position { get; set; }
}

/// <summary>
/// This has the same members as CourseTee but is a separate type, so values move between the two
/// only by copying each property.
/// </summary>
public class CourseTeeDistance
{
    public string TeeType { get; set; } = "";
    public bool Enabled { get; set; }
    /// <summary>Metres.</summary>
    public float Distance { get; set; }
    public Position3D? Position { get; set; }
}

public class CoursePin
{
    public string Day { get; set; } = "";
    public Position3D? Position { get; set; }
}

public class CourseHazard
{
    /// <summary>
    /// PointCount is stored apart from Coords and is not checked against Coords.Count.
    /// </summary>
    public int PointCount { get; set; }
    public List<Position3D> Coords { get; set; } = [];
    /// <summary>
    /// DropZone and HasDropZone are set independently, so a hazard can carry a point with the flag
    /// false, or the reverse.
    /// </summary>
    public Position3D? DropZone { get; set; }
    public bool FreeDrop { get; set; }
    public bool InnerOOB { get; set; }
    public bool NoAIL { get; set; }
    public bool HasDropZone { get; set; }
    public bool IslandGreen { get; set; }
}

public class CourseOOB
{
    public int PointCount { get; set; }
    public List<Position3D> Coords { get; set; } = [];
}
