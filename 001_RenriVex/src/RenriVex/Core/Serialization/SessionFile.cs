using RenriVex.Core.Io;
using RenriVex.Core.Models.Persist;

namespace RenriVex.Core.Serialization;

/// <summary>session.xga — one <c>GameSessionModel</c> on disk, no envelope, no
/// keyed wrapper.</summary>
public static class SessionFile
{
    public static GameSessionModel Read(ReadOnlySpan<byte> file) => GameSessionModel.Read(file);
    public static GameSessionModel Read(string path) => Read(SharedRead.AllBytes(path));
}
