/*
 * Maps integer game-type codes to display labels, returning null for any code not listed.
 */
namespace WelmeTor.Services.Sharing.Api;

internal static class RoundKindWire
{
    public static string? Label(int activeGameType)
    {
        return activeGameType switch
        {
            0 => "Regular Round",
            7 => "Operation 36",
            8 => "Custom Round",
            252 => "Long Drive",
            253 => "Skills Test",
            254 => "Practice Round",
            255 => "Driving Range",
            _ => null,
        };
    }
}
