/*
 * Decodes a player's ids and status flags from a stored message, skipping unknown field numbers;
 * the string ids default to empty rather than null.
 */
using System;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Models.Persist;

/// <summary>A player's identity within a saved game session.</summary>
public sealed class PlayerModel
{
    public string Id { get; private set; } = "";
    public string RemotePlayerId { get; private set; } = "";
    public string ScorecardId { get; private set; } = "";
    /// <summary>
    /// Starts true, so a player counts as active unless field 4 is present and decodes to false.
    /// </summary>
    public bool IsActive { get; private set; } = true;
    /// <summary>
    /// False when field 5 is absent.
    /// </summary>
    public bool IsAuthenticated { get; private set; }

    public static PlayerModel Read(ReadOnlySpan<byte> message)
    {
        var model = new PlayerModel();
        var reader = new XgaReader(message);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1: model.Id = reader.String(); break;
                case 2: model.RemotePlayerId = reader.String(); break;
                case 3: model.ScorecardId = reader.String(); break;
                case 4: model.IsActive = reader.Bool(); break;
                case 5: model.IsAuthenticated = reader.Bool(); break;
                default: reader.Skip(); break;
            }
        }
        return model;
    }
}
