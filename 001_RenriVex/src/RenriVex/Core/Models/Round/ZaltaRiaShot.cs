using System;
using System.Collections.Generic;
using System.Linq;
using RenriVex.Core.Models.Persist;

namespace RenriVex.Core.Models.Round;

public sealed record ZaltaRiaShot
{
    // --- Identity ---
    public required string Id { get; init; }

    public required string PlayerId { get; init; }

    public required int PlayerSlot { get; init; }
    public required string PlayerName { get; init; }
    public required int HoleNumber { get; init; }
    public required int ShotNumber { get; init; }
    public required int ShotIndex { get; init; }
    /// <summary>
    /// Unified club slot covering player bag clubs and fixed game clubs (putter, wedges).
    /// Legacy capture-time clubId ints are converted at the persist-load boundary.
    /// </summary>
    public required ClubId Club { get; init; }

    // --- Geometry ---
    public required BallLandingTerrain StartedTerrain { get; init; }
    public required BallLandingTerrain EndedTerrain { get; init; }
    public required Vector3 Start { get; init; }
    public required Vector3 End { get; init; }
    public required float StartAngleDeg { get; init; }

    // --- Context ---
    public required IReadOnlyList<StrokeType> StrokeTypes { get; init; }
    public required bool HoleOut { get; init; }
    public required bool HoleIn { get; init; }
    public required bool IsDropzoneWithNoPenalty { get; init; }

    // --- When (this is my UTC naming convention:
    //               Both  DateTime and DateTimeOffsets at UTC are suffixed with Utc)
    /// <summary>
    /// Time when marker started moving, typically when the ball greens.
    /// </summary>
    public required DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>
    /// Time when marker started moving, typically when the ball greens.
    /// </summary>
    public DateTimeOffset LaunchAtUtc => CreatedAtUtc;

    // --- Derived flags from StrokeTypes ---
    public bool IsMulligan => StrokeTypes.Contains(StrokeType.MULLIGAN);
    public bool IsRemoved => StrokeTypes.Contains(StrokeType.REMOVED);
    public bool IsConcede => StrokeTypes.Contains(StrokeType.CONCEDE);
    public bool IsPenalty => StrokeTypes.Contains(StrokeType.PENALTY);
    public bool IsFiller => StrokeTypes.Contains(StrokeType.FILLER);
    public bool IsPutt => StrokeTypes.Contains(StrokeType.PUTTING);
    public bool CountsForScore => !IsMulligan && !IsRemoved && !IsFiller;

    /// <summary>
    /// This term being measured came from the game.
    /// </summary>
    public required bool IsMeasured { get; init; }

    public required LaunchType LaunchType { get; init; }

    /// <summary>
    /// This field is only set if the ball terrain is IN_FLIGHT, otherwise it is null.
    /// </summary>
    public BallFlight? Ball { get; init; }

    /// <summary>
    /// Present when the game provided a measured club delivery:
    /// if there is a measured Ball launch, or if shot is holed out on tee.
    /// </summary>
    public ClubDelivery? ClubData { get; init; }

    // --- Raw (escape hatch: whole original and parsed step) ---
    public required ShotInfo Raw { get; init; }

    // --- Replay clip (.mlrf) ---: null for ungreened shots / pre-cap rounds.
    public required bool HasReplay { get; init; }

    public string? ReplayPath { get; init; }
    public float? TimeToRestSec { get; init; }

    public DateTimeOffset? RestAtUtc { get; init; }
}
