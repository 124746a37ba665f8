namespace CourseTools.Core;

/// <summary>
/// A game's classifier: maps colliders to surfaces and carries the game's terrain and prop setup.
/// </summary>
public interface ISurfaceClassifier
{
    /// <summary>Where the classification rules come from.</summary>
    string Source { get; }

    ColliderVerdict Classify(in ColliderSubject subject);

    TerrainProfile Terrain => TerrainProfile.Default;

    bool UsesMeshCanopyPass => true;

    PropProfile Props => PropProfile.Disabled;

    PropKind ClassifyProp(in PropSubject subject) => PropKind.None;
}

/// <summary>A prop GameObject as the prop pass sees it.</summary>
/// <param name="Label">The object's label.</param>
/// <param name="MaterialNames">The renderers' material names.</param>
/// <param name="InSceneryContainer">True for a transform under a scenery container.</param>
public readonly record struct PropSubject(string Label, string MaterialNames, bool InSceneryContainer);

/// <summary>What the prop pass classifies.</summary>
public enum PropKind
{
    None,
    BuildingClosureAccepted,
    BuildingClosureRejected,
    MarkerAccepted,
    MarkerRejected,
    Canopy,
    Building,
    NotAProp
}

/// <summary>
/// Per-game prop classifier setup. <see cref="Disabled"/> is the shared default.
/// </summary>
public sealed record PropProfile
{
    /// <summary>False skips the pass.</summary>
    public bool Enabled { get; init; }

    /// <summary>Threshold margin in meters.</summary>
    public float BuildingMarginMeters { get; init; } = 600.0f;

    /// <summary>Largest accepted span in meters.</summary>
    public float MaxSpanMeters { get; init; } = 800.0f;

    /// <summary>Treat everything under a scenery container as a building.</summary>
    public bool SceneryContainersAreBuildings { get; init; }

    /// <summary>The scenery container's name pattern.</summary>
    public string? SceneryContainerPattern { get; init; }

    /// <summary>The shared no-op profile.</summary>
    public static readonly PropProfile Disabled = new();
}

/// <summary>
/// A game's terrain geometry setup: <see cref="Default"/> holds the standard settings, and a game
/// with other geometry builds its own.
/// </summary>
public sealed record TerrainProfile
{
    /// <summary>Height rows indexed by x rather than z.</summary>
    public bool HeightsAreXMajor { get; init; } = true;

    /// <summary>Largest accepted horizontal span; null accepts any extent.</summary>
    public float? MaxExtentMeters { get; init; }

    /// <summary>Floor band above the regional minimum, when set.</summary>
    public float? FloorBandMeters { get; init; }

    /// <summary>Grid cell size in meters, when set.</summary>
    public float? TargetCellMeters { get; init; }

    /// <summary>Ceiling on the sampled grid dimensions.</summary>
    public int MaxGridSamples { get; init; } = 513;

    /// <summary>Treat terrain placement as translation only.</summary>
    public bool TranslationOnly { get; init; }

    public bool EmitTreeInstances { get; init; } = true;

    /// <summary>The shared default.</summary>
    public static readonly TerrainProfile Default = new();
}
