/*
 * Decodes one saved session's index entry: id, game type, save and end times as Unix milliseconds,
 * tags and a remote session id, skipping unknown fields. The UTC properties convert the stored
 * milliseconds each time they are read.
 */
using System;
using System.Collections.Generic;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Models.Persist;

/// <summary>
/// Per-session index entry, one per saved session.
/// </summary>
public sealed class SessionMetadataEntry
{
    public string SessionId { get; private set; } = "";
    public GameType GameType { get; private set; }
    public GameSubType GameSubType { get; private set; }
    public long SavedAtUnixMs { get; private set; }
    /// <summary>
    /// Null when field 5 is absent, which makes EndedAtUtc null as well; a present 0 is kept as 0.
    /// </summary>
    public long? EndedAtUnixMs { get; private set; }

    private readonly List<string> _saveTags = [];
    public IReadOnlyList<string> SaveTags => _saveTags;

    public string RemoteGameSessionId { get; private set; }

    /// <summary>
    /// Converted on every access. A missing field 4 leaves 0, which is the Unix epoch, and 1000 is
    /// one second after it. Values outside DateTimeOffset's range make FromUnixTimeMilliseconds
    /// throw.
    /// </summary>
    public DateTimeOffset SavedAtUtc => DateTimeOffset.FromUnixTimeMilliseconds(SavedAtUnixMs);
    public DateTimeOffset? EndedAtUtc =>
        EndedAtUnixMs is { } value ? DateTimeOffset.FromUnixTimeMilliseconds(value) : null;

    public bool IsDrivingRange =>
        GameType == GameType.TRAINING && GameSubType == GameSubType.TRAINING_DRIVING_RANGE;

    public static SessionMetadataEntry Read(ReadOnlySpan<byte> message)
    {
        var entry = new SessionMetadataEntry();
        var reader = new XgaReader(message);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1: entry.SessionId = reader.String(); break;
                case 2: entry.GameType = (GameType)reader.Int32(); break;
                case 3: entry.GameSubType = (GameSubType)reader.Int32(); break;
                case 4: entry.SavedAtUnixMs = reader.Int64(); break;
                case 5: entry.EndedAtUnixMs = reader.Int64(); break;
                case 6: entry._saveTags.Add(reader.String()); break;
                case 7: entry.RemoteGameSessionId = reader.String(); break;
                default: reader.Skip(); break;
            }
        }
        return entry;
    }
}
