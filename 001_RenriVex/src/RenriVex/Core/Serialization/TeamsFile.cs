using RenriVex.Core.Io;
using RenriVex.Core.Models.Persist;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Serialization;

/// <summary>teams.xga — one <see cref="TeamModel"/> per top-level field-1
/// record. A team-play session's membership lives here, not in roster order.</summary>
public static class TeamsFile
{
    public static List<TeamModel> Read(ReadOnlySpan<byte> file)
    {
        var list = new List<TeamModel>();
        var r = new XgaReader(file);
        while (r.Next())
        {
            if (r.Field == 1 && r.WireType == WireType.LengthDelimited) list.Add(TeamModel.Read(r.Bytes()));
            else r.Skip();
        }
        return list;
    }

    public static List<TeamModel> Read(string path) => Read(SharedRead.AllBytes(path));
}
