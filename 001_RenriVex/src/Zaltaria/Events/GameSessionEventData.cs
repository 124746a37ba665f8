using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace Zaltaria.Events
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class GameSessionEventData : IMessage<GameSessionEventData>, IBufferMessage
    {
        private static readonly MessageParser<GameSessionEventData> _parser = new MessageParser<GameSessionEventData>(() => new GameSessionEventData());
        private UnknownFieldSet _unknownFields;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<GameSessionEventData> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return EventDataReflection.Descriptor.MessageTypes[4]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public GameSessionEventData()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public GameSessionEventData(GameSessionEventData other) : this()
        {
            gameResumed_ = other.gameResumed_ != null ? other.gameResumed_.Clone() : null;
            gameSessionCreated_ = other.gameSessionCreated_ != null ? other.gameSessionCreated_.Clone() : null;
            gameSessionStarted_ = other.gameSessionStarted_ != null ? other.gameSessionStarted_.Clone() : null;
            gameSessionEnded_ = other.gameSessionEnded_ != null ? other.gameSessionEnded_.Clone() : null;
            remoteGameSessionLinked_ = other.remoteGameSessionLinked_ != null ? other.remoteGameSessionLinked_.Clone() : null;
            courseSelected_ = other.courseSelected_ != null ? other.courseSelected_.Clone() : null;
            playableHoleChanged_ = other.playableHoleChanged_ != null ? other.playableHoleChanged_.Clone() : null;
            courseInitialized_ = other.courseInitialized_ != null ? other.courseInitialized_.Clone() : null;
            playerListUpdated_ = other.playerListUpdated_ != null ? other.playerListUpdated_.Clone() : null;
            playerAdded_ = other.playerAdded_ != null ? other.playerAdded_.Clone() : null;
            playerUpdated_ = other.playerUpdated_ != null ? other.playerUpdated_.Clone() : null;
            playerRemoved_ = other.playerRemoved_ != null ? other.playerRemoved_.Clone() : null;
            playerAddedToTeam_ = other.playerAddedToTeam_ != null ? other.playerAddedToTeam_.Clone() : null;
            playerRemovedFromTeam_ = other.playerRemovedFromTeam_ != null ? other.playerRemovedFromTeam_.Clone() : null;
            teamListUpdated_ = other.teamListUpdated_ != null ? other.teamListUpdated_.Clone() : null;
            teamAdded_ = other.teamAdded_ != null ? other.teamAdded_.Clone() : null;
            teamRemoved_ = other.teamRemoved_ != null ? other.teamRemoved_.Clone() : null;
            strokeAdded_ = other.strokeAdded_ != null ? other.strokeAdded_.Clone() : null;
            strokeRemoved_ = other.strokeRemoved_ != null ? other.strokeRemoved_.Clone() : null;
            mulliganPerformed_ = other.mulliganPerformed_ != null ? other.mulliganPerformed_.Clone() : null;
            holeReset_ = other.holeReset_ != null ? other.holeReset_.Clone() : null;
            holeScoreReset_ = other.holeScoreReset_ != null ? other.holeScoreReset_.Clone() : null;
            holeStarted_ = other.holeStarted_ != null ? other.holeStarted_.Clone() : null;
            holeEnded_ = other.holeEnded_ != null ? other.holeEnded_.Clone() : null;
            playerTurnSet_ = other.playerTurnSet_ != null ? other.playerTurnSet_.Clone() : null;
            playerSkipped_ = other.playerSkipped_ != null ? other.playerSkipped_.Clone() : null;
            gameTypeSelected_ = other.gameTypeSelected_ != null ? other.gameTypeSelected_.Clone() : null;
            tournamentSelected_ = other.tournamentSelected_ != null ? other.tournamentSelected_.Clone() : null;
            minigameSelected_ = other.minigameSelected_ != null ? other.minigameSelected_.Clone() : null;
            challengeSelected_ = other.challengeSelected_ != null ? other.challengeSelected_.Clone() : null;
            leagueSelected_ = other.leagueSelected_ != null ? other.leagueSelected_.Clone() : null;
            dynamicConfigChanged_ = other.dynamicConfigChanged_ != null ? other.dynamicConfigChanged_.Clone() : null;
            gameConfigChanged_ = other.gameConfigChanged_ != null ? other.gameConfigChanged_.Clone() : null;
            systemConfigChanged_ = other.systemConfigChanged_ != null ? other.systemConfigChanged_.Clone() : null;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public GameSessionEventData Clone()
        {
            return new GameSessionEventData(this);
        }

        public const int GameResumedFieldNumber = 100;
        private GameResumedEvent gameResumed_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public GameResumedEvent GameResumed
        {
            get { return gameResumed_; }
            set { gameResumed_ = value; }
        }

        public const int GameSessionCreatedFieldNumber = 101;
        private GameSessionCreatedEvent gameSessionCreated_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public GameSessionCreatedEvent GameSessionCreated
        {
            get { return gameSessionCreated_; }
            set { gameSessionCreated_ = value; }
        }

        public const int GameSessionStartedFieldNumber = 102;
        private GameSessionStartedEvent gameSessionStarted_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public GameSessionStartedEvent GameSessionStarted
        {
            get { return gameSessionStarted_; }
            set { gameSessionStarted_ = value; }
        }

        public const int GameSessionEndedFieldNumber = 103;
        private GameSessionEndedEvent gameSessionEnded_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public GameSessionEndedEvent GameSessionEnded
        {
            get { return gameSessionEnded_; }
            set { gameSessionEnded_ = value; }
        }

        public const int RemoteGameSessionLinkedFieldNumber = 104;
        private RemoteGameSessionLinkedEvent remoteGameSessionLinked_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RemoteGameSessionLinkedEvent RemoteGameSessionLinked
        {
            get { return remoteGameSessionLinked_; }
            set { remoteGameSessionLinked_ = value; }
        }

        public const int CourseSelectedFieldNumber = 110;
        private CourseSelectedEvent courseSelected_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public CourseSelectedEvent CourseSelected
        {
            get { return courseSelected_; }
            set { courseSelected_ = value; }
        }

        public const int PlayableHoleChangedFieldNumber = 111;
        private PlayableHoleChangedEvent playableHoleChanged_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayableHoleChangedEvent PlayableHoleChanged
        {
            get { return playableHoleChanged_; }
            set { playableHoleChanged_ = value; }
        }

        public const int CourseInitializedFieldNumber = 112;
        private CourseInitializedEvent courseInitialized_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public CourseInitializedEvent CourseInitialized
        {
            get { return courseInitialized_; }
            set { courseInitialized_ = value; }
        }

        public const int PlayerListUpdatedFieldNumber = 120;
        private PlayerListUpdatedEvent playerListUpdated_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayerListUpdatedEvent PlayerListUpdated
        {
            get { return playerListUpdated_; }
            set { playerListUpdated_ = value; }
        }

        public const int PlayerAddedFieldNumber = 121;
        private PlayerAddedEvent playerAdded_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayerAddedEvent PlayerAdded
        {
            get { return playerAdded_; }
            set { playerAdded_ = value; }
        }

        public const int PlayerUpdatedFieldNumber = 122;
        private PlayerUpdatedEvent playerUpdated_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayerUpdatedEvent PlayerUpdated
        {
            get { return playerUpdated_; }
            set { playerUpdated_ = value; }
        }

        public const int PlayerRemovedFieldNumber = 123;
        private PlayerRemovedEvent playerRemoved_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayerRemovedEvent PlayerRemoved
        {
            get { return playerRemoved_; }
            set { playerRemoved_ = value; }
        }

        public const int PlayerAddedToTeamFieldNumber = 124;
        private PlayerAddedToTeamEvent playerAddedToTeam_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayerAddedToTeamEvent PlayerAddedToTeam
        {
            get { return playerAddedToTeam_; }
            set { playerAddedToTeam_ = value; }
        }

        public const int PlayerRemovedFromTeamFieldNumber = 125;
        private PlayerRemovedFromTeamEvent playerRemovedFromTeam_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayerRemovedFromTeamEvent PlayerRemovedFromTeam
        {
            get { return playerRemovedFromTeam_; }
            set { playerRemovedFromTeam_ = value; }
        }

        public const int TeamListUpdatedFieldNumber = 130;
        private TeamListUpdatedEvent teamListUpdated_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public TeamListUpdatedEvent TeamListUpdated
        {
            get { return teamListUpdated_; }
            set { teamListUpdated_ = value; }
        }

        public const int TeamAddedFieldNumber = 131;
        private TeamAddedEvent teamAdded_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public TeamAddedEvent TeamAdded
        {
            get { return teamAdded_; }
            set { teamAdded_ = value; }
        }

        public const int TeamRemovedFieldNumber = 132;
        private TeamRemovedEvent teamRemoved_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public TeamRemovedEvent TeamRemoved
        {
            get { return teamRemoved_; }
            set { teamRemoved_ = value; }
        }

        public const int StrokeAddedFieldNumber = 140;
        private StrokeAddedEvent strokeAdded_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public StrokeAddedEvent StrokeAdded
        {
            get { return strokeAdded_; }
            set { strokeAdded_ = value; }
        }

        public const int StrokeRemovedFieldNumber = 141;
        private StrokeRemovedEvent strokeRemoved_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public StrokeRemovedEvent StrokeRemoved
        {
            get { return strokeRemoved_; }
            set { strokeRemoved_ = value; }
        }

        public const int MulliganPerformedFieldNumber = 142;
        private MulliganPerformedEvent mulliganPerformed_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public MulliganPerformedEvent MulliganPerformed
        {
            get { return mulliganPerformed_; }
            set { mulliganPerformed_ = value; }
        }

        public const int HoleResetFieldNumber = 150;
        private HoleResetEvent holeReset_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public HoleResetEvent HoleReset
        {
            get { return holeReset_; }
            set { holeReset_ = value; }
        }

        public const int HoleScoreResetFieldNumber = 151;
        private HoleScoreResetEvent holeScoreReset_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public HoleScoreResetEvent HoleScoreReset
        {
            get { return holeScoreReset_; }
            set { holeScoreReset_ = value; }
        }

        public const int HoleStartedFieldNumber = 152;
        private HoleStartedEvent holeStarted_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public HoleStartedEvent HoleStarted
        {
            get { return holeStarted_; }
            set { holeStarted_ = value; }
        }

        public const int HoleEndedFieldNumber = 153;
        private HoleEndedEvent holeEnded_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public HoleEndedEvent HoleEnded
        {
            get { return holeEnded_; }
            set { holeEnded_ = value; }
        }

        public const int PlayerTurnSetFieldNumber = 160;
        private PlayerTurnSetEvent playerTurnSet_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayerTurnSetEvent PlayerTurnSet
        {
            get { return playerTurnSet_; }
            set { playerTurnSet_ = value; }
        }

        public const int PlayerSkippedFieldNumber = 161;
        private PlayerSkippedEvent playerSkipped_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public PlayerSkippedEvent PlayerSkipped
        {
            get { return playerSkipped_; }
            set { playerSkipped_ = value; }
        }

        public const int GameTypeSelectedFieldNumber = 170;
        private GameTypeSelectedEvent gameTypeSelected_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public GameTypeSelectedEvent GameTypeSelected
        {
            get { return gameTypeSelected_; }
            set { gameTypeSelected_ = value; }
        }

        public const int TournamentSelectedFieldNumber = 171;
        private TournamentSelectedEvent tournamentSelected_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public TournamentSelectedEvent TournamentSelected
        {
            get { return tournamentSelected_; }
            set { tournamentSelected_ = value; }
        }

        public const int MinigameSelectedFieldNumber = 172;
        private MinigameSelectedEvent minigameSelected_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public MinigameSelectedEvent MinigameSelected
        {
            get { return minigameSelected_; }
            set { minigameSelected_ = value; }
        }

        public const int ChallengeSelectedFieldNumber = 173;
        private ChallengeSelectedEvent challengeSelected_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ChallengeSelectedEvent ChallengeSelected
        {
            get { return challengeSelected_; }
            set { challengeSelected_ = value; }
        }

        public const int LeagueSelectedFieldNumber = 174;
        private LeagueSelectedEvent leagueSelected_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public LeagueSelectedEvent LeagueSelected
        {
            get { return leagueSelected_; }
            set { leagueSelected_ = value; }
        }

        public const int DynamicConfigChangedFieldNumber = 180;
        private DynamicConfigChangedEvent dynamicConfigChanged_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public DynamicConfigChangedEvent DynamicConfigChanged
        {
            get { return dynamicConfigChanged_; }
            set { dynamicConfigChanged_ = value; }
        }

        public const int GameConfigChangedFieldNumber = 181;
        private GameConfigChangedEvent gameConfigChanged_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public GameConfigChangedEvent GameConfigChanged
        {
            get { return gameConfigChanged_; }
            set { gameConfigChanged_ = value; }
        }

        public const int SystemConfigChangedFieldNumber = 182;
        private SystemConfigChangedEvent systemConfigChanged_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SystemConfigChangedEvent SystemConfigChanged
        {
            get { return systemConfigChanged_; }
            set { systemConfigChanged_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as GameSessionEventData);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(GameSessionEventData other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (!object.Equals(GameResumed, other.GameResumed)) return false;
            if (!object.Equals(GameSessionCreated, other.GameSessionCreated)) return false;
            if (!object.Equals(GameSessionStarted, other.GameSessionStarted)) return false;
            if (!object.Equals(GameSessionEnded, other.GameSessionEnded)) return false;
            if (!object.Equals(RemoteGameSessionLinked, other.RemoteGameSessionLinked)) return false;
            if (!object.Equals(CourseSelected, other.CourseSelected)) return false;
            if (!object.Equals(PlayableHoleChanged, other.PlayableHoleChanged)) return false;
            if (!object.Equals(CourseInitialized, other.CourseInitialized)) return false;
            if (!object.Equals(PlayerListUpdated, other.PlayerListUpdated)) return false;
            if (!object.Equals(PlayerAdded, other.PlayerAdded)) return false;
            if (!object.Equals(PlayerUpdated, other.PlayerUpdated)) return false;
            if (!object.Equals(PlayerRemoved, other.PlayerRemoved)) return false;
            if (!object.Equals(PlayerAddedToTeam, other.PlayerAddedToTeam)) return false;
            if (!object.Equals(PlayerRemovedFromTeam, other.PlayerRemovedFromTeam)) return false;
            if (!object.Equals(TeamListUpdated, other.TeamListUpdated)) return false;
            if (!object.Equals(TeamAdded, other.TeamAdded)) return false;
            if (!object.Equals(TeamRemoved, other.TeamRemoved)) return false;
            if (!object.Equals(StrokeAdded, other.StrokeAdded)) return false;
            if (!object.Equals(StrokeRemoved, other.StrokeRemoved)) return false;
            if (!object.Equals(MulliganPerformed, other.MulliganPerformed)) return false;
            if (!object.Equals(HoleReset, other.HoleReset)) return false;
            if (!object.Equals(HoleScoreReset, other.HoleScoreReset)) return false;
            if (!object.Equals(HoleStarted, other.HoleStarted)) return false;
            if (!object.Equals(HoleEnded, other.HoleEnded)) return false;
            if (!object.Equals(PlayerTurnSet, other.PlayerTurnSet)) return false;
            if (!object.Equals(PlayerSkipped, other.PlayerSkipped)) return false;
            if (!object.Equals(GameTypeSelected, other.GameTypeSelected)) return false;
            if (!object.Equals(TournamentSelected, other.TournamentSelected)) return false;
            if (!object.Equals(MinigameSelected, other.MinigameSelected)) return false;
            if (!object.Equals(ChallengeSelected, other.ChallengeSelected)) return false;
            if (!object.Equals(LeagueSelected, other.LeagueSelected)) return false;
            if (!object.Equals(DynamicConfigChanged, other.DynamicConfigChanged)) return false;
            if (!object.Equals(GameConfigChanged, other.GameConfigChanged)) return false;
            if (!object.Equals(SystemConfigChanged, other.SystemConfigChanged)) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (gameResumed_ != null) hash ^= GameResumed.GetHashCode();
            if (gameSessionCreated_ != null) hash ^= GameSessionCreated.GetHashCode();
            if (gameSessionStarted_ != null) hash ^= GameSessionStarted.GetHashCode();
            if (gameSessionEnded_ != null) hash ^= GameSessionEnded.GetHashCode();
            if (remoteGameSessionLinked_ != null) hash ^= RemoteGameSessionLinked.GetHashCode();
            if (courseSelected_ != null) hash ^= CourseSelected.GetHashCode();
            if (playableHoleChanged_ != null) hash ^= PlayableHoleChanged.GetHashCode();
            if (courseInitialized_ != null) hash ^= CourseInitialized.GetHashCode();
            if (playerListUpdated_ != null) hash ^= PlayerListUpdated.GetHashCode();
            if (playerAdded_ != null) hash ^= PlayerAdded.GetHashCode();
            if (playerUpdated_ != null) hash ^= PlayerUpdated.GetHashCode();
            if (playerRemoved_ != null) hash ^= PlayerRemoved.GetHashCode();
            if (playerAddedToTeam_ != null) hash ^= PlayerAddedToTeam.GetHashCode();
            if (playerRemovedFromTeam_ != null) hash ^= PlayerRemovedFromTeam.GetHashCode();
            if (teamListUpdated_ != null) hash ^= TeamListUpdated.GetHashCode();
            if (teamAdded_ != null) hash ^= TeamAdded.GetHashCode();
            if (teamRemoved_ != null) hash ^= TeamRemoved.GetHashCode();
            if (strokeAdded_ != null) hash ^= StrokeAdded.GetHashCode();
            if (strokeRemoved_ != null) hash ^= StrokeRemoved.GetHashCode();
            if (mulliganPerformed_ != null) hash ^= MulliganPerformed.GetHashCode();
            if (holeReset_ != null) hash ^= HoleReset.GetHashCode();
            if (holeScoreReset_ != null) hash ^= HoleScoreReset.GetHashCode();
            if (holeStarted_ != null) hash ^= HoleStarted.GetHashCode();
            if (holeEnded_ != null) hash ^= HoleEnded.GetHashCode();
            if (playerTurnSet_ != null) hash ^= PlayerTurnSet.GetHashCode();
            if (playerSkipped_ != null) hash ^= PlayerSkipped.GetHashCode();
            if (gameTypeSelected_ != null) hash ^= GameTypeSelected.GetHashCode();
            if (tournamentSelected_ != null) hash ^= TournamentSelected.GetHashCode();
            if (minigameSelected_ != null) hash ^= MinigameSelected.GetHashCode();
            if (challengeSelected_ != null) hash ^= ChallengeSelected.GetHashCode();
            if (leagueSelected_ != null) hash ^= LeagueSelected.GetHashCode();
            if (dynamicConfigChanged_ != null) hash ^= DynamicConfigChanged.GetHashCode();
            if (gameConfigChanged_ != null) hash ^= GameConfigChanged.GetHashCode();
            if (systemConfigChanged_ != null) hash ^= SystemConfigChanged.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (gameResumed_ != null)
            {
                output.WriteRawTag(162, 6);
                output.WriteMessage(GameResumed);
            }
            if (gameSessionCreated_ != null)
            {
                output.WriteRawTag(170, 6);
                output.WriteMessage(GameSessionCreated);
            }
            if (gameSessionStarted_ != null)
            {
                output.WriteRawTag(178, 6);
                output.WriteMessage(GameSessionStarted);
            }
            if (gameSessionEnded_ != null)
            {
                output.WriteRawTag(186, 6);
                output.WriteMessage(GameSessionEnded);
            }
            if (remoteGameSessionLinked_ != null)
            {
                output.WriteRawTag(194, 6);
                output.WriteMessage(RemoteGameSessionLinked);
            }
            if (courseSelected_ != null)
            {
                output.WriteRawTag(242, 6);
                output.WriteMessage(CourseSelected);
            }
            if (playableHoleChanged_ != null)
            {
                output.WriteRawTag(250, 6);
                output.WriteMessage(PlayableHoleChanged);
            }
            if (courseInitialized_ != null)
            {
                output.WriteRawTag(130, 7);
                output.WriteMessage(CourseInitialized);
            }
            if (playerListUpdated_ != null)
            {
                output.WriteRawTag(194, 7);
                output.WriteMessage(PlayerListUpdated);
            }
            if (playerAdded_ != null)
            {
                output.WriteRawTag(202, 7);
                output.WriteMessage(PlayerAdded);
            }
            if (playerUpdated_ != null)
            {
                output.WriteRawTag(210, 7);
                output.WriteMessage(PlayerUpdated);
            }
            if (playerRemoved_ != null)
            {
                output.WriteRawTag(218, 7);
                output.WriteMessage(PlayerRemoved);
            }
            if (playerAddedToTeam_ != null)
            {
                output.WriteRawTag(226, 7);
                output.WriteMessage(PlayerAddedToTeam);
            }
            if (playerRemovedFromTeam_ != null)
            {
                output.WriteRawTag(234, 7);
                output.WriteMessage(PlayerRemovedFromTeam);
            }
            if (teamListUpdated_ != null)
            {
                output.WriteRawTag(146, 8);
                output.WriteMessage(TeamListUpdated);
            }
            if (teamAdded_ != null)
            {
                output.WriteRawTag(154, 8);
                output.WriteMessage(TeamAdded);
            }
            if (teamRemoved_ != null)
            {
                output.WriteRawTag(162, 8);
                output.WriteMessage(TeamRemoved);
            }
            if (strokeAdded_ != null)
            {
                output.WriteRawTag(226, 8);
                output.WriteMessage(StrokeAdded);
            }
            if (strokeRemoved_ != null)
            {
                output.WriteRawTag(234, 8);
                output.WriteMessage(StrokeRemoved);
            }
            if (mulliganPerformed_ != null)
            {
                output.WriteRawTag(242, 8);
                output.WriteMessage(MulliganPerformed);
            }
            if (holeReset_ != null)
            {
                output.WriteRawTag(178, 9);
                output.WriteMessage(HoleReset);
            }
            if (holeScoreReset_ != null)
            {
                output.WriteRawTag(186, 9);
                output.WriteMessage(HoleScoreReset);
            }
            if (holeStarted_ != null)
            {
                output.WriteRawTag(194, 9);
                output.WriteMessage(HoleStarted);
            }
            if (holeEnded_ != null)
            {
                output.WriteRawTag(202, 9);
                output.WriteMessage(HoleEnded);
            }
            if (playerTurnSet_ != null)
            {
                output.WriteRawTag(130, 10);
                output.WriteMessage(PlayerTurnSet);
            }
            if (playerSkipped_ != null)
            {
                output.WriteRawTag(138, 10);
                output.WriteMessage(PlayerSkipped);
            }
            if (gameTypeSelected_ != null)
            {
                output.WriteRawTag(210, 10);
                output.WriteMessage(GameTypeSelected);
            }
            if (tournamentSelected_ != null)
            {
                output.WriteRawTag(218, 10);
                output.WriteMessage(TournamentSelected);
            }
            if (minigameSelected_ != null)
            {
                output.WriteRawTag(226, 10);
                output.WriteMessage(MinigameSelected);
            }
            if (challengeSelected_ != null)
            {
                output.WriteRawTag(234, 10);
                output.WriteMessage(ChallengeSelected);
            }
            if (leagueSelected_ != null)
            {
                output.WriteRawTag(242, 10);
                output.WriteMessage(LeagueSelected);
            }
            if (dynamicConfigChanged_ != null)
            {
                output.WriteRawTag(162, 11);
                output.WriteMessage(DynamicConfigChanged);
            }
            if (gameConfigChanged_ != null)
            {
                output.WriteRawTag(170, 11);
                output.WriteMessage(GameConfigChanged);
            }
            if (systemConfigChanged_ != null)
            {
                output.WriteRawTag(178, 11);
                output.WriteMessage(SystemConfigChanged);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (gameResumed_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(GameResumed);
            if (gameSessionCreated_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(GameSessionCreated);
            if (gameSessionStarted_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(GameSessionStarted);
            if (gameSessionEnded_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(GameSessionEnded);
            if (remoteGameSessionLinked_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(RemoteGameSessionLinked);
            if (courseSelected_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(CourseSelected);
            if (playableHoleChanged_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(PlayableHoleChanged);
            if (courseInitialized_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(CourseInitialized);
            if (playerListUpdated_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(PlayerListUpdated);
            if (playerAdded_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(PlayerAdded);
            if (playerUpdated_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(PlayerUpdated);
            if (playerRemoved_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(PlayerRemoved);
            if (playerAddedToTeam_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(PlayerAddedToTeam);
            if (playerRemovedFromTeam_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(PlayerRemovedFromTeam);
            if (teamListUpdated_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(TeamListUpdated);
            if (teamAdded_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(TeamAdded);
            if (teamRemoved_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(TeamRemoved);
            if (strokeAdded_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(StrokeAdded);
            if (strokeRemoved_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(StrokeRemoved);
            if (mulliganPerformed_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(MulliganPerformed);
            if (holeReset_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(HoleReset);
            if (holeScoreReset_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(HoleScoreReset);
            if (holeStarted_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(HoleStarted);
            if (holeEnded_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(HoleEnded);
            if (playerTurnSet_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(PlayerTurnSet);
            if (playerSkipped_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(PlayerSkipped);
            if (gameTypeSelected_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(GameTypeSelected);
            if (tournamentSelected_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(TournamentSelected);
            if (minigameSelected_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(MinigameSelected);
            if (challengeSelected_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(ChallengeSelected);
            if (leagueSelected_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(LeagueSelected);
            if (dynamicConfigChanged_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(DynamicConfigChanged);
            if (gameConfigChanged_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(GameConfigChanged);
            if (systemConfigChanged_ != null) size += 2 + CodedOutputStream.ComputeMessageSize(SystemConfigChanged);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(GameSessionEventData other)
        {
            if (other == null)
            {
                return;
            }
            if (other.gameResumed_ != null)
            {
                if (gameResumed_ == null) GameResumed = new GameResumedEvent();
                GameResumed.MergeFrom(other.GameResumed);
            }
            if (other.gameSessionCreated_ != null)
            {
                if (gameSessionCreated_ == null) GameSessionCreated = new GameSessionCreatedEvent();
                GameSessionCreated.MergeFrom(other.GameSessionCreated);
            }
            if (other.gameSessionStarted_ != null)
            {
                if (gameSessionStarted_ == null) GameSessionStarted = new GameSessionStartedEvent();
                GameSessionStarted.MergeFrom(other.GameSessionStarted);
            }
            if (other.gameSessionEnded_ != null)
            {
                if (gameSessionEnded_ == null) GameSessionEnded = new GameSessionEndedEvent();
                GameSessionEnded.MergeFrom(other.GameSessionEnded);
            }
            if (other.remoteGameSessionLinked_ != null)
            {
                if (remoteGameSessionLinked_ == null) RemoteGameSessionLinked = new RemoteGameSessionLinkedEvent();
                RemoteGameSessionLinked.MergeFrom(other.RemoteGameSessionLinked);
            }
            if (other.courseSelected_ != null)
            {
                if (courseSelected_ == null) CourseSelected = new CourseSelectedEvent();
                CourseSelected.MergeFrom(other.CourseSelected);
            }
            if (other.playableHoleChanged_ != null)
            {
                if (playableHoleChanged_ == null) PlayableHoleChanged = new PlayableHoleChangedEvent();
                PlayableHoleChanged.MergeFrom(other.PlayableHoleChanged);
            }
            if (other.courseInitialized_ != null)
            {
                if (courseInitialized_ == null) CourseInitialized = new CourseInitializedEvent();
                CourseInitialized.MergeFrom(other.CourseInitialized);
            }
            if (other.playerListUpdated_ != null)
            {
                if (playerListUpdated_ == null) PlayerListUpdated = new PlayerListUpdatedEvent();
                PlayerListUpdated.MergeFrom(other.PlayerListUpdated);
            }
            if (other.playerAdded_ != null)
            {
                if (playerAdded_ == null) PlayerAdded = new PlayerAddedEvent();
                PlayerAdded.MergeFrom(other.PlayerAdded);
            }
            if (other.playerUpdated_ != null)
            {
                if (playerUpdated_ == null) PlayerUpdated = new PlayerUpdatedEvent();
                PlayerUpdated.MergeFrom(other.PlayerUpdated);
            }
            if (other.playerRemoved_ != null)
            {
                if (playerRemoved_ == null) PlayerRemoved = new PlayerRemovedEvent();
                PlayerRemoved.MergeFrom(other.PlayerRemoved);
            }
            if (other.playerAddedToTeam_ != null)
            {
                if (playerAddedToTeam_ == null) PlayerAddedToTeam = new PlayerAddedToTeamEvent();
                PlayerAddedToTeam.MergeFrom(other.PlayerAddedToTeam);
            }
            if (other.playerRemovedFromTeam_ != null)
            {
                if (playerRemovedFromTeam_ == null) PlayerRemovedFromTeam = new PlayerRemovedFromTeamEvent();
                PlayerRemovedFromTeam.MergeFrom(other.PlayerRemovedFromTeam);
            }
            if (other.teamListUpdated_ != null)
            {
                if (teamListUpdated_ == null) TeamListUpdated = new TeamListUpdatedEvent();
                TeamListUpdated.MergeFrom(other.TeamListUpdated);
            }
            if (other.teamAdded_ != null)
            {
                if (teamAdded_ == null) TeamAdded = new TeamAddedEvent();
                TeamAdded.MergeFrom(other.TeamAdded);
            }
            if (other.teamRemoved_ != null)
            {
                if (teamRemoved_ == null) TeamRemoved = new TeamRemovedEvent();
                TeamRemoved.MergeFrom(other.TeamRemoved);
            }
            if (other.strokeAdded_ != null)
            {
                if (strokeAdded_ == null) StrokeAdded = new StrokeAddedEvent();
                StrokeAdded.MergeFrom(other.StrokeAdded);
            }
            if (other.strokeRemoved_ != null)
            {
                if (strokeRemoved_ == null) StrokeRemoved = new StrokeRemovedEvent();
                StrokeRemoved.MergeFrom(other.StrokeRemoved);
            }
            if (other.mulliganPerformed_ != null)
            {
                if (mulliganPerformed_ == null) MulliganPerformed = new MulliganPerformedEvent();
                MulliganPerformed.MergeFrom(other.MulliganPerformed);
            }
            if (other.holeReset_ != null)
            {
                if (holeReset_ == null) HoleReset = new HoleResetEvent();
                HoleReset.MergeFrom(other.HoleReset);
            }
            if (other.holeScoreReset_ != null)
            {
                if (holeScoreReset_ == null) HoleScoreReset = new HoleScoreResetEvent();
                HoleScoreReset.MergeFrom(other.HoleScoreReset);
            }
            if (other.holeStarted_ != null)
            {
                if (holeStarted_ == null) HoleStarted = new HoleStartedEvent();
                HoleStarted.MergeFrom(other.HoleStarted);
            }
            if (other.holeEnded_ != null)
            {
                if (holeEnded_ == null) HoleEnded = new HoleEndedEvent();
                HoleEnded.MergeFrom(other.HoleEnded);
            }
            if (other.playerTurnSet_ != null)
            {
                if (playerTurnSet_ == null) PlayerTurnSet = new PlayerTurnSetEvent();
                PlayerTurnSet.MergeFrom(other.PlayerTurnSet);
            }
            if (other.playerSkipped_ != null)
            {
                if (playerSkipped_ == null) PlayerSkipped = new PlayerSkippedEvent();
                PlayerSkipped.MergeFrom(other.PlayerSkipped);
            }
            if (other.gameTypeSelected_ != null)
            {
                if (gameTypeSelected_ == null) GameTypeSelected = new GameTypeSelectedEvent();
                GameTypeSelected.MergeFrom(other.GameTypeSelected);
            }
            if (other.tournamentSelected_ != null)
            {
                if (tournamentSelected_ == null) TournamentSelected = new TournamentSelectedEvent();
                TournamentSelected.MergeFrom(other.TournamentSelected);
            }
            if (other.minigameSelected_ != null)
            {
                if (minigameSelected_ == null) MinigameSelected = new MinigameSelectedEvent();
                MinigameSelected.MergeFrom(other.MinigameSelected);
            }
            if (other.challengeSelected_ != null)
            {
                if (challengeSelected_ == null) ChallengeSelected = new ChallengeSelectedEvent();
                ChallengeSelected.MergeFrom(other.ChallengeSelected);
            }
            if (other.leagueSelected_ != null)
            {
                if (leagueSelected_ == null) LeagueSelected = new LeagueSelectedEvent();
                LeagueSelected.MergeFrom(other.LeagueSelected);
            }
            if (other.dynamicConfigChanged_ != null)
            {
                if (dynamicConfigChanged_ == null) DynamicConfigChanged = new DynamicConfigChangedEvent();
                DynamicConfigChanged.MergeFrom(other.DynamicConfigChanged);
            }
            if (other.gameConfigChanged_ != null)
            {
                if (gameConfigChanged_ == null) GameConfigChanged = new GameConfigChangedEvent();
                GameConfigChanged.MergeFrom(other.GameConfigChanged);
            }
            if (other.systemConfigChanged_ != null)
            {
                if (systemConfigChanged_ == null) SystemConfigChanged = new SystemConfigChangedEvent();
                SystemConfigChanged.MergeFrom(other.SystemConfigChanged);
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4)
                {
                    return;
                }
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 802:
                        if (gameResumed_ == null) GameResumed = new GameResumedEvent();
                        input.ReadMessage(GameResumed);
                        break;
                    case 810:
                        if (gameSessionCreated_ == null) GameSessionCreated = new GameSessionCreatedEvent();
                        input.ReadMessage(GameSessionCreated);
                        break;
                    case 818:
                        if (gameSessionStarted_ == null) GameSessionStarted = new GameSessionStartedEvent();
                        input.ReadMessage(GameSessionStarted);
                        break;
                    case 826:
                        if (gameSessionEnded_ == null) GameSessionEnded = new GameSessionEndedEvent();
                        input.ReadMessage(GameSessionEnded);
                        break;
                    case 834:
                        if (remoteGameSessionLinked_ == null) RemoteGameSessionLinked = new RemoteGameSessionLinkedEvent();
                        input.ReadMessage(RemoteGameSessionLinked);
                        break;
                    case 882:
                        if (courseSelected_ == null) CourseSelected = new CourseSelectedEvent();
                        input.ReadMessage(CourseSelected);
                        break;
                    case 890:
                        if (playableHoleChanged_ == null) PlayableHoleChanged = new PlayableHoleChangedEvent();
                        input.ReadMessage(PlayableHoleChanged);
                        break;
                    case 898:
                        if (courseInitialized_ == null) CourseInitialized = new CourseInitializedEvent();
                        input.ReadMessage(CourseInitialized);
                        break;
                    case 962:
                        if (playerListUpdated_ == null) PlayerListUpdated = new PlayerListUpdatedEvent();
                        input.ReadMessage(PlayerListUpdated);
                        break;
                    case 970:
                        if (playerAdded_ == null) PlayerAdded = new PlayerAddedEvent();
                        input.ReadMessage(PlayerAdded);
                        break;
                    case 978:
                        if (playerUpdated_ == null) PlayerUpdated = new PlayerUpdatedEvent();
                        input.ReadMessage(PlayerUpdated);
                        break;
                    case 986:
                        if (playerRemoved_ == null) PlayerRemoved = new PlayerRemovedEvent();
                        input.ReadMessage(PlayerRemoved);
                        break;
                    case 994:
                        if (playerAddedToTeam_ == null) PlayerAddedToTeam = new PlayerAddedToTeamEvent();
                        input.ReadMessage(PlayerAddedToTeam);
                        break;
                    case 1002:
                        if (playerRemovedFromTeam_ == null) PlayerRemovedFromTeam = new PlayerRemovedFromTeamEvent();
                        input.ReadMessage(PlayerRemovedFromTeam);
                        break;
                    case 1042:
                        if (teamListUpdated_ == null) TeamListUpdated = new TeamListUpdatedEvent();
                        input.ReadMessage(TeamListUpdated);
                        break;
                    case 1050:
                        if (teamAdded_ == null) TeamAdded = new TeamAddedEvent();
                        input.ReadMessage(TeamAdded);
                        break;
                    case 1058:
                        if (teamRemoved_ == null) TeamRemoved = new TeamRemovedEvent();
                        input.ReadMessage(TeamRemoved);
                        break;
                    case 1122:
                        if (strokeAdded_ == null) StrokeAdded = new StrokeAddedEvent();
                        input.ReadMessage(StrokeAdded);
                        break;
                    case 1130:
                        if (strokeRemoved_ == null) StrokeRemoved = new StrokeRemovedEvent();
                        input.ReadMessage(StrokeRemoved);
                        break;
                    case 1138:
                        if (mulliganPerformed_ == null) MulliganPerformed = new MulliganPerformedEvent();
                        input.ReadMessage(MulliganPerformed);
                        break;
                    case 1202:
                        if (holeReset_ == null) HoleReset = new HoleResetEvent();
                        input.ReadMessage(HoleReset);
                        break;
                    case 1210:
                        if (holeScoreReset_ == null) HoleScoreReset = new HoleScoreResetEvent();
                        input.ReadMessage(HoleScoreReset);
                        break;
                    case 1218:
                        if (holeStarted_ == null) HoleStarted = new HoleStartedEvent();
                        input.ReadMessage(HoleStarted);
                        break;
                    case 1226:
                        if (holeEnded_ == null) HoleEnded = new HoleEndedEvent();
                        input.ReadMessage(HoleEnded);
                        break;
                    case 1282:
                        if (playerTurnSet_ == null) PlayerTurnSet = new PlayerTurnSetEvent();
                        input.ReadMessage(PlayerTurnSet);
                        break;
                    case 1290:
                        if (playerSkipped_ == null) PlayerSkipped = new PlayerSkippedEvent();
                        input.ReadMessage(PlayerSkipped);
                        break;
                    case 1362:
                        if (gameTypeSelected_ == null) GameTypeSelected = new GameTypeSelectedEvent();
                        input.ReadMessage(GameTypeSelected);
                        break;
                    case 1370:
                        if (tournamentSelected_ == null) TournamentSelected = new TournamentSelectedEvent();
                        input.ReadMessage(TournamentSelected);
                        break;
                    case 1378:
                        if (minigameSelected_ == null) MinigameSelected = new MinigameSelectedEvent();
                        input.ReadMessage(MinigameSelected);
                        break;
                    case 1386:
                        if (challengeSelected_ == null) ChallengeSelected = new ChallengeSelectedEvent();
                        input.ReadMessage(ChallengeSelected);
                        break;
                    case 1394:
                        if (leagueSelected_ == null) LeagueSelected = new LeagueSelectedEvent();
                        input.ReadMessage(LeagueSelected);
                        break;
                    case 1442:
                        if (dynamicConfigChanged_ == null) DynamicConfigChanged = new DynamicConfigChangedEvent();
                        input.ReadMessage(DynamicConfigChanged);
                        break;
                    case 1450:
                        if (gameConfigChanged_ == null) GameConfigChanged = new GameConfigChangedEvent();
                        input.ReadMessage(GameConfigChanged);
                        break;
                    case 1458:
                        if (systemConfigChanged_ == null) SystemConfigChanged = new SystemConfigChangedEvent();
                        input.ReadMessage(SystemConfigChanged);
                        break;
                }
            }
        }
    }
}
