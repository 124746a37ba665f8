/*
 * Immutable data shapes for a golf scorecard view: a record for the whole card, a record for one
 * player's finished hole, and row classes for the score, stroke and stats tables. The row classes
 * use init-only properties, so they are filled once when created. ScorecardCell works out its par
 * symbol from VsPar each time it is read. StatusRowVm is the one mutable class: it raises
 * PropertyChanged so bound cells refresh when the live lie or shot values change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelmeTor.Models;

/// <summary>
/// Holes and Players are read-only lists, and ShotCount is nullable, so a card can carry no shot
/// count at all.
/// </summary>
public sealed record ScorecardCard(
    string CourseName,
    string GameType,
    string Status,
    int CurrentHole,
    bool IsPractice,
    bool IsDrivingRange,
    int? ShotCount,
    IReadOnlyList<ScorecardHole> Holes,
    IReadOnlyList<ScorecardPlayerCard> Players,
    ScorecardSettings Settings);

/// <summary>One player's result on a finished hole.</summary>
public sealed record ScorecardHoleCompletion(
    string Player,
    int Hole,
    int Score,
    int Par,
    int VsPar,
    string Result);

/// <summary>One row in a per-player score table (header or score row).</summary>
public class ScorecardRowVm
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Defaults to a shared empty array, so a row created without cells can still be looped over
    /// without a null check.
    /// </summary>
    public IReadOnlyList<ScorecardCell> Cells { get; init; } = System.Array.Empty<ScorecardCell>();
    public string Out { get; init; } = "";
    public string In { get; init; } = "";
    public string Tot { get; init; } = "";
    /// <summary>
    /// The numeric difference is kept apart from VsParStr, so code can compare or sort on the
    /// number while showing the string.
    /// </summary>
    public int? VsPar { get; init; }
    public string VsParStr { get; init; } = "";
    public bool IsHeader { get; init; }
    public bool IsMulliganRow { get; init; }
    public int? Slot { get; init; }
}

/// <summary>One hole cell in a score row, with a relationship-to-par symbol.</summary>
public class ScorecardCell
{
    public string Display { get; init; } = "";
    public int? VsPar { get; init; }
    public bool Completed { get; init; }
    public bool IsMulligan { get; init; }
    public int? StrokeAdjust { get; init; }
    /// <summary>
    /// Computed on every read, not stored: VsPar -4 gives BetterThanEagle, -1 Birdie, 3 or more
    /// TriplePlus, and both null and 0 give None.
    /// </summary>
    public ScoreSymbol Symbol => VsPar switch
    {
        null => ScoreSymbol.None,
        <= -3 => ScoreSymbol.BetterThanEagle,
        -2 => ScoreSymbol.Eagle,
        -1 => ScoreSymbol.Birdie,
        0 => ScoreSymbol.None,
        1 => ScoreSymbol.Bogey,
        2 => ScoreSymbol.DoubleBogey,
        _ => ScoreSymbol.TriplePlus
    };
}

public class StrokeRowVm
{
    public string Name { get; init; } = "";
    public string Index { get; init; } = "";
    public string Tee { get; init; } = "";
    public string Allowance { get; init; } = "";
    public string Strokes { get; init; } = "";
    public string Full18 { get; init; } = "";
}

public class StatsRowVm
{
    public string Name { get; init; } = "";
    public int Hio { get; init; }
    public int Alb { get; init; }
    public int Eag { get; init; }
    public int Bir { get; init; }
    public int Bog { get; init; }
    public int Dbog { get; init; }
    public int Putts { get; init; }
    public string Fw { get; init; } = "";
    public string Gir { get; init; } = "";
}

/// <summary>Live state of a player's current lie and last shot, bound into the status row's cells.</summary>
public class StatusRowVm : INotifyPropertyChanged
{
    private string _name = "";
    private string _state = "";
    private string _surface = "";
    private string _toPin = "";
    private string _stroke = "";
    private string _lastShot = "";

    public string Name     { get => _name;     set => SetField(ref _name, value); }
    public string State    { get => _state;    set => SetField(ref _state, value); }
    public string Surface  { get => _surface;  set => SetField(ref _surface, value); }
    public string ToPin    { get => _toPin;    set => SetField(ref _toPin, value); }
    public string Stroke   { get => _stroke;   set => SetField(ref _stroke, value); }
    public string LastShot { get => _lastShot; set => SetField(ref _lastShot, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the call in the ToPin setter
    /// raises the event for "ToPin".
    /// </summary>
    private void SetField(ref string field, string value, [CallerMemberName] string? name = null)
    {
        // Skips assignment and notification when the value is unchanged (ordinal string equality),
        // which avoids needless UI refreshes.
        if (field == value) return;
        field = value;
        // The null-conditional call makes this do nothing when there are no subscribers.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
