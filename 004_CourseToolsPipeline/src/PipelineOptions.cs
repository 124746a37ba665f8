using CourseTools.Core;
using CourseTools.Core.Models;
using CourseTools.Extract;

namespace CourseTools.Pipeline;

/// <summary>What <see cref="CoursePipeline"/> reads, where it writes, and how finely.</summary>
public sealed class PipelineOptions
{
    /// <summary>Progress as (stage, message).</summary>
    public Action<string, string>? OnProgress { get; init; }

    /// <summary>The folder that holds the game's course folders.</summary>
    public required string CoursesRoot { get; init; }

    /// <summary>Where the collider streams and their sidecars are kept.</summary>
    public required string CacheDir { get; init; }

    /// <summary>Writes memory use per stage to the console.</summary>
    public bool LogMemory { get; init; }

    public required ICourseDescriptionSource DescriptionSource { get; init; }

    /// <summary>The offline database's versions of the course, when known.</summary>
    public CourseDbVersions? DbVersions { get; init; }

    /// <summary>Reuses the cached stream when its sidecar matches the course's versions.</summary>
    public bool SkipExtract { get; init; }

    public ExtractOptions ExtractOptions { get; init; } = new();

    /// <summary>Raster step in metres per pixel.</summary>
    public float Resolution { get; init; } = 0.5f;

    /// <summary>Raster cell budget; 0 = no limit.</summary>
    public long MaxRasterPixels { get; init; }

    public int SeamFillPasses { get; init; } = 5;
    public float SimplifyPx { get; init; } = 1f;
    public int ChaikinIterations { get; init; } = 2;
    public bool BuildSvg { get; init; } = true;
    public bool BuildWebGL { get; init; } = true;

    /// <summary>Attribution painted on the terrain texture, when set.</summary>
    public string? WatermarkText { get; init; }
}

/// <summary>A course's versions in the offline database.</summary>
public sealed record CourseDbVersions(string? LocalVersion, string? GkdVersion);

/// <summary>What one pipeline run produced.</summary>
public sealed class PipelineResult
{
    public required string CourseFolder { get; init; }
    public required CourseDescription CourseDescription { get; init; }
    public required string StreamPath { get; init; }
    public Models.SvgCourseData? SvgData { get; init; }
    public Models.WebGLCourseData? WebGLData { get; init; }
    public required CourseSourceVersions SourceVersions { get; init; }
}
