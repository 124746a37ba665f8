/*
 * Decodes a hole's stored layout: par, number, left and right cap and cup positions, tee positions
 * per tee box, the green side in use, and the finished and skipped flags. Read dispatches on the
 * field number. Tee entries are nested key/value messages, decoded with a second XgaReader and
 * TeePosition.Read. HoleCupPosition then picks the cup that matches GreenSide.
 */
using System;
using System.Collections.Generic;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Models.Persist;

/// <summary>Static properties of a hole.</summary>
public sealed class HoleModel
{
    public int Par { get; private set; }

    public int Number { get; private set; }

    public Vector3 HoleCapLeft { get; private set; }
    public Vector3 HoleCapRight { get; private set; }
    public Vector3 HoleCupLeft { get; private set; }
    public Vector3 HoleCupRight { get; private set; }

    private readonly Dictionary<TeeBox, TeePosition> _tees = [];
    public IReadOnlyDictionary<TeeBox, TeePosition> TeePositions => _tees;

    public GreenSide GreenSide { get; private set; }

    public bool Finished { get; private set; }

    public bool Skipped { get; private set; }

    /// <summary>
    /// Only GreenSide.Left selects the left cup; every other value, including an undefined number
    /// let through by the cast in Read, selects the right one.
    /// </summary>
    public Vector3 HoleCupPosition => GreenSide == GreenSide.Left ? HoleCupLeft : HoleCupRight;

    public static HoleModel Read(ReadOnlySpan<byte> message)
    {
        var model = new HoleModel();
        var reader = new XgaReader(message);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1: model.Par = reader.Int32(); break;
                case 2: model.Number = reader.Int32(); break;
                case 3: model.HoleCapLeft = Vector3.Read(reader.Bytes()); break;
                case 4: model.HoleCapRight = Vector3.Read(reader.Bytes()); break;
                case 5: model.HoleCupLeft = Vector3.Read(reader.Bytes()); break;
                case 6: model.HoleCupRight = Vector3.Read(reader.Bytes()); break;
                case 7:
                {
                    // Defaults for a tee entry that lacks a field: the Blue box, and a default
                    // position with no rotation and IsDynamic false. A later entry for the same
                    // box replaces the earlier one.
                    var tee = TeeBox.Blue;
                    var position = new TeePosition { Position = default, Rotation = 0, IsDynamic = false };
                    var entry = new XgaReader(reader.Bytes());
                    while (entry.Next())
                        switch (entry.Field)
                        {
                            case 1: tee = (TeeBox)entry.Int32(); break;
                            case 2: position = TeePosition.Read(entry.Bytes()); break;
                            default: entry.Skip(); break;
                        }
                    model._tees[tee] = position;
                    break;
                }
                case 8: model.GreenSide = (GreenSide)reader.Int32(); break;
                case 9: model.Finished = reader.Bool(); break;
                case 10: model.Skipped = reader.Bool(); break;
                default: reader.Skip(); break;
            }
        }
        return model;
    }
}
