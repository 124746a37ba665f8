using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Zaltaria.Events
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class ShotInfo : IMessage<ShotInfo>, IMessage, IEquatable<ShotInfo>, IDeepCloneable<ShotInfo>, IBufferMessage
    {
        private static readonly MessageParser<ShotInfo> _parser = new MessageParser<ShotInfo>(() => new ShotInfo());
        private UnknownFieldSet _unknownFields;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<ShotInfo> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor {
            get { return StrokeDataReflection.Descriptor.MessageTypes[1]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ShotInfo() {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ShotInfo(ShotInfo other) : this() {
            ballSpeed_ = other.ballSpeed_;
            clubSpeed_ = other.clubSpeed_;
            ballDirection_ = other.ballDirection_;
            launchAngle_ = other.launchAngle_;
            impactAngle_ = other.impactAngle_;
            backSpinRpm_ = other.backSpinRpm_;
            sideSpinRpm_ = other.sideSpinRpm_;
            teeHeightMm_ = other.teeHeightMm_;
            totalDistance_ = other.totalDistance_;
            carryDistance_ = other.carryDistance_;
            maxHeight_ = other.maxHeight_;
            isDebugShot_ = other.isDebugShot_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ShotInfo Clone() {
            return new ShotInfo(this);
        }

        /// <summary>Field number for the "ball_speed" field.</summary>
        public const int BallSpeedFieldNumber = 1;
        private float ballSpeed_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float BallSpeed {
            get { return ballSpeed_; }
            set { ballSpeed_ = value; }
        }

        /// <summary>Field number for the "club_speed" field.</summary>
        public const int ClubSpeedFieldNumber = 2;
        private float clubSpeed_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float ClubSpeed {
            get { return clubSpeed_; }
            set { clubSpeed_ = value; }
        }

        /// <summary>Field number for the "ball_direction" field.</summary>
        public const int BallDirectionFieldNumber = 3;
        private float ballDirection_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float BallDirection {
            get { return ballDirection_; }
            set { ballDirection_ = value; }
        }

        /// <summary>Field number for the "launch_angle" field.</summary>
        public const int LaunchAngleFieldNumber = 4;
        private float launchAngle_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float LaunchAngle {
            get { return launchAngle_; }
            set { launchAngle_ = value; }
        }

        /// <summary>Field number for the "impact_angle" field.</summary>
        public const int ImpactAngleFieldNumber = 5;
        private float impactAngle_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float ImpactAngle {
            get { return impactAngle_; }
            set { impactAngle_ = value; }
        }

        /// <summary>Field number for the "back_spin_rpm" field.</summary>
        public const int BackSpinRpmFieldNumber = 6;
        private float backSpinRpm_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float BackSpinRpm {
            get { return backSpinRpm_; }
            set { backSpinRpm_ = value; }
        }

        /// <summary>Field number for the "side_spin_rpm" field.</summary>
        public const int SideSpinRpmFieldNumber = 7;
        private float sideSpinRpm_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float SideSpinRpm {
            get { return sideSpinRpm_; }
            set { sideSpinRpm_ = value; }
        }

        /// <summary>Field number for the "tee_height_mm" field.</summary>
        public const int TeeHeightMmFieldNumber = 8;
        private float teeHeightMm_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float TeeHeightMm {
            get { return teeHeightMm_; }
            set { teeHeightMm_ = value; }
        }

        /// <summary>Field number for the "total_distance" field.</summary>
        public const int TotalDistanceFieldNumber = 9;
        private float totalDistance_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float TotalDistance {
            get { return totalDistance_; }
            set { totalDistance_ = value; }
        }

        /// <summary>Field number for the "carry_distance" field.</summary>
        public const int CarryDistanceFieldNumber = 10;
        private float carryDistance_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float CarryDistance {
            get { return carryDistance_; }
            set { carryDistance_ = value; }
        }

        /// <summary>Field number for the "max_height" field.</summary>
        public const int MaxHeightFieldNumber = 11;
        private float maxHeight_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float MaxHeight {
            get { return maxHeight_; }
            set { maxHeight_ = value; }
        }

        /// <summary>Field number for the "is_debug_shot" field.</summary>
        public const int IsDebugShotFieldNumber = 12;
        private bool isDebugShot_;
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool IsDebugShot {
            get { return isDebugShot_; }
            set { isDebugShot_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as ShotInfo);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(ShotInfo other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(BallSpeed, other.BallSpeed)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(ClubSpeed, other.ClubSpeed)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(BallDirection, other.BallDirection)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(LaunchAngle, other.LaunchAngle)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(ImpactAngle, other.ImpactAngle)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(BackSpinRpm, other.BackSpinRpm)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(SideSpinRpm, other.SideSpinRpm)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(TeeHeightMm, other.TeeHeightMm)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(TotalDistance, other.TotalDistance)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(CarryDistance, other.CarryDistance)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(MaxHeight, other.MaxHeight)) return false;
            if (IsDebugShot != other.IsDebugShot) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            if (BallSpeed != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(BallSpeed);
            if (ClubSpeed != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(ClubSpeed);
            if (BallDirection != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(BallDirection);
            if (LaunchAngle != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(LaunchAngle);
            if (ImpactAngle != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(ImpactAngle);
            if (BackSpinRpm != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(BackSpinRpm);
            if (SideSpinRpm != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(SideSpinRpm);
            if (TeeHeightMm != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(TeeHeightMm);
            if (TotalDistance != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(TotalDistance);
            if (CarryDistance != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(CarryDistance);
            if (MaxHeight != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(MaxHeight);
            if (IsDebugShot != false) hash ^= IsDebugShot.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString() {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output) {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output) {
            if (BallSpeed != 0F) {
                output.WriteRawTag(13);
                output.WriteFloat(BallSpeed);
            }
            if (ClubSpeed != 0F) {
                output.WriteRawTag(21);
                output.WriteFloat(ClubSpeed);
            }
            if (BallDirection != 0F) {
                output.WriteRawTag(29);
                output.WriteFloat(BallDirection);
            }
            if (LaunchAngle != 0F) {
                output.WriteRawTag(37);
                output.WriteFloat(LaunchAngle);
            }
            if (ImpactAngle != 0F) {
                output.WriteRawTag(45);
                output.WriteFloat(ImpactAngle);
            }
            if (BackSpinRpm != 0F) {
                output.WriteRawTag(53);
                output.WriteFloat(BackSpinRpm);
            }
            if (SideSpinRpm != 0F) {
                output.WriteRawTag(61);
                output.WriteFloat(SideSpinRpm);
            }
            if (TeeHeightMm != 0F) {
                output.WriteRawTag(69);
                output.WriteFloat(TeeHeightMm);
            }
            if (TotalDistance != 0F) {
                output.WriteRawTag(77);
                output.WriteFloat(TotalDistance);
            }
            if (CarryDistance != 0F) {
                output.WriteRawTag(85);
                output.WriteFloat(CarryDistance);
            }
            if (MaxHeight != 0F) {
                output.WriteRawTag(93);
                output.WriteFloat(MaxHeight);
            }
            if (IsDebugShot != false) {
                output.WriteRawTag(96);
                output.WriteBool(IsDebugShot);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            if (BallSpeed != 0F) size += 1 + 4;
            if (ClubSpeed != 0F) size += 1 + 4;
            if (BallDirection != 0F) size += 1 + 4;
            if (LaunchAngle != 0F) size += 1 + 4;
            if (ImpactAngle != 0F) size += 1 + 4;
            if (BackSpinRpm != 0F) size += 1 + 4;
            if (SideSpinRpm != 0F) size += 1 + 4;
            if (TeeHeightMm != 0F) size += 1 + 4;
            if (TotalDistance != 0F) size += 1 + 4;
            if (CarryDistance != 0F) size += 1 + 4;
            if (MaxHeight != 0F) size += 1 + 4;
            if (IsDebugShot != false) size += 1 + 1;
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(ShotInfo other) {
            if (other == null) {
                return;
            }
            if (other.BallSpeed != 0F) BallSpeed = other.BallSpeed;
            if (other.ClubSpeed != 0F) ClubSpeed = other.ClubSpeed;
            if (other.BallDirection != 0F) BallDirection = other.BallDirection;
            if (other.LaunchAngle != 0F) LaunchAngle = other.LaunchAngle;
            if (other.ImpactAngle != 0F) ImpactAngle = other.ImpactAngle;
            if (other.BackSpinRpm != 0F) BackSpinRpm = other.BackSpinRpm;
            if (other.SideSpinRpm != 0F) SideSpinRpm = other.SideSpinRpm;
            if (other.TeeHeightMm != 0F) TeeHeightMm = other.TeeHeightMm;
            if (other.TotalDistance != 0F) TotalDistance = other.TotalDistance;
            if (other.CarryDistance != 0F) CarryDistance = other.CarryDistance;
            if (other.MaxHeight != 0F) MaxHeight = other.MaxHeight;
            if (other.IsDebugShot != false) IsDebugShot = other.IsDebugShot;
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input) {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                if ((tag & 7) == 4) {
                    // End-group tag ends this message.
                    return;
                }
                switch (tag) {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 13:
                        BallSpeed = input.ReadFloat();
                        break;
                    case 21:
                        ClubSpeed = input.ReadFloat();
                        break;
                    case 29:
                        BallDirection = input.ReadFloat();
                        break;
                    case 37:
                        LaunchAngle = input.ReadFloat();
                        break;
                    case 45:
                        ImpactAngle = input.ReadFloat();
                        break;
                    case 53:
                        BackSpinRpm = input.ReadFloat();
                        break;
                    case 61:
                        SideSpinRpm = input.ReadFloat();
                        break;
                    case 69:
                        TeeHeightMm = input.ReadFloat();
                        break;
                    case 77:
                        TotalDistance = input.ReadFloat();
                        break;
                    case 85:
                        CarryDistance = input.ReadFloat();
                        break;
                    case 93:
                        MaxHeight = input.ReadFloat();
                        break;
                    case 96:
                        IsDebugShot = input.ReadBool();
                        break;
                }
            }
        }
    }
}
