using RenriVex.Core.Wire;

namespace RenriVex.Core.Models.Persist;

/// <summary>
/// A team's roster, as the scorecard carries it — the players and the tee the team plays.
/// </summary>
public sealed class TeamModel
{
    /// <summary>Scalar 1: the team's identifier, empty when the bytes named none.</summary>
    public string Id { get; private set; } = "";
    /// <summary>Scalar 2: the scorecard the team belongs to.</summary>
    public string ScorecardId { get; private set; } = "";
    /// <summary>Scalar 3: the team's name, empty when the bytes named none.</summary>
    public string TeamName { get; private set; } = "";
    private readonly List<string> _members = [];
    /// <summary>Scalar 4: the players on the team, in the order the message lists them.</summary>
    public IReadOnlyList<string> Members => _members;
    /// <summary>Scalar 5: the tee the team plays from.</summary>
    public TeeBox TeeColor { get; private set; }

    /// <summary>Parses a team's bytes; absent scalars are simply never set.</summary>
    public static TeamModel Read(ReadOnlySpan<byte> message)
    {
        var result = new TeamModel();
        XgaReader reader = new(message);
        while (reader.Next())
        {
            switch (reader.Field)
            {
                case 1: result.Id = reader.String(); break;
                case 2: result.ScorecardId = reader.String(); break;
                case 3: result.TeamName = reader.String(); break;
                // Repeated: one player per tag.
                case 4: result._members.Add(reader.String()); break;
                case 5: result.TeeColor = (TeeBox)reader.Int32(); break;
                default: reader.Skip(); break;
            }
        }
        return result;
    }
}
