/*
 * Decodes a scorecard: its id, plus a map from hole number to the ordered shot result strings for
 * that hole. Each field-2 entry is a nested message read with its own XgaReader.
 */
using System;
using System.Collections.Generic;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Models.Persist;

/// <summary>
/// A per-player scorecard: each hole's shot sequence.
/// </summary>
public sealed class ScorecardModel
{
    public string Id { get; private set; } = "";

    private readonly Dictionary<int, IReadOnlyList<string>> _strokes = [];

    /// <summary>Hole number to the ordered shot results taken on that hole.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<string>> Strokes => _strokes;

    public static ScorecardModel Read(ReadOnlySpan<byte> message)
    {
        var model = new ScorecardModel();
        var reader = new XgaReader(message);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1: model.Id = reader.String(); break;
                case 2:
                {
                    // An entry without field 1 lands under hole 0. Result strings keep message
                    // order, and a second entry for the same hole replaces the first rather than
                    // extending it.
                    int hole = 0;
                    var results = new List<string>();
                    var entry = new XgaReader(reader.Bytes());
                    while (entry.Next())
                        switch (entry.Field)
                        {
                            case 1: hole = entry.Int32(); break;
                            case 2: results.Add(entry.String()); break;
                            default: entry.Skip(); break;
                        }
                    model._strokes[hole] = results;
                    break;
                }
                default: reader.Skip(); break;
            }
        }
        return model;
    }
}
