/*
 * Builds a throwaway save folder in the simulator's layout and writes its .xga files as protobuf
 * wire data. Xga appends tagged fields one by one to a buffer and nests a message inside another
 * as length-delimited bytes. SaveFolder's helpers use it to write the metadata, session, roster,
 * holes, strokes and replay files at the paths ZaltaRiaPaths gives, along with a player log of
 * event lines. Each helper overwrites its file, so a test can call it again to change the data
 * between reads.
 */
using Google.Protobuf;
using RenriVex.Core.Configuration;
using RenriVex.Core.Models;

namespace RenriVex.Tests;

/// <summary>Protobuf wire bytes, field by field, as the simulator writes its .xga files.</summary>
internal sealed class Xga
{
    private readonly MemoryStream _ms = new();
    private readonly CodedOutputStream _o;

    public Xga() => _o = new CodedOutputStream(_ms, leaveOpen: true);

    public Xga S(int f, string v) { _o.WriteTag(f, WireFormat.WireType.LengthDelimited); _o.WriteString(v); return this; }
    public Xga I(int f, long v) { _o.WriteTag(f, WireFormat.WireType.Varint); _o.WriteInt64(v); return this; }
    public Xga B(int f, bool v) => I(f, v ? 1 : 0);
    public Xga F(int f, float v) { _o.WriteTag(f, WireFormat.WireType.Fixed32); _o.WriteFloat(v); return this; }
    /// <summary>
    /// A nested message is written as the length-delimited bytes of the inner builder's output;
    /// reading them flushes that builder.
    /// </summary>
    public Xga M(int f, Xga m) { _o.WriteTag(f, WireFormat.WireType.LengthDelimited); _o.WriteBytes(ByteString.CopyFrom(m.Bytes())); return this; }
    /// <summary>
    /// Builds a vector message with x, y and z as floats in fields 1 to 3.
    /// </summary>
    public static Xga V3(float x, float y, float z) => new Xga().F(1, x).F(2, y).F(3, z);

    public byte[] Bytes()
    {
        // The coded stream buffers its writes, so without this flush the copied bytes could lack
        // the last fields.
        _o.Flush();
        return _ms.ToArray();
    }
}

/// <summary>A save folder in a temp directory, filled the way the simulator lays it out.</summary>
internal sealed class SaveFolder : IDisposable
{
    public SaveFolder()
    {
        // Only the gameSessions folder is created; every other file is absent until a helper
        // writes it, so the player log, for one, is missing at first.
        Paths = new ZaltaRiaPaths(Path.Combine(Path.GetTempPath(), "renrivex-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(Paths.GameSessions);
    }

    public ZaltaRiaPaths Paths { get; }

    public static Xga Entry(string id, long savedMs, long? endedMs = null,
        GameType type = GameType.ROUND, GameSubType sub = GameSubType.STROKE)
    {
        // Field 1 is the id, 2 the type, 3 the sub-type, 4 the saved time in ms, and 5 the end
        // time, written only when given.
        var e = new Xga().S(1, id).I(2, (int)type).I(3, (int)sub).I(4, savedMs);
        return endedMs is { } ended ? e.I(5, ended) : e;
    }

    public void Metadata(params Xga[] entries)
    {
        var file = new Xga();
        foreach (Xga e in entries) file.M(1, e);
        File.WriteAllBytes(Paths.Metadata, file.Bytes());
    }

    /// <summary>A course round: session.xga, the roster and the holes, each par 4
    /// unless <paramref name="pars"/> says otherwise.</summary>
    public string Session(string id, int courseId, string[] players, int[] pars,
        GameType type = GameType.ROUND, GameSubType sub = GameSubType.STROKE)
    {
        string dir = Paths.Session(id);
        Directory.CreateDirectory(dir);
        // Field 4 is repeated once per entry in pars, with hole numbers from 1 upward.
        var session = new Xga().S(1, id).I(3, courseId).I(5, (int)type).I(6, (int)sub);
        for (int h = 1; h <= pars.Length; h++) session.I(4, h);
        File.WriteAllBytes(Path.Combine(dir, "session.xga"), session.Bytes());

        var roster = new Xga();
        // The roster has two repeated lists: field 1 entries with a name, a card id and a true
        // flag, and field 2 entries pairing the name with a nested record of the upper-cased name
        // and the Red tee.
        foreach (string p in players)
            roster.M(1, new Xga().S(1, p).S(3, "card-" + p).B(4, true));
        foreach (string p in players)
            roster.M(2, new Xga().S(1, p).M(2, new Xga().S(1, p.ToUpperInvariant()).I(8, (int)TeeBox.Red)));
        File.WriteAllBytes(Path.Combine(dir, "players.xga"), roster.Bytes());

        // Every hole is written unfinished, numbered from 1 in pars order.
        Holes(id, pars.Select((par, i) => (i + 1, par, false)).ToArray());
        return dir;
    }

    public void Holes(string id, params (int Number, int Par, bool Finished)[] holes)
    {
        var file = new Xga();
        foreach (var (number, par, finished) in holes)
            file.M(1, new Xga().I(1, par).I(2, number).M(5, Xga.V3(number, 0, 100)).B(9, finished));
        File.WriteAllBytes(Path.Combine(Paths.Session(id), "holes.xga"), file.Bytes());
    }

    public static (string Id, Xga Msg) Stroke(string id, string player, int hole, int shot, long createdMs,
        bool holed = false, LaunchType launch = LaunchType.SWING, float? ballSpeed = 60f, params StrokeType[] types)
    {
        // Every stroke starts at the origin and ends at (1, 0, 50); putting launches record
        // ClubId.PT and all others ClubId.I7.
        var s = new Xga().S(1, id).S(2, player).M(3, Xga.V3(0, 0, 0)).M(4, Xga.V3(1, 0, 50))
            .I(5, (int)(launch == LaunchType.PUTTING ? ClubId.PT : ClubId.I7)).I(7, (int)BallLandingTerrain.Fairway);
        foreach (StrokeType t in types) s.I(8, (int)t);
        // With ballSpeed null, both the launch-data message and field 14 are left out, which
        // builds a stroke without launch data.
        if (ballSpeed is { } speed)
            s.M(9, new Xga().F(1, speed).F(2, 40f).F(5, 2.5f).F(11, 150f).F(12, 140f).I(37, (int)launch)).B(14, true);
        // The holed flag, shot number, hole and creation time close the message; the returned id
        // is the key that Strokes stores with it.
        return (id, s.B(13, holed).I(16, shot).I(18, hole).I(19, createdMs));
    }

    public void Strokes(string id, params (string Id, Xga Msg)[] strokes)
    {
        var file = new Xga();
        // Each stroke is stored as an entry with its key in field 1 and the message in field 2.
        foreach (var (key, msg) in strokes) file.M(1, new Xga().S(1, key).M(2, msg));
        File.WriteAllBytes(Paths.Strokes(id), file.Bytes());
    }

    public void Replay(string id, string strokeId, params (float T, float X, float Y, float Z)[] samples)
    {
        Directory.CreateDirectory(Paths.ReplayDirectory(id));
        var r = new Xga().S(1, strokeId);
        // Positions are written first and times after, as two parallel repeated fields, so the
        // i-th time belongs to the i-th position.
        foreach (var (_, x, y, z) in samples) r.M(3, Xga.V3(x, y, z));
        foreach (var (t, _, _, _) in samples) r.F(4, t);
        File.WriteAllBytes(Paths.Replay(id, strokeId), r.Bytes());
    }

    /// <summary>
    /// Each event goes on its own line after the prefix "[Info] event ", which is the form
    /// PlayerLogReader.Read is given.
    /// </summary>
    public void Log(params string[] events) =>
        File.WriteAllLines(Paths.PlayerLog, events.Select(e => "[Info] event " + e));

    public void Dispose()
    {
        // A folder that cannot be deleted because of an IOException is left behind instead of
        // failing the test.
        try { Directory.Delete(Paths.Root, true); } catch (IOException) { }
    }
}
