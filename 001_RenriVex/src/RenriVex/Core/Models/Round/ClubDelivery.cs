namespace RenriVex.Core.Models.Round;

/// <summary>
/// A shot's club delivery: club head speed, smash factor, and the impact angle.
/// </summary>
public sealed record ClubDelivery
{
    public required float ClubSpeedMps { get; init; }
    public required float SmashFactor { get; init; }
    public float? ImpactAngleDeg { get; init; }
}
