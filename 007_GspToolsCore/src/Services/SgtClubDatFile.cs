using System.Text;
using System.Text.Json;

namespace GspTools.Core.Services;

/// <summary>
/// Reads and writes CustomClubs_dat_f files — base64-encoded JSON of the form {"clubId": N}.
/// </summary>
public static class SgtClubDatFile
{
    /// <summary>
    /// Decode a CustomClubs_dat_f file and return the ClubId.
    /// </summary>
    public static int Decode(string filePath)
    {
        var base64 = File.ReadAllText(filePath).Trim();
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        var payload = JsonSerializer.Deserialize<ClubIdPayload>(json)
            ?? throw new InvalidOperationException($"Failed to parse club ID from {filePath}");
        return payload.clubId;
    }

    /// <summary>
    /// Decode raw base64 content (e.g. from an HTTP response) and return the decoded text.
    /// </summary>
    public static string DecodeRaw(string base64Content) =>
        Encoding.UTF8.GetString(Convert.FromBase64String(base64Content.Trim()));

    /// <summary>
    /// Write a CustomClubs_dat_f file with the given ClubId.
    /// </summary>
    public static void Encode(int clubId, string filePath)
    {
        var json = JsonSerializer.Serialize(new ClubIdPayload { clubId = clubId }, new JsonSerializerOptions { WriteIndented = false });
        var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        File.WriteAllText(filePath, base64);
    }

    /// <summary>
    /// Returns base64-encoded JSON for the given ClubId without writing to disk.
    /// </summary>
    public static string EncodeToString(int clubId)
    {
        var json = JsonSerializer.Serialize(new ClubIdPayload { clubId = clubId }, new JsonSerializerOptions { WriteIndented = false });
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    private class ClubIdPayload
    {
        public int clubId { get; set; }
    }
}
