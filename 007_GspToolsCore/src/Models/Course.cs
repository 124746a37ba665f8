/*
 * Holds one course row as plain settable properties with no logic. Strings start empty rather than
 * null, and numbers, flags and dates start at their type defaults, so a partly filled row never
 * exposes null text.
 */
namespace GspTools.Core.Models;

/// <summary>A row of the sim's CourseRepoCourse table.</summary>
public class Course
{
    public int Id { get; set; }
    public string CourseKey { get; set; } = "";
    public string CourseFolder { get; set; } = "";
    public string Name { get; set; } = "";
    public string CourseServerName { get; set; } = "";
    public bool IsCoursePrivate { get; set; }
    public string LocalVersion { get; set; } = "";
    public string RemoteVersion { get; set; } = "";
    public string GKDVersion { get; set; } = "";
    public int Status { get; set; }
    /// <summary>
    /// This is an int, not a bool like the other flags, so whatever number the row holds is kept as
    /// it is.
    /// </summary>
    public int IsPlayable { get; set; }
    public string CourseDesigner { get; set; } = "";
    public string CourseLocation { get; set; } = "";
    public string Description { get; set; } = "";
    public string Country { get; set; } = "";
    public string State { get; set; } = "";
    public string City { get; set; } = "";
    public int Par { get; set; }
    public int Difficulty { get; set; }
    /// <summary>
    /// Nothing here ties this text to the Keyword* flags below. Each is set on its own, so the two
    /// can disagree.
    /// </summary>
    public string Keywords { get; set; } = "";
    public bool KeywordBeginnerFriendly { get; set; }
    public bool KeywordCoastal { get; set; }
    public bool KeywordDesert { get; set; }
    public bool KeywordFantasy { get; set; }
    public bool KeywordHeathland { get; set; }
    public bool KeywordHistoric { get; set; }
    public bool KeywordLinks { get; set; }
    public bool KeywordLowPoly { get; set; }
    public bool KeywordMajorVenue { get; set; }
    public bool KeywordMountain { get; set; }
    public bool KeywordParkland { get; set; }
    public bool KeywordTourStop { get; set; }
    public bool KeywordTraining { get; set; }
    public bool KeywordTropical { get; set; }
    /// <summary>
    /// This is also an int rather than a bool, so any stored value passes through unchanged.
    /// </summary>
    public int IsFavoriteCourse { get; set; }
    public int NumberOfPlays { get; set; }
    public bool IsArborist { get; set; }
    public bool HasAllArboristBundles { get; set; }
    public double ArboristMinVersion { get; set; }
    public bool CourseOfficial { get; set; }
    public bool IsJacksonKahnDesign { get; set; }
    public bool IsBlocked { get; set; }
    public bool IsExcludedFromPlayCount { get; set; }
    /// <summary>
    /// Both dates hold DateTime.MinValue, the type's default, until something sets them.
    /// </summary>
    public DateTime LastModified { get; set; }
    public DateTime LastUpdated { get; set; }
}
