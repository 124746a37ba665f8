/*
 * Enumerations for launch condition, hole score, tee box, terrain, club and fringe club choice.
 * Most are numbered implicitly from zero in declaration order.
 */
namespace RenriVex.Core.Models;

public enum LaunchCondition
{
    None,
    MinorBoost,
    LightBoost,
    ModerateBoost,
    StrongBoost,
}

public enum HoleScore
{
    HoleInOne,
    Albatross,
    Eagle,
    Birdie,
    Par,
    Bogey,
    DoubleBogey,
    TripleBogey,
    QuadrupleBogey,
    DoublePar,
    Disqualified,
}

public enum TeeBox
{
    Blue,
    White,
    Red,
    Yellow,
    Black,
    Orange,
}

public enum Terrain
{
    Green,
    Fairway,
    Rough,
    OB,
    Bunker,
    Road,
    Water,
    TeeingGround,
    Fringe,
    HoleCup,
    /// <summary>
    /// The explicit 15 leaves 10 through 14 unused. Terrain numbering also differs from
    /// BallLandingTerrain, where Fairway is 2 instead of 1, so casting between the two mismatches
    /// values.
    /// </summary>
    Hazard = 15,
}

public enum BallLandingTerrain
{
    Green,
    GreenRight,
    Fairway,
    Rough,
    OB,
    Hazard,
    Bunker,
    Road,
    Water,
    TeeingGround,
    Fringe,
    FringeRight,
    HoleCup,
    WaterHazard,
    None,
    PracticeGreen,
}

/// <summary>
/// Explicit values fix each club's number, so reordering members changes no value.
/// </summary>
public enum ClubId
{
    DR = 0, W3 = 1, W5 = 2, W7 = 3,
    I3 = 4, I4 = 5, I5 = 6, I6 = 7, I7 = 8, I8 = 9, I9 = 10,
    PW = 11, SW = 12, LW = 13, PT = 14,
    W2 = 15, W4 = 16, W6 = 17, W8 = 18,
    I1 = 19, I2 = 20,
    U3 = 21, U4 = 22, U5 = 23, U6 = 24, U7 = 25,
    AW = 26, FW = 27, GW = 28, PS = 29, DW = 30, TW = 31,
}

public enum FringeClubSelection
{
    Putter,
    Wedge,
    Distance,
}
