/*
 * Declares two parallel protobuf enums, one that tags commands and one that tags events. Each has
 * Unspecified as its zero default and the same three game-session kinds at 1 to 3, each with a
 * proto name carrying its own type prefix. Because the numbers line up one for one, an int cast
 * turns a CommandType into the EventType of the same name. Renumbering either enum breaks that
 * match as well as what serialized data decodes to.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zaltaria.Events {

  #region Enums
  public enum CommandType {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("COMMAND_TYPE_UNSPECIFIED")]
    Unspecified = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("COMMAND_TYPE_GAME_SESSION_PLAY")]
    GameSessionPlay = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("COMMAND_TYPE_GAME_SESSION_UI")]
    GameSessionUi = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("COMMAND_TYPE_GAME_SESSION_SETUP")]
    GameSessionSetup = 3,
  }

  public enum EventType {
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("EVENT_TYPE_UNSPECIFIED")]
    Unspecified = 0,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("EVENT_TYPE_GAME_SESSION_PLAY")]
    GameSessionPlay = 1,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("EVENT_TYPE_GAME_SESSION_UI")]
    GameSessionUi = 2,
    [global::Google.Protobuf.Reflection.OriginalNameAttribute("EVENT_TYPE_GAME_SESSION_SETUP")]
    GameSessionSetup = 3,
  }

  #endregion

}

#endregion Designer generated code
