using System.Collections.Generic;
using System.IO;
using Zaltaria.Events;
using RenriVex.Core.Io;
using RenriVex.Core.Serialization;

namespace RenriVex.Host;

/// <summary>
/// Incrementally tails a session's read-only <c>events/*.xga</c> message log.
/// Each call reads the bytes appended since the last decoded position and
/// decodes the complete messages in them; a partial final message waits for
/// more bytes. Pure disk observation, never writes.
/// </summary>
public sealed class EventLogTailer
{
    public EventLogTailer(string path,
                          int resumeAfterSequence = 0)
    {
        Path = path;
        LastSequence = resumeAfterSequence;
    }

    /// <summary>Absolute path of the tailed event log.</summary>
    public string Path { get; }

    /// <summary>Bytes of the log already decoded; also the read cursor.</summary>
    public long Offset { get; private set; }

    /// <summary>Highest sequence number returned so far.</summary>
    public int LastSequence { get; private set; }

    /// <summary>
    /// Decodes every complete message appended since the last call and
    /// returns those whose sequence number is greater than
    /// <see cref="LastSequence"/>. A truncated/rotated file resets the cursor.
    /// A partial final message waits for more bytes.
    /// </summary>
    public IReadOnlyList<GameSessionMessage> Poll()
    {
        FileInfo info = new FileInfo(Path);
        if (!info.Exists)
            return System.Array.Empty<GameSessionMessage>();

        if (info.Length < Offset) // truncated / rotated: start over
            Offset = 0;
        if (info.Length == Offset)
            return System.Array.Empty<GameSessionMessage>();

        byte[] bytes = SharedRead.BytesFrom(Path, Offset, 6);
        List<GameSessionMessage> all =
            EventLogFile.ReadChunk(bytes, out int consumed);
        Offset += consumed;

        List<GameSessionMessage>? fresh = null;
        foreach (GameSessionMessage message in all)
        {
            if (message.SequenceNumber <= LastSequence)
                continue;
            LastSequence = message.SequenceNumber;
            (fresh ??= new List<GameSessionMessage>()).Add(message);
        }
        return (IReadOnlyList<GameSessionMessage>?)fresh
            ?? System.Array.Empty<GameSessionMessage>();
    }
}
