namespace GspTools.Core.Models.Round;

public static class RoundKinds
{
    public static bool IsStrokeScored(int activeGameType, int? settingsGameType = null)
    {
        // 240 and above (video wall, long drive, skills test, practice,
        // driving range) are never scored by strokes.
        if (activeGameType >= 240)
        {
            return false;
        }

        var strokeRound =
            settingsGameType switch
            {
                int gameType => gameType is not (2 or 8),
                null => activeGameType is not (2 or 7 or 8)
            };
        return strokeRound;
    }
}
