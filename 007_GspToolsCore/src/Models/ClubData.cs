namespace GspTools.Core.Models;

/// <summary>
/// Per-club entry: club index, GSPro club code, nickname, and the club's
/// average distance and offline values.
/// </summary>
public class ClubData
{
    public int ClubIndex { get; set; }
    public int GSProClubIndex { get; set; }
    public string ClubNickName { get; set; } = "";
    public double AverageDistance { get; set; }
    public double AverageOffline { get; set; }
}
