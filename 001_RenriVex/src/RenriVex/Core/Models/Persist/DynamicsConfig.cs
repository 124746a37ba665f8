/*
 * Decodes a stored dynamics tuning message into fourteen integer settings, one per field number 1
 * to 14. Read walks the message with an XgaReader, keeps only varint-encoded fields and assigns
 * each by its field number. Settings absent from the message stay 0, and a field that appears
 * twice keeps its last value.
 */
using System;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Models.Persist;

/// <summary>The dynamics tuning (spin gain/offset ratios, distance ratios, environment factors).</summary>
public sealed class DynamicsConfig
{
    public int RatioSwingSpd { get; private set; }
    public int RatioPuttSpd { get; private set; }
    public int OffsetBackspin { get; private set; }
    public int OffsetSidespin { get; private set; }
    public int GainBackspin { get; private set; }
    public int GainSidespin { get; private set; }
    public int RatioSwingDist { get; private set; }
    public int RatioPuttDist { get; private set; }
    public int PercentBwd { get; private set; }
    public int PercentFwd { get; private set; }
    public int PercentSpinL { get; private set; }
    public int PercentSpinR { get; private set; }
    public int PercentGravity { get; private set; }
    public int ResistRolling { get; private set; }

    /// <summary>
    /// Builds a new instance on each call; the setters are private, so within this code Read is the
    /// only place the settings get values.
    /// </summary>
    public static DynamicsConfig Read(ReadOnlySpan<byte> message)
    {
        var model = new DynamicsConfig();
        var reader = new XgaReader(message);
        while (reader.Next())
        {
            // A non-varint field is skipped whole, so a length-delimited or fixed-width value
            // under one of these numbers is ignored rather than read as an integer.
            if (reader.WireType != WireType.Varint) { reader.Skip(); continue; }
            // The value is read before the switch, so a varint field numbered outside 1–14 is
            // consumed here and dropped without needing Skip.
            var value = reader.Int32();
            switch (reader.Field)
            {
                case 1:  model.RatioSwingSpd = value; break;
                case 2:  model.RatioPuttSpd = value; break;
                case 3:  model.OffsetBackspin = value; break;
                case 4:  model.OffsetSidespin = value; break;
                case 5:  model.GainBackspin = value; break;
                case 6:  model.GainSidespin = value; break;
                case 7:  model.RatioSwingDist = value; break;
                case 8:  model.RatioPuttDist = value; break;
                case 9:  model.PercentBwd = value; break;
                case 10: model.PercentFwd = value; break;
                case 11: model.PercentSpinL = value; break;
                case 12: model.PercentSpinR = value; break;
                case 13: model.PercentGravity = value; break;
                case 14: model.ResistRolling = value; break;
            }
        }
        return model;
    }
}
