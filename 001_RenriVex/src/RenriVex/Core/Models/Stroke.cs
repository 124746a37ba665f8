/*
 * Stroke, launch and player-attribute enums. StrokeType, MulliganTarget and LaunchType pin
 * explicit values, while Gender, Handedness and GreenSide number implicitly from zero.
 */
namespace RenriVex.Core.Models;

public enum StrokeType
{
    SWING = 0,
    PUTTING = 1,
    PENALTY = 2,
    UNPLAYABLE_LIE = 3,
    MULLIGAN = 4,
    CONCEDE = 5,
    FILLER = 6,
    REMOVED = 7,
}

public enum MulliganTarget
{
    CurrentPlayer = 0,
    PreviousPlayer = 1,
}

public enum LaunchType
{
    NONE = 0,
    TEE_SHOT = 1,
    SWING = 2,
    PUTTING = 3,
}

public enum Gender
{
    Male,
    Female,
}

public enum Handedness
{
    Right,
    Left,
}

public enum GreenSide
{
    Left,
    Right,
}
