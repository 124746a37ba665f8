/*
 * Shared model enums, plus BookingSyncFailureKind, which holds snake_case string codes instead of
 * enum members, so comparisons against it are exact string matches.
 */
namespace WelmeTor.Models;

public static class BookingSyncFailureKind
{
    public const string TokenInvalid = "token_invalid";
    public const string Challenge    = "challenge";
    public const string HttpError    = "http_error";
    public const string ParseError   = "parse_error";
}

public enum ClubCategory
{
    Driver,
    Wood,
    Hybrid,
    Iron,
    Wedge,
    Putter,
}

public enum FieldAccess
{
    Editable,
    ReadOnly,
    Hidden,
}

public enum GsproLaunchMode
{
    None,
    Launcher,
    Direct,
}

/// <summary>
/// Members run from None through TriplePlus, and default(ScoreSymbol) is None.
/// </summary>
public enum ScoreSymbol
{
    None,
    Birdie,
    Eagle,
    BetterThanEagle,
    Bogey,
    DoubleBogey,
    TriplePlus,
}

public enum SimulatorType
{
    GSPro,
    ZaltaRia,
    FullSwing,
    TrackMan,
}

public enum SponsoredHoleFetchMode
{
    PerCourse,
    BulkCache,
}
