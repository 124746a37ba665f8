namespace GspTools.Core.Models.Round;

/// <summary>One hole of the live round (<c>ActiveGameHoles[]</c>).</summary>
public class HoleSnapshot
{
    public int Number { get; init; }
    /// <summary>Zero-based hole index.</summary>
    public int Index { get; init; }
    public int Par { get; init; }
    public int StrokeIndex { get; init; }
    public bool Played { get; init; }
    public bool IsCurrent { get; init; }
    public bool Active { get; init; }
    public Position3D? PinPos { get; init; }
    public Position3D? TeePos { get; init; }
    public IReadOnlyList<HolePlayerScore> PlayerScores { get; init; } = [];
    /// <summary>Yards from the first player's tee, filled in from the course file.</summary>
    public double? Distance { get; set; }
}

/// <summary>One player's strokes on one hole.</summary>
public class HolePlayerScore
{
    public string Name { get; init; } = "";
    public int Strokes { get; init; }
    public bool Completed { get; init; }
    public string? Result { get; init; }
}

/// <summary>One hole of one player's scorecard.</summary>
public class HoleScoreEntry
{
    /// <summary>One-based hole number.</summary>
    public int Hole { get; init; }
    public int Strokes { get; init; }
    public int? GrossStrokes { get; init; }
    public bool Completed { get; init; }
    public int Par { get; init; }
    public int? VsPar { get; init; }
    public string? Result { get; init; }
    public int? Putts { get; init; }
    public bool? FairwayHit { get; init; }
    public bool? Gir { get; init; }
    /// <summary>Yards from the player's tee, filled in from the course file.</summary>
    public double? Distance { get; set; }
}
