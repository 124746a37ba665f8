/*
 * Game types and sub-types, numbered implicitly from zero in declaration order, so inserting a
 * member shifts every later value.
 */
namespace RenriVex.Core.Models;

public enum GameType
{
    ROUND,
    TRAINING,
    MATCH,
    SKINS,
    EVENT,
    SCRAMBLE,
    XSKILLS,
    Practice,
}

public enum GameSubType
{
    STROKE,
    PAR3GAME,
    MATCH_BEST_BALL,
    MATCH_ALTERNATE_SHOT,
    MATCH_SKINS,
    EVENT_NEARPIN,
    EVENT_LONGEST,
    EVENT_PUTTING,
    TRAINING_DRIVING_RANGE,
    TRAINING_COURSE,
    SCRAMBLE,
    XSKILLS,
    CLOSEST_TO_PIN_PAR3,
    TEN_SHOT_CHALLENGE,
}
