/*
 * Decodes the saved state of a session in progress: mulligan target, skipped players, each
 * player's club, per-hole turn order, visited holes and manually placed positions. Read dispatches
 * on the top-level field number. Fields 3, 4 and 6 each arrive as a nested message that a second
 * XgaReader walks for a key and a value before the pair is stored. Unknown fields are skipped at
 * both levels, and a repeated key overwrites the earlier entry.
 */
using System;
using System.Collections.Generic;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Models.Persist;

/// <summary>State of an active game session, persisted between app runs.</summary>
public sealed class GameSessionStateModel
{
    /// <summary>
    /// Filled from field 2, one id per occurrence, in message order; duplicates are kept.
    /// </summary>
    private readonly List<string> _skipped = [];

    /// <summary>Player id to selected club.</summary>
    private readonly Dictionary<string, ClubId> _clubs = [];
    private readonly Dictionary<int, IReadOnlyList<string>> _turns = [];
    private readonly List<int> _holes = [];
    private readonly Dictionary<int, Vector3> _manual = [];

    public MulliganTarget MulliganTarget { get; private set; }
    public IReadOnlyList<string> SkippedPlayerIds => _skipped;
    public IReadOnlyDictionary<string, ClubId> PlayerClubSelection => _clubs;

    /// <summary>Hole number to ordered player ids for that hole's shot sequence.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<string>> TurnHistory => _turns;

    public IReadOnlyList<int> HoleHistory => _holes;

    /// <summary>Hole number to a user-placed position.</summary>
    public IReadOnlyDictionary<int, Vector3> ManualPositions => _manual;

    public static GameSessionStateModel Read(ReadOnlySpan<byte> message)
    {
        var model = new GameSessionStateModel();
        var reader = new XgaReader(message);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1: model.MulliganTarget = (MulliganTarget)reader.Int32(); break;
                case 2: model._skipped.Add(reader.String()); break;
                case 3:
                {
                    // Defaults used when the entry omits a field: an entry with no player id is
                    // stored under the empty string, and one with no club maps to DR.
                    string player = "";
                    var club = ClubId.DR;
                    var entry = new XgaReader(reader.Bytes());
                    while (entry.Next())
                        switch (entry.Field)
                        {
                            case 1: player = entry.String(); break;
                            case 2: club = (ClubId)entry.Int32(); break;
                            default: entry.Skip(); break;
                        }
                    model._clubs[player] = club;
                    break;
                }
                case 4:
                {
                    // A turn entry without a hole number is stored under hole 0; player ids keep
                    // the order in which they appear.
                    int hole = 0;
                    var players = new List<string>();
                    var turn = new XgaReader(reader.Bytes());
                    while (turn.Next())
                        switch (turn.Field)
                        {
                            case 1: hole = turn.Int32(); break;
                            case 2: players.Add(turn.String()); break;
                            default: turn.Skip(); break;
                        }
                    model._turns[hole] = players;
                    break;
                }
                // A lone varint appends one hole, and a length-delimited packed block appends
                // several; both add to entries already read.
                case 5:
                    if (reader.WireType == WireType.Varint) model._holes.Add(reader.Int32());
                    else ReadPackedInt32(reader.Bytes(), model._holes);
                    break;
                case 6:
                {
                    // A missing hole number or position falls back to 0 and a default Vector3.
                    int hole = 0;
                    var position = new Vector3();
                    var entry = new XgaReader(reader.Bytes());
                    while (entry.Next())
                        switch (entry.Field)
                        {
                            case 1: hole = entry.Int32(); break;
                            case 2: position = Vector3.Read(entry.Bytes()); break;
                            default: entry.Skip(); break;
                        }
                    model._manual[hole] = position;
                    break;
                }
                default: reader.Skip(); break;
            }
        }
        return model;
    }

    /// <summary>
    /// Runs one accumulator across the whole span and emits a value each time a byte lacks the high
    /// bit, then resets it; e.g. 0x05 0x96 0x01 yields 5, then 150. Trailing bytes that all carry
    /// the high bit produce no value.
    /// </summary>
    private static void ReadPackedInt32(ReadOnlySpan<byte> data, List<int> target)
    {
        ulong value = 0;
        int shift = 0;
        foreach (var b in data)
        {
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                target.Add((int)value);
                value = 0;
                shift = 0;
            }
            else shift += 7;
        }
    }
}
