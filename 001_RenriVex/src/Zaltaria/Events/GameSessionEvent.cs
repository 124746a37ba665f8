/*
 * Defines thirty-four sealed message classes for game-session events: session lifecycle, course
 * and hole setup, players, teams, strokes, hole progress, game-mode selection and config changes.
 * Each class holds one to four fields and implements the Google.Protobuf message and
 * buffer-message interfaces. To write, WriteTo passes the message to the output stream, which
 * calls back into InternalWriteTo; that method emits each non-default field as a tag plus value,
 * and CalculateSize predicts the same byte count. To read, MergeFrom(CodedInputStream) goes
 * through InternalMergeFrom, which dispatches on tags and keeps unrecognised ones in
 * _unknownFields so they survive a round trip. Each class finds its schema in
 * GameSessionEventReflection.Descriptor by a fixed index, so the class order and that descriptor's
 * message order must agree.
 */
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
    /// <summary>
    /// One parser is shared by every caller of Parser. Its factory lambda builds an empty
    /// GameResumedEvent for each parse, so Parser.ParseFrom always fills a fresh instance and never
    /// reuses an earlier one.
    /// </summary>
    private static readonly pb::MessageParser<GameResumedEvent> _parser = new pb::MessageParser<GameResumedEvent>(() => new GameResumedEvent());
    /// <summary>
    /// Holds any fields read from the wire whose tags this class has no case for. It stays null
    /// until such a field appears. Once set, it is written back out, compared and hashed alongside
    /// the known field, so data from a sender with a wider schema is not lost on re-serialisation.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GameResumedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 0 ties this class to the first message in GameSessionEventReflection's descriptor.
      // Reading it triggers that class's static constructor, so the first access pays for building
      // the descriptor for all thirty-four messages at once.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameResumedEvent() {
      // Hook for setup code in another part of this partial class; with no implementing part the
      // call does nothing. The copy constructor also reaches it through its this() call, before
      // any field is copied.
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameResumedEvent(GameResumedEvent other) : this() {
      // Strings are immutable, so copying the reference is a complete copy of the id. The
      // unknown-field set is cloned separately, so later edits to one instance's unknown data do
      // not reach the other.
      localGameSessionId_ = other.localGameSessionId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameResumedEvent Clone() {
      // Goes through the copy constructor, so the clone gets the id and a cloned unknown-field
      // set, and OnConstruction runs again for the new object.
      return new GameResumedEvent(this);
    }

    /// <summary>Field number for the "local_game_session_id" field.</summary>
    public const int LocalGameSessionIdFieldNumber = 1;
    /// <summary>
    /// Defaults to the empty string, never null. On the wire an empty string counts as unset, so an
    /// empty id is neither written out nor able to overwrite another id in MergeFrom.
    /// </summary>
    private string localGameSessionId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string LocalGameSessionId {
      get { return localGameSessionId_; }
      set {
        // CheckNotNull throws ArgumentNullException on null and otherwise returns the value. This
        // keeps the backing field non-null, so the Length checks elsewhere are never called on
        // null; to clear the id, assign "" instead.
        localGameSessionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as-cast yields null when other is null or of a different type. The typed overload
      // rejects null, so a comparison against any other event type is always false.
      return Equals(other as GameResumedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GameResumedEvent other) {
      // Null never equals a message. The reference check that follows short-circuits
      // self-comparison before any field is examined.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Ordinal string comparison of the id. The unknown fields must then match too, so two events
      // with the same id but different unrecognised payloads compare unequal.
      if (LocalGameSessionId != other.LocalGameSessionId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Empty ids are skipped, so an unset id leaves the hash at 1. Every part hashed here is also
      // compared in Equals, so equal messages always hash alike.
      if (LocalGameSessionId.Length != 0) hash ^= LocalGameSessionId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Returns a JSON rendering for logs and debugging through the library's diagnostic
      // formatter; it is not the binary form used by WriteTo.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands the message to the stream, which ends up calling InternalWriteTo below. A caller
      // that must size a buffer first can use CalculateSize, which predicts the same byte count.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Field 1 is emitted only when non-empty. Raw tag 10 is (1 << 3) | 2, meaning field 1 with
      // the length-delimited wire type. For the id "s1" the bytes are 10, 2 and then the two UTF-8
      // bytes.
      if (LocalGameSessionId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(LocalGameSessionId);
      }
      // Unknown fields are appended after the known one, so a round-tripped message keeps data
      // that this class could not interpret.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must mirror InternalWriteTo byte for byte. Example: the id "abc" gives 1 tag byte plus
      // ComputeStringSize (1 length byte + 3 UTF-8 bytes), 5 in all; an empty id with no unknown
      // fields gives 0.
      int size = 0;
      if (LocalGameSessionId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(LocalGameSessionId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GameResumedEvent other) {
      // Merging a null message is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Only a non-empty incoming id overwrites, so merging an event whose id is empty keeps this
      // one's id. MergeFrom therefore cannot be used to clear the id.
      if (other.LocalGameSessionId.Length != 0) {
        LocalGameSessionId = other.LocalGameSessionId;
      }
      // Unknown fields from both messages are combined rather than replaced. The combined set is
      // returned, which is why the result is assigned back.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Parses from the stream into this instance, keeping current values for any field that the
      // input lacks. ReadRawMessage routes into InternalMergeFrom below.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the available input (or at the end of the current
      // length-limited nested message), which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks the end of a group. When one appears, the content of this message is
      // over, so parsing returns without reading further.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag other than exactly 10 is stored verbatim in _unknownFields instead of
            // failing. This includes field 1 sent with a different wire type.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If field 1 occurs more than once in the input, each read overwrites the previous
            // value, so the last occurrence wins.
            LocalGameSessionId = input.ReadString();
            break;
          }
        }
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
    /// <summary>
    /// Shared by all callers of Parser. Its factory supplies a blank GameSessionCreatedEvent for
    /// each parse, so parsed events never alias each other.
    /// </summary>
    private static readonly pb::MessageParser<GameSessionCreatedEvent> _parser = new pb::MessageParser<GameSessionCreatedEvent>(() => new GameSessionCreatedEvent());
    /// <summary>
    /// Null until an unrecognised field is parsed or merged in. Every serialisation, equality and
    /// hash path below checks for null before using it.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GameSessionCreatedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Position 1 in the descriptor's message list. GameSessionEventReflection registers this
      // type second, and the two positions have to stay aligned if messages are added or
      // reordered.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[1]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameSessionCreatedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameSessionCreatedEvent(GameSessionCreatedEvent other) : this() {
      // Shares the immutable id string and clones the unknown-field set, so the copy is
      // independent of the original afterwards.
      localGameSessionId_ = other.localGameSessionId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameSessionCreatedEvent Clone() {
      // Returns a separate instance; setting LocalGameSessionId on the clone does not affect this
      // event.
      return new GameSessionCreatedEvent(this);
    }

    /// <summary>Field number for the "local_game_session_id" field.</summary>
    public const int LocalGameSessionIdFieldNumber = 1;
    /// <summary>
    /// Empty by default. Because empty means unset on the wire, input that lacks field 1 and input
    /// that carries an empty id parse to the same object.
    /// </summary>
    private string localGameSessionId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string LocalGameSessionId {
      get { return localGameSessionId_; }
      set {
        // Null is refused with ArgumentNullException, so a caller translating an absent id has to
        // pass "" instead.
        localGameSessionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as GameSessionCreatedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GameSessionCreatedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Ordinal value comparison, so ids that differ only in letter case are different events.
      if (LocalGameSessionId != other.LocalGameSessionId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Example: an empty id with no unknown fields leaves the hash at 1, the same as a new
      // instance. Any non-empty id folds its string hash in with XOR.
      if (LocalGameSessionId.Length != 0) hash ^= LocalGameSessionId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // JSON text for diagnostics only.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Writing starts here; the stream calls back into InternalWriteTo.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // A new event with an empty id writes no bytes for field 1, and nothing at all if it holds
      // no unknown fields.
      if (LocalGameSessionId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(LocalGameSessionId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (LocalGameSessionId.Length != 0) {
        // Worked size: a 10-character ASCII id costs 1 tag byte + 1 length byte + 10 = 12. A
        // 200-character id needs a 2-byte length varint, so 1 + 2 + 200 = 203.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(LocalGameSessionId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GameSessionCreatedEvent other) {
      if (other == null) {
        return;
      }
      // An empty id in other is treated as absent and leaves this id as it was.
      if (other.LocalGameSessionId.Length != 0) {
        LocalGameSessionId = other.LocalGameSessionId;
      }
      // Unknown data from other is added to any already held.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Parses from the stream into this existing instance rather than creating a new one.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Loops tag by tag until ReadTag signals the end of the available input by returning 0.
      while ((tag = input.ReadTag()) != 0) {
      // A group-end marker (wire type 4) stops parsing of this message at once.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unhandled tags go to the unknown set and are written back out later, so a newer
            // field from another sender survives a pass through this class.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Reads a length-prefixed UTF-8 string. If field 1 appears more than once, the later
            // value replaces the earlier one.
            LocalGameSessionId = input.ReadString();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class RemoteGameSessionLinkedEvent : pb::IMessage<RemoteGameSessionLinkedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Parser.ParseFrom on this instance creates a new RemoteGameSessionLinkedEvent and merges the
    /// bytes into it.
    /// </summary>
    private static readonly pb::MessageParser<RemoteGameSessionLinkedEvent> _parser = new pb::MessageParser<RemoteGameSessionLinkedEvent>(() => new RemoteGameSessionLinkedEvent());
    /// <summary>
    /// Carries fields this class has no case for; left null when none were seen.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<RemoteGameSessionLinkedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 2 in GameSessionEventReflection.Descriptor.MessageTypes. The first access to that
      // descriptor builds the whole file descriptor once, for every message type in it.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[2]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RemoteGameSessionLinkedEvent() {
      // Runs any partial-class setup. The copy constructor below reaches it too, through this(),
      // before it copies fields.
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RemoteGameSessionLinkedEvent(RemoteGameSessionLinkedEvent other) : this() {
      // Unlike the session classes around it, the single field here is remote_game_session_id.
      // Copying the string reference is a complete copy because strings cannot change.
      remoteGameSessionId_ = other.remoteGameSessionId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RemoteGameSessionLinkedEvent Clone() {
      // Copy via the constructor above; the result shares nothing mutable with this instance.
      return new RemoteGameSessionLinkedEvent(this);
    }

    /// <summary>Field number for the "remote_game_session_id" field.</summary>
    public const int RemoteGameSessionIdFieldNumber = 1;
    /// <summary>
    /// Starts empty, and stays empty after parsing input that lacks field 1.
    /// </summary>
    private string remoteGameSessionId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string RemoteGameSessionId {
      get { return remoteGameSessionId_; }
      set {
        // CheckNotNull throws on null and returns the value otherwise, so the backing field is
        // never null and the Length checks below are safe.
        remoteGameSessionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as RemoteGameSessionLinkedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(RemoteGameSessionLinkedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // A difference in the remote id ends the comparison early; otherwise the unknown-field sets
      // decide.
      if (RemoteGameSessionId != other.RemoteGameSessionId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Conditional on a non-empty id, following the same default-value rule that serialisation
      // uses, so a default instance hashes to 1.
      if (RemoteGameSessionId.Length != 0) hash ^= RemoteGameSessionId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Diagnostic JSON for logging, not the binary wire form.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 10 is field 1 with wire type 2. The string follows as a length varint and then its
      // UTF-8 bytes, and it is written only when non-empty.
      if (RemoteGameSessionId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(RemoteGameSessionId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (RemoteGameSessionId.Length != 0) {
        // Uses the same condition as the writer, so the computed size matches what gets written.
        // For the id "r-0001" (6 bytes) the total is 1 + 1 + 6 = 8.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(RemoteGameSessionId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(RemoteGameSessionLinkedEvent other) {
      if (other == null) {
        return;
      }
      // A blank incoming remote id does not erase a remote id that is already set.
      if (other.RemoteGameSessionId.Length != 0) {
        RemoteGameSessionId = other.RemoteGameSessionId;
      }
      // UnknownFieldSet.MergeFrom returns the combined set, so the result is assigned back to
      // _unknownFields.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Reads into this instance; fields absent from the input keep their current values.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Each pass of the loop handles exactly one field. ReadTag returning 0 means there is no
      // more input for this message.
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends this message.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any tag that does not match case 10 exactly, whatever its field number or wire type,
            // is stored rather than rejected.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Goes through the property setter, the same as an assignment by a caller. A repeated
            // field 1 keeps the last value read.
            RemoteGameSessionId = input.ReadString();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class GameSessionStartedEvent : pb::IMessage<GameSessionStartedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Static parser for GameSessionStartedEvent. Its lambda is the only place new instances are
    /// created during parsing.
    /// </summary>
    private static readonly pb::MessageParser<GameSessionStartedEvent> _parser = new pb::MessageParser<GameSessionStartedEvent>(() => new GameSessionStartedEvent());
    /// <summary>
    /// Raw storage for unrecognised fields; null while there are none.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GameSessionStartedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 3 in the descriptor, matching the fourth GeneratedClrTypeInfo entry in
      // GameSessionEventReflection.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[3]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameSessionStartedEvent() {
      // Partial-method hook; it does nothing unless another part of the class implements it.
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameSessionStartedEvent(GameSessionStartedEvent other) : this() {
      // Copies the local session id and clones the unknown-field set.
      localGameSessionId_ = other.localGameSessionId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameSessionStartedEvent Clone() {
      // Returns a new instance via the copy constructor; modifying the clone leaves this event
      // unchanged.
      return new GameSessionStartedEvent(this);
    }

    /// <summary>Field number for the "local_game_session_id" field.</summary>
    public const int LocalGameSessionIdFieldNumber = 1;
    /// <summary>
    /// Local game session id, empty by default.
    /// </summary>
    private string localGameSessionId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string LocalGameSessionId {
      get { return localGameSessionId_; }
      set {
        // A null assignment throws instead of being stored.
        localGameSessionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as GameSessionStartedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GameSessionStartedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Value comparison of the ids. Two started events with the same id and identical unknown
      // data are equal even when they are different objects.
      if (LocalGameSessionId != other.LocalGameSessionId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Each part hashed here is also compared in Equals, so equal events give equal hashes. An
      // empty id leaves the seed of 1 untouched.
      if (LocalGameSessionId.Length != 0) hash ^= LocalGameSessionId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Serialisation entry point; the stream calls InternalWriteTo.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Omitted when empty. A reader then sees no field 1 and keeps its default empty string, so
      // the round trip preserves the value.
      if (LocalGameSessionId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(LocalGameSessionId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (LocalGameSessionId.Length != 0) {
        // With the id "2f9" the size is 1 + 1 + 3 = 5. String length is counted in UTF-8 bytes, so
        // a single non-ASCII character can take 2 to 4 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(LocalGameSessionId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GameSessionStartedEvent other) {
      if (other == null) {
        return;
      }
      // A non-empty incoming id replaces the current one; an empty one is ignored.
      if (other.LocalGameSessionId.Length != 0) {
        LocalGameSessionId = other.LocalGameSessionId;
      }
      // Combines unknown data from both messages.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // Returns on an end-group marker (wire type 4) instead of reading past it.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown tags, including any field number other than 1, are collected rather than
            // dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Each occurrence of tag 10 overwrites the id, so the last one in the input wins.
            LocalGameSessionId = input.ReadString();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class GameSessionEndedEvent : pb::IMessage<GameSessionEndedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One parser instance is shared by all GameSessionEndedEvent parsing.
    /// </summary>
    private static readonly pb::MessageParser<GameSessionEndedEvent> _parser = new pb::MessageParser<GameSessionEndedEvent>(() => new GameSessionEndedEvent());
    /// <summary>
    /// Unknown-field storage, created on demand when an unrecognised tag is read or merged.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GameSessionEndedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 4, the fifth message in the file descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[4]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameSessionEndedEvent() {
      // Extension point for partial-class code; it does nothing unless implemented.
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameSessionEndedEvent(GameSessionEndedEvent other) : this() {
      // Copies the id string reference and clones the unknown data, so the two events can be
      // changed independently.
      localGameSessionId_ = other.localGameSessionId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameSessionEndedEvent Clone() {
      // Clone through the copy constructor.
      return new GameSessionEndedEvent(this);
    }

    /// <summary>Field number for the "local_game_session_id" field.</summary>
    public const int LocalGameSessionIdFieldNumber = 1;
    /// <summary>
    /// Empty until set or parsed.
    /// </summary>
    private string localGameSessionId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string LocalGameSessionId {
      get { return localGameSessionId_; }
      set {
        // Guarded against null, like every string property in these classes.
        localGameSessionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as GameSessionEndedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GameSessionEndedEvent other) {
      // Null is unequal; the same reference is equal without comparing fields.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares the id, then the unknown fields.
      if (LocalGameSessionId != other.LocalGameSessionId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Only a non-empty id contributes, so a default event with no unknown fields hashes to 1.
      if (LocalGameSessionId.Length != 0) hash ^= LocalGameSessionId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Writes tag 10 and then the id when it is present; writes nothing for an empty id.
      if (LocalGameSessionId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(LocalGameSessionId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (LocalGameSessionId.Length != 0) {
        // Example: the id "end-7" is 5 bytes, so the total is 1 + 1 + 5 = 7 bytes, plus any
        // unknown fields.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(LocalGameSessionId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GameSessionEndedEvent other) {
      if (other == null) {
        return;
      }
      // Merging in an ended event with a blank id changes nothing except the unknown fields.
      if (other.LocalGameSessionId.Length != 0) {
        LocalGameSessionId = other.LocalGameSessionId;
      }
      // Unknown fields from other are added to this event's own.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Reads until the input for this message is exhausted.
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // For an unrecognised tag, MergeFieldFrom stores the field in _unknownFields and also
            // consumes its value from the input, so parsing stays aligned on the next tag.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A later duplicate of field 1 replaces an earlier one.
            LocalGameSessionId = input.ReadString();
            break;
          }
        }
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
    /// <summary>
    /// Shared parser; each parse produces a new CourseSelectedEvent.
    /// </summary>
    private static readonly pb::MessageParser<CourseSelectedEvent> _parser = new pb::MessageParser<CourseSelectedEvent>(() => new CourseSelectedEvent());
    /// <summary>
    /// Unrecognised fields are kept here; null when there are none.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<CourseSelectedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 5 in the descriptor's MessageTypes.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[5]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CourseSelectedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CourseSelectedEvent(CourseSelectedEvent other) : this() {
      // Both strings are copied by reference, which is a full copy because strings are immutable;
      // the unknown fields are cloned.
      courseId_ = other.courseId_;
      courseName_ = other.courseName_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CourseSelectedEvent Clone() {
      // Copy via the constructor; each course field can then be changed on either event
      // independently.
      return new CourseSelectedEvent(this);
    }

    /// <summary>Field number for the "course_id" field.</summary>
    public const int CourseIdFieldNumber = 1;
    /// <summary>
    /// Course id, field 1, empty by default.
    /// </summary>
    private string courseId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string CourseId {
      get { return courseId_; }
      set {
        // Null throws; use "" for no course.
        courseId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "course_name" field.</summary>
    public const int CourseNameFieldNumber = 2;
    /// <summary>
    /// Course name, field 2. It is independent of the id, so either may be empty while the other is
    /// set.
    /// </summary>
    private string courseName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string CourseName {
      get { return courseName_; }
      set {
        // Null is refused here as well.
        courseName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as CourseSelectedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(CourseSelectedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The id is compared first, then the name, then the unknown fields; the first mismatch
      // returns false.
      if (CourseId != other.CourseId) return false;
      if (CourseName != other.CourseName) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Each non-empty string XORs its hash in. Because XOR is symmetric, swapping the values
      // between id and name gives the same hash, which is allowed since Equals still tells the two
      // apart.
      if (CourseId.Length != 0) hash ^= CourseId.GetHashCode();
      if (CourseName.Length != 0) hash ^= CourseName.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in field-number order: the id under tag 10, then the name under tag 18
      // = (2 << 3) | 2.
      if (CourseId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(CourseId);
      }
      // The name is skipped when empty, so a selection with only an id writes just field 1.
      if (CourseName.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(CourseName);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Worked size: the id "c7" gives 1 + 1 + 2 = 4 and the name "Pine Hills" gives 1 + 1 + 10 =
      // 12, for a total of 16.
      if (CourseId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CourseId);
      }
      if (CourseName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CourseName);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(CourseSelectedEvent other) {
      if (other == null) {
        return;
      }
      // Fields merge independently. Merging {id "c2", name ""} into {id "c1", name "North"} yields
      // {id "c2", name "North"}.
      if (other.CourseId.Length != 0) {
        CourseId = other.CourseId;
      }
      if (other.CourseName.Length != 0) {
        CourseName = other.CourseName;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Parses into this instance, so an input carrying only a name keeps the current id.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends this message.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Any other tag is preserved in the unknown set.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Tag 10 reads the course id.
            CourseId = input.ReadString();
            break;
          }
          case 18: {
            // Tag 18 reads the course name. The input may carry the two fields in either order.
            CourseName = input.ReadString();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayableHoleChangedEvent : pb::IMessage<PlayableHoleChangedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser; each call starts from an empty hole list.
    /// </summary>
    private static readonly pb::MessageParser<PlayableHoleChangedEvent> _parser = new pb::MessageParser<PlayableHoleChangedEvent>(() => new PlayableHoleChangedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PlayableHoleChangedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 6 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[6]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayableHoleChangedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayableHoleChangedEvent(PlayableHoleChangedEvent other) : this() {
      // Clones the list, so adding or removing hole numbers on the copy leaves the source list
      // untouched.
      holeNumbers_ = other.holeNumbers_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayableHoleChangedEvent Clone() {
      return new PlayableHoleChangedEvent(this);
    }

    /// <summary>Field number for the "hole_numbers" field.</summary>
    public const int HoleNumbersFieldNumber = 1;
    /// <summary>
    /// Tag 10 pairs field 1 with the length-delimited wire type, which makes the int32 codec use
    /// packed encoding: one tag, one total length, then every value as a varint.
    /// </summary>
    private static readonly pb::FieldCodec<int> _repeated_holeNumbers_codec
        = pb::FieldCodec.ForInt32(10);
    /// <summary>
    /// Read-only reference: the list object is created once and lives as long as the message, and
    /// callers change its contents in place.
    /// </summary>
    private readonly pbc::RepeatedField<int> holeNumbers_ = new pbc::RepeatedField<int>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<int> HoleNumbers {
      // There is no setter, so replacing the set of holes means Clear followed by Add.
      get { return holeNumbers_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as PlayableHoleChangedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PlayableHoleChangedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Element-wise, order-sensitive comparison: [1, 2] and [2, 1] are different events.
      if(!holeNumbers_.Equals(other.holeNumbers_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // The list hash is always folded in; there is no skip for the empty case as there is for
      // scalar fields.
      hash ^= holeNumbers_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Writes nothing when the list is empty. Otherwise [1, 2, 3], for example, becomes tag 10,
      // length 3, then the bytes 1, 2 and 3.
      holeNumbers_.WriteTo(ref output, _repeated_holeNumbers_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Matches the packed layout: [1, 2, 3] is 1 tag + 1 length + 3 value bytes = 5. A negative
      // hole number is sign-extended and costs 10 bytes on its own.
      size += holeNumbers_.CalculateSize(_repeated_holeNumbers_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PlayableHoleChangedEvent other) {
      if (other == null) {
        return;
      }
      // Appends rather than replaces: merging [4, 5] into [1, 2] gives [1, 2, 4, 5], and duplicate
      // numbers are kept.
      holeNumbers_.Add(other.holeNumbers_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Stream reads also append to whatever numbers the list already holds.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends this message.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unexpected tags end up in the unknown set.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // Tag 10 is the packed form, and tag 8 = (1 << 3) | 0 is a single unpacked varint. Both
          // are accepted and appended in input order, so mixed encodings combine into one list.
          case 10:
          case 8: {
            // AddEntriesFrom reads either one value or a whole packed run, depending on the tag it
            // is given, which is why both cases share this call.
            holeNumbers_.AddEntriesFrom(ref input, _repeated_holeNumbers_codec);
            break;
          }
        }
      }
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
    /// <summary>
    /// Shared parser for CourseInitializedEvent.
    /// </summary>
    private static readonly pb::MessageParser<CourseInitializedEvent> _parser = new pb::MessageParser<CourseInitializedEvent>(() => new CourseInitializedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<CourseInitializedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 7 in the descriptor, the eighth registered type.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[7]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CourseInitializedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CourseInitializedEvent(CourseInitializedEvent other) : this() {
      // Id and name are copied by reference; both are immutable strings.
      courseId_ = other.courseId_;
      courseName_ = other.courseName_;
      // Both lists are cloned into new RepeatedField instances, so the copy's list membership is
      // independent of the source.
      playableHoleNumbers_ = other.playableHoleNumbers_.Clone();
      holes_ = other.holes_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CourseInitializedEvent Clone() {
      return new CourseInitializedEvent(this);
    }

    /// <summary>Field number for the "course_id" field.</summary>
    public const int CourseIdFieldNumber = 1;
    /// <summary>
    /// Course id, field 1, empty by default.
    /// </summary>
    private string courseId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string CourseId {
      get { return courseId_; }
      set {
        // Null throws.
        courseId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "course_name" field.</summary>
    public const int CourseNameFieldNumber = 2;
    /// <summary>
    /// Course name, field 2, empty by default.
    /// </summary>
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
    /// <summary>
    /// Packed int32 codec for field 3: tag 26 = (3 &lt;&lt; 3) | 2.
    /// </summary>
    private static readonly pb::FieldCodec<int> _repeated_playableHoleNumbers_codec
        = pb::FieldCodec.ForInt32(26);
    /// <summary>
    /// Playable hole numbers. This list and Holes are stored and serialised independently of each
    /// other.
    /// </summary>
    private readonly pbc::RepeatedField<int> playableHoleNumbers_ = new pbc::RepeatedField<int>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<int> PlayableHoleNumbers {
      get { return playableHoleNumbers_; }
    }

    /// <summary>Field number for the "holes" field.</summary>
    public const int HolesFieldNumber = 4;
    /// <summary>
    /// Message codec for field 4: tag 34 = (4 &lt;&lt; 3) | 2, and each element is read with
    /// HoleData.Parser.
    /// </summary>
    private static readonly pb::FieldCodec<global::Zaltaria.Events.HoleData> _repeated_holes_codec
        = pb::FieldCodec.ForMessage(34, global::Zaltaria.Events.HoleData.Parser);
    /// <summary>
    /// Hole entries in insertion order. Unlike the packed numbers, each element is written under
    /// its own tag and length prefix.
    /// </summary>
    private readonly pbc::RepeatedField<global::Zaltaria.Events.HoleData> holes_ = new pbc::RepeatedField<global::Zaltaria.Events.HoleData>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::Zaltaria.Events.HoleData> Holes {
      // Getter only; change the entries in place.
      get { return holes_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as CourseInitializedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(CourseInitializedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // All four fields take part: the lists are compared element by element in order, then the
      // unknown fields.
      if (CourseId != other.CourseId) return false;
      if (CourseName != other.CourseName) return false;
      if(!playableHoleNumbers_.Equals(other.playableHoleNumbers_)) return false;
      if(!holes_.Equals(other.holes_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (CourseId.Length != 0) hash ^= CourseId.GetHashCode();
      if (CourseName.Length != 0) hash ^= CourseName.GetHashCode();
      // List hashes are always mixed in; the strings only when non-empty.
      hash ^= playableHoleNumbers_.GetHashCode();
      hash ^= holes_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Write order is id, name, playable numbers, holes, then unknown fields, which is ascending
      // field number.
      if (CourseId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(CourseId);
      }
      if (CourseName.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(CourseName);
      }
      // Empty lists write nothing. The numbers 1 to 18 write tag 26, length 18 and eighteen
      // one-byte values.
      playableHoleNumbers_.WriteTo(ref output, _repeated_playableHoleNumbers_codec);
      // Each hole becomes tag 34, its size varint and its own serialised bytes.
      holes_.WriteTo(ref output, _repeated_holes_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (CourseId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CourseId);
      }
      if (CourseName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CourseName);
      }
      // Example: the numbers 1 to 18 cost 1 + 1 + 18 = 20 bytes. With the id "c1" (4 bytes) and no
      // name or holes, the total is 24.
      size += playableHoleNumbers_.CalculateSize(_repeated_playableHoleNumbers_codec);
      // Adds, for each hole, 1 tag byte plus its length varint plus its encoded size.
      size += holes_.CalculateSize(_repeated_holes_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(CourseInitializedEvent other) {
      if (other == null) {
        return;
      }
      // Id and name overwrite only when non-empty, as in the other events.
      if (other.CourseId.Length != 0) {
        CourseId = other.CourseId;
      }
      if (other.CourseName.Length != 0) {
        CourseName = other.CourseName;
      }
      // Both lists append, so merging the same initialised course twice doubles every hole number
      // and every hole entry.
      playableHoleNumbers_.Add(other.playableHoleNumbers_);
      holes_.Add(other.holes_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends this message.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognised tags are kept for re-serialisation.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Tag 10: course id.
            CourseId = input.ReadString();
            break;
          }
          case 18: {
            // Tag 18: course name.
            CourseName = input.ReadString();
            break;
          }
          // Field 3 is accepted packed (26) or as single varints (24 = (3 << 3) | 0); both append
          // to the same list.
          case 26:
          case 24: {
            playableHoleNumbers_.AddEntriesFrom(ref input, _repeated_playableHoleNumbers_codec);
            break;
          }
          case 34: {
            // Each occurrence of tag 34 parses one HoleData with the codec's parser and appends
            // it.
            holes_.AddEntriesFrom(ref input, _repeated_holes_codec);
            break;
          }
        }
      }
    }

  }

  /// <summary>
  ///player domain events
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayerListUpdatedEvent : pb::IMessage<PlayerListUpdatedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser; each parse starts with an empty player list.
    /// </summary>
    private static readonly pb::MessageParser<PlayerListUpdatedEvent> _parser = new pb::MessageParser<PlayerListUpdatedEvent>(() => new PlayerListUpdatedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PlayerListUpdatedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 8 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[8]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerListUpdatedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerListUpdatedEvent(PlayerListUpdatedEvent other) : this() {
      // Clones the list, giving the copy its own RepeatedField of players.
      players_ = other.players_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerListUpdatedEvent Clone() {
      return new PlayerListUpdatedEvent(this);
    }

    /// <summary>Field number for the "players" field.</summary>
    public const int PlayersFieldNumber = 1;
    /// <summary>
    /// Field 1 codec: tag 10, with PlayerData.Parser building each element. Message elements are
    /// never packed.
    /// </summary>
    private static readonly pb::FieldCodec<global::Zaltaria.Events.PlayerData> _repeated_players_codec
        = pb::FieldCodec.ForMessage(10, global::Zaltaria.Events.PlayerData.Parser);
    /// <summary>
    /// Player list. The list object is fixed, and its contents change in place.
    /// </summary>
    private readonly pbc::RepeatedField<global::Zaltaria.Events.PlayerData> players_ = new pbc::RepeatedField<global::Zaltaria.Events.PlayerData>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::Zaltaria.Events.PlayerData> Players {
      // Getter only; to replace the roster, clear the list and re-add.
      get { return players_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as PlayerListUpdatedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PlayerListUpdatedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The same players in the same order are required; reordering alone makes two updates
      // unequal.
      if(!players_.Equals(other.players_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // The list hash is always included, even for an empty list.
      hash ^= players_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each player is written as tag 10, a length varint and the player's bytes; an empty list
      // writes nothing.
      players_.WriteTo(ref output, _repeated_players_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Sums, over the players, 1 tag byte + length varint + player size. A player whose own
      // encoding is 0 bytes still costs 2.
      size += players_.CalculateSize(_repeated_players_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PlayerListUpdatedEvent other) {
      if (other == null) {
        return;
      }
      // Appends other's players after these. No de-duplication by id happens here, so merging two
      // full lists gives both rosters back to back.
      players_.Add(other.players_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown tags are retained.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // One PlayerData is parsed and appended per occurrence of tag 10, so the input order
            // becomes the list order.
            players_.AddEntriesFrom(ref input, _repeated_players_codec);
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayerAddedEvent : pb::IMessage<PlayerAddedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for PlayerAddedEvent.
    /// </summary>
    private static readonly pb::MessageParser<PlayerAddedEvent> _parser = new pb::MessageParser<PlayerAddedEvent>(() => new PlayerAddedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PlayerAddedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 9 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[9]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerAddedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerAddedEvent(PlayerAddedEvent other) : this() {
      // A null player stays null in the copy. Otherwise the player is copied through
      // PlayerData.Clone, so the two events do not share one PlayerData object.
      player_ = other.player_ != null ? other.player_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerAddedEvent Clone() {
      return new PlayerAddedEvent(this);
    }

    /// <summary>Field number for the "player" field.</summary>
    public const int PlayerFieldNumber = 1;
    /// <summary>
    /// Null means no player was given; unlike the string fields there is no empty default.
    /// </summary>
    private global::Zaltaria.Events.PlayerData player_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Events.PlayerData Player {
      get { return player_; }
      set {
        // The setter stores the reference as given, null included, so anyone else holding that
        // PlayerData sees later in-place changes made through this event.
        player_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as PlayerAddedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PlayerAddedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals treats two nulls as equal and a null against a non-null as unequal, then
      // defers to PlayerData.Equals.
      if (!object.Equals(Player, other.Player)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // A null player adds nothing, so an event with no player and no unknown fields hashes to 1.
      if (player_ != null) hash ^= Player.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Presence, not emptiness, decides. A non-null but empty PlayerData is still written as tag
      // 10 with length 0, two bytes, which lets a reader tell it apart from an absent player.
      if (player_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Player);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (player_ != null) {
        // 1 tag byte plus ComputeMessageSize, which covers the length varint and the player's own
        // size.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Player);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PlayerAddedEvent other) {
      if (other == null) {
        return;
      }
      // If other has a player, this event's player is created when missing and then merged field
      // by field with PlayerData.MergeFrom, rather than replaced.
      if (other.player_ != null) {
        if (player_ == null) {
          // Creates the target before merging, so MergeFrom has an instance to write into.
          Player = new global::Zaltaria.Events.PlayerData();
        }
        Player.MergeFrom(other.Player);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Field 1 merges into any existing Player, so two player entries in one input are
            // combined rather than the second replacing the first.
            if (player_ == null) {
              Player = new global::Zaltaria.Events.PlayerData();
            }
            // ReadMessage reads the length prefix and parses exactly that many bytes into Player.
            input.ReadMessage(Player);
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayerUpdatedEvent : pb::IMessage<PlayerUpdatedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for PlayerUpdatedEvent.
    /// </summary>
    private static readonly pb::MessageParser<PlayerUpdatedEvent> _parser = new pb::MessageParser<PlayerUpdatedEvent>(() => new PlayerUpdatedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PlayerUpdatedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 10 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[10]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerUpdatedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerUpdatedEvent(PlayerUpdatedEvent other) : this() {
      // Null-safe copy of the player through its Clone; the unknown fields are cloned alongside.
      player_ = other.player_ != null ? other.player_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerUpdatedEvent Clone() {
      return new PlayerUpdatedEvent(this);
    }

    /// <summary>Field number for the "player" field.</summary>
    public const int PlayerFieldNumber = 1;
    /// <summary>
    /// Updated player payload, possibly null.
    /// </summary>
    private global::Zaltaria.Events.PlayerData player_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Events.PlayerData Player {
      get { return player_; }
      set {
        // No null check: assigning null removes the player from the next serialisation.
        player_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as PlayerUpdatedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PlayerUpdatedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Equal only if both players are null or PlayerData.Equals says they match, and the unknown
      // fields match.
      if (!object.Equals(Player, other.Player)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Uses the backing field for the null check and the property for the hash; both refer to the
      // same object.
      if (player_ != null) hash ^= Player.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Written whenever non-null, even if every field of the player is at its default.
      if (player_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Player);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (player_ != null) {
        // For a player that encodes to 12 bytes: 1 tag + 1 length + 12 = 14.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Player);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PlayerUpdatedEvent other) {
      if (other == null) {
        return;
      }
      // An existing Player is updated in place by merging, and that object may be shared with
      // whoever assigned it.
      if (other.player_ != null) {
        if (player_ == null) {
          Player = new global::Zaltaria.Events.PlayerData();
        }
        // Which fields of other's player overwrite this event's is decided by
        // PlayerData.MergeFrom.
        Player.MergeFrom(other.Player);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Creates Player when it is missing, then merges the nested bytes into it.
            if (player_ == null) {
              Player = new global::Zaltaria.Events.PlayerData();
            }
            // Reads one length-delimited nested message.
            input.ReadMessage(Player);
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayerRemovedEvent : pb::IMessage<PlayerRemovedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for PlayerRemovedEvent.
    /// </summary>
    private static readonly pb::MessageParser<PlayerRemovedEvent> _parser = new pb::MessageParser<PlayerRemovedEvent>(() => new PlayerRemovedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PlayerRemovedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 11 in the file descriptor's message list.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[11]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerRemovedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerRemovedEvent(PlayerRemovedEvent other) : this() {
      // Copies the id reference and clones the unknown data.
      playerId_ = other.playerId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerRemovedEvent Clone() {
      return new PlayerRemovedEvent(this);
    }

    /// <summary>Field number for the "player_id" field.</summary>
    public const int PlayerIdFieldNumber = 1;
    /// <summary>
    /// Id of the player to remove. It is empty by default and is then left out of the output.
    /// </summary>
    private string playerId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string PlayerId {
      get { return playerId_; }
      set {
        // Null is refused.
        playerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as PlayerRemovedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PlayerRemovedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Ordinal comparison of the id.
      if (PlayerId != other.PlayerId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // An empty id adds nothing to the hash.
      if (PlayerId.Length != 0) hash ^= PlayerId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 10 plus the id bytes, only for a non-empty id.
      if (PlayerId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(PlayerId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (PlayerId.Length != 0) {
        // For a 36-character ASCII id the size is 1 + 1 + 36 = 38 bytes; lengths up to 127 fit in
        // one length byte.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(PlayerId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PlayerRemovedEvent other) {
      if (other == null) {
        return;
      }
      // A blank incoming id leaves the current id in place.
      if (other.PlayerId.Length != 0) {
        PlayerId = other.PlayerId;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Tags other than 10 are kept as unknown fields.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // The last tag-10 value wins.
            PlayerId = input.ReadString();
            break;
          }
        }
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
    /// <summary>
    /// Shared parser for PlayerAddedToTeamEvent.
    /// </summary>
    private static readonly pb::MessageParser<PlayerAddedToTeamEvent> _parser = new pb::MessageParser<PlayerAddedToTeamEvent>(() => new PlayerAddedToTeamEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PlayerAddedToTeamEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 12 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[12]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerAddedToTeamEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerAddedToTeamEvent(PlayerAddedToTeamEvent other) : this() {
      // Both ids are copied by reference; with immutable strings that is a full copy.
      teamId_ = other.teamId_;
      playerId_ = other.playerId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerAddedToTeamEvent Clone() {
      return new PlayerAddedToTeamEvent(this);
    }

    /// <summary>Field number for the "team_id" field.</summary>
    public const int TeamIdFieldNumber = 1;
    /// <summary>
    /// Team id is field 1 and player id is field 2. The field numbers, not the order of the
    /// properties, define the wire layout.
    /// </summary>
    private string teamId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string TeamId {
      get { return teamId_; }
      set {
        // Null is rejected.
        teamId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "player_id" field.</summary>
    public const int PlayerIdFieldNumber = 2;
    /// <summary>
    /// Player id, field 2, empty by default.
    /// </summary>
    private string playerId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string PlayerId {
      get { return playerId_; }
      set {
        // Null is rejected.
        playerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as PlayerAddedToTeamEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PlayerAddedToTeamEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Both the team and the player must match for the events to be equal.
      if (TeamId != other.TeamId) return false;
      if (PlayerId != other.PlayerId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // XOR of the two id hashes. Swapping the team and player values gives the same hash, which
      // is allowed since Equals still distinguishes them.
      if (TeamId.Length != 0) hash ^= TeamId.GetHashCode();
      if (PlayerId.Length != 0) hash ^= PlayerId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Team id under tag 10, then player id under tag 18.
      if (TeamId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(TeamId);
      }
      if (PlayerId.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(PlayerId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Example: team "t1" (2 bytes) and player "p9" (2 bytes) give 4 + 4 = 8 bytes.
      if (TeamId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(TeamId);
      }
      if (PlayerId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(PlayerId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PlayerAddedToTeamEvent other) {
      if (other == null) {
        return;
      }
      // Each id merges on its own: a blank team id keeps this event's team, while a non-empty
      // player id still replaces its player.
      if (other.TeamId.Length != 0) {
        TeamId = other.TeamId;
      }
      if (other.PlayerId.Length != 0) {
        PlayerId = other.PlayerId;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown tags are preserved.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Tag 10 gives the team id.
            TeamId = input.ReadString();
            break;
          }
          case 18: {
            // Tag 18 gives the player id; the two tags may arrive in either order.
            PlayerId = input.ReadString();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayerRemovedFromTeamEvent : pb::IMessage<PlayerRemovedFromTeamEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for PlayerRemovedFromTeamEvent.
    /// </summary>
    private static readonly pb::MessageParser<PlayerRemovedFromTeamEvent> _parser = new pb::MessageParser<PlayerRemovedFromTeamEvent>(() => new PlayerRemovedFromTeamEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PlayerRemovedFromTeamEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 13 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[13]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerRemovedFromTeamEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerRemovedFromTeamEvent(PlayerRemovedFromTeamEvent other) : this() {
      // Copies both ids and clones the unknown data, so the copy is detached from the original.
      teamId_ = other.teamId_;
      playerId_ = other.playerId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerRemovedFromTeamEvent Clone() {
      return new PlayerRemovedFromTeamEvent(this);
    }

    /// <summary>Field number for the "team_id" field.</summary>
    public const int TeamIdFieldNumber = 1;
    /// <summary>
    /// Team id, field 1.
    /// </summary>
    private string teamId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string TeamId {
      get { return teamId_; }
      set {
        // Null throws.
        teamId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "player_id" field.</summary>
    public const int PlayerIdFieldNumber = 2;
    /// <summary>
    /// Player id, field 2.
    /// </summary>
    private string playerId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string PlayerId {
      get { return playerId_; }
      set {
        // Null throws.
        playerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as PlayerRemovedFromTeamEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PlayerRemovedFromTeamEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Team and player are both compared, then the unknown fields.
      if (TeamId != other.TeamId) return false;
      if (PlayerId != other.PlayerId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Only non-empty ids are folded into the hash.
      if (TeamId.Length != 0) hash ^= TeamId.GetHashCode();
      if (PlayerId.Length != 0) hash ^= PlayerId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each id is written only when non-empty, team first under tag 10 and player under tag 18.
      if (TeamId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(TeamId);
      }
      if (PlayerId.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(PlayerId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Example: team "north" (5) and player "p-104" (5) cost 7 + 7 = 14 bytes.
      if (TeamId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(TeamId);
      }
      if (PlayerId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(PlayerId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PlayerRemovedFromTeamEvent other) {
      if (other == null) {
        return;
      }
      // Non-empty ids from other replace this event's; blank ones are ignored field by field.
      if (other.TeamId.Length != 0) {
        TeamId = other.TeamId;
      }
      if (other.PlayerId.Length != 0) {
        PlayerId = other.PlayerId;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unmatched tags go to the unknown set.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Tag 10: team id.
            TeamId = input.ReadString();
            break;
          }
          case 18: {
            // Tag 18: player id.
            PlayerId = input.ReadString();
            break;
          }
        }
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
    /// <summary>
    /// Shared parser for TeamListUpdatedEvent.
    /// </summary>
    private static readonly pb::MessageParser<TeamListUpdatedEvent> _parser = new pb::MessageParser<TeamListUpdatedEvent>(() => new TeamListUpdatedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<TeamListUpdatedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 14 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[14]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TeamListUpdatedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TeamListUpdatedEvent(TeamListUpdatedEvent other) : this() {
      // The copy gets its own cloned team list.
      teams_ = other.teams_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TeamListUpdatedEvent Clone() {
      return new TeamListUpdatedEvent(this);
    }

    /// <summary>Field number for the "teams" field.</summary>
    public const int TeamsFieldNumber = 1;
    /// <summary>
    /// Field 1 codec: tag 10, with TeamData.Parser building each element.
    /// </summary>
    private static readonly pb::FieldCodec<global::Zaltaria.Events.TeamData> _repeated_teams_codec
        = pb::FieldCodec.ForMessage(10, global::Zaltaria.Events.TeamData.Parser);
    /// <summary>
    /// Team list; the list object itself never changes.
    /// </summary>
    private readonly pbc::RepeatedField<global::Zaltaria.Events.TeamData> teams_ = new pbc::RepeatedField<global::Zaltaria.Events.TeamData>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::Zaltaria.Events.TeamData> Teams {
      // Getter only, so list contents are edited in place.
      get { return teams_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as TeamListUpdatedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(TeamListUpdatedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Teams must match in count and order.
      if(!teams_.Equals(other.teams_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // The list hash is always included.
      hash ^= teams_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // One tag-10 record per team; an empty list writes nothing.
      teams_.WriteTo(ref output, _repeated_teams_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Each team costs 1 tag byte, its length varint and its encoded size; for three teams of 20
      // bytes each that is 3 × (1 + 1 + 20) = 66.
      size += teams_.CalculateSize(_repeated_teams_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(TeamListUpdatedEvent other) {
      if (other == null) {
        return;
      }
      // Appends other's teams to this list; nothing here removes duplicates.
      teams_.Add(other.teams_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognised tags are preserved.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Each occurrence of tag 10 appends one parsed TeamData, keeping the input order.
            teams_.AddEntriesFrom(ref input, _repeated_teams_codec);
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class TeamAddedEvent : pb::IMessage<TeamAddedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for TeamAddedEvent.
    /// </summary>
    private static readonly pb::MessageParser<TeamAddedEvent> _parser = new pb::MessageParser<TeamAddedEvent>(() => new TeamAddedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<TeamAddedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 15 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[15]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TeamAddedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TeamAddedEvent(TeamAddedEvent other) : this() {
      // Clones the team when present; null stays null.
      team_ = other.team_ != null ? other.team_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TeamAddedEvent Clone() {
      return new TeamAddedEvent(this);
    }

    /// <summary>Field number for the "team" field.</summary>
    public const int TeamFieldNumber = 1;
    /// <summary>
    /// The added team; null when absent.
    /// </summary>
    private global::Zaltaria.Events.TeamData team_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Events.TeamData Team {
      get { return team_; }
      set {
        // Stores the given reference without copying; null is allowed and means nothing is
        // written.
        team_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as TeamAddedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(TeamAddedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Uses object.Equals, so two absent teams match and TeamData.Equals decides otherwise.
      if (!object.Equals(Team, other.Team)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // A null team is skipped in the hash.
      if (team_ != null) hash ^= Team.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Written whenever non-null, as tag 10 followed by the nested message with its length
      // prefix.
      if (team_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Team);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (team_ != null) {
        // For a team encoding to 30 bytes: 1 + 1 + 30 = 32.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Team);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(TeamAddedEvent other) {
      if (other == null) {
        return;
      }
      // A team in other is merged into this event's team, which is created first if missing.
      if (other.team_ != null) {
        if (team_ == null) {
          Team = new global::Zaltaria.Events.TeamData();
        }
        // TeamData.MergeFrom decides field-level behaviour.
        Team.MergeFrom(other.Team);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Creates Team if null, so the nested bytes have a target.
            if (team_ == null) {
              Team = new global::Zaltaria.Events.TeamData();
            }
            // Repeated occurrences of field 1 merge into the same Team object.
            input.ReadMessage(Team);
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class TeamRemovedEvent : pb::IMessage<TeamRemovedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for TeamRemovedEvent.
    /// </summary>
    private static readonly pb::MessageParser<TeamRemovedEvent> _parser = new pb::MessageParser<TeamRemovedEvent>(() => new TeamRemovedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<TeamRemovedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 16 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[16]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TeamRemovedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TeamRemovedEvent(TeamRemovedEvent other) : this() {
      // Copies the id reference and clones the unknown fields.
      teamId_ = other.teamId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TeamRemovedEvent Clone() {
      return new TeamRemovedEvent(this);
    }

    /// <summary>Field number for the "team_id" field.</summary>
    public const int TeamIdFieldNumber = 1;
    /// <summary>
    /// Id of the removed team; empty by default.
    /// </summary>
    private string teamId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string TeamId {
      get { return teamId_; }
      set {
        // Null throws.
        teamId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as TeamRemovedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(TeamRemovedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Ordinal id comparison, then the unknown fields.
      if (TeamId != other.TeamId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // An empty id leaves the hash at its seed of 1.
      if (TeamId.Length != 0) hash ^= TeamId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Written only when non-empty, under tag 10.
      if (TeamId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(TeamId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (TeamId.Length != 0) {
        // Example: the id "t-3" gives 1 + 1 + 3 = 5 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(TeamId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(TeamRemovedEvent other) {
      if (other == null) {
        return;
      }
      // A blank id in other does not overwrite.
      if (other.TeamId.Length != 0) {
        TeamId = other.TeamId;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown tags are retained.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // The last tag-10 value wins.
            TeamId = input.ReadString();
            break;
          }
        }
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
    /// <summary>
    /// Shared parser for StrokeAddedEvent.
    /// </summary>
    private static readonly pb::MessageParser<StrokeAddedEvent> _parser = new pb::MessageParser<StrokeAddedEvent>(() => new StrokeAddedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<StrokeAddedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 17 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[17]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public StrokeAddedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public StrokeAddedEvent(StrokeAddedEvent other) : this() {
      // The hole number copies by value and the scorecard id by reference.
      holeNumber_ = other.holeNumber_;
      scorecardId_ = other.scorecardId_;
      // The stroke is cloned when present, so the copy has its own StrokeData.
      stroke_ = other.stroke_ != null ? other.stroke_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public StrokeAddedEvent Clone() {
      return new StrokeAddedEvent(this);
    }

    /// <summary>Field number for the "hole_number" field.</summary>
    public const int HoleNumberFieldNumber = 1;
    /// <summary>
    /// Hole number, field 1. Its default is 0, and once serialised a 0 cannot be told apart from an
    /// unset hole.
    /// </summary>
    private int holeNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int HoleNumber {
      get { return holeNumber_; }
      set {
        // Any int32 is accepted, including 0 and negatives; nothing here checks the value against
        // a course.
        holeNumber_ = value;
      }
    }

    /// <summary>Field number for the "scorecard_id" field.</summary>
    public const int ScorecardIdFieldNumber = 2;
    /// <summary>
    /// Scorecard id, field 2, empty by default.
    /// </summary>
    private string scorecardId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ScorecardId {
      get { return scorecardId_; }
      set {
        // Null throws.
        scorecardId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "stroke" field.</summary>
    public const int StrokeFieldNumber = 3;
    /// <summary>
    /// The stroke payload, field 3; null when absent.
    /// </summary>
    private global::Zaltaria.Events.StrokeData stroke_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Events.StrokeData Stroke {
      get { return stroke_; }
      set {
        // Stored as given; null is allowed.
        stroke_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as StrokeAddedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(StrokeAddedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Hole, scorecard and stroke must all match; the strokes compare with object.Equals, so two
      // nulls match.
      if (HoleNumber != other.HoleNumber) return false;
      if (ScorecardId != other.ScorecardId) return false;
      if (!object.Equals(Stroke, other.Stroke)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // A zero hole number contributes nothing, consistent with it not being written.
      if (HoleNumber != 0) hash ^= HoleNumber.GetHashCode();
      if (ScorecardId.Length != 0) hash ^= ScorecardId.GetHashCode();
      if (stroke_ != null) hash ^= Stroke.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Hole number under tag 8 = (1 << 3) | 0, as a plain varint.
      if (HoleNumber != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(HoleNumber);
      }
      // Scorecard id under tag 18.
      if (ScorecardId.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(ScorecardId);
      }
      // Stroke under tag 26 = (3 << 3) | 2 whenever it is non-null.
      if (stroke_ != null) {
        output.WriteRawTag(26);
        output.WriteMessage(Stroke);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (HoleNumber != 0) {
        // Worked size: hole 9 costs 1 + 1 = 2, the scorecard "sc1" 1 + 1 + 3 = 5, and an empty but
        // present stroke 1 + 1 + 0 = 2, for 9 bytes in all.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(HoleNumber);
      }
      if (ScorecardId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ScorecardId);
      }
      if (stroke_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Stroke);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(StrokeAddedEvent other) {
      if (other == null) {
        return;
      }
      // A hole of 0 in other is treated as unset and does not overwrite this event's hole.
      if (other.HoleNumber != 0) {
        HoleNumber = other.HoleNumber;
      }
      if (other.ScorecardId.Length != 0) {
        ScorecardId = other.ScorecardId;
      }
      // An existing Stroke is merged into, not replaced.
      if (other.stroke_ != null) {
        if (stroke_ == null) {
          Stroke = new global::Zaltaria.Events.StrokeData();
        }
        Stroke.MergeFrom(other.Stroke);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown tags are kept.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // Tag 8 reads the hole number as an int32.
            HoleNumber = input.ReadInt32();
            break;
          }
          case 18: {
            // Tag 18 reads the scorecard id.
            ScorecardId = input.ReadString();
            break;
          }
          case 26: {
            // Tag 26 merges a nested StrokeData into Stroke, creating it first if null.
            if (stroke_ == null) {
              Stroke = new global::Zaltaria.Events.StrokeData();
            }
            input.ReadMessage(Stroke);
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class StrokeRemovedEvent : pb::IMessage<StrokeRemovedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for StrokeRemovedEvent.
    /// </summary>
    private static readonly pb::MessageParser<StrokeRemovedEvent> _parser = new pb::MessageParser<StrokeRemovedEvent>(() => new StrokeRemovedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<StrokeRemovedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 18 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[18]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public StrokeRemovedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public StrokeRemovedEvent(StrokeRemovedEvent other) : this() {
      // The hole copies by value; both ids copy by reference.
      holeNumber_ = other.holeNumber_;
      scorecardId_ = other.scorecardId_;
      strokeId_ = other.strokeId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public StrokeRemovedEvent Clone() {
      return new StrokeRemovedEvent(this);
    }

    /// <summary>Field number for the "hole_number" field.</summary>
    public const int HoleNumberFieldNumber = 1;
    /// <summary>
    /// Hole number, field 1; 0 doubles as unset.
    /// </summary>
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
    /// <summary>
    /// Scorecard id, field 2.
    /// </summary>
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
    /// <summary>
    /// Field 3 holds the id string of the stroke to remove.
    /// </summary>
    private string strokeId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string StrokeId {
      get { return strokeId_; }
      set {
        // Null throws.
        strokeId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as StrokeRemovedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(StrokeRemovedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // All three fields must match.
      if (HoleNumber != other.HoleNumber) return false;
      if (ScorecardId != other.ScorecardId) return false;
      if (StrokeId != other.StrokeId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Each field contributes only when it is non-default.
      if (HoleNumber != 0) hash ^= HoleNumber.GetHashCode();
      if (ScorecardId.Length != 0) hash ^= ScorecardId.GetHashCode();
      if (StrokeId.Length != 0) hash ^= StrokeId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 for the hole, as a varint.
      if (HoleNumber != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(HoleNumber);
      }
      // Tag 18 for the scorecard id.
      if (ScorecardId.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(ScorecardId);
      }
      // Tag 26 for the stroke id, length-delimited.
      if (StrokeId.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(StrokeId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Example: hole 18 costs 2 bytes, the scorecard "sc1" 5 and the stroke id "s-12" 6, for a
      // total of 13.
      if (HoleNumber != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(HoleNumber);
      }
      if (ScorecardId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ScorecardId);
      }
      if (StrokeId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(StrokeId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(StrokeRemovedEvent other) {
      if (other == null) {
        return;
      }
      // Each of the three fields merges only when non-default; a hole of 0 or a blank id leaves
      // this event's value.
      if (other.HoleNumber != 0) {
        HoleNumber = other.HoleNumber;
      }
      if (other.ScorecardId.Length != 0) {
        ScorecardId = other.ScorecardId;
      }
      if (other.StrokeId.Length != 0) {
        StrokeId = other.StrokeId;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognised tags are preserved.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // Tag 8 gives the hole number.
            HoleNumber = input.ReadInt32();
            break;
          }
          case 18: {
            // Tag 18 gives the scorecard id.
            ScorecardId = input.ReadString();
            break;
          }
          case 26: {
            // Tag 26 gives the stroke id.
            StrokeId = input.ReadString();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class MulliganPerformedEvent : pb::IMessage<MulliganPerformedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for MulliganPerformedEvent.
    /// </summary>
    private static readonly pb::MessageParser<MulliganPerformedEvent> _parser = new pb::MessageParser<MulliganPerformedEvent>(() => new MulliganPerformedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<MulliganPerformedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 19 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[19]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MulliganPerformedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MulliganPerformedEvent(MulliganPerformedEvent other) : this() {
      // Copies all three fields and clones the unknown data.
      holeNumber_ = other.holeNumber_;
      playerId_ = other.playerId_;
      strokeId_ = other.strokeId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MulliganPerformedEvent Clone() {
      return new MulliganPerformedEvent(this);
    }

    /// <summary>Field number for the "hole_number" field.</summary>
    public const int HoleNumberFieldNumber = 1;
    /// <summary>
    /// Hole number, field 1.
    /// </summary>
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
    /// <summary>
    /// Field 2 here is a player id, where the stroke events use a scorecard id in that position.
    /// </summary>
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
    /// <summary>
    /// Stroke id, field 3.
    /// </summary>
    private string strokeId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string StrokeId {
      get { return strokeId_; }
      set {
        strokeId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as MulliganPerformedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(MulliganPerformedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Hole, player and stroke id are compared in order; any mismatch returns false.
      if (HoleNumber != other.HoleNumber) return false;
      if (PlayerId != other.PlayerId) return false;
      if (StrokeId != other.StrokeId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Default-valued fields are skipped in the hash.
      if (HoleNumber != 0) hash ^= HoleNumber.GetHashCode();
      if (PlayerId.Length != 0) hash ^= PlayerId.GetHashCode();
      if (StrokeId.Length != 0) hash ^= StrokeId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Writes the fields in ascending number, each only when non-default: tag 8, then 18, then
      // 26.
      if (HoleNumber != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(HoleNumber);
      }
      if (PlayerId.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(PlayerId);
      }
      if (StrokeId.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(StrokeId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Example: hole 4 costs 2, player "p1" 4 and stroke "s7" 4, for 10 bytes.
      if (HoleNumber != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(HoleNumber);
      }
      if (PlayerId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(PlayerId);
      }
      if (StrokeId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(StrokeId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(MulliganPerformedEvent other) {
      if (other == null) {
        return;
      }
      // Field-by-field merge with the default-means-unset rule.
      if (other.HoleNumber != 0) {
        HoleNumber = other.HoleNumber;
      }
      if (other.PlayerId.Length != 0) {
        PlayerId = other.PlayerId;
      }
      if (other.StrokeId.Length != 0) {
        StrokeId = other.StrokeId;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown tags are kept.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // Tag 8: hole number.
            HoleNumber = input.ReadInt32();
            break;
          }
          case 18: {
            // Tag 18: player id.
            PlayerId = input.ReadString();
            break;
          }
          case 26: {
            // Tag 26: stroke id.
            StrokeId = input.ReadString();
            break;
          }
        }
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
    /// <summary>
    /// Shared parser for HoleResetEvent.
    /// </summary>
    private static readonly pb::MessageParser<HoleResetEvent> _parser = new pb::MessageParser<HoleResetEvent>(() => new HoleResetEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<HoleResetEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 20 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[20]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public HoleResetEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public HoleResetEvent(HoleResetEvent other) : this() {
      // A value copy of the hole number plus cloned unknown data.
      holeNumber_ = other.holeNumber_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public HoleResetEvent Clone() {
      return new HoleResetEvent(this);
    }

    /// <summary>Field number for the "hole_number" field.</summary>
    public const int HoleNumberFieldNumber = 1;
    /// <summary>
    /// The hole to reset; 0 by default, and a 0 is never written.
    /// </summary>
    private int holeNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int HoleNumber {
      get { return holeNumber_; }
      set {
        // Any int32 is stored as is.
        holeNumber_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as HoleResetEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(HoleResetEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Hole number, then the unknown fields.
      if (HoleNumber != other.HoleNumber) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // A hole of 0 adds nothing to the hash.
      if (HoleNumber != 0) hash ^= HoleNumber.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 plus a varint, only for a non-zero hole.
      if (HoleNumber != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(HoleNumber);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Size is 1 tag byte plus the varint: hole 5 gives 2 bytes and hole 200 gives 3. A negative
      // value gives 11, because negative int32 values are sign-extended to a ten-byte varint.
      if (HoleNumber != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(HoleNumber);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(HoleResetEvent other) {
      if (other == null) {
        return;
      }
      // A zero hole in other is not merged.
      if (other.HoleNumber != 0) {
        HoleNumber = other.HoleNumber;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Tags other than 8 go to the unknown set, including field 1 sent with a
            // length-delimited wire type.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // The last hole number read wins.
            HoleNumber = input.ReadInt32();
            break;
          }
        }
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
    /// <summary>
    /// Shared parser for HoleScoreResetEvent.
    /// </summary>
    private static readonly pb::MessageParser<HoleScoreResetEvent> _parser = new pb::MessageParser<HoleScoreResetEvent>(() => new HoleScoreResetEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<HoleScoreResetEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 21 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[21]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public HoleScoreResetEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public HoleScoreResetEvent(HoleScoreResetEvent other) : this() {
      // Copies the hole number and the scorecard id.
      holeNumber_ = other.holeNumber_;
      scorecardId_ = other.scorecardId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public HoleScoreResetEvent Clone() {
      return new HoleScoreResetEvent(this);
    }

    /// <summary>Field number for the "hole_number" field.</summary>
    public const int HoleNumberFieldNumber = 1;
    /// <summary>
    /// Hole number, field 1.
    /// </summary>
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
    /// <summary>
    /// Scorecard id, field 2; together with the hole it picks the scores the event targets.
    /// </summary>
    private string scorecardId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ScorecardId {
      get { return scorecardId_; }
      set {
        // Null throws.
        scorecardId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as HoleScoreResetEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(HoleScoreResetEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Both hole and scorecard must match.
      if (HoleNumber != other.HoleNumber) return false;
      if (ScorecardId != other.ScorecardId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Non-default values only.
      if (HoleNumber != 0) hash ^= HoleNumber.GetHashCode();
      if (ScorecardId.Length != 0) hash ^= ScorecardId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Hole under tag 8, scorecard under tag 18, each skipped when default.
      if (HoleNumber != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(HoleNumber);
      }
      if (ScorecardId.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(ScorecardId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Example: hole 12 (2 bytes) plus scorecard "sc-2" (6 bytes) gives 8.
      if (HoleNumber != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(HoleNumber);
      }
      if (ScorecardId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ScorecardId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(HoleScoreResetEvent other) {
      if (other == null) {
        return;
      }
      // Each field merges only when other's value is non-default.
      if (other.HoleNumber != 0) {
        HoleNumber = other.HoleNumber;
      }
      if (other.ScorecardId.Length != 0) {
        ScorecardId = other.ScorecardId;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown tags are preserved.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // Tag 8: hole number.
            HoleNumber = input.ReadInt32();
            break;
          }
          case 18: {
            // Tag 18: scorecard id.
            ScorecardId = input.ReadString();
            break;
          }
        }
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
    /// <summary>
    /// Shared parser for HoleStartedEvent.
    /// </summary>
    private static readonly pb::MessageParser<HoleStartedEvent> _parser = new pb::MessageParser<HoleStartedEvent>(() => new HoleStartedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<HoleStartedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 22 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[22]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public HoleStartedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public HoleStartedEvent(HoleStartedEvent other) : this() {
      // A value copy of the hole number.
      holeNumber_ = other.holeNumber_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public HoleStartedEvent Clone() {
      return new HoleStartedEvent(this);
    }

    /// <summary>Field number for the "hole_number" field.</summary>
    public const int HoleNumberFieldNumber = 1;
    /// <summary>
    /// The started hole; 0 by default and then not written.
    /// </summary>
    private int holeNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int HoleNumber {
      get { return holeNumber_; }
      set {
        // No range check.
        holeNumber_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as HoleStartedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(HoleStartedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Hole number, then the unknown fields.
      if (HoleNumber != other.HoleNumber) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // A zero hole leaves the hash at 1.
      if (HoleNumber != 0) hash ^= HoleNumber.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 plus a varint for a non-zero hole.
      if (HoleNumber != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(HoleNumber);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Example: hole 1 costs 2 bytes and hole 150 costs 3, since 150 needs two varint bytes.
      if (HoleNumber != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(HoleNumber);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(HoleStartedEvent other) {
      if (other == null) {
        return;
      }
      // A hole of 0 in other does not overwrite.
      if (other.HoleNumber != 0) {
        HoleNumber = other.HoleNumber;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown tags are kept.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // The last hole number read wins.
            HoleNumber = input.ReadInt32();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class HoleEndedEvent : pb::IMessage<HoleEndedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for HoleEndedEvent.
    /// </summary>
    private static readonly pb::MessageParser<HoleEndedEvent> _parser = new pb::MessageParser<HoleEndedEvent>(() => new HoleEndedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<HoleEndedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 23 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[23]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public HoleEndedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public HoleEndedEvent(HoleEndedEvent other) : this() {
      // A value copy of the hole number.
      holeNumber_ = other.holeNumber_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public HoleEndedEvent Clone() {
      return new HoleEndedEvent(this);
    }

    /// <summary>Field number for the "hole_number" field.</summary>
    public const int HoleNumberFieldNumber = 1;
    /// <summary>
    /// The ended hole; 0 by default.
    /// </summary>
    private int holeNumber_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int HoleNumber {
      get { return holeNumber_; }
      set {
        // Any int32 is accepted.
        holeNumber_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as HoleEndedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(HoleEndedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares the hole, then the unknown fields.
      if (HoleNumber != other.HoleNumber) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // A zero hole is skipped.
      if (HoleNumber != 0) hash ^= HoleNumber.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Written only for a non-zero hole, so ending "hole 0" produces an empty message.
      if (HoleNumber != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(HoleNumber);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Example: hole 18 costs 1 + 1 = 2 bytes.
      if (HoleNumber != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(HoleNumber);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(HoleEndedEvent other) {
      if (other == null) {
        return;
      }
      // Default-means-unset merge.
      if (other.HoleNumber != 0) {
        HoleNumber = other.HoleNumber;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognised tags are retained.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // Tag 8 reads the hole number.
            HoleNumber = input.ReadInt32();
            break;
          }
        }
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
    /// <summary>
    /// Shared parser for PlayerTurnSetEvent.
    /// </summary>
    private static readonly pb::MessageParser<PlayerTurnSetEvent> _parser = new pb::MessageParser<PlayerTurnSetEvent>(() => new PlayerTurnSetEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PlayerTurnSetEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 24 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[24]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerTurnSetEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerTurnSetEvent(PlayerTurnSetEvent other) : this() {
      // Copies the id and clones the unknown data.
      playerId_ = other.playerId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerTurnSetEvent Clone() {
      return new PlayerTurnSetEvent(this);
    }

    /// <summary>Field number for the "player_id" field.</summary>
    public const int PlayerIdFieldNumber = 1;
    /// <summary>
    /// Id of the player whose turn is set; empty by default.
    /// </summary>
    private string playerId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string PlayerId {
      get { return playerId_; }
      set {
        // Null throws.
        playerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as PlayerTurnSetEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PlayerTurnSetEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Ordinal comparison.
      if (PlayerId != other.PlayerId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // An empty id is skipped.
      if (PlayerId.Length != 0) hash ^= PlayerId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 10 plus the id, only when non-empty.
      if (PlayerId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(PlayerId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Example: the id "p3" costs 4 bytes.
      if (PlayerId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(PlayerId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PlayerTurnSetEvent other) {
      if (other == null) {
        return;
      }
      // A blank id in other leaves this event's id.
      if (other.PlayerId.Length != 0) {
        PlayerId = other.PlayerId;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown tags are kept.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // The last occurrence of field 1 wins.
            PlayerId = input.ReadString();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class PlayerSkippedEvent : pb::IMessage<PlayerSkippedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for PlayerSkippedEvent.
    /// </summary>
    private static readonly pb::MessageParser<PlayerSkippedEvent> _parser = new pb::MessageParser<PlayerSkippedEvent>(() => new PlayerSkippedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<PlayerSkippedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 25 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[25]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerSkippedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerSkippedEvent(PlayerSkippedEvent other) : this() {
      // Copies the id and clones the unknown data.
      playerId_ = other.playerId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public PlayerSkippedEvent Clone() {
      return new PlayerSkippedEvent(this);
    }

    /// <summary>Field number for the "player_id" field.</summary>
    public const int PlayerIdFieldNumber = 1;
    /// <summary>
    /// Id of the skipped player; empty by default.
    /// </summary>
    private string playerId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string PlayerId {
      get { return playerId_; }
      set {
        // Null throws.
        playerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as PlayerSkippedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(PlayerSkippedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Ordinal comparison of the id.
      if (PlayerId != other.PlayerId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // An empty id is skipped.
      if (PlayerId.Length != 0) hash ^= PlayerId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 10 plus the id, only when non-empty.
      if (PlayerId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(PlayerId);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Example: an 8-byte id costs 1 + 1 + 8 = 10.
      if (PlayerId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(PlayerId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(PlayerSkippedEvent other) {
      if (other == null) {
        return;
      }
      // A blank incoming id is ignored.
      if (other.PlayerId.Length != 0) {
        PlayerId = other.PlayerId;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognised tags are preserved.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Later duplicates replace earlier ones.
            PlayerId = input.ReadString();
            break;
          }
        }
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
    /// <summary>
    /// Shared parser for GameTypeSelectedEvent.
    /// </summary>
    private static readonly pb::MessageParser<GameTypeSelectedEvent> _parser = new pb::MessageParser<GameTypeSelectedEvent>(() => new GameTypeSelectedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GameTypeSelectedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 26 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[26]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameTypeSelectedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameTypeSelectedEvent(GameTypeSelectedEvent other) : this() {
      // Enums copy by value.
      gameType_ = other.gameType_;
      gameSubType_ = other.gameSubType_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameTypeSelectedEvent Clone() {
      return new GameTypeSelectedEvent(this);
    }

    /// <summary>Field number for the "game_type" field.</summary>
    public const int GameTypeFieldNumber = 1;
    /// <summary>
    /// Round is treated as the default here: a new event starts with it, and the code below neither
    /// writes, hashes nor merges it.
    /// </summary>
    private global::Zaltaria.Common.GameType gameType_ = global::Zaltaria.Common.GameType.Round;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Common.GameType GameType {
      get { return gameType_; }
      set {
        // Any value of the enum's underlying type can be stored, including numbers with no named
        // member.
        gameType_ = value;
      }
    }

    /// <summary>Field number for the "game_sub_type" field.</summary>
    public const int GameSubTypeFieldNumber = 2;
    /// <summary>
    /// Stroke plays the same default role for the sub type.
    /// </summary>
    private global::Zaltaria.Common.GameSubType gameSubType_ = global::Zaltaria.Common.GameSubType.Stroke;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Common.GameSubType GameSubType {
      get { return gameSubType_; }
      set {
        gameSubType_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as GameTypeSelectedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GameTypeSelectedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Enum values compare numerically.
      if (GameType != other.GameType) return false;
      if (GameSubType != other.GameSubType) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Default enum values are skipped, so a Round/Stroke selection with no unknown fields hashes
      // to 1.
      if (GameType != global::Zaltaria.Common.GameType.Round) hash ^= GameType.GetHashCode();
      if (GameSubType != global::Zaltaria.Common.GameSubType.Stroke) hash ^= GameSubType.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // The type goes under tag 8 (field 1, varint), only when it is not Round; selecting Round
      // therefore writes nothing for field 1.
      if (GameType != global::Zaltaria.Common.GameType.Round) {
        output.WriteRawTag(8);
        output.WriteEnum((int) GameType);
      }
      if (GameSubType != global::Zaltaria.Common.GameSubType.Stroke) {
        // The sub type goes under tag 16 = (2 << 3) | 0, only when it is not Stroke.
        output.WriteRawTag(16);
        output.WriteEnum((int) GameSubType);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Each non-default enum costs 1 tag byte plus its varint size; a value under 128 gives 2
      // bytes.
      if (GameType != global::Zaltaria.Common.GameType.Round) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) GameType);
      }
      if (GameSubType != global::Zaltaria.Common.GameSubType.Stroke) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) GameSubType);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GameTypeSelectedEvent other) {
      if (other == null) {
        return;
      }
      // Merging cannot switch a selection back to Round or Stroke, because those values in other
      // are treated as unset.
      if (other.GameType != global::Zaltaria.Common.GameType.Round) {
        GameType = other.GameType;
      }
      if (other.GameSubType != global::Zaltaria.Common.GameSubType.Stroke) {
        GameSubType = other.GameSubType;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown tags are preserved.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // The raw number is cast to GameType without a range check, so an unrecognised number
            // is kept as an unnamed enum value rather than dropped.
            GameType = (global::Zaltaria.Common.GameType) input.ReadEnum();
            break;
          }
          case 16: {
            // The sub type under tag 16 is handled the same way.
            GameSubType = (global::Zaltaria.Common.GameSubType) input.ReadEnum();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class TournamentSelectedEvent : pb::IMessage<TournamentSelectedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for TournamentSelectedEvent.
    /// </summary>
    private static readonly pb::MessageParser<TournamentSelectedEvent> _parser = new pb::MessageParser<TournamentSelectedEvent>(() => new TournamentSelectedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<TournamentSelectedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 27 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[27]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TournamentSelectedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TournamentSelectedEvent(TournamentSelectedEvent other) : this() {
      // Copies id and name by reference and clones the unknown data.
      tournamentId_ = other.tournamentId_;
      tournamentName_ = other.tournamentName_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public TournamentSelectedEvent Clone() {
      return new TournamentSelectedEvent(this);
    }

    /// <summary>Field number for the "tournament_id" field.</summary>
    public const int TournamentIdFieldNumber = 1;
    /// <summary>
    /// Tournament id, field 1.
    /// </summary>
    private string tournamentId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string TournamentId {
      get { return tournamentId_; }
      set {
        // Null throws.
        tournamentId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "tournament_name" field.</summary>
    public const int TournamentNameFieldNumber = 2;
    /// <summary>
    /// Tournament name, field 2, independent of the id.
    /// </summary>
    private string tournamentName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string TournamentName {
      get { return tournamentName_; }
      set {
        // Null throws.
        tournamentName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as TournamentSelectedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(TournamentSelectedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Id, then name, then the unknown fields.
      if (TournamentId != other.TournamentId) return false;
      if (TournamentName != other.TournamentName) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Only non-empty strings are hashed.
      if (TournamentId.Length != 0) hash ^= TournamentId.GetHashCode();
      if (TournamentName.Length != 0) hash ^= TournamentName.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Id under tag 10 and name under tag 18, each skipped when empty.
      if (TournamentId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(TournamentId);
      }
      if (TournamentName.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(TournamentName);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Example: id "tour1" (7 bytes) and name "Spring Open" (13 bytes) give 20.
      if (TournamentId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(TournamentId);
      }
      if (TournamentName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(TournamentName);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(TournamentSelectedEvent other) {
      if (other == null) {
        return;
      }
      // Each string merges on its own; blanks in other are ignored.
      if (other.TournamentId.Length != 0) {
        TournamentId = other.TournamentId;
      }
      if (other.TournamentName.Length != 0) {
        TournamentName = other.TournamentName;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown tags are kept.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Tag 10: tournament id.
            TournamentId = input.ReadString();
            break;
          }
          case 18: {
            // Tag 18: tournament name.
            TournamentName = input.ReadString();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class ChallengeSelectedEvent : pb::IMessage<ChallengeSelectedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for ChallengeSelectedEvent.
    /// </summary>
    private static readonly pb::MessageParser<ChallengeSelectedEvent> _parser = new pb::MessageParser<ChallengeSelectedEvent>(() => new ChallengeSelectedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<ChallengeSelectedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 28 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[28]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ChallengeSelectedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ChallengeSelectedEvent(ChallengeSelectedEvent other) : this() {
      // Copies both strings and clones the unknown data.
      challengeId_ = other.challengeId_;
      challengeName_ = other.challengeName_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ChallengeSelectedEvent Clone() {
      return new ChallengeSelectedEvent(this);
    }

    /// <summary>Field number for the "challenge_id" field.</summary>
    public const int ChallengeIdFieldNumber = 1;
    /// <summary>
    /// Challenge id, field 1.
    /// </summary>
    private string challengeId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ChallengeId {
      get { return challengeId_; }
      set {
        // Null throws.
        challengeId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "challenge_name" field.</summary>
    public const int ChallengeNameFieldNumber = 2;
    /// <summary>
    /// Challenge name, field 2.
    /// </summary>
    private string challengeName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ChallengeName {
      get { return challengeName_; }
      set {
        // Null throws.
        challengeName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ChallengeSelectedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ChallengeSelectedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Both strings must match.
      if (ChallengeId != other.ChallengeId) return false;
      if (ChallengeName != other.ChallengeName) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Only non-empty strings are hashed.
      if (ChallengeId.Length != 0) hash ^= ChallengeId.GetHashCode();
      if (ChallengeName.Length != 0) hash ^= ChallengeName.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tags 10 and 18, each only when non-empty.
      if (ChallengeId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(ChallengeId);
      }
      if (ChallengeName.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(ChallengeName);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Example: id "ch9" (5 bytes) and an empty name (0) give 5.
      if (ChallengeId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ChallengeId);
      }
      if (ChallengeName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ChallengeName);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ChallengeSelectedEvent other) {
      if (other == null) {
        return;
      }
      // A non-empty id or name in other replaces this event's; an empty one does not.
      if (other.ChallengeId.Length != 0) {
        ChallengeId = other.ChallengeId;
      }
      if (other.ChallengeName.Length != 0) {
        ChallengeName = other.ChallengeName;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognised tags are preserved.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Tag 10: challenge id.
            ChallengeId = input.ReadString();
            break;
          }
          case 18: {
            // Tag 18: challenge name.
            ChallengeName = input.ReadString();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class LeagueSelectedEvent : pb::IMessage<LeagueSelectedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for LeagueSelectedEvent.
    /// </summary>
    private static readonly pb::MessageParser<LeagueSelectedEvent> _parser = new pb::MessageParser<LeagueSelectedEvent>(() => new LeagueSelectedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<LeagueSelectedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 29 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[29]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LeagueSelectedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LeagueSelectedEvent(LeagueSelectedEvent other) : this() {
      // Copies both strings and clones the unknown data.
      leagueId_ = other.leagueId_;
      leagueName_ = other.leagueName_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LeagueSelectedEvent Clone() {
      return new LeagueSelectedEvent(this);
    }

    /// <summary>Field number for the "league_id" field.</summary>
    public const int LeagueIdFieldNumber = 1;
    /// <summary>
    /// League id, field 1.
    /// </summary>
    private string leagueId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string LeagueId {
      get { return leagueId_; }
      set {
        // Null throws.
        leagueId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "league_name" field.</summary>
    public const int LeagueNameFieldNumber = 2;
    /// <summary>
    /// League name, field 2.
    /// </summary>
    private string leagueName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string LeagueName {
      get { return leagueName_; }
      set {
        // Null throws.
        leagueName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as LeagueSelectedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(LeagueSelectedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Id, then name, then the unknown fields.
      if (LeagueId != other.LeagueId) return false;
      if (LeagueName != other.LeagueName) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Non-empty strings only.
      if (LeagueId.Length != 0) hash ^= LeagueId.GetHashCode();
      if (LeagueName.Length != 0) hash ^= LeagueName.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Written in field order, id then name, each skipped when empty.
      if (LeagueId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(LeagueId);
      }
      if (LeagueName.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(LeagueName);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Example: id "L2" (4 bytes) and name "Club" (6 bytes) give 10.
      if (LeagueId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(LeagueId);
      }
      if (LeagueName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(LeagueName);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(LeagueSelectedEvent other) {
      if (other == null) {
        return;
      }
      // Blank strings in other never overwrite.
      if (other.LeagueId.Length != 0) {
        LeagueId = other.LeagueId;
      }
      if (other.LeagueName.Length != 0) {
        LeagueName = other.LeagueName;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown tags are kept.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Tag 10: league id.
            LeagueId = input.ReadString();
            break;
          }
          case 18: {
            // Tag 18: league name.
            LeagueName = input.ReadString();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class MinigameSelectedEvent : pb::IMessage<MinigameSelectedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for MinigameSelectedEvent.
    /// </summary>
    private static readonly pb::MessageParser<MinigameSelectedEvent> _parser = new pb::MessageParser<MinigameSelectedEvent>(() => new MinigameSelectedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<MinigameSelectedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 30 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[30]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MinigameSelectedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MinigameSelectedEvent(MinigameSelectedEvent other) : this() {
      // Copies both strings and clones the unknown data.
      minigameId_ = other.minigameId_;
      minigameName_ = other.minigameName_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public MinigameSelectedEvent Clone() {
      return new MinigameSelectedEvent(this);
    }

    /// <summary>Field number for the "minigame_id" field.</summary>
    public const int MinigameIdFieldNumber = 1;
    /// <summary>
    /// Minigame id, field 1.
    /// </summary>
    private string minigameId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string MinigameId {
      get { return minigameId_; }
      set {
        // Null throws.
        minigameId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "minigame_name" field.</summary>
    public const int MinigameNameFieldNumber = 2;
    /// <summary>
    /// Minigame name, field 2.
    /// </summary>
    private string minigameName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string MinigameName {
      get { return minigameName_; }
      set {
        // Null throws.
        minigameName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as MinigameSelectedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(MinigameSelectedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Both strings must match.
      if (MinigameId != other.MinigameId) return false;
      if (MinigameName != other.MinigameName) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Non-empty strings only.
      if (MinigameId.Length != 0) hash ^= MinigameId.GetHashCode();
      if (MinigameName.Length != 0) hash ^= MinigameName.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tags 10 and 18, each written only when non-empty.
      if (MinigameId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(MinigameId);
      }
      if (MinigameName.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(MinigameName);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Example: id "mg-1" (6 bytes) and name "Putt" (6 bytes) give 12.
      if (MinigameId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(MinigameId);
      }
      if (MinigameName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(MinigameName);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(MinigameSelectedEvent other) {
      if (other == null) {
        return;
      }
      // Only non-empty values in other overwrite.
      if (other.MinigameId.Length != 0) {
        MinigameId = other.MinigameId;
      }
      if (other.MinigameName.Length != 0) {
        MinigameName = other.MinigameName;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognised tags are preserved.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Tag 10: minigame id.
            MinigameId = input.ReadString();
            break;
          }
          case 18: {
            // Tag 18: minigame name.
            MinigameName = input.ReadString();
            break;
          }
        }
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
    /// <summary>
    /// Shared parser for DynamicConfigChangedEvent.
    /// </summary>
    private static readonly pb::MessageParser<DynamicConfigChangedEvent> _parser = new pb::MessageParser<DynamicConfigChangedEvent>(() => new DynamicConfigChangedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<DynamicConfigChangedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 31 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[31]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DynamicConfigChangedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DynamicConfigChangedEvent(DynamicConfigChangedEvent other) : this() {
      // The config is copied through its Clone when present, so the copy does not share the
      // DynamicsConfig object.
      config_ = other.config_ != null ? other.config_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DynamicConfigChangedEvent Clone() {
      return new DynamicConfigChangedEvent(this);
    }

    /// <summary>Field number for the "config" field.</summary>
    public const int ConfigFieldNumber = 1;
    /// <summary>
    /// The changed config; null when absent. The field is named config, but its type is
    /// DynamicsConfig.
    /// </summary>
    private global::Zaltaria.Domain.DynamicsConfig config_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Domain.DynamicsConfig Config {
      get { return config_; }
      set {
        // Stores the reference as given, null included.
        config_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as DynamicConfigChangedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(DynamicConfigChangedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals handles null on either side, then defers to DynamicsConfig.Equals.
      if (!object.Equals(Config, other.Config)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // A null config is skipped in the hash.
      if (config_ != null) hash ^= Config.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Written whenever non-null, even if empty, as tag 10 plus the nested message.
      if (config_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Config);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (config_ != null) {
        // 1 tag byte plus the config's length varint and encoded size.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Config);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(DynamicConfigChangedEvent other) {
      if (other == null) {
        return;
      }
      // Merges into the existing config, creating it first if null, rather than replacing it.
      if (other.config_ != null) {
        if (config_ == null) {
          Config = new global::Zaltaria.Domain.DynamicsConfig();
        }
        Config.MergeFrom(other.Config);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown tags are kept.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Lazily creates Config so that ReadMessage has a target; repeated occurrences merge
            // into the same object.
            if (config_ == null) {
              Config = new global::Zaltaria.Domain.DynamicsConfig();
            }
            input.ReadMessage(Config);
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class GameConfigChangedEvent : pb::IMessage<GameConfigChangedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for GameConfigChangedEvent.
    /// </summary>
    private static readonly pb::MessageParser<GameConfigChangedEvent> _parser = new pb::MessageParser<GameConfigChangedEvent>(() => new GameConfigChangedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GameConfigChangedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 32 in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[32]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameConfigChangedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameConfigChangedEvent(GameConfigChangedEvent other) : this() {
      // The config is cloned when present.
      config_ = other.config_ != null ? other.config_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameConfigChangedEvent Clone() {
      return new GameConfigChangedEvent(this);
    }

    /// <summary>Field number for the "config" field.</summary>
    public const int ConfigFieldNumber = 1;
    /// <summary>
    /// The changed GameConfig; null when absent.
    /// </summary>
    private global::Zaltaria.Domain.GameConfig config_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Domain.GameConfig Config {
      get { return config_; }
      set {
        // No null check; null simply means no config is sent.
        config_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as GameConfigChangedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GameConfigChangedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Null-safe equality on the config, then the unknown fields.
      if (!object.Equals(Config, other.Config)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // A null config adds nothing to the hash.
      if (config_ != null) hash ^= Config.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Present configs are written under tag 10, even when empty.
      if (config_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Config);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (config_ != null) {
        // For a config encoding to 40 bytes: 1 + 1 + 40 = 42.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Config);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GameConfigChangedEvent other) {
      if (other == null) {
        return;
      }
      // Merges other's config into this one, creating it when missing.
      if (other.config_ != null) {
        if (config_ == null) {
          Config = new global::Zaltaria.Domain.GameConfig();
        }
        Config.MergeFrom(other.Config);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unrecognised tags are preserved.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Creates Config if needed, then merges the nested bytes into it.
            if (config_ == null) {
              Config = new global::Zaltaria.Domain.GameConfig();
            }
            input.ReadMessage(Config);
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public sealed partial class SystemConfigChangedEvent : pb::IMessage<SystemConfigChangedEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for SystemConfigChangedEvent.
    /// </summary>
    private static readonly pb::MessageParser<SystemConfigChangedEvent> _parser = new pb::MessageParser<SystemConfigChangedEvent>(() => new SystemConfigChangedEvent());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SystemConfigChangedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 33, the last message in the descriptor.
      get { return global::Zaltaria.Events.GameSessionEventReflection.Descriptor.MessageTypes[33]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SystemConfigChangedEvent() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SystemConfigChangedEvent(SystemConfigChangedEvent other) : this() {
      // The config is cloned when present.
      config_ = other.config_ != null ? other.config_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SystemConfigChangedEvent Clone() {
      return new SystemConfigChangedEvent(this);
    }

    /// <summary>Field number for the "config" field.</summary>
    public const int ConfigFieldNumber = 1;
    /// <summary>
    /// The changed SystemConfig; null when absent.
    /// </summary>
    private global::Zaltaria.Domain.SystemConfig config_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zaltaria.Domain.SystemConfig Config {
      get { return config_; }
      set {
        // Stored as given, null allowed.
        config_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as SystemConfigChangedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SystemConfigChangedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Null-safe equality on the config.
      if (!object.Equals(Config, other.Config)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // A null config is skipped in the hash.
      if (config_ != null) hash ^= Config.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Written under tag 10 when non-null.
      if (config_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(Config);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (config_ != null) {
        // For a config encoding to 200 bytes the length varint takes 2 bytes, so the total is 1 +
        // 2 + 200 = 203.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Config);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SystemConfigChangedEvent other) {
      if (other == null) {
        return;
      }
      // Merges recursively into the existing config, creating it if null.
      if (other.config_ != null) {
        if (config_ == null) {
          Config = new global::Zaltaria.Domain.SystemConfig();
        }
        Config.MergeFrom(other.Config);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // An end-group marker ends parsing.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // Unknown tags are kept.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Creates Config when missing, then reads the nested message into it; later
            // occurrences merge into the same object.
            if (config_ == null) {
              Config = new global::Zaltaria.Domain.SystemConfig();
            }
            input.ReadMessage(Config);
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
