namespace GspTools.Core.Models.Round;

// GSPro's own member names verbatim.
#pragma warning disable IDE1006 // Naming Styles

public enum RoundEndReason
{
    /// <summary>status -5: the round reached its end status.</summary>
    StatusCompleted = 0,
    /// <summary>Terminal-write guard: the closer's round-id did not match the live round.</summary>
    StaleRoundId = 1,
    /// <summary>Terminal-write guard: no playersData on the live game.</summary>
    NoRoundData = 2,
    /// <summary>Terminal-write guard: the live round has no Active row.</summary>
    NoActiveRow = 3,
    /// <summary>In-level EXIT button → q=3.</summary>
    Exited = 4
}

/// <summary>
/// The scoring format. Default = StrokePlay (0).
/// </summary>
public enum GameMode
{
    StrokePlay = 0, Scramble = 1, MatchPlay = 2, AltShot = 3,
    BestBall = 4, Stableford = 5, Shamble = 7
}

public enum Firmness { Normal = 0, Firm = 1, Hard = 2, Links = 3, Soft = 4 }
public enum PinDifficulty { Easy = 0, Medium = 1, Hard = 2 }
public enum PuttingDifficulty { Easy = 0, Medium = 1, Hard = 2 }
/// <summary>The auto-gimmie radius.</summary>
public enum GimmieType
{
    Feet0 = 0, Feet1 = 1, Feet2 = 2, Feet3 = 3, Feet4 = 4, Feet5 = 5, Feet6 = 6, Feet7 = 7, Feet8 = 8, Feet9 = 9,
    /// <summary>Auto-putt all putts under the fixed radius.</summary>
    AutoPuttFixed = 10,
    /// <summary>Auto-putt every putt.</summary>
    AutoPuttAll = 11,
    /// <summary>Choose each putt yourself.</summary>
    PickYourPutt = 12,
    AutoPuttFixedWithChip = 13
}
/// <summary>The ball's surface.</summary>
public enum Surface
{
    Ball = 0, Rough = 1, Fairway = 2, DeepRough = 3, Concrete = 4, Green = 5, Earth = 6, DropZone = 7,
    HoleCup = 8, HoleLip = 9, Pin = 10, Sand = 11, SemiRough = 12, Stone = 13, Wood = 14, Water = 15,
    PineStraw = 16, Leaves = 17, Tee = 18, None = 19, TeeMarker = 20, Tree = 21, Wood2 = 22
}
public enum StimpSpeed { Stimp6 = 0, Stimp7 = 1, Stimp8 = 2, Stimp9 = 3, Stimp10 = 4, Stimp11 = 5, Stimp12 = 6, Stimp13 = 7, Stimp14 = 8 }
public enum ActiveGameType { Regular = 0, Operation36 = 7, CustomRound = 8, SkillsTest = 253, OnCoursePractice = 254, DrivingRange = 255 }

/// <summary>Per-player animation state (the <c>playersData[n].state</c> number, surfaced as an enum).</summary>
public enum PlayerState
{
    OnTeeStart = 1, OnTee = 2, ShotTaken = 3, HoledOut = 7
}

/// <summary>The wind model — 1:1 with <c>settings.wind</c>'s 0..6.</summary>
public enum WindType { Off = 0, Calm = 1, Breezy = 2, Gusty = 3, Turbulent = 4, Brutal = 5, AllOver = 6 }

/// <summary>
/// The round events surfaced to subscribers.
/// </summary>
public enum RoundEventType
{
    /// <summary>A player's ball was struck.</summary>
    ShotTaken,
    /// <summary>The player holed their ball.</summary>
    HoleComplete,
    /// <summary>The player took an extra shot (mulligan).</summary>
    Mulligan,
    HoleFinished,
    /// <summary>A player moved to the next hole.</summary>
    HoleAdvance,
    [Obsolete("RoundComplete never fires; subscribe to the \"RoundEnded\" custom event (RoundSessionEventArgs.CustomEventType) and check EndReason instead.")]
    RoundComplete,
    /// <summary>A new round is starting.</summary>
    NewRound,
    /// <summary>A player joined mid-round.</summary>
    PlayerJoined,
    /// <summary>A player left the round.</summary>
    PlayerLeft,
    Change,
    ShotTagged,
    /// <summary>Rule trigger only: a player's score on a hole moved, i.e. a <see cref="ShotTaken"/> or <see cref="HoleComplete"/> event.</summary>
    HoleUpdate
}
