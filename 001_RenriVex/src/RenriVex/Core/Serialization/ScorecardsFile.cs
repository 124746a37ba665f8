/*
 * Reads the scorecards file into a map keyed by scorecard id. Each top-level field-1 record is an
 * entry holding the key in field 1 and the scorecard in field 2. The entry's bytes are parsed with
 * a second reader.
 */
using RenriVex.Core.Io;
using RenriVex.Core.Models.Persist;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Serialization;

/// <summary>scorecards.xga — keyed records; the key is the scorecard id.</summary>
public static class ScorecardsFile
{
    public static Dictionary<string, ScorecardModel> Read(ReadOnlySpan<byte> file)
    {
        var map = new Dictionary<string, ScorecardModel>();
        var r = new XgaReader(file);
        while (r.Next())
        {
            if (r.Field != 1 || r.WireType != WireType.LengthDelimited) { r.Skip(); continue; }
            string key = "";
            ScorecardModel? v = null;
            var e = new XgaReader(r.Bytes());
            while (e.Next())
            {
                switch (e.Field)
                {
                    // If field 1 or field 2 repeats inside one entry, the last occurrence wins.
                    case 1: key = e.String(); break;
                    case 2: v = ScorecardModel.Read(e.Bytes()); break;
                    default: e.Skip(); break;
                }
            }
            // The indexer overwrites rather than throws, so a repeated scorecard id keeps the
            // later record. An entry with no field-2 value is dropped.
            if (v != null) map[key] = v;
        }
        return map;
    }

    public static Dictionary<string, ScorecardModel> Read(string path) => Read(SharedRead.AllBytes(path));
}
