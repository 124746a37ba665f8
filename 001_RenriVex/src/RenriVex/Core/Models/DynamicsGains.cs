namespace RenriVex.Core.Models;

/// <summary>
/// Per-axis percentage multipliers for swing speed, back spin and side spin. 100 = neutral.
/// </summary>
public sealed record DynamicsGains
{
    public int SwingSpeedPercent { get; init; } = 100;
    public int BackSpinPercent { get; init; } = 100;
    public int SideSpinPercent { get; init; } = 100;

    public bool IsNeutral => SwingSpeedPercent == 100 && BackSpinPercent == 100 && SideSpinPercent == 100;

    public static DynamicsGains Neutral { get; } = new();
}
