/*
 * Decodes a saved game session: identifiers, course, hole list, game type and raw start and end
 * timestamps. Read dispatches on the field number and skips unknown fields. The hole list accepts
 * both single varint entries and packed blocks, which ReadPackedInt32 splits into integers
 * appended in message order.
 */
using System;
using System.Collections.Generic;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Models.Persist;

/// <summary>A game session as stored on disk.</summary>
public sealed class GameSessionModel
{
    public string Id { get; private set; } = "";
    /// <summary>
    /// Stays null when field 2 is absent, unlike Id, which falls back to an empty string.
    /// </summary>
    public string RemoteGameSessionId { get; private set; }
    public int CourseId { get; private set; }

    private readonly List<int> _playableHoles = [];
    public IReadOnlyList<int> PlayableHoles => _playableHoles;

    public GameType GameType { get; private set; }
    public GameSubType GameSubType { get; private set; }

    /// <summary>Timestamps are kept as raw bytes.</summary>
    public byte[] StartedAtRaw { get; private set; }
    public byte[] EndedAtRaw { get; private set; }

    public static GameSessionModel Read(ReadOnlySpan<byte> message)
    {
        var model = new GameSessionModel();
        var reader = new XgaReader(message);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1: model.Id = reader.String(); break;
                case 2: model.RemoteGameSessionId = reader.String(); break;
                case 3: model.CourseId = reader.Int32(); break;
                // Both encodings append, so holes from several field-4 entries accumulate rather
                // than replace each other.
                case 4:
                    if (reader.WireType == WireType.Varint) model._playableHoles.Add(reader.Int32());
                    else ReadPackedInt32(reader.Bytes().ToArray(), model._playableHoles);
                    break;
                case 5: model.GameType = (GameType)reader.Int32(); break;
                case 6: model.GameSubType = (GameSubType)reader.Int32(); break;
                // ToArray copies the bytes out of the message span, so the model does not depend
                // on the input buffer after Read returns.
                case 7: model.StartedAtRaw = reader.Bytes().ToArray(); break;
                case 8: model.EndedAtRaw = reader.Bytes().ToArray(); break;
                default: reader.Skip(); break;
            }
        }
        return model;
    }

    /// <summary>
    /// Each value takes the low 7 bits of successive bytes, least significant first, until a byte
    /// without the high bit; e.g. 0x96 0x01 gives 0x16 + (1 &lt;&lt; 7) = 150. If the data ends
    /// mid-value, the bits gathered so far are still added. The cast to int keeps the low 32 bits.
    /// </summary>
    private static void ReadPackedInt32(byte[] data, List<int> into)
    {
        int pos = 0;
        while (pos < data.Length)
        {
            ulong value = 0;
            int shift = 0;
            byte b;
            do
            {
                b = data[pos++];
                value |= (ulong)(b & 0x7F) << shift;
                shift += 7;
            } while ((b & 0x80) != 0 && pos < data.Length);
            into.Add((int)value);
        }
    }
}
