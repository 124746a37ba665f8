/*
 * Reads the holes file into a list of hole models, decoding each top-level field-1
 * length-delimited record in file order and skipping every other field.
 */
using RenriVex.Core.Io;
using RenriVex.Core.Models.Persist;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Serialization;

/// <summary>holes.xga — one <see cref="HoleModel"/> per top-level field-1
/// record.</summary>
public static class HolesFile
{
    public static List<HoleModel> Read(ReadOnlySpan<byte> file)
    {
        var list = new List<HoleModel>();
        var r = new XgaReader(file);
        while (r.Next())
        {
            // A field-1 record with a different wire type is skipped too, not read as a hole.
            if (r.Field == 1 && r.WireType == WireType.LengthDelimited) list.Add(HoleModel.Read(r.Bytes()));
            else r.Skip();
        }
        return list;
    }

    public static List<HoleModel> Read(string path) => Read(SharedRead.AllBytes(path));
}
