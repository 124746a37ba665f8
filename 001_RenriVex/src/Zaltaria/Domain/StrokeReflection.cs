/*
 * Builds the protobuf file descriptor for the stroke schema once per process and exposes it
 * through a read-only property. The static constructor decodes an embedded base64 blob into
 * serialized descriptor bytes. It then links those bytes to the enums and common descriptors they
 * depend on, and maps the two messages, ShotInfo and Stroke, to their CLR classes, parsers and
 * property names. Both dependency descriptors are read during construction, so their own static
 * initializers run first.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code
namespace Zaltaria.Domain {

  /// <summary>Holder for reflection information generated from domain/stroke.proto</summary>
  public static class StrokeReflection {

    #region Descriptor
    /// <summary>File descriptor for domain/stroke.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // The static constructor sets the field before this first access. If that constructor threw,
      // every access raises TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only once, inside the static constructor, and never reassigned afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    static StrokeReflection() {
      // The chunks are concatenated into one base64 string before decoding. A malformed chunk
      // would make FromBase64String throw FormatException during type initialization.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChNkb21haW4vc3Ryb2tlLnByb3RvEgx4Z29sZi5kb21haW4aEmNvbW1vbi9l",
            "bnVtcy5wcm90bxoTY29tbW9uL2NvbW1vbi5wcm90byKyBAoIU2hvdEluZm8S",
            "FgoOYmFsbF9zcGVlZF9tcHMYASABKAISFgoOY2x1Yl9zcGVlZF9tcHMYAiAB",
            "KAISGgoSYmFsbF9kaXJlY3Rpb25fZGVnGAMgASgCEhgKEGxhdW5jaF9hbmds",
            "ZV9kZWcYBCABKAISGAoQaW1wYWN0X2FuZ2xlX2RlZxgFIAEoAhIVCg1iYWNr",
            "X3NwaW5fcnBtGAYgASgCEhUKDXNpZGVfc3Bpbl9ycG0YByABKAISFgoOcmlm",
            "bGVfc3Bpbl9ycG0YCCABKAISFQoNdGVlX2hlaWdodF9tbRgJIAEoAhIWCg5k",
            "aXN0YW5jZV9tZXRlchgKIAEoAhITCgtjYXJyeV9tZXRlchgLIAEoAhIYChBt",
            "YXhfaGVpZ2h0X21ldGVyGAwgASgCEhsKE2Rpc190b19tYXhfaHRfbWV0ZXIY",
            "DSABKAISFwoPZGlmZl9kaXN0X21ldGVyGA4gASgCEhQKDGZseV90aW1lX3Nl",
            "YxgPIAEoAhISCgptZWV0X3JhdGlvGBAgASgCEhEKCXJhdGlvX3JwbRgRIAEo",
            "AhIRCglyYXRpb19zcGQYEiABKAISGgoSYmFja19zcGluX3JwbV9yZWFsGBMg",
            "ASgCEhoKEnNpZGVfc3Bpbl9ycG1fcmVhbBgUIAEoAhIYChBpbXB1bHNlX2Rl",
            "dGVjdGVkGBUgASgFEhUKDWltcF9vbl9jaF9jbnQYFiABKAUSEwoLbGF1bmNo",
            "X3R5cGUYFyABKAUivQQKBlN0cm9rZRIKCgJpZBgBIAEoCRIRCglwbGF5ZXJf",
            "aWQYAiABKAkSLQoOc3RhcnRfcG9zaXRpb24YAyABKAsyFS54Z29sZi5jb21t",
            "b24uVmVjdG9yMxIrCgxlbmRfcG9zaXRpb24YBCABKAsyFS54Z29sZi5jb21t",
            "b24uVmVjdG9yMxIlCgdjbHViX2lkGAUgASgOMhQueGdvbGYuY29tbW9uLkNs",
            "dWJJRBI5Cg9zdGFydGVkX3RlcnJhaW4YBiABKA4yIC54Z29sZi5jb21tb24u",
            "QmFsbExhbmRpbmdUZXJyYWluEjcKDWVuZGVkX3RlcnJhaW4YByABKA4yIC54",
            "Z29sZi5jb21tb24uQmFsbExhbmRpbmdUZXJyYWluEi4KDHN0cm9rZV90eXBl",
            "cxgIIAMoDjIYLnhnb2xmLmNvbW1vbi5TdHJva2VUeXBlEikKCXNob3RfaW5m",
            "bxgJIAEoCzIWLnhnb2xmLmRvbWFpbi5TaG90SW5mbxITCgtzdGFydF9hbmds",
            "ZRgKIAEoAhIjChtpc19kcm9wem9uZV93aXRoX25vX3BlbmFsdHkYCyABKAgS",
            "EAoIaG9sZV9vdXQYDCABKAgSDwoHaG9sZV9pbhgNIAEoCBIQCghoaXRfZmxh",
            "ZxgOIAEoCBIVCg1oYXNfc2hvdF9pbmZvGA8gASgIEhMKC3Nob3RfbnVtYmVy",
            "GBAgASgFEhIKCnNob3RfaW5kZXgYESABKAUSEwoLaG9sZV9udW1iZXIYEiAB",
            "KAViBnByb3RvMw=="));
      // Parses the decoded bytes and resolves cross-file references through the two dependency
      // descriptors passed in. The property-name arrays are positional: the 23 ShotInfo names and
      // 18 Stroke names pair with the message fields in declaration order. A reordered or missing
      // name would attach accessors to the wrong field. The file-level info takes no enum or
      // extension entries here.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Zaltaria.Common.EnumsReflection.Descriptor, global::Zaltaria.Common.CommonReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Domain.ShotInfo), global::Zaltaria.Domain.ShotInfo.Parser, new[]{ "BallSpeedMps", "ClubSpeedMps", "BallDirectionDeg", "LaunchAngleDeg", "ImpactAngleDeg", "BackSpinRpm", "SideSpinRpm", "RifleSpinRpm", "TeeHeightMm", "DistanceMeter", "CarryMeter", "MaxHeightMeter", "DisToMaxHtMeter", "DiffDistMeter", "FlyTimeSec", "MeetRatio", "RatioRpm", "RatioSpd", "BackSpinRpmReal", "SideSpinRpmReal", "ImpulseDetected", "ImpOnChCnt", "LaunchType" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zaltaria.Domain.Stroke), global::Zaltaria.Domain.Stroke.Parser, new[]{ "Id", "PlayerId", "StartPosition", "EndPosition", "ClubId", "StartedTerrain", "EndedTerrain", "StrokeTypes", "ShotInfo", "StartAngle", "IsDropzoneWithNoPenalty", "HoleOut", "HoleIn", "HitFlag", "HasShotInfo", "ShotNumber", "ShotIndex", "HoleNumber" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
