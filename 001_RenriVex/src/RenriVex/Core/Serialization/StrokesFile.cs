using RenriVex.Core.Io;
using RenriVex.Core.Models.Persist;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Serialization;

/// <summary>One stroke and its key in strokes.xga.</summary>
public readonly record struct StrokeEntry(string Key, StrokeModel Stroke);

/// <summary>strokes.xga — keyed records. The key is the stroke id, and carries
/// the same value again inside <c>StrokeModel.Id</c>.</summary>
public static class StrokesFile
{
    public static List<StrokeEntry> Read(ReadOnlySpan<byte> file)
    {
        var list = new List<StrokeEntry>();
        var r = new XgaReader(file);
        while (r.Next())
        {
            if (r.Field != 1 || r.WireType != WireType.LengthDelimited) { r.Skip(); continue; }
            string key = "";
            StrokeModel? v = null;
            var e = new XgaReader(r.Bytes());
            while (e.Next())
            {
                switch (e.Field)
                {
                    case 1: key = e.String(); break;
                    case 2: v = StrokeModel.Read(e.Bytes()); break;
                    default: e.Skip(); break;
                }
            }
            if (v != null) list.Add(new(key, v));
        }
        return list;
    }

    public static List<StrokeEntry> Read(string path) => Read(SharedRead.AllBytes(path));
}
