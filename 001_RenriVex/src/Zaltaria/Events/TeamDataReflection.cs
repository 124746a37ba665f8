/*
 * Builds the protobuf file descriptor for TeamData once, in the static constructor, and exposes it
 * through Descriptor for reflection and parsing.
 */
using Google.Protobuf.Reflection;

namespace Zaltaria.Events
{
    /// <summary>
    /// Holder for reflection information generated from event/team_data.proto
    /// </summary>
    public static class TeamDataReflection
    {
        /// <summary>File descriptor for event/team_data.proto</summary>
        public static FileDescriptor Descriptor {
            get { return descriptor; }
        }
        /// <summary>
        /// Set only by the static constructor, which the runtime runs before the first read of
        /// Descriptor, so readers never see it unset.
        /// </summary>
        private static FileDescriptor descriptor;

        static TeamDataReflection() {
            // The pieces are joined and then Base64-decoded into a serialized descriptor.
            byte[] descriptorData = global::System.Convert.FromBase64String(
                string.Concat(
                  "ChVldmVudC90ZWFtX2RhdGEucHJvdG8SDHhnb2xmLmV2ZW50cxoSY29tbW9u",
                  "L2VudW1zLnByb3RvInkKCFRlYW1EYXRhEgoKAmlkGAEgASgJEhEKCXRlYW1f",
                  "bmFtZRgCIAEoCRIUCgxzY29yZWNhcmRfaWQYAyABKAkSJwoJdGVlX2NvbG9y",
                  "GAQgASgOMhQueGdvbGYuY29tbW9uLlRlZUJveBIPCgdwbGF5ZXJzGAUgAygJ",
                  "YgZwcm90bzM="));
            // The Enums descriptor is passed as a dependency, so it is built first. The five
            // property names map to the message's fields in order.
            descriptor = FileDescriptor.FromGeneratedCode(descriptorData,
                new FileDescriptor[] { global::Zaltaria.Common.EnumsReflection.Descriptor, },
                new GeneratedClrTypeInfo(null, null, new GeneratedClrTypeInfo[] {
                    new GeneratedClrTypeInfo(typeof(global::Zaltaria.Events.TeamData), global::Zaltaria.Events.TeamData.Parser, new[]{ "Id", "TeamName", "ScorecardId", "TeeColor", "Players" }, null, null, null, null)
                }));
        }
    }
}
