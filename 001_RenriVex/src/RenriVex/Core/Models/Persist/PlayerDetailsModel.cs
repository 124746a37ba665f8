/*
 * Decodes a player's stored profile and preferences field by field, skipping unknown fields. Any
 * property whose field is absent keeps its initial value, so the declared defaults below are what
 * a partial message yields.
 */
using System;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Models.Persist;

/// <summary>Profile details for a player.</summary>
public sealed class PlayerDetailsModel
{
    public string UserName { get; private set; } = "";
    /// <summary>
    /// FirstName, LastName and AvatarUrl stay null when absent, whereas UserName falls back to an
    /// empty string.
    /// </summary>
    public string FirstName { get; private set; }
    public string LastName { get; private set; }

    public string AvatarUrl { get; private set; }

    public Gender Gender { get; private set; }
    public Handedness Handedness { get; private set; }
    public LaunchCondition LaunchCondition { get; private set; }
    /// <summary>
    /// Used when field 8 is missing; an explicit value replaces it, and the enum casts in Read
    /// accept any integer without checking that it names a defined member.
    /// </summary>
    public TeeBox TeeBox { get; private set; } = TeeBox.White;
    public FringeClubSelection FringeClubSelection { get; private set; }
    public float TeeHeightMm { get; private set; }
    /// <summary>
    /// 20 applies only when field 11 is absent; an encoded 0 overwrites it.
    /// </summary>
    public float FringeClubSelectionDistance { get; private set; } = 20f;

    public static PlayerDetailsModel Read(ReadOnlySpan<byte> message)
    {
        var model = new PlayerDetailsModel();
        var reader = new XgaReader(message);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1: model.UserName = reader.String(); break;
                case 2: model.FirstName = reader.String(); break;
                case 3: model.LastName = reader.String(); break;
                case 4: model.AvatarUrl = reader.String(); break;
                case 5: model.Gender = (Gender)reader.Int32(); break;
                case 6: model.Handedness = (Handedness)reader.Int32(); break;
                case 7: model.LaunchCondition = (LaunchCondition)reader.Int32(); break;
                case 8: model.TeeBox = (TeeBox)reader.Int32(); break;
                case 9: model.FringeClubSelection = (FringeClubSelection)reader.Int32(); break;
                case 10: model.TeeHeightMm = reader.Float(); break;
                case 11: model.FringeClubSelectionDistance = reader.Float(); break;
                default: reader.Skip(); break;
            }
        }
        return model;
    }
}
