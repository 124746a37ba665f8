namespace RenriVex.Host;

/// <summary>Why a followed round stopped being the live one.</summary>
public enum RoundEndReason
{
    /// <summary>The simulator closed the round: every playable hole is finished or skipped.</summary>
    EndOfRound,
    /// <summary>Every player holed out on every playable hole.</summary>
    AllPlayersFinished,
    /// <summary>The round was left before it was played out, or the simulator closed.</summary>
    Left,
}
