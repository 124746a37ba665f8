using RenriVex.Core.Io;
using RenriVex.Core.Models.Persist;

namespace RenriVex.Core.Serialization;

/// <summary>dynamics_config.xga — present only when the simulator saved one.</summary>
public static class DynamicsFile
{
    public static DynamicsConfig Read(ReadOnlySpan<byte> file) => DynamicsConfig.Read(file);
    public static DynamicsConfig Read(string path) => Read(SharedRead.AllBytes(path));
}
