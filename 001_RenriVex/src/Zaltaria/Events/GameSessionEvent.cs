#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zaltaria.Events {

  #region Messages
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class GameResumedEvent : pb::IMessage<GameResumedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "local_game_session_id" field.</summary>
    public const int LocalGameSessionIdFieldNumber = 1;
    private string localGameSessionId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string LocalGameSessionId {
      get { return localGameSessionId_; }
      set {
        localGameSessionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  /// <summary>
  ///game-local
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class GameSessionCreatedEvent : pb::IMessage<GameSessionCreatedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "local_game_session_id" field.</summary>
    public const int LocalGameSessionIdFieldNumber = 1;
    private string localGameSessionId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string LocalGameSessionId {
      get { return localGameSessionId_; }
      set {
        localGameSessionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class RemoteGameSessionLinkedEvent : pb::IMessage<RemoteGameSessionLinkedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "remote_game_session_id" field.</summary>
    public const int RemoteGameSessionIdFieldNumber = 1;
    private string remoteGameSessionId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string RemoteGameSessionId {
      get { return remoteGameSessionId_; }
      set {
        remoteGameSessionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class GameSessionStartedEvent : pb::IMessage<GameSessionStartedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "local_game_session_id" field.</summary>
    public const int LocalGameSessionIdFieldNumber = 1;
    private string localGameSessionId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string LocalGameSessionId {
      get { return localGameSessionId_; }
      set {
        localGameSessionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class GameSessionEndedEvent : pb::IMessage<GameSessionEndedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "local_game_session_id" field.</summary>
    public const int LocalGameSessionIdFieldNumber = 1;
    private string localGameSessionId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string LocalGameSessionId {
      get { return localGameSessionId_; }
      set {
        localGameSessionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  /// <summary>
  ///course
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class CourseSelectedEvent : pb::IMessage<CourseSelectedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "course_id" field.</summary>
    public const int CourseIdFieldNumber = 1;
    private string courseId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string CourseId {
      get { return courseId_; }
      set {
        courseId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "course_name" field.</summary>
    public const int CourseNameFieldNumber = 2;
    private string courseName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string CourseName {
      get { return courseName_; }
      set {
        courseName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayableHoleChangedEvent : pb::IMessage<PlayableHoleChangedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "hole_numbers" field.</summary>
    public const int HoleNumbersFieldNumber = 1;
    private static readonly pb::FieldCodec<int> _repeated_holeNumbers_codec
        = pb::FieldCodec.ForInt32(10);
    private readonly pbc::RepeatedField<int> holeNumbers_ = new pbc::RepeatedField<int>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<int> HoleNumbers {
      get { return holeNumbers_; }
    }

  }

  /// <summary>
  ///course-level: 이벤트에 course 정보 포함
  ///holes 미리 생성
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class CourseInitializedEvent : pb::IMessage<CourseInitializedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "course_id" field.</summary>
    public const int CourseIdFieldNumber = 1;
    private string courseId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string CourseId {
      get { return courseId_; }
      set {
        courseId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "course_name" field.</summary>
    public const int CourseNameFieldNumber = 2;
    private string courseName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string CourseName {
      get { return courseName_; }
      set {
        courseName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "playable_hole_numbers" field.</summary>
    public const int PlayableHoleNumbersFieldNumber = 3;
    private static readonly pb::FieldCodec<int> _repeated_playableHoleNumbers_codec
        = pb::FieldCodec.ForInt32(26);
    private readonly pbc::RepeatedField<int> playableHoleNumbers_ = new pbc::RepeatedField<int>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<int> PlayableHoleNumbers {
      get { return playableHoleNumbers_; }
    }

    /// <summary>Field number for the "holes" field.</summary>
    public const int HolesFieldNumber = 4;
    private static readonly pb::FieldCodec<global::Zaltaria.Events.HoleData> _repeated_holes_codec
        = pb::FieldCodec.ForMessage(34, global::Zaltaria.Events.HoleData.Parser);
    private readonly pbc::RepeatedField<global::Zaltaria.Events.HoleData> holes_ = new pbc::RepeatedField<global::Zaltaria.Events.HoleData>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::Zaltaria.Events.HoleData> Holes {
      get { return holes_; }
    }

  }

  /// <summary>
  ///player domain events
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayerListUpdatedEvent : pb::IMessage<PlayerListUpdatedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "players" field.</summary>
    public const int PlayersFieldNumber = 1;
    private static readonly pb::FieldCodec<global::Zaltaria.Events.PlayerData> _repeated_players_codec
        = pb::FieldCodec.ForMessage(10, global::Zaltaria.Events.PlayerData.Parser);
    private readonly pbc::RepeatedField<global::Zaltaria.Events.PlayerData> players_ = new pbc::RepeatedField<global::Zaltaria.Events.PlayerData>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::Zaltaria.Events.PlayerData> Players {
      get { return players_; }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayerAddedEvent : pb::IMessage<PlayerAddedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "player" field.</summary>
    public const int PlayerFieldNumber = 1;
    private global::Zaltaria.Events.PlayerData player_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Events.PlayerData Player {
      get { return player_; }
      set {
        player_ = value;
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayerUpdatedEvent : pb::IMessage<PlayerUpdatedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "player" field.</summary>
    public const int PlayerFieldNumber = 1;
    private global::Zaltaria.Events.PlayerData player_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Events.PlayerData Player {
      get { return player_; }
      set {
        player_ = value;
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayerRemovedEvent : pb::IMessage<PlayerRemovedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "player_id" field.</summary>
    public const int PlayerIdFieldNumber = 1;
    private string playerId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string PlayerId {
      get { return playerId_; }
      set {
        playerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  /// <summary>
  ///팀에 추가/삭제된 player의 id (relationship event)
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayerAddedToTeamEvent : pb::IMessage<PlayerAddedToTeamEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "team_id" field.</summary>
    public const int TeamIdFieldNumber = 1;
    private string teamId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string TeamId {
      get { return teamId_; }
      set {
        teamId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "player_id" field.</summary>
    public const int PlayerIdFieldNumber = 2;
    private string playerId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string PlayerId {
      get { return playerId_; }
      set {
        playerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayerRemovedFromTeamEvent : pb::IMessage<PlayerRemovedFromTeamEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "team_id" field.</summary>
    public const int TeamIdFieldNumber = 1;
    private string teamId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string TeamId {
      get { return teamId_; }
      set {
        teamId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "player_id" field.</summary>
    public const int PlayerIdFieldNumber = 2;
    private string playerId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string PlayerId {
      get { return playerId_; }
      set {
        playerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  /// <summary>
  ///team domain events
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class TeamListUpdatedEvent : pb::IMessage<TeamListUpdatedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "teams" field.</summary>
    public const int TeamsFieldNumber = 1;
    private static readonly pb::FieldCodec<global::Zaltaria.Events.TeamData> _repeated_teams_codec
        = pb::FieldCodec.ForMessage(10, global::Zaltaria.Events.TeamData.Parser);
    private readonly pbc::RepeatedField<global::Zaltaria.Events.TeamData> teams_ = new pbc::RepeatedField<global::Zaltaria.Events.TeamData>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::Zaltaria.Events.TeamData> Teams {
      get { return teams_; }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class TeamAddedEvent : pb::IMessage<TeamAddedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "team" field.</summary>
    public const int TeamFieldNumber = 1;
    private global::Zaltaria.Events.TeamData team_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Events.TeamData Team {
      get { return team_; }
      set {
        team_ = value;
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class TeamRemovedEvent : pb::IMessage<TeamRemovedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "team_id" field.</summary>
    public const int TeamIdFieldNumber = 1;
    private string teamId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string TeamId {
      get { return teamId_; }
      set {
        teamId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  /// <summary>
  ///stroke[hole_number][scorecard id] 추가/제거 이벤트
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class StrokeAddedEvent : pb::IMessage<StrokeAddedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "hole_number" field.</summary>
    public const int HoleNumberFieldNumber = 1;
    private int holeNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int HoleNumber {
      get { return holeNumber_; }
      set {
        holeNumber_ = value;
      }
    }

    /// <summary>Field number for the "scorecard_id" field.</summary>
    public const int ScorecardIdFieldNumber = 2;
    private string scorecardId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ScorecardId {
      get { return scorecardId_; }
      set {
        scorecardId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "stroke" field.</summary>
    public const int StrokeFieldNumber = 3;
    private global::Zaltaria.Events.StrokeData stroke_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Events.StrokeData Stroke {
      get { return stroke_; }
      set {
        stroke_ = value;
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class StrokeRemovedEvent : pb::IMessage<StrokeRemovedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "hole_number" field.</summary>
    public const int HoleNumberFieldNumber = 1;
    private int holeNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int HoleNumber {
      get { return holeNumber_; }
      set {
        holeNumber_ = value;
      }
    }

    /// <summary>Field number for the "scorecard_id" field.</summary>
    public const int ScorecardIdFieldNumber = 2;
    private string scorecardId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ScorecardId {
      get { return scorecardId_; }
      set {
        scorecardId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "stroke_id" field.</summary>
    public const int StrokeIdFieldNumber = 3;
    private string strokeId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string StrokeId {
      get { return strokeId_; }
      set {
        strokeId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class MulliganPerformedEvent : pb::IMessage<MulliganPerformedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "hole_number" field.</summary>
    public const int HoleNumberFieldNumber = 1;
    private int holeNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int HoleNumber {
      get { return holeNumber_; }
      set {
        holeNumber_ = value;
      }
    }

    /// <summary>Field number for the "player_id" field.</summary>
    public const int PlayerIdFieldNumber = 2;
    private string playerId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string PlayerId {
      get { return playerId_; }
      set {
        playerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "stroke_id" field.</summary>
    public const int StrokeIdFieldNumber = 3;
    private string strokeId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string StrokeId {
      get { return strokeId_; }
      set {
        strokeId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  /// <summary>
  ///hole[hole_number] 전체 삭제
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class HoleResetEvent : pb::IMessage<HoleResetEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "hole_number" field.</summary>
    public const int HoleNumberFieldNumber = 1;
    private int holeNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int HoleNumber {
      get { return holeNumber_; }
      set {
        holeNumber_ = value;
      }
    }

  }

  /// <summary>
  ///특정 hole[hole_number], Scorecard[scorecard_id] 전체 삭제
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class HoleScoreResetEvent : pb::IMessage<HoleScoreResetEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "hole_number" field.</summary>
    public const int HoleNumberFieldNumber = 1;
    private int holeNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int HoleNumber {
      get { return holeNumber_; }
      set {
        holeNumber_ = value;
      }
    }

    /// <summary>Field number for the "scorecard_id" field.</summary>
    public const int ScorecardIdFieldNumber = 2;
    private string scorecardId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ScorecardId {
      get { return scorecardId_; }
      set {
        scorecardId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  /// <summary>
  ///hole-level
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class HoleStartedEvent : pb::IMessage<HoleStartedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "hole_number" field.</summary>
    public const int HoleNumberFieldNumber = 1;
    private int holeNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int HoleNumber {
      get { return holeNumber_; }
      set {
        holeNumber_ = value;
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class HoleEndedEvent : pb::IMessage<HoleEndedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "hole_number" field.</summary>
    public const int HoleNumberFieldNumber = 1;
    private int holeNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int HoleNumber {
      get { return holeNumber_; }
      set {
        holeNumber_ = value;
      }
    }

  }

  /// <summary>
  ///player
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayerTurnSetEvent : pb::IMessage<PlayerTurnSetEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "player_id" field.</summary>
    public const int PlayerIdFieldNumber = 1;
    private string playerId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string PlayerId {
      get { return playerId_; }
      set {
        playerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayerSkippedEvent : pb::IMessage<PlayerSkippedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "player_id" field.</summary>
    public const int PlayerIdFieldNumber = 1;
    private string playerId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string PlayerId {
      get { return playerId_; }
      set {
        playerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  /// <summary>
  ///onboarding/game config
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class GameTypeSelectedEvent : pb::IMessage<GameTypeSelectedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "game_type" field.</summary>
    public const int GameTypeFieldNumber = 1;
    private global::Zaltaria.Common.GameType gameType_ = global::Zaltaria.Common.GameType.Undefined;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Common.GameType GameType {
      get { return gameType_; }
      set {
        gameType_ = value;
      }
    }

    /// <summary>Field number for the "game_sub_type" field.</summary>
    public const int GameSubTypeFieldNumber = 2;
    private global::Zaltaria.Common.GameSubType gameSubType_ = global::Zaltaria.Common.GameSubType.Undefined;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Common.GameSubType GameSubType {
      get { return gameSubType_; }
      set {
        gameSubType_ = value;
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class TournamentSelectedEvent : pb::IMessage<TournamentSelectedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "tournament_id" field.</summary>
    public const int TournamentIdFieldNumber = 1;
    private string tournamentId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string TournamentId {
      get { return tournamentId_; }
      set {
        tournamentId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "tournament_name" field.</summary>
    public const int TournamentNameFieldNumber = 2;
    private string tournamentName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string TournamentName {
      get { return tournamentName_; }
      set {
        tournamentName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class ChallengeSelectedEvent : pb::IMessage<ChallengeSelectedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "challenge_id" field.</summary>
    public const int ChallengeIdFieldNumber = 1;
    private string challengeId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ChallengeId {
      get { return challengeId_; }
      set {
        challengeId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "challenge_name" field.</summary>
    public const int ChallengeNameFieldNumber = 2;
    private string challengeName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ChallengeName {
      get { return challengeName_; }
      set {
        challengeName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class LeagueSelectedEvent : pb::IMessage<LeagueSelectedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "league_id" field.</summary>
    public const int LeagueIdFieldNumber = 1;
    private string leagueId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string LeagueId {
      get { return leagueId_; }
      set {
        leagueId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "league_name" field.</summary>
    public const int LeagueNameFieldNumber = 2;
    private string leagueName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string LeagueName {
      get { return leagueName_; }
      set {
        leagueName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class MinigameSelectedEvent : pb::IMessage<MinigameSelectedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "minigame_id" field.</summary>
    public const int MinigameIdFieldNumber = 1;
    private string minigameId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string MinigameId {
      get { return minigameId_; }
      set {
        minigameId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "minigame_name" field.</summary>
    public const int MinigameNameFieldNumber = 2;
    private string minigameName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string MinigameName {
      get { return minigameName_; }
      set {
        minigameName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

  }

  /// <summary>
  ///config change events
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class DynamicConfigChangedEvent : pb::IMessage<DynamicConfigChangedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "config" field.</summary>
    public const int ConfigFieldNumber = 1;
    private global::Zaltaria.Domain.DynamicsConfig config_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Domain.DynamicsConfig Config {
      get { return config_; }
      set {
        config_ = value;
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class GameConfigChangedEvent : pb::IMessage<GameConfigChangedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "config" field.</summary>
    public const int ConfigFieldNumber = 1;
    private global::Zaltaria.Domain.GameConfig config_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Domain.GameConfig Config {
      get { return config_; }
      set {
        config_ = value;
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class SystemConfigChangedEvent : pb::IMessage<SystemConfigChangedEvent>
      , pb::IBufferMessage
  {
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>Field number for the "config" field.</summary>
    public const int ConfigFieldNumber = 1;
    private global::Zaltaria.Domain.SystemConfig config_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Domain.SystemConfig Config {
      get { return config_; }
      set {
        config_ = value;
      }
    }

  }

  #endregion

}

#endregion Designer generated code
