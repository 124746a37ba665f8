/*
 * Reads the session metadata file into a list of entries, one per top-level field-1
 * length-delimited record, kept in file order.
 */
using RenriVex.Core.Io;
using RenriVex.Core.Models.Persist;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Serialization;

/// <summary>session_metadata.xga — top-level field-1 records, one entry each;
/// anything else is skipped rather than misread.</summary>
public static class MetadataFile
{
    public static List<SessionMetadataEntry> Read(ReadOnlySpan<byte> file)
    {
        var list = new List<SessionMetadataEntry>();
        var r = new XgaReader(file);
        while (r.Next())
        {
            // The wire-type check matters: a field-1 value that is not length-delimited cannot
            // hold an entry, so it is skipped.
            if (r.Field == 1 && r.WireType == WireType.LengthDelimited) list.Add(SessionMetadataEntry.Read(r.Bytes()));
            else r.Skip();
        }
        return list;
    }

    /// <summary>
    /// Loads the whole file through SharedRead.AllBytes, then parses it as above.
    /// </summary>
    public static List<SessionMetadataEntry> Read(string path) => Read(SharedRead.AllBytes(path));
}
