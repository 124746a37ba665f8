using RenriVex.Core.Io;
using RenriVex.Core.Models.Persist;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Serialization;

/// <summary>game_session_state.xga — the first top-level field-1 record, no
/// keyed wrapper; an empty model when there is none.</summary>
public static class SessionStateFile
{
    public static GameSessionStateModel Read(ReadOnlySpan<byte> file)
    {
        var r = new XgaReader(file);
        while (r.Next())
        {
            if (r.Field == 1 && r.WireType == WireType.LengthDelimited)
                return GameSessionStateModel.Read(r.Bytes());
            r.Skip();
        }
        return GameSessionStateModel.Read([]);
    }

    public static GameSessionStateModel Read(string path) => Read(SharedRead.AllBytes(path));
}
