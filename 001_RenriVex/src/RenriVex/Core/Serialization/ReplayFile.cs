using RenriVex.Core.Io;
using RenriVex.Core.Models.Persist;

namespace RenriVex.Core.Serialization;

/// <summary>A stroke's replay trajectory.
///
/// This layer decodes the wire into <see cref="Trajectory"/>; it does not
/// interpret it.
/// </summary>
public static class ReplayFile
{
    public static Trajectory Read(ReadOnlySpan<byte> file) => Trajectory.Read(file);

    public static Trajectory Read(string path) => Read(SharedRead.AllBytes(path));
}
