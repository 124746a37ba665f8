/*
 * Checks the wire readers and the generated event types against bytes built inside each test. Xga
 * builds tagged fields by field number, HoleModel, StrokesFile and EventLogFile read them, and
 * malformed input must surface as XgaFormatException. The event-log tests frame Google.Protobuf
 * messages with length prefixes. They check that reading stops cleanly before an incomplete last
 * frame but rejects a complete frame whose body is bad.
 */
using Google.Protobuf;
using RenriVex.Core.Models.Persist;
using RenriVex.Core.Serialization;
using RenriVex.Core.Wire;
using RenriVex.Tests;
using Zaltaria.Events;

namespace RenriVex.Core.Tests;

public class WireTests
{
    [Fact]
    public void Reader_skips_unknown_fields_of_every_wire_type()
    {
        // Fields 20 to 22 (int, float, string) are unknown to HoleModel and come before field 2,
        // so the reader must skip each wire type to reach Number.
        var bytes = new Xga().I(20, 5).F(21, 1f).S(22, "x").Bytes()
            .Concat(new byte[] { 0xB9, 0x01, 1, 2, 3, 4, 5, 6, 7, 8 }) // field 23, fixed64
            .Concat(new Xga().I(2, 9).Bytes()).ToArray();

        Assert.Equal(9, HoleModel.Read(bytes).Number);
    }

    [Fact]
    public void Bad_bytes_throw_a_format_error()
    {
        // A length running past the end, a truncated varint, a float where a varint is expected.
        Assert.Throws<XgaFormatException>(() => HoleModel.Read([0x1A, 0x05, 1]));
        Assert.Throws<XgaFormatException>(() => HoleModel.Read([0x08, 0x80]));
        Assert.Throws<XgaFormatException>(() => HoleModel.Read(new Xga().F(1, 4f).Bytes()));
        // The strokes reader must raise the same exception type as the hole reader.
        Assert.Throws<XgaFormatException>(() => StrokesFile.Read([0x0F]));
    }

    /// <summary>
    /// WriteDelimitedTo puts each message's length in front of it as a varint, which is the framing
    /// EventLogFile reads.
    /// </summary>
    private static byte[] Framed(params GameSessionMessage[] messages)
    {
        using var ms = new MemoryStream();
        foreach (var m in messages) m.WriteDelimitedTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// A sequence-numbered StrokeAdded event on hole 3, carrying a stroke ID and a ball speed for
    /// the assertions to check.
    /// </summary>
    private static GameSessionMessage StrokeAdded(int seq, string strokeId) => new()
    {
        SequenceNumber = seq,
        Event = new GameSessionEvent
        {
            Type = GameSessionEventType.StrokeAdded,
            Payload = new GameSessionEventData
            {
                StrokeAdded = new StrokeAddedEvent
                {
                    HoleNumber = 3,
                    Stroke = new StrokeData { Id = strokeId, ShotInfo = new Zaltaria.Events.ShotInfo { BallSpeed = 61.5f } },
                },
            },
        },
    };

    [Fact]
    public void Event_log_reads_framed_messages_and_stops_at_a_partial_tail()
    {
        var hole = new GameSessionMessage
        {
            SequenceNumber = 2,
            Event = new GameSessionEvent { Payload = new GameSessionEventData { HoleStarted = new HoleStartedEvent { HoleNumber = 4 } } },
        };
        byte[] whole = Framed(StrokeAdded(1, "s-1"), hole);
        // Appends only the first 6 bytes of a third frame, the incomplete tail a log still being
        // written would have.
        byte[] partial = whole.Concat(Framed(StrokeAdded(3, "s-3"))[..6]).ToArray();

        var messages = EventLogFile.ReadChunk(partial, out int consumed);

        // Consumed stops at the end of the last whole frame, so a caller can resume from that
        // offset once the tail is complete.
        Assert.Equal(whole.Length, consumed);
        // EventKind names whichever payload case is set.
        Assert.Equal(["StrokeAdded", "HoleStarted"], messages.Select(EventLogFile.EventKind));
        Assert.Equal("s-1", messages[0].Event.Payload.StrokeAdded.Stroke.Id);
        Assert.Equal(61.5f, messages[0].Event.Payload.StrokeAdded.Stroke.ShotInfo.BallSpeed);
        // ReadAfter keeps only messages whose sequence number is above 1.
        Assert.Equal([2], EventLogFile.ReadAfter(whole, 1).Select(m => m.SequenceNumber));
        // A message with no event has no kind.
        Assert.Null(EventLogFile.EventKind(new GameSessionMessage()));
    }

    [Fact]
    public void A_framed_body_that_does_not_decode_is_corruption()
    {
        byte[] bad = [0x02, 0x0A, 0x7F]; // length 2, then a message field overrunning it

        // Unlike a short tail, a frame whose full length is present but whose body won't parse
        // throws.
        Assert.Throws<XgaFormatException>(() => EventLogFile.Read(bad));
    }

    [Fact]
    public void Event_payloads_merge_and_round_trip_through_the_wire()
    {
        var a = new GameSessionEventData { CourseSelected = new CourseSelectedEvent { CourseId = "12", CourseName = "Pine" } };
        var b = new GameSessionEventData
        {
            CourseSelected = new CourseSelectedEvent { CourseName = "Oak" },
            TeamAdded = new TeamAddedEvent { Team = new TeamData { TeamName = "Blue" } },
        };
        // MergeFrom merges the set sub-message field by field: b's "Oak" overwrites "Pine", a's
        // CourseId survives because b leaves it unset, and TeamAdded is added.
        a.MergeFrom(b);

        var back = GameSessionEventData.Parser.ParseFrom(a.ToByteArray());

        Assert.Equal(("12", "Oak"), (back.CourseSelected.CourseId, back.CourseSelected.CourseName));
        Assert.Equal("Blue", back.TeamAdded.Team.TeamName);
        // The round trip preserves value equality.
        Assert.Equal(a, back);
        // After parsing, MessageCase reports which oneof member is set.
        var session = GameSession.Parser.ParseFrom(new GameSession { PlayerSkipped = new PlayerSkippedEvent { PlayerId = "p" } }.ToByteArray());
        Assert.Equal(GameSession.MessageOneofCase.PlayerSkipped, session.MessageCase);
    }
}
