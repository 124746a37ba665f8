namespace GspTools.Core.Models;

/// <summary>A row of the sim's PlayerBag table: one player's clubs.</summary>
public class PlayerBag
{
    public int Id { get; set; }
    public string UserGuid { get; set; } = "";
    public List<ClubData> Clubs { get; set; } = new();
}

/// <summary>A row of the sim's LockerBag table: a named set of clubs.</summary>
public class LockerBag
{
    public int Id { get; set; }
    public string BagName { get; set; } = "";
    public List<ClubData> Clubs { get; set; } = new();
}
