#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zaltaria.Common {

  #region Enums
  /// <summary>
  /// Thirty-two club identifiers numbered 0 to 31. The first fifteen run 0 to 14 and the rest take
  /// 15 to 31, so numeric order does not group like names: W2 = 15 sorts after Pt = 14, far from W3
  /// = 1, and I1 = 19 sits well away from I3 = 4. Sorting or slicing clubs by value interleaves
  /// them this way.
  /// </summary>
  public enum ClubID {
    /// <summary>
    /// Dr holds 0, the proto3 default, so a club field without presence tracking that is left unset
    /// reads back as Dr.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_DR")]
    Dr = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_W3")]
    W3 = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_W5")]
    W5 = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_W7")]
    W7 = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_I3")]
    I3 = 4,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_I4")]
    I4 = 5,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_I5")]
    I5 = 6,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_I6")]
    I6 = 7,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_I7")]
    I7 = 8,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_I8")]
    I8 = 9,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_I9")]
    I9 = 10,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_PW")]
    Pw = 11,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_SW")]
    Sw = 12,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_LW")]
    Lw = 13,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_PT")]
    Pt = 14,
    /// <summary>
    /// W2 and every member after it are numbered above Pt rather than next to the similarly named
    /// members declared earlier. Because the value is what gets serialized, closing that gap by
    /// renumbering would change what stored or transmitted data decodes to.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_W2")]
    W2 = 15,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_W4")]
    W4 = 16,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_W6")]
    W6 = 17,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_W8")]
    W8 = 18,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_I1")]
    I1 = 19,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_I2")]
    I2 = 20,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_U3")]
    U3 = 21,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_U4")]
    U4 = 22,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_U5")]
    U5 = 23,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_U6")]
    U6 = 24,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_U7")]
    U7 = 25,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_AW")]
    Aw = 26,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_FW")]
    Fw = 27,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_GW")]
    Gw = 28,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_PS")]
    Ps = 29,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_DW")]
    Dw = 30,
    /// <summary>
    /// Tw = 31 is the highest value. A received integer outside 0 to 31 still parses, because C#
    /// protobuf enums keep an unknown number as a cast value that matches no member, so a switch
    /// over this type needs a default branch.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_ID_TW")]
    Tw = 31,
  }

  /// <summary>
  /// Same three members with the same numbers as FringeClubSelection below, so an int cast maps
  /// Putter, Wedge and Distance onto their namesakes. They stay distinct types, and a field of one
  /// type accepts the other only through that cast.
  /// </summary>
  public enum ClubSelectionInFringe {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_SELECTION_IN_FRINGE_PUTTER")]
    Putter = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_SELECTION_IN_FRINGE_WEDGE")]
    Wedge = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CLUB_SELECTION_IN_FRINGE_DISTANCE")]
    Distance = 2,
  }

  /// <summary>
  /// 컨시드
  /// </summary>
  public enum Concede {
    /// <summary>
    /// None is 0, so a message with no concede setting reads back as None. The other three take 1
    /// to 3 in the order of the feet counts in their names: two, four and seven.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CONCEDE_NONE")]
    None = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CONCEDE_TWO_FEET")]
    TwoFeet = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CONCEDE_FOUR_FEET")]
    FourFeet = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("CONCEDE_SEVEN_FEET")]
    SevenFeet = 3,
  }

  /// <summary>
  /// 거리 표시
  /// </summary>
  public enum DistanceUnit {
    /// <summary>
    /// Meter is the 0 default, so a unit setting missing from a message falls back to Meter rather
    /// than Yard or Feet.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DISTANCE_UNIT_METER")]
    Meter = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DISTANCE_UNIT_YARD")]
    Yard = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DISTANCE_UNIT_FEET")]
    Feet = 2,
  }

  /// <summary>
  /// An Off/On toggle in which Off = 0 is the unset value. HoleScore.DoublePar further down is a
  /// member of another enum with value 9 and has no typed link to this toggle.
  /// </summary>
  public enum DoublePar {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DOUBLE_PAR_OFF")]
    Off = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("DOUBLE_PAR_ON")]
    On = 1,
  }

  /// <summary>
  /// None is the 0 default, so an unset field reads back as None; Last and All follow at 1 and 2.
  /// </summary>
  public enum FieldTrajectory {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("FIELD_TRAJECTORY_NONE")]
    None = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("FIELD_TRAJECTORY_LAST")]
    Last = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("FIELD_TRAJECTORY_ALL")]
    All = 2,
  }

  /// <summary>
  /// Mirrors ClubSelectionInFringe number for number. The original names differ only in prefix,
  /// FRINGE_CLUB_SELECTION_ against CLUB_SELECTION_IN_FRINGE_, and that prefix is what appears in
  /// JSON text for each type.
  /// </summary>
  public enum FringeClubSelection {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("FRINGE_CLUB_SELECTION_PUTTER")]
    Putter = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("FRINGE_CLUB_SELECTION_WEDGE")]
    Wedge = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("FRINGE_CLUB_SELECTION_DISTANCE")]
    Distance = 2,
  }

  /// <summary>
  /// Setup is 0, so a session message carrying no status reads back as Setup. Started, Ended and
  /// Expired take 1 to 3 in declaration order, which means a check such as value &gt;= Ended
  /// matches both Ended and Expired.
  /// </summary>
  public enum GameSessionStatus {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SESSION_STATUS_SETUP")]
    Setup = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SESSION_STATUS_STARTED")]
    Started = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SESSION_STATUS_ENDED")]
    Ended = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SESSION_STATUS_EXPIRED")]
    Expired = 3,
  }

  /// <summary>
  /// Sub types numbered 0 to 13. Scramble (10) and Xskills (11) share names with GameType members
  /// numbered 5 and 6, so an integer cast between the two enums does not pair the like-named
  /// members. For example, GameSubType.Scramble cast to GameType gives 10, which matches no
  /// GameType member.
  /// </summary>
  public enum GameSubType {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SUB_TYPE_STROKE")]
    Stroke = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SUB_TYPE_PAR3GAME")]
    Par3Game = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SUB_TYPE_MATCH_BEST_BALL")]
    MatchBestBall = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SUB_TYPE_MATCH_ALTERNATE_SHOT")]
    MatchAlternateShot = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SUB_TYPE_MATCH_SKINS")]
    MatchSkins = 4,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SUB_TYPE_EVENT_NEARPIN")]
    EventNearpin = 5,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SUB_TYPE_EVENT_LONGEST")]
    EventLongest = 6,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SUB_TYPE_EVENT_PUTTING")]
    EventPutting = 7,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SUB_TYPE_TRAINING_DRIVING_RANGE")]
    TrainingDrivingRange = 8,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SUB_TYPE_TRAINING_COURSE")]
    TrainingCourse = 9,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SUB_TYPE_SCRAMBLE")]
    Scramble = 10,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SUB_TYPE_XSKILLS")]
    Xskills = 11,
    /// <summary>
    /// ClosestToPinPar3 and TenShotChallenge are the last two values, 12 and 13. A new sub type
    /// needs the next unused number rather than one already taken.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SUB_TYPE_CLOSEST_TO_PIN_PAR3")]
    ClosestToPinPar3 = 12,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_SUB_TYPE_TEN_SHOT_CHALLENGE")]
    TenShotChallenge = 13,
  }

  /// <summary>
  /// Round is the 0 default. No member here refers to GameSubType, so which sub types belong to
  /// which game type is not expressed in this file.
  /// </summary>
  public enum GameType {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_TYPE_ROUND")]
    Round = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_TYPE_TRAINING")]
    Training = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_TYPE_MATCH")]
    Match = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_TYPE_SKINS")]
    Skins = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_TYPE_EVENT")]
    Event = 4,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_TYPE_SCRAMBLE")]
    Scramble = 5,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GAME_TYPE_XSKILLS")]
    Xskills = 6,
  }

  /// <summary>
  /// 성별
  /// </summary>
  public enum Gender {
    /// <summary>
    /// Male is 0, so a gender field without presence tracking that is never set cannot be told
    /// apart from one set to Male.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GENDER_MALE")]
    Male = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GENDER_FEMALE")]
    Female = 1,
  }

  /// <summary>
  /// 그린 탄성 설정
  /// </summary>
  public enum GreenBounciness {
    /// <summary>
    /// Normal is 0, while Soft is 1 and Hard is 2. Comparing values numerically therefore does not
    /// put the three in soft-to-hard order.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GREEN_BOUNCINESS_NORMAL")]
    Normal = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GREEN_BOUNCINESS_SOFT")]
    Soft = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GREEN_BOUNCINESS_HARD")]
    Hard = 2,
  }

  /// <summary>
  /// None is the 0 default; Square and Circle follow at 1 and 2.
  /// </summary>
  public enum GridType {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GRID_TYPE_NONE")]
    None = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GRID_TYPE_SQUARE")]
    Square = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("GRID_TYPE_CIRCLE")]
    Circle = 2,
  }

  /// <summary>
  /// 오른손잡이/왼손잡이
  /// </summary>
  public enum Handedness {
    /// <summary>
    /// Right is the 0 default, so a handedness field that is never set reads back as Right.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HANDEDNESS_RIGHT")]
    Right = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HANDEDNESS_LEFT")]
    Left = 1,
  }

  /// <summary>
  /// Off/On toggle with Off = 0 as the unset value, the same numbering as the other Off/On enums in
  /// this file.
  /// </summary>
  public enum HintText {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HINT_TEXT_OFF")]
    Off = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HINT_TEXT_ON")]
    On = 1,
  }

  /// <summary>
  /// HoleInOne is 0, so an unset score reads back as HoleInOne rather than as an empty value.
  /// Values 1 to 8 run from Albatross to QuadrupleBogey in order of strokes relative to par.
  /// </summary>
  public enum HoleScore {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HOLE_SCORE_HOLE_IN_ONE")]
    HoleInOne = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HOLE_SCORE_ALBATROSS")]
    Albatross = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HOLE_SCORE_EAGLE")]
    Eagle = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HOLE_SCORE_BIRDIE")]
    Birdie = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HOLE_SCORE_PAR")]
    Par = 4,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HOLE_SCORE_BOGEY")]
    Bogey = 5,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HOLE_SCORE_DOUBLE_BOGEY")]
    DoubleBogey = 6,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HOLE_SCORE_TRIPLE_BOGEY")]
    TripleBogey = 7,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HOLE_SCORE_QUADRUPLE_BOGEY")]
    QuadrupleBogey = 8,
    /// <summary>
    /// DoublePar (9) and Disqualified (10) come after that run, so a larger value does not always
    /// mean more strokes. On a par 3, double par is six strokes, one fewer than TripleBogey at
    /// value 7.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HOLE_SCORE_DOUBLE_PAR")]
    DoublePar = 9,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("HOLE_SCORE_DISQUALIFIED")]
    Disqualified = 10,
  }

  /// <summary>
  /// 언어
  /// </summary>
  public enum Language {
    /// <summary>
    /// Eight languages numbered 0 to 7, with English as the value an unset field reads back as.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LANGUAGE_ENGLISH")]
    English = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LANGUAGE_KOREAN")]
    Korean = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LANGUAGE_JAPANESE")]
    Japanese = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LANGUAGE_CHINESE")]
    Chinese = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LANGUAGE_SPANISH")]
    Spanish = 4,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LANGUAGE_FRENCH")]
    French = 5,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LANGUAGE_GERMAN")]
    German = 6,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LANGUAGE_VIETNAMESE")]
    Vietnamese = 7,
  }

  /// <summary>
  /// None = 0, then the four boost levels at 1 to 4 in the order minor, light, moderate, strong, so
  /// a larger value here does follow the order of the names.
  /// </summary>
  public enum LaunchCondition {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LAUNCH_CONDITION_NONE")]
    None = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LAUNCH_CONDITION_MINOR_BOOST")]
    MinorBoost = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LAUNCH_CONDITION_LIGHT_BOOST")]
    LightBoost = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LAUNCH_CONDITION_MODERATE_BOOST")]
    ModerateBoost = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LAUNCH_CONDITION_STRONG_BOOST")]
    StrongBoost = 4,
  }

  /// <summary>
  /// Offline is the 0 default, so a message that omits the usage field reads back as Offline.
  /// </summary>
  public enum LicenseUsage {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LICENSE_USAGE_OFFLINE")]
    Offline = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("LICENSE_USAGE_ONLINE")]
    Online = 1,
  }

  /// <summary>
  /// 멀리건
  /// </summary>
  public enum MulliganMode {
    /// <summary>
    /// Off = 0, On = 1, Unlimited = 2. A test for On alone is false for Unlimited, so a check meant
    /// to cover both enabled modes has to name both of them.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("MULLIGAN_MODE_OFF")]
    Off = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("MULLIGAN_MODE_ON")]
    On = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("MULLIGAN_MODE_UNLIMITED")]
    Unlimited = 2,
  }

  /// <summary>
  /// OB 티 표시
  /// </summary>
  public enum OBTee {
    /// <summary>
    /// Off/On toggle; Off = 0 is the unset value.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("OB_TEE_OFF")]
    Off = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("OB_TEE_ON")]
    On = 1,
  }

  /// <summary>
  /// SideHole is 0, so an unset playable-area field reads back as SideHole and not as CurrentHole.
  /// </summary>
  public enum PlayableArea {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("PLAYABLE_AREA_SIDE_HOLE")]
    SideHole = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("PLAYABLE_AREA_CURRENT_HOLE")]
    CurrentHole = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("PLAYABLE_AREA_ALMOST_ALL")]
    AlmostAll = 2,
  }

  /// <summary>
  /// 퍼팅 프리뷰
  /// </summary>
  public enum PuttingPreview {
    /// <summary>
    /// Off = 0. Values 1 to 3 name counts (OneTime, TwoTime, Unlimited) while Under5Meter at 4
    /// names a distance, so a higher value does not mean more previews.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("PUTTING_PREVIEW_OFF")]
    Off = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("PUTTING_PREVIEW_ONE_TIME")]
    OneTime = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("PUTTING_PREVIEW_TWO_TIME")]
    TwoTime = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("PUTTING_PREVIEW_UNLIMITED")]
    Unlimited = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("PUTTING_PREVIEW_UNDER_5METER")]
    Under5Meter = 4,
  }

  /// <summary>
  /// 경사 표시-페어웨이
  /// </summary>
  public enum SlopeOnField {
    /// <summary>
    /// Off/On toggle with Off = 0, kept as a separate type from SlopeOnGreen below even though the
    /// numbers are the same.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("SLOPE_ON_FIELD_OFF")]
    Off = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("SLOPE_ON_FIELD_ON")]
    On = 1,
  }

  /// <summary>
  /// 경사 표시-그린
  /// </summary>
  public enum SlopeOnGreen {
    /// <summary>
    /// Same Off = 0, On = 1 numbering as SlopeOnField. The two types are distinct, so assigning one
    /// to the other needs a cast.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("SLOPE_ON_GREEN_OFF")]
    Off = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("SLOPE_ON_GREEN_ON")]
    On = 1,
  }

  /// <summary>
  /// 속도 단위
  /// </summary>
  public enum SpeedUnit {
    /// <summary>
    /// MeterPerSecond is the 0 default. MilePerHour (1) and KilometerPerHour (2) follow in that
    /// order, not grouped by metric system.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("SPEED_UNIT_METER_PER_SECOND")]
    MeterPerSecond = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("SPEED_UNIT_MILE_PER_HOUR")]
    MilePerHour = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("SPEED_UNIT_KILOMETER_PER_HOUR")]
    KilometerPerHour = 2,
  }

  /// <summary>
  /// 스트로크 타입 정의
  /// </summary>
  public enum StrokeType {
    /// <summary>
    /// Swing is the 0 default, so a stroke record without a type reads back as Swing. Putting is 1,
    /// and values 2 to 6 cover the remaining kinds, with Filler last.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("STROKE_TYPE_SWING")]
    Swing = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("STROKE_TYPE_PUTTING")]
    Putting = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("STROKE_TYPE_PENALTY")]
    Penalty = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("STROKE_TYPE_UNPLAYABLE_LIE")]
    UnplayableLie = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("STROKE_TYPE_MULLIGAN")]
    Mulligan = 4,
    /// <summary>
    /// This Concede member of StrokeType has no typed link to the Concede enum declared above, so
    /// converting between the two takes explicit code.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("STROKE_TYPE_CONCEDE")]
    Concede = 5,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("STROKE_TYPE_FILLER")]
    Filler = 6,
  }

  /// <summary>
  /// 스윙 정보 표시
  /// </summary>
  public enum SwingInformationDisplay {
    /// <summary>
    /// Off/On toggle; Off = 0 is the unset value.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("SWING_INFORMATION_DISPLAY_OFF")]
    Off = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("SWING_INFORMATION_DISPLAY_ON")]
    On = 1,
  }

  /// <summary>
  /// 티 박스
  /// </summary>
  public enum TeeBox {
    /// <summary>
    /// Blue is the 0 default; the six tee colors run 0 to 5 in declaration order.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TEE_BOX_BLUE")]
    Blue = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TEE_BOX_WHITE")]
    White = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TEE_BOX_RED")]
    Red = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TEE_BOX_YELLOW")]
    Yellow = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TEE_BOX_BLACK")]
    Black = 4,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TEE_BOX_ORANGE")]
    Orange = 5,
  }

  /// <summary>
  /// Field terrain types
  /// </summary>
  public enum Terrain {
    /// <summary>
    /// Green is 0, so an unset terrain field reads back as Green. Fringe (8), HoleCup (9) and
    /// Hazard (10) come after TeeingGround (7), so Fringe is not numerically next to Green.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TERRAIN_GREEN")]
    Green = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TERRAIN_FAIRWAY")]
    Fairway = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TERRAIN_ROUGH")]
    Rough = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TERRAIN_OB")]
    Ob = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TERRAIN_BUNKER")]
    Bunker = 4,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TERRAIN_ROAD")]
    Road = 5,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TERRAIN_WATER")]
    Water = 6,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TERRAIN_TEEING_GROUND")]
    TeeingGround = 7,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TERRAIN_FRINGE")]
    Fringe = 8,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TERRAIN_HOLE_CUP")]
    HoleCup = 9,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("TERRAIN_HAZARD")]
    Hazard = 10,
  }

  /// <summary>
  /// Off/On toggle; Off = 0 is the unset value.
  /// </summary>
  public enum UsePassword {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("USE_PASSWORD_OFF")]
    Off = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("USE_PASSWORD_ON")]
    On = 1,
  }

  /// <summary>
  /// 비디오 품질
  /// </summary>
  public enum VideoQuality {
    /// <summary>
    /// Low = 0 through Ultra = 3 follow the order of the names, so values compare in the same order
    /// as the quality levels.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("VIDEO_QUALITY_LOW")]
    Low = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("VIDEO_QUALITY_MEDIUM")]
    Medium = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("VIDEO_QUALITY_HIGH")]
    High = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("VIDEO_QUALITY_ULTRA")]
    Ultra = 3,
  }

  /// <summary>
  /// 바람 세기
  /// </summary>
  public enum Wind {
    /// <summary>
    /// Calm through Strong are 0 to 3 and Random sits at 4, so a check such as value &gt;= Strong
    /// also matches Random.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("WIND_CALM")]
    Calm = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("WIND_LIGHT")]
    Light = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("WIND_MODERATE")]
    Moderate = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("WIND_STRONG")]
    Strong = 3,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("WIND_RANDOM")]
    Random = 4,
  }

  /// <summary>
  /// Standard is the 0 default for an unset model field; Pro and Premium follow at 1 and 2.
  /// </summary>
  public enum ZaltaRiaModel {
    /// <summary>
    /// 카탈로그에서 "일반형"을 의미 
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("ZALTARIA_MODEL_STANDARD")]
    Standard = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("ZALTARIA_MODEL_PRO")]
    Pro = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("ZALTARIA_MODEL_PREMIUM")]
    Premium = 2,
  }

  #endregion

}

#endregion Designer generated code
