using Google.Protobuf;
using Zaltaria.Events;
using RenriVex.Core.Io;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Serialization;

/// <summary>
/// events_log.xga — <c>GameSessionMessage</c> records with a varint length
/// prefix before each and no envelope.
/// </summary>
public static class EventLogFile
{
    /// <summary>All complete messages, in file order. A reader against a live
    /// session simply stops at a truncated tail.</summary>
    public static List<GameSessionMessage> Read(ReadOnlySpan<byte> file) => ReadChunk(file, out _);

    /// <summary>
    /// Decodes complete messages from a region, reporting how many bytes were
    /// consumed. Any byte range that begins on a message boundary is itself a
    /// valid event log, so a caller can resume from the consumed offset.
    /// </summary>
    public static List<GameSessionMessage> ReadChunk(ReadOnlySpan<byte> chunk, out int consumed)
    {
        var messages = new List<GameSessionMessage>();
        consumed = 0;
        int pos = 0;
        while (pos < chunk.Length)
        {
            if (!TryReadVarint(chunk, ref pos, out ulong length) || (ulong)(chunk.Length - pos) < length)
            {
                // A writer caught mid-message: leave those bytes unconsumed and
                // return what decoded whole.
                break;
            }
            try
            {
                messages.Add(GameSessionMessage.Parser.ParseFrom(chunk.Slice(pos, (int)length)));
            }
            catch (InvalidProtocolBufferException ex)
            {
                // The length prefix framed these bytes, so a body that won't decode is corruption
                // rather than a file still being written.
                throw new XgaFormatException(
                    $"event log message at offset {consumed} is corrupt: {ex.Message}");
            }
            pos += (int)length;
            consumed = pos;
        }
        return messages;
    }

    /// <summary>Protobuf varint: seven data bits per byte, low group first, high bit continues.
    /// Returns false at the end of the data rather than throwing, so a reader against a file
    /// still being written stops cleanly at the last complete message instead of failing on
    /// the partial one.</summary>
    private static bool TryReadVarint(ReadOnlySpan<byte> data, ref int pos, out ulong value)
    {
        value = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (pos >= data.Length) return false;
            byte b = data[pos++];
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return true;
        }
        throw new XgaFormatException("event log length prefix overruns 64 bits");
    }

    /// <summary>Messages strictly after a sequence number, for tailing a live session.</summary>
    public static List<GameSessionMessage> ReadAfter(ReadOnlySpan<byte> file, int afterSequence)
        => Read(file).Where(m => m.SequenceNumber > afterSequence).ToList();

    public static List<GameSessionMessage> Read(string path) => Read(SharedRead.AllBytes(path));

    /// <summary>The field name of the payload a message carries, or null if none.
    /// Reflection rather than a switch so a new payload kind shows up as itself
    /// instead of vanishing.</summary>
    public static string? EventKind(GameSessionMessage m)
    {
        GameSessionEventData? d = m.Event?.Payload;
        if (d == null) return null;
        foreach (var f in GameSessionEventData.Descriptor.Fields.InDeclarationOrder())
        {
            if (f.FieldType == Google.Protobuf.Reflection.FieldType.Message
                && f.Accessor.HasValue(d))
                return f.PropertyName;
        }
        return null;
    }
}
