using RenriVex.Core.Io;
using RenriVex.Core.Models.Persist;
using RenriVex.Core.Wire;

namespace RenriVex.Core.Serialization;

/// <summary>The roster and per-player details read from players.xga.</summary>
public sealed class PlayersFileContent
{
    public IReadOnlyList<PlayerModel> Roster { get; init; } = [];

    /// <summary>Player details keyed by roster player id; often covers only part
    /// of the roster.</summary>
    public IReadOnlyDictionary<string, PlayerDetailsModel> Details { get; init; } = new Dictionary<string, PlayerDetailsModel>();

    public string DisplayName(string playerId, int slot) => Details.TryGetValue(playerId, out var d) && d.UserName.Length > 0 ? d.UserName : $"Player {slot}";
}

/// <summary>players.xga — roster records in field 1 and keyed player details
/// in field 2.</summary>
public static class PlayersFile
{
    public static PlayersFileContent Read(ReadOnlySpan<byte> file)
    {
        var roster = new List<PlayerModel>();
        var details = new Dictionary<string, PlayerDetailsModel>();
        var r = new XgaReader(file);
        while (r.Next())
        {
            if (r.WireType != WireType.LengthDelimited) { r.Skip(); continue; }
            switch (r.Field)
            {
                case 1:
                    roster.Add(PlayerModel.Read(r.Bytes()));
                    break;
                case 2:
                    // Keyed wrapper: key (string player id), value (player details).
                    string key = ""; PlayerDetailsModel? d = null;
                    var e = new XgaReader(r.Bytes());
                    while (e.Next()) { if (e.Field == 1) key = e.String(); else if (e.Field == 2) d = PlayerDetailsModel.Read(e.Bytes()); else e.Skip(); }
                    if (d != null) details[key] = d;
                    break;
                default:
                    r.Skip();
                    break;
            }
        }
        return new PlayersFileContent { Roster = roster, Details = details };
    }

    public static PlayersFileContent Read(string path) => Read(SharedRead.AllBytes(path));
}
