/*
 * Builds, once, the protobuf file descriptor that every event class in Zaltaria.Events reads
 * through its Descriptor property, and links each message in it to its CLR class, parser and
 * property names. The static constructor decodes embedded descriptor bytes, resolves them against
 * eight dependency descriptors, and stores the result in a private field that the Descriptor
 * getter returns. The order of the registered classes defines the MessageTypes indices those
 * classes use, so the list here and the indices in the event classes must change together.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pbr = global::Google.Protobuf.Reflection;
namespace Zaltaria.Events {

  public static partial class GameSessionEventReflection {

    #region Descriptor
    /// <summary>File descriptor for event/game_session_event.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the descriptor built by the static constructor. Because the class declares an
      // explicit static constructor, the runtime runs it before the first static member access, so
      // callers never see this value unset.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned once, in the static constructor, and only read afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once, on first use of the class. If it throws, the type stays unusable for the rest of
    /// the application, because every later access rethrows TypeInitializationException; each event
    /// class's Descriptor would then fail the same way.
    /// </summary>
    static GameSessionEventReflection() {
      // The base64 text is the serialised file descriptor, concatenated from pieces and decoded to
      // bytes here. It supplies the field names, numbers and types that reflection and JSON
      // formatting see, so it has to stay in step with the field tags handled by the event
      // classes.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Ch5ldmVudC9nYW1lX3Nlc3Npb25fZXZlbnQucHJvdG8SDHhnb2xmLmV2ZW50",
            "cxoSY29tbW9uL2VudW1zLnByb3RvGhhkb21haW4vZ2FtZV9jb25maWcucHJv",
            "dG8aGmRvbWFpbi9zeXN0ZW1fY29uZmlnLnByb3RvGhtkb21haW4vZHluYW1p",
            "Y19jb25maWcucHJvdG8aF2V2ZW50L3BsYXllcl9kYXRhLnByb3RvGhVldmVu",
            "dC90ZWFtX2RhdGEucHJvdG8aF2V2ZW50L3N0cm9rZV9kYXRhLnByb3RvGhVl",
            "dmVudC9ob2xlX2RhdGEucHJvdG8iMQoQR2FtZVJlc3VtZWRFdmVudBIdChVs",
            "b2NhbF9nYW1lX3Nlc3Npb25faWQYASABKAkiOAoXR2FtZVNlc3Npb25DcmVh",
            "dGVkRXZlbnQSHQoVbG9jYWxfZ2FtZV9zZXNzaW9uX2lkGAEgASgJIj4KHFJl",
            "bW90ZUdhbWVTZXNzaW9uTGlua2VkRXZlbnQSHgoWcmVtb3RlX2dhbWVfc2Vz",
            "c2lvbl9pZBgBIAEoCSI4ChdHYW1lU2Vzc2lvblN0YXJ0ZWRFdmVudBIdChVs",
            "b2NhbF9nYW1lX3Nlc3Npb25faWQYASABKAkiNgoVR2FtZVNlc3Npb25FbmRl",
            "ZEV2ZW50Eh0KFWxvY2FsX2dhbWVfc2Vzc2lvbl9pZBgBIAEoCSI9ChNDb3Vy",
            "c2VTZWxlY3RlZEV2ZW50EhEKCWNvdXJzZV9pZBgBIAEoCRITCgtjb3Vyc2Vf",
            "bmFtZRgCIAEoCSIwChhQbGF5YWJsZUhvbGVDaGFuZ2VkRXZlbnQSFAoMaG9s",
            "ZV9udW1iZXJzGAEgAygFIoYBChZDb3Vyc2VJbml0aWFsaXplZEV2ZW50EhEK",
            "CWNvdXJzZV9pZBgBIAEoCRITCgtjb3Vyc2VfbmFtZRgCIAEoCRIdChVwbGF5",
            "YWJsZV9ob2xlX251bWJlcnMYAyADKAUSJQoFaG9sZXMYBCADKAsyFi54Z29s",
            "Zi5ldmVudHMuSG9sZURhdGEiQwoWUGxheWVyTGlzdFVwZGF0ZWRFdmVudBIp",
            "CgdwbGF5ZXJzGAEgAygLMhgueGdvbGYuZXZlbnRzLlBsYXllckRhdGEiPAoQ",
            "UGxheWVyQWRkZWRFdmVudBIoCgZwbGF5ZXIYASABKAsyGC54Z29sZi5ldmVu",
            "dHMuUGxheWVyRGF0YSI+ChJQbGF5ZXJVcGRhdGVkRXZlbnQSKAoGcGxheWVy",
            "GAEgASgLMhgueGdvbGYuZXZlbnRzLlBsYXllckRhdGEiJwoSUGxheWVyUmVt",
            "b3ZlZEV2ZW50EhEKCXBsYXllcl9pZBgBIAEoCSI8ChZQbGF5ZXJBZGRlZFRv",
            "VGVhbUV2ZW50Eg8KB3RlYW1faWQYASABKAkSEQoJcGxheWVyX2lkGAIgASgJ",
            "IkAKGlBsYXllclJlbW92ZWRGcm9tVGVhbUV2ZW50Eg8KB3RlYW1faWQYASAB",
            "KAkSEQoJcGxheWVyX2lkGAIgASgJIj0KFFRlYW1MaXN0VXBkYXRlZEV2ZW50",
            "EiUKBXRlYW1zGAEgAygLMhYueGdvbGYuZXZlbnRzLlRlYW1EYXRhIjYKDlRl",
            "YW1BZGRlZEV2ZW50EiQKBHRlYW0YASABKAsyFi54Z29sZi5ldmVudHMuVGVh",
            "bURhdGEiIwoQVGVhbVJlbW92ZWRFdmVudBIPCgd0ZWFtX2lkGAEgASgJImcK",
            "EFN0cm9rZUFkZGVkRXZlbnQSEwoLaG9sZV9udW1iZXIYASABKAUSFAoMc2Nv",
            "cmVjYXJkX2lkGAIgASgJEigKBnN0cm9rZRgDIAEoCzIYLnhnb2xmLmV2ZW50",
            "cy5TdHJva2VEYXRhIlIKElN0cm9rZVJlbW92ZWRFdmVudBITCgtob2xlX251",
            "bWJlchgBIAEoBRIUCgxzY29yZWNhcmRfaWQYAiABKAkSEQoJc3Ryb2tlX2lk",
            "GAMgASgJIlMKFk11bGxpZ2FuUGVyZm9ybWVkRXZlbnQSEwoLaG9sZV9udW1i",
            "ZXIYASABKAUSEQoJcGxheWVyX2lkGAIgASgJEhEKCXN0cm9rZV9pZBgDIAEo",
            "CSIlCg5Ib2xlUmVzZXRFdmVudBITCgtob2xlX251bWJlchgBIAEoBSJAChNI",
            "b2xlU2NvcmVSZXNldEV2ZW50EhMKC2hvbGVfbnVtYmVyGAEgASgFEhQKDHNj",
            "b3JlY2FyZF9pZBgCIAEoCSInChBIb2xlU3RhcnRlZEV2ZW50EhMKC2hvbGVf",
            "bnVtYmVyGAEgASgFIiUKDkhvbGVFbmRlZEV2ZW50EhMKC2hvbGVfbnVtYmVy",
            "GAEgASgFIicKElBsYXllclR1cm5TZXRFdmVudBIRCglwbGF5ZXJfaWQYASAB",
            "KAkiJwoSUGxheWVyU2tpcHBlZEV2ZW50EhEKCXBsYXllcl9pZBgBIAEoCSJ0",
            "ChVHYW1lVHlwZVNlbGVjdGVkRXZlbnQSKQoJZ2FtZV90eXBlGAEgASgOMhYu",
            "eGdvbGYuY29tbW9uLkdhbWVUeXBlEjAKDWdhbWVfc3ViX3R5cGUYAiABKA4y",
            "GS54Z29sZi5jb21tb24uR2FtZVN1YlR5cGUiSQoXVG91cm5hbWVudFNlbGVj",
            "dGVkRXZlbnQSFQoNdG91cm5hbWVudF9pZBgBIAEoCRIXCg90b3VybmFtZW50",
            "X25hbWUYAiABKAkiRgoWQ2hhbGxlbmdlU2VsZWN0ZWRFdmVudBIUCgxjaGFs",
            "bGVuZ2VfaWQYASABKAkSFgoOY2hhbGxlbmdlX25hbWUYAiABKAkiPQoTTGVh",
            "Z3VlU2VsZWN0ZWRFdmVudBIRCglsZWFndWVfaWQYASABKAkSEwoLbGVhZ3Vl",
            "X25hbWUYAiABKAkiQwoVTWluaWdhbWVTZWxlY3RlZEV2ZW50EhMKC21pbmln",
            "YW1lX2lkGAEgASgJEhUKDW1pbmlnYW1lX25hbWUYAiABKAkiSQoZRHluYW1p",
            "Y0NvbmZpZ0NoYW5nZWRFdmVudBIsCgZjb25maWcYASABKAsyHC54Z29sZi5k",
            "b21haW4uRHluYW1pY3NDb25maWciQgoWR2FtZUNvbmZpZ0NoYW5nZWRFdmVu",
            "dBIoCgZjb25maWcYASABKAsyGC54Z29sZi5kb21haW4uR2FtZUNvbmZpZyJG",
            "ChhTeXN0ZW1Db25maWdDaGFuZ2VkRXZlbnQSKgoGY29uZmlnGAEgASgLMhou",
            "eGdvbGYuZG9tYWluLlN5c3RlbUNvbmZpZ2IGcHJvdG8z"));
      // FromGeneratedCode combines the bytes with the dependency descriptors, so imported types
      // such as PlayerData, TeamData, StrokeData, HoleData, the config types and the common enums
      // resolve. Reading each dependency's Descriptor initialises those classes first. The first
      // two nulls mean the file adds no top-level enums or extensions. Each entry then maps one
      // message, in descriptor order, to its class, parser and property names, and its trailing
      // nulls stand for no oneofs, nested enums, extensions or nested types.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Zaltaria.Common.EnumsReflection.Descriptor, global::Zaltaria.Domain.GameConfigReflection.Descriptor, global::Zaltaria.Domain.SystemConfigReflection.Descriptor, global::Zaltaria.Domain.DynamicConfigReflection.Descriptor, global::Zaltaria.Events.PlayerDataReflection.Descriptor, global::Zaltaria.Events.TeamDataReflection.Descriptor, global::Zaltaria.Events.StrokeDataReflection.Descriptor, global::Zaltaria.Events.HoleDataReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.GameResumedEvent), global::Zaltaria.Events.GameResumedEvent.Parser, new[]{ "LocalGameSessionId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.GameSessionCreatedEvent), global::Zaltaria.Events.GameSessionCreatedEvent.Parser, new[]{ "LocalGameSessionId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.RemoteGameSessionLinkedEvent), global::Zaltaria.Events.RemoteGameSessionLinkedEvent.Parser, new[]{ "RemoteGameSessionId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.GameSessionStartedEvent), global::Zaltaria.Events.GameSessionStartedEvent.Parser, new[]{ "LocalGameSessionId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.GameSessionEndedEvent), global::Zaltaria.Events.GameSessionEndedEvent.Parser, new[]{ "LocalGameSessionId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.CourseSelectedEvent), global::Zaltaria.Events.CourseSelectedEvent.Parser, new[]{ "CourseId", "CourseName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.PlayableHoleChangedEvent), global::Zaltaria.Events.PlayableHoleChangedEvent.Parser, new[]{ "HoleNumbers" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.CourseInitializedEvent), global::Zaltaria.Events.CourseInitializedEvent.Parser, new[]{ "CourseId", "CourseName", "PlayableHoleNumbers", "Holes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.PlayerListUpdatedEvent), global::Zaltaria.Events.PlayerListUpdatedEvent.Parser, new[]{ "Players" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.PlayerAddedEvent), global::Zaltaria.Events.PlayerAddedEvent.Parser, new[]{ "Player" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.PlayerUpdatedEvent), global::Zaltaria.Events.PlayerUpdatedEvent.Parser, new[]{ "Player" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.PlayerRemovedEvent), global::Zaltaria.Events.PlayerRemovedEvent.Parser, new[]{ "PlayerId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.PlayerAddedToTeamEvent), global::Zaltaria.Events.PlayerAddedToTeamEvent.Parser, new[]{ "TeamId", "PlayerId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.PlayerRemovedFromTeamEvent), global::Zaltaria.Events.PlayerRemovedFromTeamEvent.Parser, new[]{ "TeamId", "PlayerId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.TeamListUpdatedEvent), global::Zaltaria.Events.TeamListUpdatedEvent.Parser, new[]{ "Teams" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.TeamAddedEvent), global::Zaltaria.Events.TeamAddedEvent.Parser, new[]{ "Team" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.TeamRemovedEvent), global::Zaltaria.Events.TeamRemovedEvent.Parser, new[]{ "TeamId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.StrokeAddedEvent), global::Zaltaria.Events.StrokeAddedEvent.Parser, new[]{ "HoleNumber", "ScorecardId", "Stroke" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.StrokeRemovedEvent), global::Zaltaria.Events.StrokeRemovedEvent.Parser, new[]{ "HoleNumber", "ScorecardId", "StrokeId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.MulliganPerformedEvent), global::Zaltaria.Events.MulliganPerformedEvent.Parser, new[]{ "HoleNumber", "PlayerId", "StrokeId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.HoleResetEvent), global::Zaltaria.Events.HoleResetEvent.Parser, new[]{ "HoleNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.HoleScoreResetEvent), global::Zaltaria.Events.HoleScoreResetEvent.Parser, new[]{ "HoleNumber", "ScorecardId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.HoleStartedEvent), global::Zaltaria.Events.HoleStartedEvent.Parser, new[]{ "HoleNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.HoleEndedEvent), global::Zaltaria.Events.HoleEndedEvent.Parser, new[]{ "HoleNumber" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.PlayerTurnSetEvent), global::Zaltaria.Events.PlayerTurnSetEvent.Parser, new[]{ "PlayerId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.PlayerSkippedEvent), global::Zaltaria.Events.PlayerSkippedEvent.Parser, new[]{ "PlayerId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.GameTypeSelectedEvent), global::Zaltaria.Events.GameTypeSelectedEvent.Parser, new[]{ "GameType", "GameSubType" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.TournamentSelectedEvent), global::Zaltaria.Events.TournamentSelectedEvent.Parser, new[]{ "TournamentId", "TournamentName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.ChallengeSelectedEvent), global::Zaltaria.Events.ChallengeSelectedEvent.Parser, new[]{ "ChallengeId", "ChallengeName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.LeagueSelectedEvent), global::Zaltaria.Events.LeagueSelectedEvent.Parser, new[]{ "LeagueId", "LeagueName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.MinigameSelectedEvent), global::Zaltaria.Events.MinigameSelectedEvent.Parser, new[]{ "MinigameId", "MinigameName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.DynamicConfigChangedEvent), global::Zaltaria.Events.DynamicConfigChangedEvent.Parser, new[]{ "Config" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.GameConfigChangedEvent), global::Zaltaria.Events.GameConfigChangedEvent.Parser, new[]{ "Config" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.SystemConfigChangedEvent), global::Zaltaria.Events.SystemConfigChangedEvent.Parser, new[]{ "Config" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
