/*
 * Holds one set of golf-simulator settings as a Protocol Buffers message and converts it to and
 * from the protobuf binary wire format. The message has twenty-two single-valued fields and one
 * list of floats. Writing runs through WriteTo into InternalWriteTo, which must emit exactly the
 * bytes that CalculateSize counts. Reading runs through MergeFrom or Parser into
 * InternalMergeFrom, which picks a field by its wire tag. A field left at zero counts as unset: it
 * is never written, and MergeFrom(GameConfig) never copies it. Unrecognised tags are kept in
 * _unknownFields, and they survive copies, equality checks and re-serialisation.
 */
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
namespace Zaltaria.Domain {

  #region Messages
  /// <summary>
  /// GameConfig message
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class GameConfig : pb::IMessage<GameConfig>
      , pb::IBufferMessage {
    /// <summary>
    /// The factory creates a fresh GameConfig for each parse, so every parsed message starts from
    /// all-zero fields and an empty CamShift list.
    /// </summary>
    private static readonly pb::MessageParser<GameConfig> _parser = new pb::MessageParser<GameConfig>(() => new GameConfig());
    /// <summary>
    /// Holds fields whose tags InternalMergeFrom does not recognise. It stays null until the first
    /// such field is read, and the copy constructor, Equals, GetHashCode, CalculateSize and
    /// InternalWriteTo all handle the null case.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GameConfig> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Takes the first message type from the descriptor held by GameConfigReflection. The
      // instance Descriptor below forwards here, so reflection-based code such as the formatter
      // used by ToString sees the same schema.
      get { return global::Zaltaria.Domain.GameConfigReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// Leaves every field at zero and CamShift empty, which is the same state as parsing an empty
    /// input.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameConfig() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameConfig(GameConfig other) : this() {
      // Enum and float fields are value types, so plain assignment gives the copy its own state.
      fieldDistanceUnit_ = other.fieldDistanceUnit_;
      greenDistanceUnit_ = other.greenDistanceUnit_;
      speedUnit_ = other.speedUnit_;
      concede_ = other.concede_;
      doublePar_ = other.doublePar_;
      obTee_ = other.obTee_;
      playableArea_ = other.playableArea_;
      bounciness_ = other.bounciness_;
      wind_ = other.wind_;
      clubSelectionInFringe_ = other.clubSelectionInFringe_;
      clubSelectionDistance_ = other.clubSelectionDistance_;
      swingInformationDisplay_ = other.swingInformationDisplay_;
      fieldTrajectory_ = other.fieldTrajectory_;
      hintText_ = other.hintText_;
      slopeOnGreen_ = other.slopeOnGreen_;
      slopeOnField_ = other.slopeOnField_;
      autoBallFeed_ = other.autoBallFeed_;
      puttingPreview_ = other.puttingPreview_;
      cameraPuttingView_ = other.cameraPuttingView_;
      autoFlyBy_ = other.autoFlyBy_;
      cameraSwingView_ = other.cameraSwingView_;
      // The list is cloned so that adding or removing offsets on the copy never changes the
      // source, and the reverse holds as well.
      camShift_ = other.camShift_.Clone();
      gridType_ = other.gridType_;
      // Unknown fields are cloned too, so a copy re-serialises them exactly as the source would.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GameConfig Clone() {
      // Deep copy through the copy constructor; changing either object afterwards leaves the other
      // untouched.
      return new GameConfig(this);
    }

    /// <summary>Field number for the "fieldDistanceUnit" field.</summary>
    public const int FieldDistanceUnitFieldNumber = 1;
    /// <summary>
    /// Zero is the default for every enum field here and also means unset. A zero field is skipped
    /// when writing, sizing, hashing and merging from another GameConfig.
    /// </summary>
    private global::Zaltaria.Common.DistanceUnit fieldDistanceUnit_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.DistanceUnit FieldDistanceUnit {
      get { return fieldDistanceUnit_; }
      set {
        fieldDistanceUnit_ = value;
      }
    }

    /// <summary>Field number for the "greenDistanceUnit" field.</summary>
    public const int GreenDistanceUnitFieldNumber = 2;
    private global::Zaltaria.Common.DistanceUnit greenDistanceUnit_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.DistanceUnit GreenDistanceUnit {
      get { return greenDistanceUnit_; }
      set {
        greenDistanceUnit_ = value;
      }
    }

    /// <summary>Field number for the "speedUnit" field.</summary>
    public const int SpeedUnitFieldNumber = 3;
    private global::Zaltaria.Common.SpeedUnit speedUnit_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.SpeedUnit SpeedUnit {
      get { return speedUnit_; }
      set {
        speedUnit_ = value;
      }
    }

    /// <summary>Field number for the "concede" field.</summary>
    public const int ConcedeFieldNumber = 4;
    private global::Zaltaria.Common.Concede concede_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.Concede Concede {
      get { return concede_; }
      set {
        concede_ = value;
      }
    }

    /// <summary>Field number for the "doublePar" field.</summary>
    public const int DoubleParFieldNumber = 5;
    private global::Zaltaria.Common.DoublePar doublePar_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.DoublePar DoublePar {
      get { return doublePar_; }
      set {
        doublePar_ = value;
      }
    }

    /// <summary>Field number for the "obTee" field.</summary>
    public const int ObTeeFieldNumber = 6;
    private global::Zaltaria.Common.OBTee obTee_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.OBTee ObTee {
      get { return obTee_; }
      set {
        obTee_ = value;
      }
    }

    /// <summary>Field number for the "playableArea" field.</summary>
    public const int PlayableAreaFieldNumber = 7;
    private global::Zaltaria.Common.PlayableArea playableArea_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.PlayableArea PlayableArea {
      get { return playableArea_; }
      set {
        playableArea_ = value;
      }
    }

    /// <summary>Field number for the "bounciness" field.</summary>
    public const int BouncinessFieldNumber = 8;
    private global::Zaltaria.Common.GreenBounciness bounciness_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.GreenBounciness Bounciness {
      get { return bounciness_; }
      set {
        bounciness_ = value;
      }
    }

    /// <summary>Field number for the "wind" field.</summary>
    public const int WindFieldNumber = 9;
    private global::Zaltaria.Common.Wind wind_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.Wind Wind {
      get { return wind_; }
      set {
        wind_ = value;
      }
    }

    /// <summary>Field number for the "clubSelectionInFringe" field.</summary>
    public const int ClubSelectionInFringeFieldNumber = 10;
    private global::Zaltaria.Common.ClubSelectionInFringe clubSelectionInFringe_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.ClubSelectionInFringe ClubSelectionInFringe {
      get { return clubSelectionInFringe_; }
      set {
        clubSelectionInFringe_ = value;
      }
    }

    /// <summary>Field number for the "clubSelectionDistance" field.</summary>
    public const int ClubSelectionDistanceFieldNumber = 11;
    /// <summary>
    /// Float field with default 0. Like the enum fields, any value equal to 0F is treated as unset,
    /// and that includes negative zero, since -0F == 0F.
    /// </summary>
    private float clubSelectionDistance_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public float ClubSelectionDistance {
      get { return clubSelectionDistance_; }
      set {
        clubSelectionDistance_ = value;
      }
    }

    /// <summary>Field number for the "swingInformationDisplay" field.</summary>
    public const int SwingInformationDisplayFieldNumber = 12;
    private global::Zaltaria.Common.SwingInformationDisplay swingInformationDisplay_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.SwingInformationDisplay SwingInformationDisplay {
      get { return swingInformationDisplay_; }
      set {
        swingInformationDisplay_ = value;
      }
    }

    /// <summary>Field number for the "fieldTrajectory" field.</summary>
    public const int FieldTrajectoryFieldNumber = 13;
    private global::Zaltaria.Common.FieldTrajectory fieldTrajectory_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.FieldTrajectory FieldTrajectory {
      get { return fieldTrajectory_; }
      set {
        fieldTrajectory_ = value;
      }
    }

    /// <summary>Field number for the "hintText" field.</summary>
    public const int HintTextFieldNumber = 14;
    private global::Zaltaria.Common.HintText hintText_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.HintText HintText {
      get { return hintText_; }
      set {
        hintText_ = value;
      }
    }

    /// <summary>Field number for the "slopeOnGreen" field.</summary>
    public const int SlopeOnGreenFieldNumber = 15;
    private global::Zaltaria.Common.SlopeOnGreen slopeOnGreen_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.SlopeOnGreen SlopeOnGreen {
      get { return slopeOnGreen_; }
      set {
        slopeOnGreen_ = value;
      }
    }

    /// <summary>Field number for the "slopeOnField" field.</summary>
    public const int SlopeOnFieldFieldNumber = 16;
    private global::Zaltaria.Common.SlopeOnField slopeOnField_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.SlopeOnField SlopeOnField {
      get { return slopeOnField_; }
      set {
        slopeOnField_ = value;
      }
    }

    /// <summary>Field number for the "autoBallFeed" field.</summary>
    public const int AutoBallFeedFieldNumber = 17;
    private global::Zaltaria.Common.AutoBallFeed autoBallFeed_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.AutoBallFeed AutoBallFeed {
      get { return autoBallFeed_; }
      set {
        autoBallFeed_ = value;
      }
    }

    /// <summary>Field number for the "puttingPreview" field.</summary>
    public const int PuttingPreviewFieldNumber = 18;
    private global::Zaltaria.Common.PuttingPreview puttingPreview_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.PuttingPreview PuttingPreview {
      get { return puttingPreview_; }
      set {
        puttingPreview_ = value;
      }
    }

    /// <summary>Field number for the "cameraPuttingView" field.</summary>
    public const int CameraPuttingViewFieldNumber = 19;
    private global::Zaltaria.Common.CameraPuttingView cameraPuttingView_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.CameraPuttingView CameraPuttingView {
      get { return cameraPuttingView_; }
      set {
        cameraPuttingView_ = value;
      }
    }

    /// <summary>Field number for the "autoFlyBy" field.</summary>
    public const int AutoFlyByFieldNumber = 20;
    private global::Zaltaria.Common.AutoFlyBy autoFlyBy_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.AutoFlyBy AutoFlyBy {
      get { return autoFlyBy_; }
      set {
        autoFlyBy_ = value;
      }
    }

    /// <summary>Field number for the "cameraSwingView" field.</summary>
    public const int CameraSwingViewFieldNumber = 21;
    private global::Zaltaria.Common.CameraSwingView cameraSwingView_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.CameraSwingView CameraSwingView {
      get { return cameraSwingView_; }
      set {
        cameraSwingView_ = value;
      }
    }

    /// <summary>Field number for the "camShift" field.</summary>
    public const int CamShiftFieldNumber = 22;
    /// <summary>
    /// Codec tag 178 is field 22 with wire type 2 (22 &lt;&lt; 3 | 2 = 178). The list is therefore
    /// written packed: one tag, a length, then 4 bytes per float.
    /// </summary>
    private static readonly pb::FieldCodec<float> _repeated_camShift_codec
        = pb::FieldCodec.ForFloat(178);
    /// <summary>
    /// Readonly with only a getter, so callers change the offsets by editing the list in place and
    /// can never replace it or set it to null.
    /// </summary>
    private readonly pbc::RepeatedField<float> camShift_ = new pbc::RepeatedField<float>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<float> CamShift {
      get { return camShift_; }
    }

    /// <summary>Field number for the "gridType" field.</summary>
    public const int GridTypeFieldNumber = 23;
    private global::Zaltaria.Common.GridType gridType_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Zaltaria.Common.GridType GridType {
      get { return gridType_; }
      set {
        gridType_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // Any object that is not a GameConfig, null included, becomes null through the as cast and
      // so compares unequal.
      return Equals(other as GameConfig);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GameConfig other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Enum fields compare by their numbers, and the first difference ends the check.
      if (FieldDistanceUnit != other.FieldDistanceUnit) return false;
      if (GreenDistanceUnit != other.GreenDistanceUnit) return false;
      if (SpeedUnit != other.SpeedUnit) return false;
      if (Concede != other.Concede) return false;
      if (DoublePar != other.DoublePar) return false;
      if (ObTee != other.ObTee) return false;
      if (PlayableArea != other.PlayableArea) return false;
      if (Bounciness != other.Bounciness) return false;
      if (Wind != other.Wind) return false;
      if (ClubSelectionInFringe != other.ClubSelectionInFringe) return false;
      // Compares the raw bits of the floats rather than using ==. Two NaNs with the same bits are
      // therefore equal, while 0 and -0 are not.
      if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(ClubSelectionDistance, other.ClubSelectionDistance)) return false;
      if (SwingInformationDisplay != other.SwingInformationDisplay) return false;
      if (FieldTrajectory != other.FieldTrajectory) return false;
      if (HintText != other.HintText) return false;
      if (SlopeOnGreen != other.SlopeOnGreen) return false;
      if (SlopeOnField != other.SlopeOnField) return false;
      if (AutoBallFeed != other.AutoBallFeed) return false;
      if (PuttingPreview != other.PuttingPreview) return false;
      if (CameraPuttingView != other.CameraPuttingView) return false;
      if (AutoFlyBy != other.AutoFlyBy) return false;
      if (CameraSwingView != other.CameraSwingView) return false;
      // The lists are equal only if they have the same length and the same values in the same
      // order.
      if(!camShift_.Equals(other.camShift_)) return false;
      if (GridType != other.GridType) return false;
      // Unknown fields take part in equality, so two configs that differ only in unrecognised data
      // are not equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Combines the hash of each non-zero field with XOR and leaves zero fields out. Every input
      // here is also compared in Equals, so equal objects always get equal hashes.
      int hash = 1;
      if (FieldDistanceUnit != 0) hash ^= FieldDistanceUnit.GetHashCode();
      if (GreenDistanceUnit != 0) hash ^= GreenDistanceUnit.GetHashCode();
      if (SpeedUnit != 0) hash ^= SpeedUnit.GetHashCode();
      if (Concede != 0) hash ^= Concede.GetHashCode();
      if (DoublePar != 0) hash ^= DoublePar.GetHashCode();
      if (ObTee != 0) hash ^= ObTee.GetHashCode();
      if (PlayableArea != 0) hash ^= PlayableArea.GetHashCode();
      if (Bounciness != 0) hash ^= Bounciness.GetHashCode();
      if (Wind != 0) hash ^= Wind.GetHashCode();
      if (ClubSelectionInFringe != 0) hash ^= ClubSelectionInFringe.GetHashCode();
      if (ClubSelectionDistance != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(ClubSelectionDistance);
      if (SwingInformationDisplay != 0) hash ^= SwingInformationDisplay.GetHashCode();
      if (FieldTrajectory != 0) hash ^= FieldTrajectory.GetHashCode();
      if (HintText != 0) hash ^= HintText.GetHashCode();
      if (SlopeOnGreen != 0) hash ^= SlopeOnGreen.GetHashCode();
      if (SlopeOnField != 0) hash ^= SlopeOnField.GetHashCode();
      if (AutoBallFeed != 0) hash ^= AutoBallFeed.GetHashCode();
      if (PuttingPreview != 0) hash ^= PuttingPreview.GetHashCode();
      if (CameraPuttingView != 0) hash ^= CameraPuttingView.GetHashCode();
      if (AutoFlyBy != 0) hash ^= AutoFlyBy.GetHashCode();
      if (CameraSwingView != 0) hash ^= CameraSwingView.GetHashCode();
      // The list hash is always mixed in, even when the list is empty.
      hash ^= camShift_.GetHashCode();
      if (GridType != 0) hash ^= GridType.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Returns a JSON rendering for logs and the debugger display, as the DebuggerDisplay
      // attribute on the class uses ToString.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands off to the library, which calls InternalWriteTo below.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each field is written as a tag and then a value, in field-number order, and only when it
      // is non-zero. A tag is the field number shifted left by 3 plus the wire type, so
      // FieldDistanceUnit (field 1, varint type 0) gets 1 << 3 = 8.
      if (FieldDistanceUnit != 0) {
        output.WriteRawTag(8);
        // The enum is cast to int and written as a varint, so the number is stored, not the name.
        output.WriteEnum((int) FieldDistanceUnit);
      }
      if (GreenDistanceUnit != 0) {
        output.WriteRawTag(16);
        output.WriteEnum((int) GreenDistanceUnit);
      }
      if (SpeedUnit != 0) {
        output.WriteRawTag(24);
        output.WriteEnum((int) SpeedUnit);
      }
      if (Concede != 0) {
        output.WriteRawTag(32);
        output.WriteEnum((int) Concede);
      }
      if (DoublePar != 0) {
        output.WriteRawTag(40);
        output.WriteEnum((int) DoublePar);
      }
      if (ObTee != 0) {
        output.WriteRawTag(48);
        output.WriteEnum((int) ObTee);
      }
      if (PlayableArea != 0) {
        output.WriteRawTag(56);
        output.WriteEnum((int) PlayableArea);
      }
      if (Bounciness != 0) {
        output.WriteRawTag(64);
        output.WriteEnum((int) Bounciness);
      }
      if (Wind != 0) {
        output.WriteRawTag(72);
        output.WriteEnum((int) Wind);
      }
      if (ClubSelectionInFringe != 0) {
        output.WriteRawTag(80);
        output.WriteEnum((int) ClubSelectionInFringe);
      }
      if (ClubSelectionDistance != 0F) {
        // 93 is field 11 with wire type 5, a fixed 32-bit value (11 << 3 | 5 = 93), and the float
        // then takes exactly 4 bytes.
        output.WriteRawTag(93);
        output.WriteFloat(ClubSelectionDistance);
      }
      if (SwingInformationDisplay != 0) {
        output.WriteRawTag(96);
        output.WriteEnum((int) SwingInformationDisplay);
      }
      if (FieldTrajectory != 0) {
        output.WriteRawTag(104);
        output.WriteEnum((int) FieldTrajectory);
      }
      if (HintText != 0) {
        output.WriteRawTag(112);
        output.WriteEnum((int) HintText);
      }
      if (SlopeOnGreen != 0) {
        output.WriteRawTag(120);
        output.WriteEnum((int) SlopeOnGreen);
      }
      if (SlopeOnField != 0) {
        // From field 16 on, the tag no longer fits in one varint byte: 16 << 3 = 128 is written as
        // the two bytes 128 and 1.
        output.WriteRawTag(128, 1);
        output.WriteEnum((int) SlopeOnField);
      }
      if (AutoBallFeed != 0) {
        output.WriteRawTag(136, 1);
        output.WriteEnum((int) AutoBallFeed);
      }
      if (PuttingPreview != 0) {
        output.WriteRawTag(144, 1);
        output.WriteEnum((int) PuttingPreview);
      }
      if (CameraPuttingView != 0) {
        output.WriteRawTag(152, 1);
        output.WriteEnum((int) CameraPuttingView);
      }
      if (AutoFlyBy != 0) {
        output.WriteRawTag(160, 1);
        output.WriteEnum((int) AutoFlyBy);
      }
      if (CameraSwingView != 0) {
        output.WriteRawTag(168, 1);
        output.WriteEnum((int) CameraSwingView);
      }
      // Writes nothing when the list is empty; otherwise it writes one packed block with tag 178.
      // For example, offsets [1.5, -2] give the tag byte, a length byte of 8 and two 4-byte
      // floats, 10 bytes in all.
      camShift_.WriteTo(ref output, _repeated_camShift_codec);
      if (GridType != 0) {
        // GridType is field 23, and 23 << 3 = 184 again needs two tag bytes.
        output.WriteRawTag(184, 1);
        output.WriteEnum((int) GridType);
      }
      if (_unknownFields != null) {
        // Unknown fields are written last, so a message that is read and written again keeps data
        // this class does not interpret.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must count exactly the bytes InternalWriteTo emits, using the same zero checks in the same
      // cases, because the library relies on this size for length prefixes and buffer sizing.
      int size = 0;
      if (FieldDistanceUnit != 0) {
        // Adds one tag byte for fields 1 to 15 plus the varint length of the enum value. A value
        // of 2 costs 1 + 1 = 2 bytes, while a negative value takes 10 bytes because it is written
        // as a sign-extended varint.
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) FieldDistanceUnit);
      }
      if (GreenDistanceUnit != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) GreenDistanceUnit);
      }
      if (SpeedUnit != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) SpeedUnit);
      }
      if (Concede != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Concede);
      }
      if (DoublePar != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) DoublePar);
      }
      if (ObTee != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) ObTee);
      }
      if (PlayableArea != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) PlayableArea);
      }
      if (Bounciness != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Bounciness);
      }
      if (Wind != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Wind);
      }
      if (ClubSelectionInFringe != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) ClubSelectionInFringe);
      }
      if (ClubSelectionDistance != 0F) {
        // One tag byte plus a fixed 4-byte float, whatever the value is.
        size += 1 + 4;
      }
      if (SwingInformationDisplay != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) SwingInformationDisplay);
      }
      if (FieldTrajectory != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) FieldTrajectory);
      }
      if (HintText != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) HintText);
      }
      if (SlopeOnGreen != 0) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) SlopeOnGreen);
      }
      if (SlopeOnField != 0) {
        // Fields 16 and above need two tag bytes, matching the two-byte raw tags in
        // InternalWriteTo.
        size += 2 + pb::CodedOutputStream.ComputeEnumSize((int) SlopeOnField);
      }
      if (AutoBallFeed != 0) {
        size += 2 + pb::CodedOutputStream.ComputeEnumSize((int) AutoBallFeed);
      }
      if (PuttingPreview != 0) {
        size += 2 + pb::CodedOutputStream.ComputeEnumSize((int) PuttingPreview);
      }
      if (CameraPuttingView != 0) {
        size += 2 + pb::CodedOutputStream.ComputeEnumSize((int) CameraPuttingView);
      }
      if (AutoFlyBy != 0) {
        size += 2 + pb::CodedOutputStream.ComputeEnumSize((int) AutoFlyBy);
      }
      if (CameraSwingView != 0) {
        size += 2 + pb::CodedOutputStream.ComputeEnumSize((int) CameraSwingView);
      }
      // Counts the packed tag, the length prefix and 4 bytes per entry when the list is non-empty,
      // and 0 when it is empty.
      size += camShift_.CalculateSize(_repeated_camShift_codec);
      if (GridType != 0) {
        size += 2 + pb::CodedOutputStream.ComputeEnumSize((int) GridType);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GameConfig other) {
      // Merging null leaves this object unchanged.
      if (other == null) {
        return;
      }
      // Only non-zero values are copied over, so a merge can set a field but never reset it to
      // zero. For example, merging a source with Wind 0 into a target with Wind 2 leaves 2.
      if (other.FieldDistanceUnit != 0) {
        FieldDistanceUnit = other.FieldDistanceUnit;
      }
      if (other.GreenDistanceUnit != 0) {
        GreenDistanceUnit = other.GreenDistanceUnit;
      }
      if (other.SpeedUnit != 0) {
        SpeedUnit = other.SpeedUnit;
      }
      if (other.Concede != 0) {
        Concede = other.Concede;
      }
      if (other.DoublePar != 0) {
        DoublePar = other.DoublePar;
      }
      if (other.ObTee != 0) {
        ObTee = other.ObTee;
      }
      if (other.PlayableArea != 0) {
        PlayableArea = other.PlayableArea;
      }
      if (other.Bounciness != 0) {
        Bounciness = other.Bounciness;
      }
      if (other.Wind != 0) {
        Wind = other.Wind;
      }
      if (other.ClubSelectionInFringe != 0) {
        ClubSelectionInFringe = other.ClubSelectionInFringe;
      }
      // The float follows the same rule: a source distance of 0 or -0 leaves the target value in
      // place.
      if (other.ClubSelectionDistance != 0F) {
        ClubSelectionDistance = other.ClubSelectionDistance;
      }
      if (other.SwingInformationDisplay != 0) {
        SwingInformationDisplay = other.SwingInformationDisplay;
      }
      if (other.FieldTrajectory != 0) {
        FieldTrajectory = other.FieldTrajectory;
      }
      if (other.HintText != 0) {
        HintText = other.HintText;
      }
      if (other.SlopeOnGreen != 0) {
        SlopeOnGreen = other.SlopeOnGreen;
      }
      if (other.SlopeOnField != 0) {
        SlopeOnField = other.SlopeOnField;
      }
      if (other.AutoBallFeed != 0) {
        AutoBallFeed = other.AutoBallFeed;
      }
      if (other.PuttingPreview != 0) {
        PuttingPreview = other.PuttingPreview;
      }
      if (other.CameraPuttingView != 0) {
        CameraPuttingView = other.CameraPuttingView;
      }
      if (other.AutoFlyBy != 0) {
        AutoFlyBy = other.AutoFlyBy;
      }
      if (other.CameraSwingView != 0) {
        CameraSwingView = other.CameraSwingView;
      }
      // The list is appended to, not replaced: a target of [1, 2] merged with a source of [3]
      // becomes [1, 2, 3].
      camShift_.Add(other.camShift_);
      if (other.GridType != 0) {
        GridType = other.GridType;
      }
      // Unknown fields from both messages are combined into this one.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // The library reads the stream and calls InternalMergeFrom. Existing values stay unless the
      // input sets them, and CamShift entries are appended to what is already there.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop. A field that appears twice
      // keeps the last value read.
      while ((tag = input.ReadTag()) != 0) {
        // The low three bits of a tag are the wire type, and type 4 marks the end of a group.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Tags not listed below are kept rather than dropped, and that includes a known field
            // number arriving with an unexpected wire type. InternalWriteTo writes them back out
            // later.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // The cast does no range check, so a number outside the declared enum members is
            // stored as it is and written back unchanged.
            FieldDistanceUnit = (global::Zaltaria.Common.DistanceUnit) input.ReadEnum();
            break;
          }
          case 16: {
            GreenDistanceUnit = (global::Zaltaria.Common.DistanceUnit) input.ReadEnum();
            break;
          }
          case 24: {
            SpeedUnit = (global::Zaltaria.Common.SpeedUnit) input.ReadEnum();
            break;
          }
          case 32: {
            Concede = (global::Zaltaria.Common.Concede) input.ReadEnum();
            break;
          }
          case 40: {
            DoublePar = (global::Zaltaria.Common.DoublePar) input.ReadEnum();
            break;
          }
          case 48: {
            ObTee = (global::Zaltaria.Common.OBTee) input.ReadEnum();
            break;
          }
          case 56: {
            PlayableArea = (global::Zaltaria.Common.PlayableArea) input.ReadEnum();
            break;
          }
          case 64: {
            Bounciness = (global::Zaltaria.Common.GreenBounciness) input.ReadEnum();
            break;
          }
          case 72: {
            Wind = (global::Zaltaria.Common.Wind) input.ReadEnum();
            break;
          }
          case 80: {
            ClubSelectionInFringe = (global::Zaltaria.Common.ClubSelectionInFringe) input.ReadEnum();
            break;
          }
          // Must match the tag written for ClubSelectionDistance in InternalWriteTo, which is
          // field 11 as a fixed 32-bit value.
          case 93: {
            ClubSelectionDistance = input.ReadFloat();
            break;
          }
          case 96: {
            SwingInformationDisplay = (global::Zaltaria.Common.SwingInformationDisplay) input.ReadEnum();
            break;
          }
          case 104: {
            FieldTrajectory = (global::Zaltaria.Common.FieldTrajectory) input.ReadEnum();
            break;
          }
          case 112: {
            HintText = (global::Zaltaria.Common.HintText) input.ReadEnum();
            break;
          }
          case 120: {
            SlopeOnGreen = (global::Zaltaria.Common.SlopeOnGreen) input.ReadEnum();
            break;
          }
          // 128 here is the whole decoded tag value, while the writer emits it as the two bytes
          // 128 and 1.
          case 128: {
            SlopeOnField = (global::Zaltaria.Common.SlopeOnField) input.ReadEnum();
            break;
          }
          case 136: {
            AutoBallFeed = (global::Zaltaria.Common.AutoBallFeed) input.ReadEnum();
            break;
          }
          case 144: {
            PuttingPreview = (global::Zaltaria.Common.PuttingPreview) input.ReadEnum();
            break;
          }
          case 152: {
            CameraPuttingView = (global::Zaltaria.Common.CameraPuttingView) input.ReadEnum();
            break;
          }
          case 160: {
            AutoFlyBy = (global::Zaltaria.Common.AutoFlyBy) input.ReadEnum();
            break;
          }
          case 168: {
            CameraSwingView = (global::Zaltaria.Common.CameraSwingView) input.ReadEnum();
            break;
          }
          // Both encodings of field 22 are accepted: 178 is a packed block and 181 (22 << 3 | 5)
          // is a single unpacked float. AddEntriesFrom appends in either case, so entries from
          // several occurrences add up.
          case 178:
          case 181: {
            camShift_.AddEntriesFrom(ref input, _repeated_camShift_codec);
            break;
          }
          case 184: {
            // Tag 184 is field 23 as a varint, matching the two-byte tag that InternalWriteTo
            // writes for GridType.
            GridType = (global::Zaltaria.Common.GridType) input.ReadEnum();
            break;
          }
        }
      }
    }
  }

  #endregion
}

#endregion Designer generated code
